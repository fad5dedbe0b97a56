/*
 * Builds in code a form row for editing a date and a time, bound to an item's Label, IsRequired,
 * IsOneOfManyRequired, IsHidden, Comment and CommentTime values. LoadDataTemplate creates the
 * controls and wires each binding. It gets converters through FindResource and the enclosing form
 * through FindReference. Both lookups walk parentValues in order before giving up, and if that
 * collection is null only application resources can be found. A key or name that is not found
 * yields null rather than an exception.
 */
namespace CyroRex.Views.WorkManagement.WorkFlow {
    using Xamarin.Forms;

    public partial class WorkFlowForm : CyroRex.Components.EFWindowControl, System.IDisposable {

        private sealed partial class bd {

            /// <summary>
            /// Returns the root Grid typed as object. The grid has a star column and an auto
            /// column, and three auto rows: the label in row 0, the date picker in row 1 and the
            /// time picker in row 2. The clear button spans rows 1 and 2 of column 1, and a
            /// hidden-state overlay covers everything.
            /// </summary>
            internal object LoadDataTemplate() {
                Grid grid = new Grid {
                    Margin = new Thickness(0, 15, 0, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // IsEnabled follows IsHidden passed through the converter resource, so a visible
                // row is enabled and a hidden one is not.
                grid.SetBinding(VisualElement.IsEnabledProperty,
                    new Binding("IsHidden", converter: (IValueConverter)FindResource("NegateBooleanConverter")));

                // The trigger sets IsEnabled to false while the bound IsHidden value matches
                // Value. This sits alongside the converted binding above.
                DataTrigger hiddenTrigger = new DataTrigger(typeof(Grid)) {
                    Binding = new Binding("IsHidden"),
                    Value = "True"
                };
                hiddenTrigger.Setters.Add(new Setter { Property = VisualElement.IsEnabledProperty, Value = false });
                grid.Triggers.Add(hiddenTrigger);

                StackLayout labelLayout = new StackLayout {
                    Margin = new Thickness(0, 0, 10, 0),
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center
                };
                // No row is set, so the label stack sits in row 0 and spans both columns, over the
                // button column as well.
                Grid.SetColumn(labelLayout, 0);
                Grid.SetColumnSpan(labelLayout, 2);

                Label label = new Label {
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                // The format appends a colon, so a Label of "Start" is shown as "Start:".
                label.SetBinding(Label.TextProperty, new Binding("Label", stringFormat: "{0}:"));
                // The text colour comes from IsRequired through the named converter resource.
                label.SetBinding(Label.TextColorProperty,
                    new Binding("IsRequired", converter: (IValueConverter)FindResource("WorkflowIsRequiredBooleanToColorConverter")));
                labelLayout.Children.Add(label);

                Image oneOfManyImage = new Image {
                    Margin = new Thickness(0, 0, 4, 0),
                    HeightRequest = 16,
                    Source = "OneOfManyRequired.png",
                    WidthRequest = 16
                };
                // The image is shown only while the item's IsOneOfManyRequired value is true.
                oneOfManyImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOneOfManyRequired"));
                labelLayout.Children.Add(oneOfManyImage);

                Image requiredImage = new Image {
                    HeightRequest = 16,
                    Source = "IsRequired.png",
                    WidthRequest = 16
                };
                requiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRequired", BindingMode.TwoWay));
                labelLayout.Children.Add(requiredImage);

                grid.Children.Add(labelLayout);

                CyroRex.Components.ExtendedDatePicker datePicker = new CyroRex.Components.ExtendedDatePicker {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                Grid.SetRow(datePicker, 1);
                datePicker.SetDynamicResource(VisualElement.BackgroundColorProperty, "InverseDateTimeBackgroundColor");
                // The date is bound two-way to Comment, so picking a date writes it back to the
                // item's Comment property.
                datePicker.SetBinding(CyroRex.Components.ExtendedDatePicker.NullableDateProperty,
                    new Binding("Comment", BindingMode.TwoWay));
                datePicker.SetValue(DatePicker.TextColorProperty, Color.Black);
                datePicker.SetValue(DatePicker.FormatProperty, "M/d/yyyy");
                grid.Children.Add(datePicker);

                CyroRex.Components.ExtendedTimePicker timePicker = new CyroRex.Components.ExtendedTimePicker {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                Grid.SetRow(timePicker, 2);
                timePicker.SetDynamicResource(VisualElement.BackgroundColorProperty, "InverseDateTimeBackgroundColor");
                // The time is bound two-way to CommentTime through the converter resource, so a
                // picked time is converted back before it is stored.
                timePicker.SetBinding(CyroRex.Components.ExtendedTimePicker.NullableTimeProperty,
                    new Binding("CommentTime", BindingMode.TwoWay,
                        (IValueConverter)FindResource("DateTimeNullableToTimeNullableConverter")));
                timePicker.SetValue(TimePicker.TextColorProperty, Color.Black);
                timePicker.SetValue(TimePicker.FormatProperty, "hh:mm tt");
                grid.Children.Add(timePicker);

                // The form is looked up once per template load. The clear button's bindings read
                // from its BindingContext, not from the row item.
                object workFlowForm = FindReference("workFlowForm");

                CyroRex.Components.ToolButtonControl clearButton = new CyroRex.Components.ToolButtonControl {
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(clearButton, 1);
                Grid.SetRowSpan(clearButton, 2);
                Grid.SetColumn(clearButton, 1);
                clearButton.SetBinding(CyroRex.Components.ToolButtonControl.CommandProperty,
                    new Binding("BindingContext.ClearDateTimeValueCommand", source: workFlowForm));
                // The "." path passes the row item itself as the command parameter, so the form's
                // command knows which field to clear.
                clearButton.SetBinding(CyroRex.Components.ToolButtonControl.CommandParameterProperty, new Binding("."));
                clearButton.SetValue(CyroRex.Components.ToolButtonControl.ImageProperty, (ImageSource)"Clear40.png");
                // Visibility is set by the form-level UWPDateTimeClearButtonVisible value, so it
                // is the same for every row.
                clearButton.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("BindingContext.UWPDateTimeClearButtonVisible", source: workFlowForm));
                grid.Children.Add(clearButton);

                // The overlay is semi-transparent and added last, so it draws above the other
                // children. It spans all three rows and both columns, and is shown only while
                // IsHidden is true.
                Frame hiddenOverlay = new Frame {
                    Margin = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Gainsboro,
                    CornerRadius = 5f,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Opacity = 0.7,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                Grid.SetRowSpan(hiddenOverlay, 3);
                Grid.SetColumnSpan(hiddenOverlay, 2);
                hiddenOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHidden"));
                grid.Children.Add(hiddenOverlay);

                return grid;
            }

            /// <summary>
            /// Searches each entry in parentValues in order. A VisualElement's Resources is checked
            /// first, then the entry itself if it is a ResourceDictionary. The first match wins,
            /// and Application.Current.Resources is the last fallback.
            /// </summary>
            private object FindResource(string key) {
                object value;
                if (parentValues != null) {
                    foreach (object parent in parentValues) {
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out value))
                            return value;
                        if (parent is ResourceDictionary dictionary && dictionary.TryGetValue(key, out value))
                            return value;
                    }
                }
                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                return null;
            }

            /// <summary>
            /// Asks each BindableObject in parentValues for its name scope and returns the first
            /// non-null element registered under the name. Other parent types are skipped.
            /// </summary>
            private object FindReference(string name) {
                if (parentValues != null) {
                    foreach (object parent in parentValues) {
                        if (parent is BindableObject bindable) {
                            object target = Xamarin.Forms.Internals.NameScope.GetNameScope(bindable)?.FindByName(name);
                            if (target != null)
                                return target;
                        }
                    }
                }
                return null;
            }
        }
    }
}
