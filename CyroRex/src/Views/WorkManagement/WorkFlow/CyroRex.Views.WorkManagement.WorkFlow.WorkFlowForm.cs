/*
 * Builds, in code, the visual tree for one workflow category item: a caption label, a category
 * button, required-marker icons and a grey overlay for hidden items. LoadDataTemplate binds these
 * controls to the item's binding context, except the button's command, which binds to the root
 * field's BindingContext. Styles and converters come from FindResource.
 */
using System;
using CyroRex.Components;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CyroRex.Views.WorkManagement.WorkFlow {
	public partial class WorkFlowForm : EFWindowControl, IDisposable {
		private sealed partial class CategoryTemplateLoader {
			internal object LoadDataTemplate() {
				var grid = new Grid();
				var nameScope = new NameScope();
				// The name scope lets the button registered below be found by the name
				// "CategoryButton" within this grid.
				NameScope.SetNameScope(grid, nameScope);

				var categoryButton = new Button();
				((INameScope)nameScope).RegisterName("CategoryButton", categoryButton);
				// StyleId takes the registered name only when no StyleId is already set.
				if (categoryButton.StyleId == null) {
					categoryButton.StyleId = "CategoryButton";
				}

				grid.Margin = new Thickness(3);
				grid.ColumnDefinitions = new ColumnDefinitionCollection {
					new ColumnDefinition { Width = GridLength.Star }
				};
				grid.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsHidden", converter: (IValueConverter)FindResource("NegateBooleanConverter")));
				// Row 0 sizes to the caption label; row 1 is a fixed 75 units for the button.
				grid.RowDefinitions = new RowDefinitionCollection {
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = new GridLength(75) }
				};
				grid.RowSpacing = 3;

				var displayLabel = new Label {
					Margin = new Thickness(3, 0, 0, 3),
					LineBreakMode = LineBreakMode.WordWrap,
					Style = (Style)FindResource("SubLabelStyle")
				};
				// The string format appends a colon, so a DisplayValue of "Priority" shows as
				// "Priority:".
				displayLabel.SetBinding(Label.TextProperty, new Binding("DisplayValue", stringFormat: "{0}:"));
				displayLabel.SetBinding(Label.TextColorProperty, new Binding("IsRequired", converter: (IValueConverter)FindResource("WorkflowIsRequiredBooleanToColorConverter")));
				grid.Children.Add(displayLabel);

				Grid.SetRow(categoryButton, 1);
				categoryButton.Margin = new Thickness(0, 0, 0, 10);
				// The command comes from root's binding context rather than from the item, so
				// every item's button calls one shared command and passes the item's GlobalId as
				// the parameter.
				categoryButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.CategorySelectionChangedCommand", source: root));
				categoryButton.SetBinding(Button.CommandParameterProperty, new Binding("GlobalId"));
				categoryButton.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button));
				categoryButton.Style = (Style)FindResource("SubLabelStyle");
				categoryButton.SetBinding(Button.TextProperty, new Binding("Value"));
				categoryButton.TextColor = Color.Black;
				categoryButton.WidthRequest = 145;

				// While IsSelected matches "True", the button text turns bold and the button gets
				// a 3-unit border in the OutlineColor resource.
				var selectedTrigger = new DataTrigger(typeof(Button)) {
					Binding = new Binding("IsSelected"),
					Value = "True"
				};
				selectedTrigger.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
				selectedTrigger.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = new DynamicResource("OutlineColor") });
				selectedTrigger.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 3d });
				categoryButton.Triggers.Add(selectedTrigger);
				grid.Children.Add(categoryButton);

				var markerStack = new StackLayout {
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.End
				};
				// Spanning both rows and aligning to End puts the marker icons in the bottom-right
				// corner of the item.
				Grid.SetRowSpan(markerStack, 2);

				var oneOfManyRequiredImage = new Image {
					Margin = new Thickness(0, 0, 4, 15),
					HeightRequest = 16,
					Source = ImageSource.FromFile("OneOfManyRequired.png"),
					WidthRequest = 16
				};
				oneOfManyRequiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOneOfManyRequired"));
				markerStack.Children.Add(oneOfManyRequiredImage);

				var requiredImage = new Image {
					Margin = new Thickness(0, 0, 4, 15),
					HeightRequest = 16,
					Source = ImageSource.FromFile("IsRequired.png"),
					WidthRequest = 16
				};
				requiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRequired"));
				markerStack.Children.Add(requiredImage);
				grid.Children.Add(markerStack);

				// The overlay is added last, so it draws above the other children across both rows
				// whenever IsHidden is true.
				var hiddenOverlay = new Frame {
					Margin = new Thickness(0, 0, 0, 0),
					BackgroundColor = Color.Gainsboro,
					CornerRadius = 5f,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Opacity = 0.7,
					VerticalOptions = LayoutOptions.FillAndExpand
				};
				Grid.SetRowSpan(hiddenOverlay, 2);
				hiddenOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHidden"));
				grid.Children.Add(hiddenOverlay);

				return grid;
			}

			/// <summary>
			/// Looks in the root element's resources first, then the application's, and returns
			/// null if neither has the key.
			/// </summary>
			private object FindResource(string key) {
				object value;
				var rootElement = root as VisualElement;
				if (rootElement != null && rootElement.Resources != null && rootElement.Resources.TryGetValue(key, out value)) {
					return value;
				}
				if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value)) {
					return value;
				}
				return null;
			}
		}
	}
}
