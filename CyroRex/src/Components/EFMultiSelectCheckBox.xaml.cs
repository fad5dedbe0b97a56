using System;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using CyroRex.Commanding;

namespace CyroRex.Components
{
    /// <summary>
    /// Custom Control to handle the MultiselectCheckbox features.
    /// </summary>
    public partial class EFMultiSelectCheckBox : Grid
    {
        /// <summary>
        /// Multi-Select CheckBox Enabled Handler
        /// </summary>
        private ICommand CheckBoxTappedCommand
        {
            // Each get builds a new Command. The tap recognizer keeps the instance it was given in
            // the constructor.
            get
            {
                return new Command(() =>
                {
                    if (Command != null)
                    {
                        // A tap does nothing while CheckBoxEnabled is false or the bound command
                        // refuses the parameter. The control never sets Checked itself, so the
                        // bound command must do it.
                        if (Command.CanExecute(CommandParameter) && CheckBoxEnabled)
                        {
                            Command.Execute(CommandParameter);
                        }
                    }
                });
            }
        }
        /// <summary>
        /// The add image runs AddCommand whenever CanExecute allows it. CheckBoxEnabled does not
        /// affect it.
        /// </summary>
        private ICommand AddActivityCode
        {
            get
            {
                return new Command(() =>
                {
                    if (AddCommand != null)
                    {
                        if (AddCommand.CanExecute(AddCommandParameter))
                        {
                            AddCommand.Execute(AddCommandParameter);
                        }
                    }
                });
            }
        }


        /// <summary>
        /// Constructor for the control
        /// </summary>
        public EFMultiSelectCheckBox()
        {
            InitializeComponent();
            //Assign proper tap commands to tap images
            this.GestureRecognizers.Add(new TapGestureRecognizer() { Command = CheckBoxTappedCommand });
            // imgAdd exists only after InitializeComponent, so the gesture setup must come after
            // that call.
            imgAdd.GestureRecognizers.Add(new TapGestureRecognizer() { Command = AddActivityCode });
        }

        /// <summary>
        /// BindableProperty for CheckBoxText
        /// </summary>
        public static readonly BindableProperty CheckBoxTextProperty = BindableProperty.Create(
           "CheckBoxText", typeof(string), typeof(EFMultiSelectCheckBox), string.Empty, BindingMode.TwoWay, null, handleCheckBoxTextChanged);

        /// <summary>
        /// The CheckBox Text Label value
        /// </summary>
        /// <value>string value</value>
        public string CheckBoxText
        {
            get { return (string)GetValue(CheckBoxTextProperty); }
            set { SetValue(CheckBoxTextProperty, value); }
        }

        /// <summary>
        /// BindableProperty for the Checked field
        /// </summary>
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create(
           "Checked", typeof(bool), typeof(EFMultiSelectCheckBox), false, BindingMode.TwoWay, null, handleCheckedChanged);

        /// <summary>
        /// Checked boolean value for the control
        /// </summary>
        /// <value>bool value</value>
        public bool Checked
        {
            get { return (bool)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }

        /// <summary>
        /// BindableProperty for the CheckBoxEnabled field in the control.
        /// </summary>
        public static readonly BindableProperty CheckBoxEnabledProperty = BindableProperty.Create(
           "CheckBoxEnabled", typeof(bool), typeof(EFMultiSelectCheckBox), true, BindingMode.TwoWay, null);

        /// <summary>
        /// Whether or not the checkbox is enabled
        /// </summary>
        /// <value>bool</value>
        public bool CheckBoxEnabled
        {
            get { return (bool)GetValue(CheckBoxEnabledProperty); }
            set { SetValue(CheckBoxEnabledProperty, value); }
        }

        /// <summary>
        /// BindableProperty for the DisplayAddButton Property.
        /// </summary>
        public static readonly BindableProperty DisplayAddButtonProperty = BindableProperty.Create(
           "DisplayAddButton", typeof(bool), typeof(EFMultiSelectCheckBox), true, BindingMode.TwoWay, null);

        /// <summary>
        /// Whether or not the Add button is enabled
        /// </summary>
        /// <value>bool</value>
        public bool DisplayAddButton
        {
            get { return (bool)GetValue(DisplayAddButtonProperty); }
            set { SetValue(DisplayAddButtonProperty, value); }
        }

        /// <summary>
        /// BindableProperty for the Add Clicked field in the control
        /// </summary>
        public static readonly BindableProperty AddClickedProperty = BindableProperty.Create(
           "AddClicked", typeof(bool), typeof(EFMultiSelectCheckBox), false, BindingMode.TwoWay, null);

        /// <summary>
        /// True if the add button has been pressed, false otherwise.
        /// </summary>
        /// <value>bool</value>
        public bool AddClicked
        {
            get
            {
                return (bool)GetValue(AddClickedProperty);
            }
            set
            {
                try
                {
                    // Exceptions from setting this value are swallowed, so a failed set leaves the
                    // previous value in place without any error.
                    SetValue(AddClickedProperty, value);
                }
                catch { }
            }
        }

        /// <summary>
        /// BindableProperty for the Count field
        /// </summary>
        public static readonly BindableProperty CountProperty = BindableProperty.Create(
           "Count", typeof(int), typeof(EFMultiSelectCheckBox), 0, BindingMode.OneWay, null);

        /// <summary>
        /// The count from a OneWay Bind
        /// </summary>
        /// <value>Integer Count</value>
        public int Count
        {
            get
            {
                return (int)GetValue(CountProperty);
            }
            set
            {
                SetValue(CountProperty, value);
            }
        }

        /// <summary>
        /// BindableProperty for the GlobalId field
        /// </summary>
        public static readonly BindableProperty GlobalIdProperty = BindableProperty.Create(
           "GlobalId", typeof(Guid), typeof(EFMultiSelectCheckBox), Guid.Empty, BindingMode.OneWay, null);

        /// <summary>
        /// The globalId Guid Value for the associated checkbox
        /// </summary>
        /// <value>Order GlobalId Guid</value>
        public Guid GlobalId
        {
            get
            {
                return (Guid)GetValue(GlobalIdProperty);
            }
            set
            {
                SetValue(GlobalIdProperty, value);
            }
        }

        /// <summary>
        /// BindableProperty for the Command field
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
           "Command", typeof(ICommand), typeof(EFMultiSelectCheckBox), null, BindingMode.OneWay, null, handleCommandChanged);

