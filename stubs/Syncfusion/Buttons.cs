// Stand-in for Syncfusion's SfSwitch for Xamarin.Forms: a switch that keeps its on state.
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class SfSwitch : View
    {
        public static readonly BindableProperty IsOnProperty =
            BindableProperty.Create(nameof(IsOn), typeof(bool?), typeof(SfSwitch), false, BindingMode.TwoWay);

        public bool? IsOn
        {
            get { return (bool?)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }
    }
}
