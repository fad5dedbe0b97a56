/*
 * A tappable grid that shows a count of new items in lblItemCount (declared in the XAML) and runs
 * a bound ICommand. NewItemCount is held as a string and pushed into the label by its
 * changed-callback. IndicatorEnabled sets opacity to 1 or 0.5. When Command is a RelayCommand or
 * an AsyncCommand, its enabled state is mirrored into IndicatorEnabled. A tap executes Command
 * with CommandParameter only if the command exists, CanExecute is true, and IndicatorEnabled is
 * set.
 */
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Commanding;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    public partial class NewStuffIndicator : Grid
    {
        public static readonly BindableProperty NewItemCountProperty =
            BindableProperty.Create(
                propertyName: nameof(NewItemCount),
                returnType: typeof(string),
                declaringType: typeof(NewStuffIndicator),
                defaultValue: null,
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: handleNewItemCountChanged);

        public static readonly BindableProperty IndicatorEnabledProperty =
            BindableProperty.Create(
                propertyName: nameof(IndicatorEnabled),
                typeof(bool),
                typeof(NewStuffIndicator),
                true,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: handleIndicatorEnabledChanged);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(
                nameof(Command),
                typeof(ICommand),
                typeof(NewStuffIndicator),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: handleCommandChanged);

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(
                nameof(CommandParameter),
                typeof(object),
                typeof(NewStuffIndicator),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay);

        public string NewItemCount
        {
            get => (string)GetValue(NewItemCountProperty);
            set => SetValue(NewItemCountProperty, value);
        }

        public bool IndicatorEnabled
        {
            get => (bool)GetValue(IndicatorEnabledProperty);
            set => SetValue(IndicatorEnabledProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => (object)GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public NewStuffIndicator()
        {
            InitializeComponent();

            this.GestureRecognizers.Add(new TapGestureRecognizer { Command = IndicatorTappedCommand });
        }

        private static void handleNewItemCountChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // A null count is skipped, so the label keeps its last text.
            if(newValue == null)
                return;

            ((NewStuffIndicator)bindable).lblItemCount.Text = newValue.ToString();
        }

        private static void handleIndicatorEnabledChanged(BindableObject bindable, object oldValue, object newValue)
        {
            NewStuffIndicator nsi = (NewStuffIndicator)bindable;
            nsi.IndicatorEnabled = (bool)newValue;
            // Opacity is 1 when enabled and 0.5 when disabled, applied on the main thread.
            Device.BeginInvokeOnMainThread(() => nsi.Opacity = nsi.IndicatorEnabled ? 1d : 0.5d);
        }

        private static void handleCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            NewStuffIndicator nsi = (NewStuffIndicator)bindable;

            // RelayCommand is checked first; the return keeps the AsyncCommand branch from also
            // running.
            var relCmd = nsi.Command as RelayCommand;
            if(relCmd != null)
            {
                relCmd.IsEnabledChanged += (s, e) => nsi.IndicatorEnabled = relCmd.IsEnabled;
                // Copies the current state immediately, since IsEnabledChanged only reports later
                // changes.
                nsi.IndicatorEnabled = relCmd.IsEnabled;
                return;
            }

            // No immediate copy is made for an AsyncCommand, so IndicatorEnabled keeps its value
            // until CanExecuteChanged fires. When it fires, the event's sender is the argument
            // passed to CanExecute, not CommandParameter.
            var asyncCommand = nsi.Command as AsyncCommand;
            if(asyncCommand != null)
                asyncCommand.CanExecuteChanged += (s, e) => nsi.IndicatorEnabled = asyncCommand.CanExecute(s);
        }

        /// <summary>
        /// This command is bound to the item which gets tapped
        /// </summary>
        /// <value>The listing item tapped command.</value>
        private ICommand IndicatorTappedCommand
        {
            get
            {
                // A new Command is built on each access; the constructor captures one instance for
                // the tap recognizer.
                return new Command(() =>
                {
                    if(Command != null && Command.CanExecute(CommandParameter) && IndicatorEnabled)
                        Command.Execute(CommandParameter);
                });
            }
        }
    }
}
