using System;
using Xamarin.Forms;

namespace CyroRex.Components
{
    /// <summary>
    /// Date picker whose bound value may be null; NullableDate is the two-way bound value and Date
    /// mirrors it for display. With no value Date holds the minimum date, which callers read as
    /// unset.
    /// </summary>
    public class ExtendedDatePicker : DatePicker
    {
        public static readonly BindableProperty NullableDateProperty =
            BindableProperty.Create(propertyName: "NullableDate",
                returnType: typeof(DateTime?),
                declaringType: typeof(ExtendedDatePicker), defaultValue: null, defaultBindingMode: BindingMode.TwoWay);

        public DateTime? NullableDate
        {
            get => (DateTime?)GetValue(NullableDateProperty);
            set
            {
                if (value != NullableDate)
                {
                    SetValue(NullableDateProperty, value);
                    UpdateDate();
                }
            }
        }

        public static readonly BindableProperty EmptyStateTextProperty =
            BindableProperty.Create(propertyName: "EmptyStateText",
                returnType: typeof(string),
                declaringType: typeof(ExtendedDatePicker), defaultValue: string.Empty);

        public string EmptyStateText
        {
            get => (string)GetValue(EmptyStateTextProperty);
            set => SetValue(EmptyStateTextProperty, value);
        }

        /// <summary>
        /// Skips the first Date change so the initial Date assignment does not overwrite a null
        /// NullableDate.
        /// </summary>
        bool _firstTime = true;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            UpdateDate();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == DateProperty.PropertyName)
            {
                if (!_firstTime)
                {
                    NullableDate = Date;
                }

                _firstTime = false;
            }

            if (propertyName == NullableDateProperty.PropertyName)
            {
                if (NullableDate.HasValue)
                {
                    Date = NullableDate.Value;
                }
            }
        }

        void UpdateDate()
        {
            if (NullableDate.HasValue)
            {
                Date = NullableDate.Value;
            }
            else
            {
                Date = (DateTime)MinimumDateProperty.DefaultValue;
            }
        }
    }
}
