using Xamarin.Forms;

namespace CyroRex.Controls
{
    /// <summary>
    /// Cells built in code for list views whose rows are search entries.
    /// </summary>
    public static class TextCell
    {
        /// <summary>
        /// A new row on every read: the item's label, an entry for its text (named AddressText) and
        /// a remove button.
        /// The row binds to an item with AddressLabel, AddressText, IsReadOnly, IsRemovable and ID;
        /// the button runs the list's view model RemoveEntryCommand with the item's ID.
        /// </summary>
        public static ViewCell TextCellWithIdEntryAndButton
        {
            get
            {
                Label label = new Label
                {
                    VerticalOptions = LayoutOptions.Center
                };
                label.SetBinding(Label.TextProperty, "AddressLabel");

                Entry entry = new Entry
                {
                    StyleId = "AddressText",
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                entry.SetBinding(Entry.TextProperty, "AddressText", BindingMode.TwoWay);
                entry.SetBinding(InputView.IsReadOnlyProperty, "IsReadOnly");

                Button removeButton = new Button
                {
                    Text = "X",
                    VerticalOptions = LayoutOptions.Center
                };
                removeButton.SetBinding(VisualElement.IsVisibleProperty, "IsRemovable");
                removeButton.SetBinding(Button.CommandParameterProperty, "ID");
                removeButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.RemoveEntryCommand", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ListView))));

                StackLayout row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                row.Children.Add(label);
                row.Children.Add(entry);
                row.Children.Add(removeButton);

                return new ViewCell { View = row };
            }
        }
    }
}
