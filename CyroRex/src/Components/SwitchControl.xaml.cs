/*
 * A ContentView around toolSwitch (declared in the XAML) whose IsOn follows the two-way IsToggled
 * property. The changed-callback queues the CLR setter on the main thread. Because the value is
 * already stored, SetValue changes nothing and the setter ends by updating toolSwitch. Nothing
 * here copies changes in toolSwitch back into IsToggled.
 */
using CyroRex.Commanding;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    public partial class SwitchControl : ContentView
    {
        public static readonly BindableProperty IsToggledProperty =
            BindableProperty.Create(
                propertyName: nameof(IsToggled),
                returnType: typeof(bool),
                declaringType: typeof(SwitchControl),
                defaultValue: false,
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: handleIsToggleChanged);

        public bool IsToggled
        {
            get { return (bool)GetValue(IsToggledProperty); }
            set
            {
                SetValue(IsToggledProperty, value);
                toolSwitch.IsOn = value;
            }
        }

        public SwitchControl()
        {
            InitializeComponent();
        }

        private static void handleIsToggleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Device.BeginInvokeOnMainThread(() => ((SwitchControl)bindable).IsToggled = (bool)newValue);
        }
    }
}
