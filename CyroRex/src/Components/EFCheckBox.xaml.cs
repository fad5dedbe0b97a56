using CyroRex.Commanding;
using System.Windows.Input;
using Xamarin.Forms;

namespace CyroRex.Components
{
    /// <summary>
    /// EF Check Box Control
    /// </summary>
    public partial class EFCheckBox : Grid
    {
        /// <summary>
        /// The check box text property
        /// </summary>
        public static readonly BindableProperty CheckBoxTextProperty = BindableProperty.Create(
            propertyName: nameof(CheckBoxText),
            returnType: typeof(string),
            declaringType: typeof(EFCheckBox),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: handleCheckBoxTextChanged
            );

        /// <summary>
        /// The checked property
        /// </summary>
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create(
            propertyName: nameof(Checked),
            returnType: typeof(bool),
            declaringType: typeof(EFCheckBox),
            defaultValue: false,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: handleCheckedChanged
            );

        /// <summary>
        /// The enabled property
        /// </summary>
        public static readonly BindableProperty CheckBoxEnabledProperty = BindableProperty.Create(
            propertyName: nameof(CheckBoxEnabled),
            returnType: typeof(bool),
            declaringType: typeof(EFCheckBox),
            defaultValue: true,
            defaultBindingMode: BindingMode.TwoWay
            );

        /// <summary>
        /// The command property
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            propertyName: nameof(Command),
            returnType: typeof(ICommand),
            declaringType: typeof(EFCheckBox),
            defaultValue: default(ICommand),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: handleCommandChanged
            );

        /// <summary>
        /// The command parameter property
        /// </summary>
        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(
                propertyName: nameof(CommandParameter),
                returnType: typeof(object),
                declaringType: typeof(EFCheckBox),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay
            );

        /// <summary>
        /// Gets or sets the check box text.
        /// </summary>
        /// <value>The check box text.</value>
        public string CheckBoxText
        {
            get
            {
                return (string)GetValue(CheckBoxTextProperty);
            }
            set
            {
                SetValue(CheckBoxTextProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="EFCheckBox"/> is checked.
        /// </summary>
        /// <value><c>true</c> if checked; otherwise, <c>false</c>.</value>
        public bool Checked
        {
            get { return (bool)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="EFCheckBox"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool CheckBoxEnabled
        {
            get { return (bool)GetValue(CheckBoxEnabledProperty); }
            set { SetValue(CheckBoxEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>The command.</value>
        public ICommand Command
        {
            get
            {
                return (ICommand)GetValue(CommandProperty);
            }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        /// <summary>
        ///The Command Parameter.
        /// </summary>
        public object CommandParameter
        {
            get
            {
                return GetValue(CommandParameterProperty);
            }
            set
            {
                SetValue(CommandParameterProperty, value);
            }
        }

        /// <summary>
        /// Constructor for an EF Check Box
        /// </summary>
        public EFCheckBox()
        {
            InitializeComponent();

            // make the checkbox clickable and attach the command to the click
            GestureRecognizers.Add(new TapGestureRecognizer { Command = CheckBoxTappedCommand });
        }

        //needed for the bindable property
        /// <summary>
        /// Handles the check box text changed.
        /// </summary>
        /// <param name="bindable">The bindable.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        private static void handleCheckBoxTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Label updates are posted to the main thread, so the label can lag the property for a
            // moment. The label is hidden when the new text is empty.
            Device.BeginInvokeOnMainThread(() =>
            {
                EFCheckBox ecb = (EFCheckBox)bindable;
                ecb.lblCheckBoxText.Text = newValue?.ToString();

                // only show if there is serious text in the checkbox
                if (string.IsNullOrEmpty(ecb.lblCheckBoxText.Text))
                    ecb.lblCheckBoxText.IsVisible = false;
                else
                    ecb.lblCheckBoxText.IsVisible = true;
            });
        }

        //needed for the bindable property
        /// <summary>
        /// Handles the set checked changed.
        /// </summary>
        /// <param name="bindable">The bindable.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        private static void handleCheckedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The two images are flipped rather than set from newValue. They stay in step only
            // because the images start in opposite visibility and this callback fires only when
            // the value really changes.
            Device.BeginInvokeOnMainThread(() =>
            {
                EFCheckBox ecb = (EFCheckBox)bindable;
                ecb.imgChecked.IsVisible = !ecb.imgChecked.IsVisible;
                ecb.imgUnchecked.IsVisible = !ecb.imgUnchecked.IsVisible;
            });
        }
        /// <summary>
        /// Handles the command changed.
        /// </summary>
        /// <param name="bindable">The bindable.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        private static void handleCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFCheckBox ecb = (EFCheckBox)bindable;

            // Only a RelayCommand exposes IsEnabledChanged. With any other ICommand,
            // CheckBoxEnabled is left as it was and has to be bound separately.
            if (ecb.Command is RelayCommand relCmd)
            {
                relCmd.IsEnabledChanged += (s, e) => ecb.CheckBoxEnabled = relCmd.IsEnabled;
                // The event reports only later changes, so the current state is copied here once.
                ecb.CheckBoxEnabled = relCmd.IsEnabled;
            }
        }

        /// <summary>
        /// Gets the check box tapped command.
        /// </summary>
        /// <value>The check box tapped command.</value>
        private ICommand CheckBoxTappedCommand
        {
            get
            {
                // A new Command is built on every read; the constructor reads this property only
                // once.
                return new Command(
                    () =>
                    {
                        // A tap is ignored when there is no command, the command refuses the
                        // parameter, or CheckBoxEnabled is false. The control never sets Checked
                        // itself; the bound command has to change it.
                        if (Command != null && Command.CanExecute(CommandParameter) && CheckBoxEnabled)
                        {
                            Command.Execute(CommandParameter);
                        }
                    });
            }
        }
    }
}
