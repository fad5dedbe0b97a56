using System;
using CyroRex.Behaviors;
using Xamarin.Forms;

namespace CyroRex.Views.WorkManagement.WorkFlow {
    public partial class WorkFlowForm : CyroRex.Components.EFWindowControl, IDisposable {
        private sealed partial class IntegerFieldTemplate {
            internal object[] parentValues;
            internal WorkFlowForm root;

            internal object LoadDataTemplate() {
                Grid grid = new Grid();
                grid.Margin = new Thickness(0.0, 15.0, 0.0, 0.0);
                grid.HorizontalOptions = LayoutOptions.FillAndExpand;
                grid.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsHidden", converter: FindConverter("NegateBooleanConverter")));
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                DataTrigger hiddenTrigger = new DataTrigger(typeof(Grid));
                hiddenTrigger.Binding = new Binding("IsHidden");
                hiddenTrigger.Value = "True";
                hiddenTrigger.Setters.Add(new Setter { Property = VisualElement.IsEnabledProperty, Value = false });
                grid.Triggers.Add(hiddenTrigger);

                StackLayout headerLayout = new StackLayout();
                headerLayout.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
                headerLayout.HorizontalOptions = LayoutOptions.StartAndExpand;
                headerLayout.Orientation = StackOrientation.Horizontal;
                headerLayout.VerticalOptions = LayoutOptions.Center;

                Label label = new Label();
                label.FontAttributes = FontAttributes.Bold;
                label.HorizontalOptions = LayoutOptions.StartAndExpand;
                label.SetBinding(Label.TextProperty, new Binding("Label", stringFormat: "{0}:"));
                label.SetBinding(Label.TextColorProperty, new Binding("IsRequired", converter: FindConverter("WorkflowIsRequiredBooleanToColorConverter")));
                headerLayout.Children.Add(label);

                Image oneOfManyRequiredImage = new Image();
                oneOfManyRequiredImage.Margin = new Thickness(0.0, 0.0, 4.0, 0.0);
                oneOfManyRequiredImage.HeightRequest = 16.0;
                oneOfManyRequiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOneOfManyRequired"));
                oneOfManyRequiredImage.Source = "OneOfManyRequired.png";
                oneOfManyRequiredImage.WidthRequest = 16.0;
                headerLayout.Children.Add(oneOfManyRequiredImage);

                Image requiredImage = new Image();
                requiredImage.HeightRequest = 16.0;
                requiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRequired", BindingMode.OneWay));
                requiredImage.Source = "IsRequired.png";
                requiredImage.WidthRequest = 16.0;
                headerLayout.Children.Add(requiredImage);
                grid.Children.Add(headerLayout);

                Entry entry = new Entry();
                Grid.SetRow(entry, 1);
                entry.Focused += root.Entry_Focused;
                entry.HorizontalOptions = LayoutOptions.FillAndExpand;
                entry.Keyboard = Keyboard.Numeric;
                entry.SetBinding(Entry.TextProperty, new Binding("Comment", BindingMode.TwoWay, FindConverter("NullableIntegerConverter")));
                entry.TextColor = Color.Black;
                TextInputDataTypeBahaviour dataTypeBehaviour = new TextInputDataTypeBahaviour();
                dataTypeBehaviour.SetValue(TextInputDataTypeBahaviour.DataTypeProperty, "Integer");
                entry.Behaviors.Add(dataTypeBehaviour);
                grid.Children.Add(entry);

                Frame hiddenOverlay = new Frame();
                Grid.SetRowSpan(hiddenOverlay, 2);
                hiddenOverlay.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
                hiddenOverlay.BackgroundColor = Color.Gainsboro;
                hiddenOverlay.CornerRadius = 5.0F;
                hiddenOverlay.HorizontalOptions = LayoutOptions.FillAndExpand;
                hiddenOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHidden"));
                hiddenOverlay.Opacity = 0.7;
                hiddenOverlay.VerticalOptions = LayoutOptions.FillAndExpand;
                grid.Children.Add(hiddenOverlay);
                return grid;
            }

            private IValueConverter FindConverter(string key) {
                if (parentValues != null) {
                    foreach (object parent in parentValues) {
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value)) {
                            return (IValueConverter)value;
                        }
                    }
                }
                if (root != null && root.Resources != null && root.Resources.TryGetValue(key, out object rootValue)) {
                    return (IValueConverter)rootValue;
                }
                object applicationValue = null;
                Application.Current?.Resources?.TryGetValue(key, out applicationValue);
                return (IValueConverter)applicationValue;
            }
        }
    }
}
