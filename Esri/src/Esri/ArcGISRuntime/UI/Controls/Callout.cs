/*
 * Holds at most one content view and lays itself out over the geo view at the anchor's screen
 * point. It starts Gone. UpdateVisibility shows it only when there is content and the anchor is
 * not NotOnScreen. Update measures the content within the available size and sizes the group to
 * match.
 */
using System.Drawing;
using Android.Content;
using Android.Views;
using Esri.ArcGISRuntime.Geometry;
using PointF = Android.Graphics.PointF;

namespace Esri.ArcGISRuntime.UI.Controls
{
    /// <summary>
    /// The view group a geo view shows its callout in: it holds the content and places it above
    /// its anchor's screen point, moved by the leader offset.
    /// </summary>
    internal class Callout : ViewGroup
    {
        private View _content;

        public Callout(Context context) : base(context)
        {
            Visibility = ViewStates.Gone;
        }

        public View Content
        {
            get { return _content; }
            set
            {
                // Removing the previous child keeps only the current content attached.
                if (_content != null)
                    RemoveView(_content);
                _content = value;
                if (value != null)
                    AddView(value);
            }
        }

        public float LeaderOffsetX { get; set; }

        public float LeaderOffsetY { get; set; }

        public MapPoint AnchorLocation { get; set; }

        public CalloutStyle CalloutStyle { get; set; } = new CalloutStyle();

        public void UpdateVisibility(LocationVisibility visibility)
        {
            Visibility = _content != null && visibility != LocationVisibility.NotOnScreen ? ViewStates.Visible : ViewStates.Gone;
        }

        public void Update(Size viewSize, Size availableSize, PointF location, bool animate)
        {
            if (_content == null)
                return;
            _content.Measure(MeasureSpec.MakeMeasureSpec(availableSize.Width, MeasureSpecMode.AtMost), MeasureSpec.MakeMeasureSpec(availableSize.Height, MeasureSpecMode.AtMost));
            int width = _content.MeasuredWidth, height = _content.MeasuredHeight;
            // Location (500,400), offsets (0,10) and content 200 by 80 give left 400 and top 310.
            // The content is centred on the point, with its bottom edge 10 above it.
            int left = (int)(location.X + LeaderOffsetX - width / 2f);
            int top = (int)(location.Y - LeaderOffsetY - height);
            Layout(left, top, left + width, top + height);
            _content.Layout(0, 0, width, height);
        }
    }
}
