/*
 * Numeric up/down control: a text entry with a decrease frame and an increase frame, bounded by
 * MinimumValue and MaximumValue. All three values are bindable properties, and their change
 * callbacks enable or grey out the step frames. The step handlers move StepperValue by 1 or 0.1,
 * and the entry's Completed handler clamps typed numbers into range. Setting StepperValue also
 * rewrites the entry text, so taps, typing and bindings all show the same number.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EFStepper : Grid
    {
        #region Member variables

        #endregion

        #region Constructor(s)

        public EFStepper()
        {
            InitializeComponent();
        }

        #endregion

        #region Public Methods/Properties
        /// <summary>
        /// When true, the frames step by 0.1 instead of 1. Typed decimals are accepted either way.
        /// </summary>
        public bool AllowDecimals { get; set; }
        /// <summary>
        /// Writing this property stores the bindable value and also rewrites the entry text, so
        /// values from bindings and from taps both reach the entry.
        /// </summary>
        public double StepperValue
        {
            set
            {
                SetValue(StepperValueProperty, value);
                entryStepperValue.Text = value.ToString();
            }
            get { return (double)GetValue(StepperValueProperty); }
        }

        public double MinimumValue
        {
            set { SetValue(MinimumValueProperty, value); }
            get { return (double)GetValue(MinimumValueProperty); }
        }

        public double MaximumValue
        {
            set { SetValue(MaximumValueProperty, value); }
            get { return (double)GetValue(MaximumValueProperty); }
        }
        #endregion

        #region Public Events


        #endregion

        #region Public Static BindableProperties

        /// <summary>
        /// All three properties default to 0.0. Each change callback reruns SetStepperIsEnabled, so
        /// the frames follow the latest value and bounds.
        /// </summary>
        public static readonly BindableProperty StepperValueProperty = BindableProperty.Create("StepperValue", typeof(double), typeof(EFStepper), 0.0, BindingMode.OneWay, null, HandleStepperValueChanged);
        public static readonly BindableProperty MinimumValueProperty = BindableProperty.Create("MinimumValue", typeof(double), typeof(EFStepper), 0.0, BindingMode.OneWay, null, HandleMinimumValueChanged);
        public static readonly BindableProperty MaximumValueProperty = BindableProperty.Create("MaximumValue", typeof(double), typeof(EFStepper), 0.0, BindingMode.OneWay, null, HandleMaximumValueChanged);
       
        private static void HandleStepperValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFStepper efs = (EFStepper)bindable;
            efs.StepperValue = (double)newValue;
            SetStepperIsEnabled(efs);
        }

        private static void HandleMinimumValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFStepper efs = (EFStepper)bindable;
            efs.MinimumValue = (double)newValue;
            SetStepperIsEnabled(efs);
        }
        private static void HandleMaximumValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFStepper efs = (EFStepper)bindable;
            efs.MaximumValue = (double)newValue;
            SetStepperIsEnabled(efs);
        }

        /// <summary>
        /// A frame is enabled only while the value is strictly inside the bound on its side. With a
        /// range of 0..5 and a value of 5, decrease is on and increase is off. Enabled labels turn
        /// black and disabled ones white.
        /// </summary>
        private static void SetStepperIsEnabled(EFStepper efs)
        {
            efs.frmDecrease.IsEnabled = efs.StepperValue > efs.MinimumValue;
            efs.frmIncrease.IsEnabled = efs.StepperValue < efs.MaximumValue;

            efs.lblDecrease.TextColor = ((efs.frmDecrease.IsEnabled == true) ? Color.Black : Color.White);
            efs.lblIncrease.TextColor = ((efs.frmIncrease.IsEnabled == true) ? Color.Black : Color.White);
        }


        private void DecreaseValue(object sender, EventArgs args)
        {
            if (this.AllowDecimals)
            {
                // Stepping through decimal keeps tenths exact: 0.3 − 0.1 in double arithmetic
                // gives 0.19999999999999998, while this gives 0.2. A step that would pass the
                // minimum is dropped rather than clamped, so a value of 0.05 with a minimum of 0
                // stays at 0.05.
                double updtdVal = Decimal.ToDouble(Decimal.Subtract(Convert.ToDecimal(this.StepperValue), 0.1m));
                if (updtdVal >= this.MinimumValue)
                {
                    this.StepperValue = updtdVal;
                }
            }
            else
            {
                // Integer steps check the stepped value, so a value of 0.5 above a minimum of 0
                // stays at 0.5.
                if (this.StepperValue - 1 >= this.MinimumValue)
                {
                    this.StepperValue = this.StepperValue - 1;
                }
            }
        }

        private void IncreaseValue(object sender, EventArgs args)
        {
            if (this.AllowDecimals)
            {
                double updtdVal = Decimal.ToDouble(Decimal.Add(Convert.ToDecimal(this.StepperValue), 0.1m));
                if (updtdVal <= this.MaximumValue)
                {
                    this.StepperValue = updtdVal;
                }
            }
            else
            {
                // As with decreasing, an increment that would go past MaximumValue is ignored
                // rather than clamped.
                if (this.StepperValue + 1 <= this.MaximumValue)
                {
                    this.StepperValue = this.StepperValue + 1;
                }
            }
        }

        /// <summary>
        /// Accepts digits with an optional fraction, which must have at least one digit after the
        /// point, so "12." and ".5" fail. A leading minus is allowed only when MinimumValue is
        /// negative. Null or empty text returns false.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            Regex regex;
            if (this.MinimumValue < 0)
            {
                regex = new Regex(@"^\-?[0-9]\d*(\.\d+)?$");
            }
            else
            {
                regex = new Regex("^[0-9]\\d*(\\.\\d+)?$");
            }
            var txtIsMatch = false;
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    txtIsMatch = regex.IsMatch(text);
                    return txtIsMatch;
                }
                catch
                {
                    return txtIsMatch;
                }
            }
            return txtIsMatch;
        }

        private void entryStepperValue_Completed(object sender, EventArgs e)
        {
            var entryCtrl = (Entry)sender;
            var enteredValueText = entryCtrl.Text;
            double enteredValue = 0;
            double.TryParse(enteredValueText, out enteredValue);
            // Rejected text returns before any change, leaving the typed text in the entry and
            // StepperValue unchanged.
            if (!IsTextAllowed(enteredValueText) || string.IsNullOrEmpty(enteredValueText) || enteredValueText == "-") return;
            else
            {
                // Accepted values are clamped into range and written back to both the value and
                // the entry. With a maximum of 10, typing 15 sets both to 10.
                if (enteredValue > MaximumValue)
                {
                    this.StepperValue = MaximumValue;
                    entryCtrl.Text = MaximumValue.ToString();

                }
                else if (enteredValue < MinimumValue)
                {
                    this.StepperValue = MinimumValue;
                    entryCtrl.Text = MinimumValue.ToString();
                }
                else
                {
                    this.StepperValue = enteredValue;
                    entryCtrl.Text = enteredValue.ToString();
                }
            }
        }
        #endregion
    }
}