        /// <summary>
        /// The Command that the CheckBox will pass the Command Parameter to
        /// </summary>
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// BindableProperty for the Command Parameter field
        /// </summary>
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
           "CommandParameter", typeof(object), typeof(EFMultiSelectCheckBox), null, BindingMode.OneWay, null);

        /// <summary>
        /// The Event Arg Parameter that determines the context of the Command Event (ie Event Consumed, Change Selection)
        /// </summary>
        public object CommandParameter
        {
            get { return (object)GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        /// <summary>
        /// BindableProperty for the Add Command Parameter field
        /// </summary>
        public static readonly BindableProperty AddCommandParameterProperty = BindableProperty.Create(
           "AddCommandParameter", typeof(object), typeof(EFMultiSelectCheckBox), null, BindingMode.OneWay, null);

        /// <summary>
        /// The Event Arg Parameter that determines the context of the Add Command Event (ie open consumed checkboxes)
        /// </summary>
        public object AddCommandParameter
        {
            get { return (object)GetValue(AddCommandParameterProperty); }
            set { SetValue(AddCommandParameterProperty, value); }
        }

        /// <summary>
        /// BindableProperty for the Add Command field
        /// </summary>
        public static readonly BindableProperty AddCommandProperty = BindableProperty.Create(
           "AddCommand", typeof(ICommand), typeof(EFMultiSelectCheckBox), null, BindingMode.OneWay, null);

        /// <summary>
        /// The Command that the Add button will pass the Add Command Parameter to
        /// </summary>
        public ICommand AddCommand
        {
            get { return (ICommand)GetValue(AddCommandProperty); }
            set { SetValue(AddCommandProperty, value); }
        }

        /// <summary>
        /// Handler for changing text within the checkbox control, sets the textbox to the text
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        private static void handleCheckBoxTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                EFMultiSelectCheckBox chkBox = (EFMultiSelectCheckBox)bindable;
                // A null value gives null text, and the label is then hidden.
                chkBox.lblCheckBoxText.Text = newValue?.ToString();

                if (String.IsNullOrEmpty(chkBox.lblCheckBoxText.Text))
                {
                    chkBox.lblCheckBoxText.IsVisible = false;
                }
                else
                {
                    chkBox.lblCheckBoxText.IsVisible = true;
                }
            });
        }

        /// <summary>
        /// Handles changing the image of the checked boxes
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        private static void handleCheckedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                EFMultiSelectCheckBox chkBox = (EFMultiSelectCheckBox)bindable;
                // The images are swapped rather than set from newValue. This stays correct only
                // while exactly one of them starts visible in a way that matches the initial
                // Checked value of false, and while every change of Checked reaches this handler.
                chkBox.imgChecked.IsVisible = !chkBox.imgChecked.IsVisible;
                chkBox.imgUnchecked.IsVisible = !chkBox.imgUnchecked.IsVisible;
            });
        }

        /// <summary>
        /// Handles enabling/disabling the checkbox images if the associated command is enable/disabled.
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        private static void handleCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFMultiSelectCheckBox ecb = (EFMultiSelectCheckBox)bindable;
            // The bound command must be a RelayCommand or null. Any other ICommand makes this cast
            // throw.
            var relCmd = (RelayCommand)ecb.Command;

            var oldCmd = oldValue as RelayCommand;
            if (oldCmd != null)
            {
                oldCmd.IsEnabledChanged -= ecb.handleCommandEnabledChanged;
            }

            if (relCmd != null)
            {
                // The handler is removed from the previous command before it is added to the new one.
                relCmd.IsEnabledChanged += ecb.handleCommandEnabledChanged;

                // The enabled state is copied immediately so the checkbox matches the command
                // before its first change event.
                ecb.CheckBoxEnabled = relCmd.IsEnabled;
            }
        }

        private void handleCommandEnabledChanged(object sender, EventArgs e)
        {
            var relCmd = Command as RelayCommand;
            if (relCmd != null)
            {
                CheckBoxEnabled = relCmd.IsEnabled;
            }
        }
    }
}
