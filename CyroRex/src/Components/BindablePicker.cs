using Xamarin.Forms;

namespace CyroRex.Components
{
    /// <summary>
    /// Picker whose items are shown by the property named in DisplayMemberPath (e.g. a lookup
    /// item's "Description"), while SelectedItem stays the item itself.
    /// </summary>
    public class BindablePicker : Picker
    {
        public static readonly BindableProperty DisplayMemberPathProperty =
            BindableProperty.Create(propertyName: "DisplayMemberPath",
                returnType: typeof(string),
                declaringType: typeof(BindablePicker), defaultValue: null,
                propertyChanged: OnDisplayMemberPathChanged);

        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        /// <summary>
        /// The selected item itself: no value path is named, so the value is the item.
        /// </summary>
        public object SelectedValue => SelectedItem;

        /// <summary>
        /// Shows each item by the named property; with no name the items show their ToString().
        /// Setting the display binding refills the shown texts of an ItemsSource already set.
        /// </summary>
        static void OnDisplayMemberPathChanged(BindableObject bindable, object oldValue, object newValue)
        {
            BindablePicker picker = (BindablePicker)bindable;
            string path = (string)newValue;
            picker.ItemDisplayBinding = string.IsNullOrEmpty(path) ? null : new Binding(path);
        }
    }
}
