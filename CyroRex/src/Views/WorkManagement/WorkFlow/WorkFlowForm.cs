/*
 * Builds, inside a partial form class, a Xamarin.Forms row template for a question item with
 * Label, IsRequired, IsOneOfManyRequired, IsHidden and Comment properties. Each row is a two-row
 * Grid. The top row holds a header with the label and marker images, the second holds a comment
 * entry, and a grey overlay covers both rows when the item is hidden. Value converters are fetched
 * by key through FindStaticResource, which checks the form's own resources before the
 * application's.
 */
using System;
using Xamarin.Forms;
using CyroRex.Components;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {
        // Row template for a question: label with required markers, a comment entry and a hidden overlay
        private DataTemplate CreateCommentItemTemplate()
        {
            // The factory runs once for each realized item, so every row gets its own controls and
            // its own Focused subscription.
            return new DataTemplate(() =>
            {
                Grid grid = new Grid
                {
                    Margin = new Thickness(0, 15, 0, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                // When IsHidden is true, the negating converter and the trigger below both leave
                // the row disabled, so its entry cannot be edited.
                grid.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsHidden", converter: (IValueConverter)FindStaticResource("NegateBooleanConverter")));
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // The trigger fires when the bound IsHidden value matches "True" and then sets
                // IsEnabled to false on the grid.
                DataTrigger hiddenTrigger = new DataTrigger(typeof(Grid))
                {
                    Binding = new Binding("IsHidden"),
                    Value = "True"
                };
                hiddenTrigger.Setters.Add(new Setter { Property = VisualElement.IsEnabledProperty, Value = false });
                grid.Triggers.Add(hiddenTrigger);

                StackLayout headerLayout = new StackLayout
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center
                };

                Label label = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                // The string format appends a colon, so a Label of "Depth" displays as "Depth:".
                // The text colour is converted from IsRequired.
                label.SetBinding(Label.TextProperty, new Binding("Label", stringFormat: "{0}:"));
                label.SetBinding(Label.TextColorProperty, new Binding("IsRequired", converter: (IValueConverter)FindStaticResource("WorkflowIsRequiredBooleanToColorConverter")));
                headerLayout.Children.Add(label);

                // Both 16x16 markers follow the label in the horizontal header, and each is
                // visible only while its flag is true.
                Image oneOfManyImage = new Image
                {
                    Margin = new Thickness(0, 0, 4, 0),
                    HeightRequest = 16,
                    Source = "OneOfManyRequired.png",
                    WidthRequest = 16
                };
                oneOfManyImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOneOfManyRequired"));
                headerLayout.Children.Add(oneOfManyImage);

                Image requiredImage = new Image
                {
                    HeightRequest = 16,
                    Source = "IsRequired.png",
                    WidthRequest = 16
                };
                requiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRequired", BindingMode.TwoWay));
                headerLayout.Children.Add(requiredImage);

                // The header has no row set, so it stays in row 0.
                grid.Children.Add(headerLayout);

                Entry commentEntry = new Entry
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    MaxLength = 255,
                    TextColor = Color.Black
                };
                Grid.SetRow(commentEntry, 1);
                commentEntry.Focused += Entry_Focused;
                // The TwoWay binding writes typed text back to Comment, and MaxLength caps that
                // text at 255 characters.
                commentEntry.SetBinding(Entry.TextProperty, new Binding("Comment", BindingMode.TwoWay));
                grid.Children.Add(commentEntry);

                Frame hiddenOverlay = new Frame
                {
                    Margin = new Thickness(0),
                    BackgroundColor = Color.Gainsboro,
                    CornerRadius = 5,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Opacity = 0.7,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                // The overlay spans both rows at opacity 0.7, so it greys out the header and the
                // entry together. It is added last, so it is drawn above them.
                Grid.SetRowSpan(hiddenOverlay, 2);
                hiddenOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHidden"));
                grid.Children.Add(hiddenOverlay);

                return grid;
            });
        }

        /// <summary>
        /// Looks up the key in the form's Resources first, so a form-level entry takes precedence
        /// over an application entry with the same key.
        /// </summary>
        private object FindStaticResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return value;
            }

            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }

            // Returns null when neither dictionary holds the key. The callers cast that null to
            // IValueConverter, which leaves the binding without a converter.
            return null;
        }
    }
}
