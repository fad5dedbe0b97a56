/*
 * Android renderer for ExtendedDatePicker. It shows EmptyStateText instead of a date while
 * NullableDate has no value. When the user focuses a picker that is empty or holds 1 January 1900,
 * it fills in the current date. The Focused handler is added when an element is attached and
 * removed on dispose, and the empty state is checked again whenever NullableDate or EmptyStateText
 * changes.
 */
using System;
using System.ComponentModel;
using CyroRex.Components;
using CyroRex.Android.Renderer;
using Android.Content;
using Xamarin.Forms.Platform.Android;

using AndroidDatePickerRenderer = Xamarin.Forms.Platform.Android.DatePickerRenderer;
using AndroidView = Android.Views.View;
using XFDatePicker = Xamarin.Forms.DatePicker;

[assembly: ExportRenderer(typeof(ExtendedDatePicker), typeof(ExtendedDatePickerRenderer))]
namespace CyroRex.Android.Renderer
{
    public class ExtendedDatePickerRenderer : AndroidDatePickerRenderer
    {
        public ExtendedDatePickerRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<XFDatePicker> e)
        {
            base.OnElementChanged(e);

            // Nothing is subscribed when the renderer has been detached from its element.
            if (Element == null)
            {
                return;
            }

            Element.Focused += Element_Focused;
            TryShowEmptyState();
        }

        protected override void Dispose(bool disposing)
        {
            Element.Focused -= Element_Focused;

            base.Dispose(disposing);
        }

        private void Element_Focused(object sender, Xamarin.Forms.FocusEventArgs e)
        {
            if (e.IsFocused)
            {
                var d = (Element as ExtendedDatePicker);
                // A stored date of 1 January 1900 counts as no date when the picker gains focus.
                DateTime emptyDatetime = new DateTime(1900, 01, 01);

                if (d.NullableDate == null || d.NullableDate == emptyDatetime)
                {
                    d.NullableDate = DateTime.Now;
                }
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only these two properties can change whether or what empty-state text is shown.
            if (e.PropertyName == ExtendedDatePicker.NullableDateProperty.PropertyName || 
                e.PropertyName == ExtendedDatePicker.EmptyStateTextProperty.PropertyName)
            {
                TryShowEmptyState();
            }
        }

        private void TryShowEmptyState()
        {
            var extendedDatePicker = Element as ExtendedDatePicker;

            if (extendedDatePicker != null)
            {
                if (!extendedDatePicker.NullableDate.HasValue)
                {
                    // When a date is present nothing is written here, so the text the base
                    // renderer set stays.
                    Control.Text = extendedDatePicker.EmptyStateText;
                }
            }
        }
    }
}
