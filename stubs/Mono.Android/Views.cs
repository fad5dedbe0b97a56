// Stand-in for Android.Views: views and view groups keep their properties, children, measured
// sizes and frames and draw nothing; the window manager reports this host's plain screen.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 1,
        Left = 3,
        Right = 5,
        CenterVertical = 16,
        Center = 17,
        Top = 48,
        Bottom = 80
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80
    }

    public enum MeasureSpecMode
    {
        Unspecified = 0,
        Exactly = 1 << 30,
        AtMost = 2 << 30
    }

    public enum FocusSearchDirection
    {
        Backward = 1,
        Forward = 2,
        Left = 17,
        Up = 33,
        Right = 66,
        Down = 130
    }

    [Flags]
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
        Mask = 0xff
    }

    public interface IViewParent : Android.Runtime.IJavaObject
    {
    }

    public interface ISurfaceHolder : Android.Runtime.IJavaObject
    {
        void SetFormat(Android.Graphics.Format format);
    }

    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    public class Display : Java.Lang.Object
    {
        public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            var screen = Android.Util.DisplayMetrics.Screen;
            outMetrics.Density = screen.Density;
            outMetrics.WidthPixels = screen.WidthPixels;
            outMetrics.HeightPixels = screen.HeightPixels;
        }
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        internal static readonly WindowManager Instance = new WindowManager();

        public Display DefaultDisplay { get; } = new Display();
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }

        public View DecorView { get; } = new FrameDecorView();

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
            Flags = (Flags & ~mask) | (flags & mask);
        }

        sealed class FrameDecorView : ViewGroup
        {
            public FrameDecorView() : base(Android.App.Application.Context)
            {
            }
        }
    }

    public class ActionMode : Java.Lang.Object
    {
        public interface ICallback : Android.Runtime.IJavaObject
        {
        }
    }

    public class ViewConfiguration : Java.Lang.Object
    {
        public static int TapTimeout => 100;

        public static int DoubleTapTimeout => 300;

        public static int LongPressTimeout => 500;

        public int ScaledEdgeSlop => (int)(12 * Android.Util.DisplayMetrics.Screen.Density);

        public int ScaledTouchSlop => (int)(8 * Android.Util.DisplayMetrics.Screen.Density);

        public static ViewConfiguration Get(Context context)
        {
            return new ViewConfiguration();
        }
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        float[] xs;
        float[] ys;

        MotionEvent()
        {
        }

        public MotionEventActions Action { get; private set; }

        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;

        public long DownTime { get; private set; }

        public long EventTime { get; private set; }

        public int PointerCount => xs.Length;

        public float GetX() => xs[0];

        public float GetY() => ys[0];

        public float GetX(int pointerIndex) => xs[pointerIndex];

        public float GetY(int pointerIndex) => ys[pointerIndex];

        /// <summary>
        /// Gives the index as the id, so ids shift when a pointer lifts, while Android keeps each
        /// pointer's id for the whole gesture.
        /// </summary>
        public int GetPointerId(int pointerIndex) => pointerIndex;

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            return new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, xs = new[] { x }, ys = new[] { y } };
        }

        public static MotionEvent Obtain(MotionEvent other)
        {
            return new MotionEvent { DownTime = other.DownTime, EventTime = other.EventTime, Action = other.Action, xs = (float[])other.xs.Clone(), ys = (float[])other.ys.Clone() };
        }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// The attributes are ignored here, where Android reads padding, id, visibility and the
        /// like from them.
        /// </summary>
        public View(Context context, Android.Util.IAttributeSet attrs)
        {
            Context = context;
        }

        public Context Context { get; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public ViewStates Visibility { get; set; }

        public int Id { get; set; }

        public bool Clickable { get; set; }

        public Color BackgroundColor { get; private set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }

        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }

        public int Width => Right - Left;
        public int Height => Bottom - Top;

        public ViewGroup Parent { get; internal set; }

        public event EventHandler Click;

        public event EventHandler<ViewDetachedFromWindowEventArgs> ViewDetachedFromWindow;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(GetDefaultSize(0, widthMeasureSpec), GetDefaultSize(0, heightMeasureSpec));
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        public static int GetDefaultSize(int size, int measureSpec)
        {
            return MeasureSpec.GetMode(measureSpec) == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize(measureSpec);
        }

        public static int ResolveSize(int size, int measureSpec)
        {
            switch (MeasureSpec.GetMode(measureSpec))
            {
                case MeasureSpecMode.Exactly:
                    return MeasureSpec.GetSize(measureSpec);
                case MeasureSpecMode.AtMost:
                    return Math.Min(size, MeasureSpec.GetSize(measureSpec));
                default:
                    return size;
            }
        }

        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            int oldWidth = Width, oldHeight = Height;
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            // Called whenever any edge moves, even if width and height stay the same, while
            // Android calls OnSizeChanged only when the size changes.
            if (changed)
                OnSizeChanged(Width, Height, oldWidth, oldHeight);
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        bool layoutRequested;

        /// <summary>
        /// Measures and lays the view out again in its frame on the main looper, as the view root's
        /// next traversal would; a view not yet laid out waits for its first layout.
        /// </summary>
        public void RequestLayout()
        {
            if (layoutRequested || Width <= 0 || Height <= 0)
                return;
            layoutRequested = true;
            // Only this view is measured and laid out again in its own frame, while Android also
            // asks its parents to lay out.
            new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() =>
            {
                layoutRequested = false;
                Measure(MeasureSpec.MakeMeasureSpec(Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(Height, MeasureSpecMode.Exactly));
                Layout(Left, Top, Right, Bottom);
            });
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            // A clickable view clicks on any Up here, while Android clicks only when the press
            // ends inside the view and no long press has fired.
            if (!Clickable)
                return false;
            if (e.ActionMasked == MotionEventActions.Up)
                PerformClick();
            return true;
        }

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        /// <summary>
        /// A new token on every call, so two reads never compare equal, and any view with a parent
        /// has one, while Android gives one shared token to all views attached to a window and null
        /// to detached ones.
        /// </summary>
        public Android.OS.IBinder WindowToken => Parent == null ? null : new WindowBinder();

        sealed class WindowBinder : Java.Lang.Object, Android.OS.IBinder
        {
        }

        /// <summary>No view takes the focus on this host (nothing asks for it), so there is none to clear.</summary>
        public void ClearFocus()
        {
        }

        public View FindFocus()
        {
            return null;
        }

        protected virtual void OnDetachedFromWindow()
        {
            // The event is raised from the overridable method, so a subclass that overrides it
            // without calling base suppresses the event, while Android raises it from its own
            // detach step.
            ViewDetachedFromWindow?.Invoke(this, new ViewDetachedFromWindowEventArgs(this));
        }

        internal void DetachedFromWindow()
        {
            OnDetachedFromWindow();
        }

        public sealed class ViewDetachedFromWindowEventArgs : EventArgs
        {
            public ViewDetachedFromWindowEventArgs(View detachedView)
            {
                DetachedView = detachedView;
            }

            public View DetachedView { get; }
        }

        public static class MeasureSpec
        {
            const int ModeMask = 3 << 30;

            public static int MakeMeasureSpec(int size, MeasureSpecMode mode)
            {
                return (size & ~ModeMask) | ((int)mode & ModeMask);
            }

            public static int GetSize(int measureSpec)
            {
                return measureSpec & ~ModeMask;
            }

            public static MeasureSpecMode GetMode(int measureSpec)
            {
                return (MeasureSpecMode)(measureSpec & ModeMask);
            }
        }
    }

    public abstract class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        protected ViewGroup(Context context) : base(context)
        {
        }

        protected ViewGroup(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs)
        {
        }

        internal IReadOnlyList<View> Children => children;

        public virtual int ChildCount => children.Count;

        public virtual View FocusedChild => null;

        public virtual void AddView(View child)
        {
            Add(child, -1, child.LayoutParameters);
        }

        public virtual void AddView(View child, int index)
        {
            Add(child, index, child.LayoutParameters);
        }

        public virtual void AddView(View child, int width, int height)
        {
            Add(child, -1, new LayoutParams(width, height));
        }

        public virtual void AddView(View child, LayoutParams @params)
        {
            Add(child, -1, @params);
        }

        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            Add(child, index, @params);
        }

        void Add(View child, int index, LayoutParams @params)
        {
            if (child.Parent != null)
                throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.LayoutParameters = @params ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            child.Parent = this;
            children.Insert(index < 0 ? children.Count : index, child);
            RequestLayout();
        }

        public virtual View GetChildAt(int index)
        {
            return index >= 0 && index < children.Count ? children[index] : null;
        }

        public virtual int IndexOfChild(View child)
        {
            return children.IndexOf(child);
        }

        public virtual void RemoveView(View view)
        {
            Remove(children.IndexOf(view), 1);
        }

        public virtual void RemoveViewAt(int index)
        {
            Remove(index, 1);
        }

        public virtual void RemoveViews(int start, int count)
        {
            Remove(start, count);
        }

        public virtual void RemoveAllViews()
        {
            Remove(0, children.Count);
        }

        public virtual void RemoveAllViewsInLayout()
        {
            Remove(0, children.Count);
        }

        public virtual void RemoveViewInLayout(View view)
        {
            Remove(children.IndexOf(view), 1);
        }

        public virtual void RemoveViewsInLayout(int start, int count)
        {
            Remove(start, count);
        }

        void Remove(int start, int count)
        {
            if (start < 0)
                return;
            for (int i = 0; i < count && start < children.Count; i++)
            {
                var child = children[start];
                children.RemoveAt(start);
                child.Parent = null;
                // Only the removed child is told here, while Android passes the detach down to all
                // of its descendants.
                child.DetachedFromWindow();
            }
            // Runs for every removal, including the in-layout variants, which on Android do not
            // request a layout.
            RequestLayout();
        }

        public virtual void BringChildToFront(View child)
        {
            // No layout is requested after the reorder, unlike Android's BringChildToFront.
            if (children.Remove(child))
                children.Add(child);
        }

        public virtual void UpdateViewLayout(View view, LayoutParams @params)
        {
            // The params are neither checked nor followed by a layout here, where Android rejects
            // unsuitable params and lays the view out again.
            view.LayoutParameters = @params;
        }

        protected void MeasureChild(View child, int parentWidthMeasureSpec, int parentHeightMeasureSpec)
        {
            var lp = child.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            child.Measure(GetChildMeasureSpec(parentWidthMeasureSpec, PaddingLeft + PaddingRight, lp.Width),
                GetChildMeasureSpec(parentHeightMeasureSpec, PaddingTop + PaddingBottom, lp.Height));
        }

        public static int GetChildMeasureSpec(int spec, int padding, int childDimension)
        {
            int size = Math.Max(0, MeasureSpec.GetSize(spec) - padding);
            if (childDimension >= 0)
                return MeasureSpec.MakeMeasureSpec(childDimension, MeasureSpecMode.Exactly);
            var mode = MeasureSpec.GetMode(spec);
            if (mode == MeasureSpecMode.Unspecified)
                return MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
            return MeasureSpec.MakeMeasureSpec(size, childDimension == LayoutParams.MatchParent ? mode : MeasureSpecMode.AtMost);
        }

        // Focus, accessibility, drawable-state and transition hooks of the view tree: this host
        // has no input focus chain, accessibility service or animations, so they do nothing.
        public virtual void AddChildrenForAccessibility(IList<View> outChildren) { }
        public virtual void RequestChildFocus(View child, View focused) { }
        public virtual bool RequestChildRectangleOnScreen(View child, Rect rectangle, bool immediate) => false;
        public virtual void ClearChildFocus(View child) { }
        public virtual void ClearDisappearingChildren() { }
        public virtual bool AddStatesFromChildren() => false;
        public virtual void ChildDrawableStateChanged(View child) { }
        public virtual bool GetChildVisibleRect(View child, Rect r, Point offset) => child.Visibility == ViewStates.Visible;
        public virtual void SetAddStatesFromChildren(bool addsStates) { }
        public virtual void SetClipChildren(bool clipChildren) { }
        public virtual bool ShouldDelayChildPressedState() => true;
        public virtual bool ShowContextMenuForChild(View originalView) => false;
        public virtual ActionMode StartActionModeForChild(View originalView, ActionMode.ICallback callback) => null;
        public virtual void FocusableViewAvailable(View v) { }
        public virtual void RequestTransparentRegion(View child) { }
        public virtual bool RequestSendAccessibilityEvent(View child, Accessibility.AccessibilityEvent e) => false;
        public virtual void RecomputeViewAttributes(View child) { }
        public virtual bool OnRequestSendAccessibilityEvent(View child, Accessibility.AccessibilityEvent e) => false;
        public virtual void EndViewTransition(View view) { }
        public virtual void StartViewTransition(View view) { }
        public virtual View FocusSearch(View focused, [Android.Runtime.GeneratedEnum] FocusSearchDirection direction) => null;
        public virtual IViewParent InvalidateChildInParent(int[] location, Rect dirty) => Parent;

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }
    }
}

namespace Android.Views.Accessibility
{
    public class AccessibilityEvent : Java.Lang.Object
    {
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1
    }

    /// <summary>The soft keyboard: this host has none showing, so hiding it only reports whether a window was named.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Instance = new InputMethodManager();

        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            return windowToken != null;
        }
    }
}
