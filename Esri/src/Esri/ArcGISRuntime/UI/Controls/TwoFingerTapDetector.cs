/*
 * Recognises a quick two-finger tap and reports its midpoint to a listener. A PointerUp that comes
 * within the tap timeout of the first touch stores a copy of that event. The following Up fires
 * the callback only if the whole touch stayed under the tap timeout and came within the double-tap
 * timeout of the stored event.
 */
using Android.Runtime;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Util;
using Android.Views;
using Android.Graphics;

namespace Esri.ArcGISRuntime.UI.Controls
{
    internal class TwoFingerTapDetector
    {
        private ITwoFingerTapListener _listener;
        /// <summary>
        /// Snapshot from the earlier PointerUp; every Up clears it, so a stale snapshot never pairs
        /// with a later touch.
        /// </summary>
        private MotionEvent _firstTap;

        public TwoFingerTapDetector(Context context, ITwoFingerTapListener listener)
        {
            _listener = listener;
        }

        public bool OnTouchEvent(MotionEvent e)
        {
            bool handled = false;

            switch (e.ActionMasked)
            {
                case MotionEventActions.Up:

                    if (_firstTap != null &&
                        e.EventTime - e.DownTime < ViewConfiguration.TapTimeout &&
                        e.EventTime - _firstTap.EventTime < ViewConfiguration.DoubleTapTimeout)
                    {

                        // Work out our center point
                        float first = (_firstTap.GetX() + e.GetX()) / 2;
                        float second = (_firstTap.GetY() + e.GetY()) / 2;

                        // Averages the primary-pointer coordinates of both events; e.g. (100, 200)
                        // and (300, 400) give (200, 300).
                        _listener.OnTwoFingerTapped(new PointF(first, second));

                        _firstTap = null;

                        handled = true;
                    }
                    else
                        _firstTap = null;

                    break;

                case MotionEventActions.PointerUp:

                    // A finger lift after the tap timeout discards any snapshot, so a slow touch
                    // cannot count as a tap.
                    if (e.EventTime - e.DownTime < ViewConfiguration.TapTimeout)                        
                        _firstTap = MotionEvent.Obtain(e);                        

                    else
                        _firstTap = null;
                    
                    break;
            }

            return handled;
        }

      

        public interface ITwoFingerTapListener
        {
            bool OnTwoFingerTapped(PointF point);
        }
    }
}
