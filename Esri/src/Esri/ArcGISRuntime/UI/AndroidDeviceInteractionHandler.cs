/*
 * Follows one touch gesture at a time, from Down to Up or Cancel, in shared fields and reports it
 * to the geo view. Every event first reaches the rotate and two-finger-tap detectors, whose
 * callbacks add to _rotation, which is handed over at the next Move, or report a two-finger tap.
 * The _gesture counter numbers gestures so the hold check posted at Down acts only while that same
 * gesture is still unmoved and single-finger; Up, Cancel and CancelFlick advance it. At Up a hold
 * ends, a moved or two-finger gesture completes after one flick delta if it is fast, and anything
 * else is a tap or double tap.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Esri.ArcGISRuntime.UI.Controls;

namespace Esri.ArcGISRuntime.UI
{
    /// <summary>
    /// Reads a touch screen's motion events into the geo view's gestures: tap, double tap, hold,
    /// one-finger pan and flick, two-finger pan, pinch and rotate, and two-finger tap.
    /// </summary>
    internal class AndroidDeviceInteractionHandler : UserInteractionHandler, RotateGestureDetector.IOnRotateGestureListener, TwoFingerTapDetector.ITwoFingerTapListener
    {
        /// <summary>A pan that ends faster than this, in pixels a second, is a flick.</summary>
        private const double FlickVelocity = 1000;

        private readonly GeoView _geoView;
        private readonly RotateGestureDetector _rotateDetector;
        private readonly TwoFingerTapDetector _twoFingerTapDetector;
        private readonly Handler _handler;
        private readonly float _touchSlop;
        /// <summary>
        /// Where the gesture went down; the origin of every manipulation delta and of the hold.
        /// </summary>
        private PointF _down;
        /// <summary>
        /// Previous reported point, with _lastTime in milliseconds, from which each Move's deltas
        /// and velocity are taken.
        /// </summary>
        private PointF _last;
        private long _lastTime;
        private double _velocityX;
        private double _velocityY;
        /// <summary>
        /// Distance between the first two fingers at the last Move; 0 after a finger lifts, which
        /// makes the next scale 1.
        /// </summary>
        private double _lastSpan;
        private double _rotation;
        /// <summary>
        /// Time of the last single tap; long.MinValue means none, so the next tap cannot pair into
        /// a double tap.
        /// </summary>
        private long _lastTapTime = long.MinValue;
        private PointF _lastTap;
        private int _gesture;
        private bool _moved;
        private bool _holding;
        private bool _multiTouch;

        public AndroidDeviceInteractionHandler(GeoView geoView, Context context)
        {
            _geoView = geoView;
            _rotateDetector = new RotateGestureDetector(context, this);
            _twoFingerTapDetector = new TwoFingerTapDetector(context, this);
            _handler = new Handler(Looper.MainLooper);
            _touchSlop = ViewConfiguration.Get(context).ScaledTouchSlop;
        }

        /// <summary>
        /// False because this handler sends its own flick at Up, as one delta with the flick flag
        /// set.
        /// </summary>
        public override bool SimulatesFlick => false;

        /// <summary>A touch screen presses no keys.</summary>
        public override bool IsKeyPressed(string keyName) => false;

        public override bool IsModifierKeyPressed(string keyName) => false;

        public override void CancelFlick()
        {
            _gesture++;
        }

        private static DeviceIndependentPointingDevice Device(MotionEvent e)
        {
            return new DeviceIndependentPointingDevice(DeviceType.Touch, e.GetPointerId(0), e.PointerCount, DeviceIndependentPointingDevice.Button.None);
        }

        private static PointF Center(MotionEvent e)
        {
            // Midpoint of the first two pointers: fingers at (100,200) and (300,400) give
            // (200,300). Any further pointers are ignored.
            return e.PointerCount > 1 ? new PointF((e.GetX(0) + e.GetX(1)) / 2, (e.GetY(0) + e.GetY(1)) / 2) : new PointF(e.GetX(), e.GetY());
        }

        private static double Span(MotionEvent e)
        {
            // Fingers at (0,0) and (30,40) are 50 apart; one finger gives 0.
            return e.PointerCount > 1 ? Math.Sqrt(Math.Pow(e.GetX(1) - e.GetX(0), 2) + Math.Pow(e.GetY(1) - e.GetY(0), 2)) : 0;
        }

        public bool OnTouchEvent(MotionEvent e)
        {
            // The detectors run before the switch, so a rotation carried by this event is already
            // in _rotation when Move reads it.
            _twoFingerTapDetector.OnTouchEvent(e);
            _rotateDetector.OnTouchEvent(e);
            var point = Center(e);
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    _down = _last = point;
                    _lastTime = e.EventTime;
                    _velocityX = _velocityY = 0;
                    _moved = _holding = _multiTouch = false;
                    _geoView.OnGeoViewTouchDown();
                    _geoView.OnGeoViewPointerDown();
                    // The posted check keeps this number and runs after the long-press timeout.
                    int gesture = ++_gesture;
                    var device = Device(e);
                    _handler.PostDelayed(() =>
                    {
                        // _holding records whether the view took the hold, and that decides which
                        // path Up takes.
                        if (gesture == _gesture && !_moved && !_multiTouch)
                            _holding = _geoView.OnGeoViewHolding(_down, device);
                    }, ViewConfiguration.LongPressTimeout);
                    return true;
                case MotionEventActions.PointerDown:
                    _multiTouch = true;
                    // Restarting from the new midpoint and span keeps the first two-finger Move
                    // from jumping.
                    _last = point;
                    _lastSpan = Span(e);
                    _rotation = 0;
                    return true;
                case MotionEventActions.Move:
                    double dx = point.X - _last.X, dy = point.Y - _last.Y;
                    // Moves are ignored until a single finger leaves the slop square around _down.
                    // Once past it, the square is never checked again.
                    if (!_moved && !_multiTouch && Math.Abs(point.X - _down.X) < _touchSlop && Math.Abs(point.Y - _down.Y) < _touchSlop)
                        return true;
                    _moved = true;
                    double scale = 1;
                    if (e.PointerCount > 1)
                    {
                        double span = Span(e);
                        // A span growing from 100 to 120 gives scale 1.2. Scale stays 1 while
                        // either span is 0.
                        scale = _lastSpan > 0 && span > 0 ? span / _lastSpan : 1;
                        _lastSpan = span;
                    }
                    // The 1 ms floor avoids dividing by zero; dx 20 over 10 ms gives 2000 pixels a
                    // second.
                    long elapsed = Math.Max(1, e.EventTime - _lastTime);
                    _velocityX = dx * 1000 / elapsed;
                    _velocityY = dy * 1000 / elapsed;
                    _lastTime = e.EventTime;
                    _last = point;
                    // Rotation gathered since the last Move is passed on once and then cleared.
                    double rotation = _rotation;
                    _rotation = 0;
                    _geoView.OnGeoViewManipulationDelta(_down, point, dx, dy, scale, rotation, false, Device(e));
                    return true;
                case MotionEventActions.PointerUp:
                    _lastSpan = 0;
                    return true;
                case MotionEventActions.Up:
                    _gesture++;
                    if (_holding)
                        return _geoView.OnGeoViewHoldEnded(point, Device(e));
                    if (_moved || _multiTouch)
                    {
                        // Only single-finger gestures flick. Velocity (800,600) has speed 1000,
                        // which is not above the limit, so it gives no flick.
                        if (!_multiTouch && Math.Sqrt(_velocityX * _velocityX + _velocityY * _velocityY) > FlickVelocity)
                            _geoView.OnGeoViewManipulationDelta(_down, point, _velocityX, _velocityY, 1, 0, true, Device(e));
                        _geoView.OnGeoViewManipulationComplete(point, Device(e));
                        return true;
                    }
                    // A double tap needs the previous tap within the double-tap timeout and within
                    // 4 touch slops of this point on each axis.
                    bool doubleTap = _lastTapTime > e.EventTime - ViewConfiguration.DoubleTapTimeout && _lastTap != null
                        && Math.Abs(_lastTap.X - point.X) < 4 * _touchSlop && Math.Abs(_lastTap.Y - point.Y) < 4 * _touchSlop;
                    // A completed double tap clears the time, so a third tap starts anew.
                    _lastTapTime = doubleTap ? long.MinValue : e.EventTime;
                    _lastTap = point;
                    return doubleTap ? _geoView.OnGeoViewDoubleTapped(point, Device(e)) : _geoView.OnGeoViewTapped(point, Device(e));
                case MotionEventActions.Cancel:
                    _gesture++;
                    // A cancelled tap or hold reports nothing; only a manipulation already under
                    // way is completed.
                    if (_moved || _multiTouch)
                        _geoView.OnGeoViewManipulationComplete(point, Device(e));
                    return true;
                default:
                    return false;
            }
        }

        public bool OnRotate(RotateGestureDetector detector)
        {
            // Summed until the next Move takes it.
            _rotation += detector.Rotation;
            return true;
        }

        public bool OnRotateBegin(RotateGestureDetector detector)
        {
            return true;
        }

        public void OnRotateEnd(RotateGestureDetector detector)
        {
            _rotation = 0;
        }

        public bool OnTwoFingerTapped(PointF point)
        {
            return _geoView.OnGeoViewTwoFingerTap(point);
        }
    }
}
