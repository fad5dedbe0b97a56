/*
 * Recognises a two-finger twist on Android touch input and reports it to a listener through begin,
 * rotate and end callbacks. When a second finger goes down, a copy of that event becomes the
 * baseline. Each move then compares the angle of the line between pointers 0 and 1 with that
 * baseline, and the gesture begins once the turn reaches InitialRotationThreshold degrees. After
 * that, the baseline advances after every report. Moves with either of the first two pointers near
 * a display edge are ignored, and a pointer lift or cancel ends the gesture.
 */
using Android.Runtime;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Util;
using Android.Util;
using Android.Views;
using System;

namespace Esri.ArcGISRuntime.UI.Controls
{
    internal class RotateGestureDetector
    {
        /// <summary>
        /// Degrees the pointer line must turn, measured from the second finger's down event, before
        /// OnRotateBegin fires; e.g. a 3° move followed by a 6° cumulative move starts the gesture
        /// on the second move.
        /// </summary>
        private const double InitialRotationThreshold = 5d;

        private IOnRotateGestureListener _listener;
        /// <summary>
        /// Pixel distance from the display edges inside which a pointer makes a move sloppy; the
        /// constructor reads it scaled for screen density.
        /// </summary>
        private float _edgeSlop;
        /// <summary>
        /// Copy made by MotionEvent.Obtain whose pointer line is the baseline for
        /// CalculateRotation: the PointerDown event until the gesture begins, then the last
        /// reported move.
        /// </summary>
        private MotionEvent _prevEvent;
        private bool _isStarting;
        /// <summary>
        /// Recomputed on every move and consulted on PointerUp/Cancel, so a lift after an edge move
        /// is still consumed.
        /// </summary>
        private bool _isSloppyGesture;

        public bool IsInProgress { get; private set; }
        /// <summary>
        /// Degrees between the baseline line and the current one, positive for a clockwise turn on
        /// screen; ResetState sets it back to 0.
        /// </summary>
        public double Rotation { get; private set; }

        public RotateGestureDetector(Context context, IOnRotateGestureListener listener)
        {
            _listener = listener;

            ViewConfiguration viewConfig = ViewConfiguration.Get(context);
            _edgeSlop = viewConfig.ScaledEdgeSlop;
        }

        public bool OnTouchEvent(MotionEvent ev)
        {
            // Single-pointer events, including the final Up, are left unconsumed.
            if (ev.PointerCount < 2)
                return false;

            bool handled = true;

            switch (ev.Action & MotionEventActions.Mask)
            {
                case MotionEventActions.PointerDown:
                    ResetState();
                    _prevEvent = MotionEvent.Obtain(ev);
                    _isStarting = true;
                    break;

                case MotionEventActions.PointerUp:
                case MotionEventActions.Cancel:
                    // The lift is consumed only if this detector had claimed the pointers, and
                    // OnRotateEnd is sent only if OnRotateBegin was sent.
                    if (IsInProgress || _isStarting || _isSloppyGesture)
                    {
                        if (IsInProgress)
                            _listener.OnRotateEnd(this);

                        ResetState();
                    }
                    else
                        handled = false;

                    break;

                case MotionEventActions.Move:
                    handled = false;

                    _isSloppyGesture = IsSloppyGesture(ev);
                    if (!_isSloppyGesture)
                    {
                        if (_isStarting)
                        {
                            double currentRotation = CalculateRotation(ev);

                            // While below the threshold, _prevEvent stays at the PointerDown
                            // snapshot, so this tests the cumulative turn rather than one step.
                            if (Math.Abs(currentRotation) >= InitialRotationThreshold)
                            {
                                _isStarting = false;
                                IsInProgress = true;
                                _listener.OnRotateBegin(this);
                            }

                            handled = true;
                        }

                        if (IsInProgress)
                        {
                            // On the move that begins the gesture, this still measures from the
                            // PointerDown snapshot, so the first Rotation carries the whole
                            // initial turn of at least 5°; later values are per-move steps.
                            Rotation = CalculateRotation(ev);

                            handled = _listener.OnRotate(this);

                            // Advancing the baseline makes each Rotation an increment rather than
                            // a running total.
                            _prevEvent = MotionEvent.Obtain(ev);
                            handled = true;
                        }
                    }
                    break;

                default:
                    handled = false;
                    break;
            }

            return handled;
        }

        private void ResetState()
        {
            _prevEvent = null;
            _isStarting = false;
            _isSloppyGesture = false;
            Rotation = 0;
            IsInProgress = false;
        }

        /// <summary>
        /// Returns the angle in degrees between the line through pointers 0 and 1 now and in the
        /// previous event, or 0 when either event lacks two pointers. Example: previous line along
        /// +x (0 rad), current along +y (pi/2 rad) gives 90. A turn across the Atan2 seam at pi is
        /// wrapped so the result stays within ±180.
        /// </summary>
        private double CalculateRotation(MotionEvent currentEvent)
        {
            double value = 0;

            if (_prevEvent != null && _prevEvent.PointerCount > 1 && currentEvent != null && currentEvent.PointerCount > 1)
            {
                // Quick and dirty: assume pointerIndex 0 and 1
                float px0 = _prevEvent.GetX(0);
                float py0 = _prevEvent.GetY(0);
                float px1 = _prevEvent.GetX(1);
                float py1 = _prevEvent.GetY(1);
                float pvx = px1 - px0;
                float pvy = py1 - py0;

                float cx0 = currentEvent.GetX(0);
                float cy0 = currentEvent.GetY(0);
                float cx1 = currentEvent.GetX(1);
                float cy1 = currentEvent.GetY(1);
                float cvx = cx1 - cx0;
                float cvy = cy1 - cy0;

                // Screen y grows downward, so a rising Atan2 angle, and so a positive result, is a
                // clockwise turn on screen.
                double val1 = System.Math.Atan2(cvy, cvx);
                double val2 = System.Math.Atan2(pvy, pvx);

                double delta = val1 - val2;
                if (delta > System.Math.PI)
                    delta -= 2 * System.Math.PI;
                else if (delta < -System.Math.PI)
                    delta += 2 * System.Math.PI;

                value = (delta * 180.0) / System.Math.PI;
            }
            return value;
        }

        private bool IsSloppyGesture(MotionEvent e)
        {
            // Far-edge bounds are the display size minus the slop; e.g. a width of 1080 with a
            // slop of 24 marks x < 24 or x > 1056 as sloppy.
            var metrics = Resources.System.DisplayMetrics;
            float width = metrics.WidthPixels - _edgeSlop;
            float height = metrics.HeightPixels - _edgeSlop;

            float px0 = e.GetX(0);
            float py0 = e.GetY(0);

            float px1 = e.GetX(1);
            float py1 = e.GetY(1);

            bool edgeSignal0 = px0 < _edgeSlop || py0 < _edgeSlop || px0 > width || py0 > height;
            bool edgeSignal1 = px1 < _edgeSlop || py1 < _edgeSlop || px1 > width || py1 > height;

            return edgeSignal0 || edgeSignal1;
        }

        /// <summary>
        /// Callbacks receive the detector so they can read Rotation.
        /// </summary>
        public interface IOnRotateGestureListener
        {
            bool OnRotate(RotateGestureDetector detector);

            bool OnRotateBegin(RotateGestureDetector detector);

            void OnRotateEnd(RotateGestureDetector detector);
        }
    }
}
