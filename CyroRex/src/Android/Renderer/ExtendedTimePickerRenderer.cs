/*
 * Android renderer for ExtendedTimePicker. It puts the element's EmptyStateText in the native
 * control while NullableTime has no value, and checks again whenever NullableTime or
 * EmptyStateText changes.
 */
using System.ComponentModel;
using CyroRex.Components;
using CyroRex.Android.Renderer;
using Xamarin.Forms.Platform.Android;

using TimePickerRenderer = Xamarin.Forms.Platform.Android.TimePickerRenderer;
using XFTimePicker = Xamarin.Forms.TimePicker;
using Android.Content;

[assembly: ExportRenderer(typeof(ExtendedTimePicker), typeof(ExtendedTimePickerRenderer))]
namespace CyroRex.Android.Renderer
{
    public class ExtendedTimePickerRenderer : TimePickerRenderer
    {
        public ExtendedTimePickerRenderer(Context context) : base (context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<XFTimePicker> e)
        {
            base.OnElementChanged(e);

            // Runs on every element change. When the element is not an ExtendedTimePicker,
            // including when it is null, TryShowEmptyState does nothing.
            TryShowEmptyState();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Other property changes leave the text to the base renderer.
            if (e.PropertyName == ExtendedTimePicker.NullableTimeProperty.PropertyName || 
                e.PropertyName == ExtendedTimePicker.EmptyStateTextProperty.PropertyName)
            {
                TryShowEmptyState();
            }
        }

        private void TryShowEmptyState()
        {
            var extendedTimePicker = Element as ExtendedTimePicker;

            if (extendedTimePicker != null)
            {
                // A set time writes nothing, so the base renderer's formatted time stays.
                if (!extendedTimePicker.NullableTime.HasValue)
                {
                    Control.Text = extendedTimePicker.EmptyStateText;
                }
            }
        }
    }
}
