/*
 * Builds an Android callout view from a CalloutDefinition, with an optional icon on the left, a
 * vertical stack of title and detail text to its right, and an optional button image to the right
 * of that, all centred vertically. Initialize reserves a width for each image before it loads. The
 * image loads finish in continuations that set the bitmap and re-run Measure with the last saved
 * measure specs if the reserved width changed. OnMeasure subtracts the reserved widths and the
 * view's padding from the offered width and caps both text views to what remains, so long text is
 * cut off instead of pushing the images aside.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace Esri.ArcGISRuntime.UI.Controls
{
    internal class CalloutDefinitionView : RelativeLayout
    {
        #region Constructors

        /// <summary>
        /// The definition is stored before Initialize runs, because Initialize reads every part of
        /// the layout from it.
        /// </summary>
        public CalloutDefinitionView(Context context, CalloutDefinition calloutDefinition) : base(context)
        {
            CalloutDefinition = calloutDefinition;

            Initialize();
        }

        #endregion Constructors

        #region Properties

        public CalloutDefinition CalloutDefinition { get; private set; }

        #endregion Properties

        #region Private Helpers

        private void Initialize()
        {
            // The value 40 is multiplied by the GeoView scale factor and rounded, so a factor of
            // 2.5 gives a 100-pixel limit for both the icon and the button.
            var maxImageSize = ToScaledIntValue(40d);
            var hasImage = CalloutDefinition.Icon != null;
            // A string that is only whitespace counts as absent, which matches the checks that
            // decide whether the title and detail views are created.
            var hasText = !string.IsNullOrWhiteSpace(CalloutDefinition.Text) || !string.IsNullOrWhiteSpace(CalloutDefinition.DetailText);
            var hasButtonImage = CalloutDefinition.ButtonImage != null;
            // A MaxWidth that is NaN, zero or negative leaves the width as WrapContent; otherwise
            // it is truncated, so 250.7 becomes 250.
            int maxWidth = LayoutParams.WrapContent;
            if (!double.IsNaN(CalloutDefinition.MaxWidth) && CalloutDefinition.MaxWidth > 0.0)
            {
                maxWidth = (int)CalloutDefinition.MaxWidth;
            }
            // Initialize the layout params
            LayoutParameters = new RelativeLayout.LayoutParams(maxWidth, LayoutParams.WrapContent);

            // Create the icon view and add it
            ImageView icon = new ImageView(Context)
            {
                Id = 1,
                Visibility = ViewStates.Gone
            };
            // The icon view is added even when there is no image and is kept Gone, so the text
            // layout's RightOf rule always has a view with id 1 to refer to.
            var iconLayoutParams = new LayoutParams(maxImageSize, maxImageSize);
            iconLayoutParams.AddRule(LayoutRules.AlignParentLeft);
            iconLayoutParams.AddRule(LayoutRules.CenterVertical);
            icon.LayoutParameters = iconLayoutParams;

            // The load continuation runs only if ToImageSourceAsync completes successfully, and it
            // runs on the synchronization context that is current while Initialize runs. A failed
            // or cancelled load leaves the icon without a bitmap.
            if (hasImage)
            {
                icon.Visibility = ViewStates.Visible;

                icon.SetBackgroundColor(Color.Transparent);

                // Add padding to icon if we have additional elements
                if (hasText || hasButtonImage) icon.SetPadding(0, 0, ToScaledIntValue(6), 0);

                // The reserved width is the icon width capped at maxImageSize, plus padding. For
                // example, an icon 60 wide with a limit of 40 and 6 pixels of right padding
                // reserves 46.
                _iconWidth = (CalloutDefinition.Icon.Width > maxImageSize ? maxImageSize : (int)CalloutDefinition.Icon.Width)
                             + icon.PaddingLeft + icon.PaddingRight;

                // Listen for the icon to load to ensure it's resized correctly
                CalloutDefinition.Icon.ToImageSourceAsync().ContinueWith(t =>
                    {
                        // Set the bitmap as the icon background
                        icon.SetImageBitmap(t.Result);

                        // If either dimension exceeds the limit, the view is capped and
                        // CenterInside scales the bitmap down while keeping its aspect ratio.
                        if (CalloutDefinition.Icon.Width > maxImageSize || CalloutDefinition.Icon.Height > maxImageSize)
                        {
                            icon.SetMaxWidth(maxImageSize);
                            icon.SetMaxHeight(maxImageSize);
                            icon.SetScaleType(ImageView.ScaleType.CenterInside);
                        }

                        var newIconWidth = (CalloutDefinition.Icon.Width > maxImageSize ? maxImageSize : (int)CalloutDefinition.Icon.Width)
                                         + icon.PaddingLeft + icon.PaddingRight;
                        if (newIconWidth != _iconWidth)
                        {
                            _iconWidth = newIconWidth;
                            // Re-measuring with the specs saved by the last OnMeasure recomputes
                            // the text max widths against the new reserved width.
                            Measure(_lastWidthMeasureSpec, _lastHeightMeasureSpec);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
            }
            AddView(icon);

            // Create the text view and add it
            LinearLayout layout = new LinearLayout(Context)
            {
                Id = 2,
                Orientation = Android.Widget.Orientation.Vertical
            };
            var layoutParams = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            // The text stack is placed right of the icon view by its id of 1.
            layoutParams.AddRule(LayoutRules.RightOf, 1);
            layoutParams.AddRule(LayoutRules.CenterVertical);
            layout.LayoutParameters = layoutParams;

            if (!string.IsNullOrWhiteSpace(CalloutDefinition.Text))
            {
                _title = new TextView(Context)
                {
                    LayoutParameters = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent),
                    Text = CalloutDefinition.Text,
                    Ellipsize = TextUtils.TruncateAt.End
                };
                _title.SetTextColor(Color.Black);
                _title.SetTextSize(Android.Util.ComplexUnitType.Sp, (float)18);
                _title.Ellipsize = TextUtils.TruncateAt.End;
                _title.SetHorizontallyScrolling(false);
                // A single line combined with the end ellipsis truncates the title at the max
                // width that OnMeasure sets.
                _title.SetSingleLine();

                layout.AddView(_title);
            }

            if (!string.IsNullOrWhiteSpace(CalloutDefinition.DetailText))
            {
                _detail = new TextView(Context)
                {
                    LayoutParameters = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent),
                    Text = CalloutDefinition.DetailText
                };
                _detail.SetTextColor(Color.Black);
                _detail.SetTextSize(Android.Util.ComplexUnitType.Sp, (float)14);
                _detail.Ellipsize = TextUtils.TruncateAt.End;
                _detail.SetHorizontallyScrolling(false);
                // Detail text wraps to at most five lines, and anything beyond that is cut off
                // with an ellipsis.
                _detail.SetMaxLines(5);

                layout.AddView(_detail);
            }

            AddView(layout);

            if (hasButtonImage)
            {
                ImageView button = new ImageView(Context);
                var buttonLayoutParams = new LayoutParams(maxImageSize, maxImageSize);
                // The button has no id of its own and is placed right of the text stack, which has
                // id 2.
                buttonLayoutParams.AddRule(LayoutRules.RightOf, 2);
                buttonLayoutParams.AddRule(LayoutRules.CenterVertical);
                button.LayoutParameters = buttonLayoutParams;

                // The left gap only appears when text sits before the button.
                if (hasText) button.SetPadding(ToScaledIntValue(6), 0, 0, 0);

                _buttonWidth = (CalloutDefinition.ButtonImage.Width > maxImageSize ? maxImageSize : (int)CalloutDefinition.ButtonImage.Width)
                               + button.PaddingLeft + button.PaddingRight;

                // Get the button image
                CalloutDefinition.ButtonImage.ToImageSourceAsync().ContinueWith(t =>
                {
                    // Set transparent background and image
                    button.SetBackgroundColor(Color.Transparent);
                    button.SetImageBitmap(t.Result);

                    // Size as needed
                    if (CalloutDefinition.ButtonImage.Width > maxImageSize || CalloutDefinition.ButtonImage.Height > maxImageSize)
                    {
                        button.SetMaxWidth(maxImageSize);
                        button.SetMaxHeight(maxImageSize);
                        button.SetScaleType(ImageView.ScaleType.CenterInside);
                    }

                    // Add button click callback
                    var del = CalloutDefinition.OnButtonClick;
                    // The click handler is attached only after the image loads, and only if
                    // OnButtonClick was set at that moment. It passes the definition's Tag.
                    if (del != null) button.Click += (s, e) => { del(CalloutDefinition.Tag); };

                    var newButtonWidth = (CalloutDefinition.ButtonImage.Width > maxImageSize ? maxImageSize : (int)CalloutDefinition.ButtonImage.Width)
                                       + button.PaddingLeft + button.PaddingRight;
                    if (newButtonWidth != _buttonWidth)
                    {
                        _buttonWidth = newButtonWidth;
                        Measure(_lastWidthMeasureSpec, _lastHeightMeasureSpec);
                    }
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
                // The button is added right away, so it takes part in layout before its bitmap
                // arrives.
                AddView(button);
            }
        }

        /// <summary>
        /// Converts a size in unscaled units to whole pixels using the GeoView scale factor,
        /// rounding to the nearest integer.
        /// </summary>
        private int ToScaledIntValue(double value)
        {
            return (int)Math.Round(value * GeoView.GetScaleFactor());
        }

        // We need to override the OnMeasure in case our constraints result in text wrapping. The view would not update if we didn't call this.
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // The text space is the offered width minus both reserved image widths and the
            // padding. For example, 300 − 46 − 46 − 0 − 0 gives 208.
            var totalSize = MeasureSpec.GetSize(widthMeasureSpec) - _iconWidth - _buttonWidth - PaddingLeft - PaddingRight;
            // Update maximum size available for the text
            _title?.SetMaxWidth(totalSize);
            _detail?.SetMaxWidth(totalSize);

            // Call base OnMeasure
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);

            // Save the measure specs
            _lastWidthMeasureSpec = widthMeasureSpec;
            // The specs are kept so the image-load continuations can repeat this measure pass.
            _lastHeightMeasureSpec = heightMeasureSpec;
        }

        /// <summary>
        /// The width reserved for the icon, including padding, which OnMeasure subtracts from the
        /// text space.
        /// </summary>
        private int _iconWidth;
        private int _buttonWidth;
        /// <summary>
        /// These hold the last measure specs and stay 0 until the first OnMeasure call.
        /// </summary>
        private int _lastWidthMeasureSpec;
        private int _lastHeightMeasureSpec;
        /// <summary>
        /// These remain null when their text is absent, which is why OnMeasure uses
        /// null-conditional calls.
        /// </summary>
        private TextView _title;
        private TextView _detail;

        #endregion Private Helpers
    }
}
