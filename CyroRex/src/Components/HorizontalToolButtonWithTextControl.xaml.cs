/*
 * A tappable grid that shows an image and a text (toolImg and toolTxt, declared in the XAML) and
 * runs a bound ICommand. Changed-callbacks on the bindable properties route each new value through
 * the CLR setter, which copies it into the child view. The ToolEnabled callback dims the control
 * to half opacity when disabled. When Command is a RelayCommand, its IsEnabled flag is mirrored
 * into ToolEnabled. A tap executes Command with CommandParameter only if the command exists, its
 * CanExecute returns true, and ToolEnabled is set.
 */
using System.Windows.Input;

using CyroRex.Commanding;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    public partial class HorizontalToolButtonWithTextControl : Grid
    {
        public static readonly BindableProperty ImageProperty =
            BindableProperty.Create(
                propertyName: nameof(Image),
                returnType: typeof(ImageSource),
                declaringType: typeof(HorizontalToolButtonWithTextControl),
                defaultValue: default(ImageSource),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: handleImageChanged);

        public static readonly BindableProperty ToolTextProperty =
            BindableProperty.Create(
                propertyName: nameof(ToolText),
                returnType: typeof(string),
                declaringType: typeof(HorizontalToolButtonWithTextControl),
                defaultValue: string.Empty,
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: handleToolTextChanged);

        /// <summary>
        /// Defaults to true, so the control is enabled and fully opaque until something binds it.
        /// </summary>
        public static readonly BindableProperty ToolEnabledProperty =
            BindableProperty.Create(
                propertyName: nameof(ToolEnabled),
                typeof(bool),
                typeof(HorizontalToolButtonWithTextControl),
                true,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: handleToolEnabledChanged);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(
                nameof(Command),
                typeof(ICommand),
                typeof(HorizontalToolButtonWithTextControl),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: handleCommandChanged);

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(
                nameof(CommandParameter),
                typeof(object),
                typeof(HorizontalToolButtonWithTextControl),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay);

        public ImageSource Image
        {
            get
            {
                return (ImageSource)GetValue(ImageProperty);
            }
            set
            {
                SetValue(ImageProperty, value);
                // The changed-callback calls this setter again with the value already stored, so
                // SetValue makes no further change and the cycle ends after toolImg is updated.
                toolImg.Source = value;
            }
        }

        public string ToolText
        {
            get { return (string)GetValue(ToolTextProperty); }
            set
            {
                SetValue(ToolTextProperty, value);
                // Same pattern as Image: the callback re-enters here and the text reaches toolTxt.
                toolTxt.Text = value;
            }
        }

        public bool ToolEnabled
        {
            get { return (bool)GetValue(ToolEnabledProperty); }
            set => SetValue(ToolEnabledProperty, value);
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public HorizontalToolButtonWithTextControl()
        {
            InitializeComponent();

            // The getter builds a new Command on each access, so the recognizer keeps the single
            // instance created here.
            this.GestureRecognizers.Add(new TapGestureRecognizer { Command = ToolButtonTappedCommand });
        }

        private static void handleImageChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((HorizontalToolButtonWithTextControl)bindable).Image = (ImageSource)newValue;
        }

        private static void handleToolTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((HorizontalToolButtonWithTextControl)bindable).ToolText = (string)newValue;
        }

        private static void handleToolEnabledChanged(BindableObject bindable, object oldValue, object newValue)
        {
            HorizontalToolButtonWithTextControl tbc = (HorizontalToolButtonWithTextControl)bindable;
            tbc.ToolEnabled = (bool)newValue;
            // Opacity is 1 when enabled and 0.5 when disabled, applied on the main thread.
            Device.BeginInvokeOnMainThread(() => tbc.Opacity = tbc.ToolEnabled ? 1d : 0.5d);
        }

        private static void handleCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            HorizontalToolButtonWithTextControl tbc = (HorizontalToolButtonWithTextControl)bindable;

            // Commands of any other type leave ToolEnabled as it is.
            var relCmd = tbc.Command as RelayCommand;
            if(relCmd != null)
            {
                // The event only reports later changes, so the next line copies the current
                // IsEnabled right away.
                relCmd.IsEnabledChanged += (s, e) => tbc.ToolEnabled = relCmd.IsEnabled;
                tbc.ToolEnabled = relCmd.IsEnabled;
            }
        }

        /// <summary>
        /// This command is bound to the item which gets tapped
        /// </summary>
        /// <value>The listing item tapped command.</value>
        private ICommand ToolButtonTappedCommand
        {
            get
            {
                return new Command(() =>
                {
                    // All three checks must pass; for example, a command whose CanExecute is true
                    // still does nothing while ToolEnabled is false.
                    if(Command != null && Command.CanExecute(CommandParameter) && ToolEnabled)
                        Command.Execute(CommandParameter);
                });
            }
        }
    }
}
