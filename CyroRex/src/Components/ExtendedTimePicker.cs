/*
 * Wraps a TimePicker so that a nullable time can be bound while the inherited Time always holds a
 * concrete value to display. NullableTime is the two-way bound value, and OnPropertyChanged copies
 * it into Time. User edits to Time flow back into NullableTime. UpdateTime runs when NullableTime
 * is set or the binding context changes, and puts TimeProperty's default into Time when
 * NullableTime is null. While it does so, _settingDefaultTime is raised so that this placeholder
 * is not copied back as a real value.
 */
using System;
using Xamarin.Forms;

namespace CyroRex.Components
{
    public class ExtendedTimePicker : TimePicker
    {
        public static readonly BindableProperty NullableTimeProperty =
            BindableProperty.Create(propertyName: "NullableTime",
                returnType: typeof(TimeSpan?),
                declaringType: typeof(ExtendedTimePicker), defaultValue: null, defaultBindingMode: BindingMode.TwoWay);

        public TimeSpan? NullableTime
        {
            get => (TimeSpan?)GetValue(NullableTimeProperty);
            set
            {
                // An equal value is ignored, so neither SetValue nor UpdateTime runs.
                if (value != NullableTime)
                {
                    SetValue(NullableTimeProperty, value);
                    UpdateTime();
                }
            }
        }

        public static readonly BindableProperty EmptyStateTextProperty =
            BindableProperty.Create(propertyName: "EmptyStateText",
                returnType: typeof(string),
                declaringType: typeof(ExtendedTimePicker), defaultValue: string.Empty);

        public string EmptyStateText
        {
            get => (string)GetValue(EmptyStateTextProperty);
            set => SetValue(EmptyStateTextProperty, value);
        }

        /// <summary>
        /// Skips the first Time notification, so the initial Time is never copied into
        /// NullableTime.
        /// </summary>
        bool _firstTime = true;

        /// <summary>
        /// Set while Time is given the default for a null NullableTime, so that change is not copied back.
        /// </summary>
        bool _settingDefaultTime;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            UpdateTime();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == IsFocusedProperty.PropertyName)
            {
                if (IsFocused)
                {
                    if (!NullableTime.HasValue)
                    {
                        // No guard is raised here, so if this actually changes Time, the Time
                        // branch below copies the default into NullableTime (unless it is the
                        // first notification).
                        Time = (TimeSpan)TimeProperty.DefaultValue;
                    }
                }
                else
                {
                    // Raising the Time notification by hand when focus is lost runs the Time
                    // branch below. This copies the shown time into NullableTime even when Time
                    // itself did not change.
                    OnPropertyChanged(TimeProperty.PropertyName);
                }
            }

            if (propertyName == TimeProperty.PropertyName)
            {
                if (!_firstTime && !_settingDefaultTime)
                {
                    NullableTime = Time;
                }

                _firstTime = false;
            }

            if (propertyName == NullableTimeProperty.PropertyName)
            {
                // A null NullableTime leaves Time untouched here; UpdateTime is what fills in the
                // default.
                if (NullableTime.HasValue)
                {
                    Time = NullableTime.Value;
                }
            }
        }

        void UpdateTime()
        {
            if (NullableTime.HasValue)
            {
                Time = NullableTime.Value;
            }
            else
            {
                _settingDefaultTime = true;
                Time = (TimeSpan)TimeProperty.DefaultValue;
                _settingDefaultTime = false;
            }
        }
    }
}
