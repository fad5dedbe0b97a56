/*
 * Builds, in code, the view for one work-flow list item: a three-column grid holding a selection
 * icon or check box, a title block with a child count and a sub-label, and back/forward navigation
 * buttons. LoadDataTemplate creates the controls and binds most of them to properties of the item
 * itself. The check box and both buttons instead take their commands from the BindingContext of
 * the element named "workFlowForm", which FindWorkFlowForm locates. Converters and the sub-label
 * style come from FindResource. Both lookups walk parentValues, so whatever that holds decides
 * which form and which resources the template uses.
 */
using CyroRex.Components;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
	public partial class WorkFlowForm
	{
		private sealed partial class WorkFlowItemTemplate
		{
			/// <summary>
			/// Each call builds a new control tree and returns its root grid. The caller can
			/// therefore call it once per item.
			/// </summary>
			internal object LoadDataTemplate()
			{
				// This is looked up once and reused as the binding source for all three command
				// bindings below.
				object workFlowForm = FindWorkFlowForm();

				Grid itemGrid = new Grid
				{
					Padding = new Thickness(1, 1, 1, 1),
					RowSpacing = 0
				};
				// Column 0 is a fixed 50 units wide and is shared by the icon and the check box.
				// The icon's visibility runs IsSelectable through a converter, while the check box
				// binds IsSelectable directly.
				itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
				itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				Image itemIcon = new Image();
				Grid.SetRowSpan(itemIcon, 1);
				Grid.SetColumn(itemIcon, 0);
				// If FindResource returns null, casting null to IValueConverter still succeeds, so
				// the binding is created without a converter rather than throwing.
				itemIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSelectable", converter: (IValueConverter)FindResource("NegateBooleanConverter")));
				itemIcon.SetBinding(Image.SourceProperty, new Binding("ItemIcon"));
				itemIcon.VerticalOptions = LayoutOptions.Center;
				itemGrid.Children.Add(itemIcon);

				EFCheckBox selectCheckBox = new EFCheckBox();
				Grid.SetRowSpan(selectCheckBox, 1);
				Grid.SetColumn(selectCheckBox, 0);
				selectCheckBox.Margin = new Thickness(0, 0, 10, 0);
				selectCheckBox.SetBinding(EFCheckBox.CheckedProperty, new Binding("IsChecked"));
				// The command path starts at BindingContext because the source is the form element
				// itself, not its view model.
				selectCheckBox.SetBinding(EFCheckBox.CommandProperty, new Binding("BindingContext.SaveCommentCommand", source: workFlowForm));
				// The "." path passes the whole item as the command parameter, not just one of its
				// properties.
				selectCheckBox.SetBinding(EFCheckBox.CommandParameterProperty, new Binding("."));
				selectCheckBox.HorizontalOptions = LayoutOptions.Center;
				selectCheckBox.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSelectable"));
				itemGrid.Children.Add(selectCheckBox);

				Grid labelGrid = new Grid();
				Grid.SetColumn(labelGrid, 1);
				labelGrid.RowSpacing = 0;
				labelGrid.VerticalOptions = LayoutOptions.CenterAndExpand;
				labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				labelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				labelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				Grid titleGrid = new Grid();
				Grid.SetColumn(titleGrid, 0);
				titleGrid.RowSpacing = 0;
				titleGrid.VerticalOptions = LayoutOptions.CenterAndExpand;
				titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				// The title row has a fixed 45-unit height. A wrapped title therefore stays within
				// that height instead of growing the row.
				titleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });

				Label itemLabel = new Label();
				itemLabel.HorizontalOptions = LayoutOptions.Start;
				itemLabel.LineBreakMode = LineBreakMode.WordWrap;
				itemLabel.SetBinding(Label.TextProperty, new Binding("ItemLabel"));
				itemLabel.VerticalOptions = LayoutOptions.Center;
				titleGrid.Children.Add(itemLabel);

				Label subItemCountLabel = new Label();
				Grid.SetRow(subItemCountLabel, 0);
				Grid.SetColumn(subItemCountLabel, 1);
				subItemCountLabel.HorizontalOptions = LayoutOptions.Start;
				subItemCountLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("SubItems.Count", converter: (IValueConverter)FindResource("NumberIsZeroToBooleanConverter")));
				// The count is wrapped in parentheses by the format string; for example, 3
				// sub-items show as "(3)".
				subItemCountLabel.SetBinding(Label.TextProperty, new Binding("SubItems.Count", stringFormat: "({0})"));
				subItemCountLabel.VerticalOptions = LayoutOptions.Center;
				titleGrid.Children.Add(subItemCountLabel);
				labelGrid.Children.Add(titleGrid);

				Label subLabel = new Label();
				Grid.SetRow(subLabel, 1);
				Grid.SetColumn(subLabel, 0);
				// Spanning two columns lets the sub-label use the width that titleGrid splits
				// between the title and the count. The labelGrid itself defines only one auto
				// column.
				Grid.SetColumnSpan(subLabel, 2);
				subLabel.HorizontalOptions = LayoutOptions.Start;
				subLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ItemSublabel", converter: (IValueConverter)FindResource("StringIsNullOrEmptyToBooleanConverter")));
				subLabel.Style = (Style)FindResource("ListItemSubLabelStyle");
				subLabel.SetBinding(Label.TextProperty, new Binding("ItemSublabel"));
				labelGrid.Children.Add(subLabel);
				itemGrid.Children.Add(labelGrid);

				Grid buttonGrid = new Grid();
				Grid.SetColumn(buttonGrid, 2);
				buttonGrid.HorizontalOptions = LayoutOptions.End;
				buttonGrid.VerticalOptions = LayoutOptions.Center;
				buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

				StackLayout buttonStack = new StackLayout();
				buttonStack.Orientation = StackOrientation.Horizontal;

				ToolButtonControl backButton = new ToolButtonControl();
				backButton.SetBinding(ToolButtonControl.CommandProperty, new Binding("BindingContext.BackToParentCommand", source: workFlowForm));
				// The back button passes ParentItemId, so the command receives the parent's id,
				// while the forward button below passes the item's own ItemId.
				backButton.SetBinding(ToolButtonControl.CommandParameterProperty, new Binding("ParentItemId"));
				// The icon is set once with SetValue rather than bound, so it is the same for
				// every item.
				backButton.SetValue(ToolButtonControl.ImageProperty, ImageSource.FromFile("GoBack32.png"));
				backButton.SetBinding(ToolButtonControl.ToolEnabledProperty, new Binding("GoBackEnabled"));
				buttonStack.Children.Add(backButton);

				ToolButtonControl forwardButton = new ToolButtonControl();
				forwardButton.SetBinding(ToolButtonControl.CommandProperty, new Binding("BindingContext.ShowChildrenCommand", source: workFlowForm));
				forwardButton.SetBinding(ToolButtonControl.CommandParameterProperty, new Binding("ItemId"));
				forwardButton.SetValue(ToolButtonControl.ImageProperty, ImageSource.FromFile("GoForward32.png"));
				// Enabling is driven by whether SubItems is set, not by its count, through the
				// converter found by key.
				forwardButton.SetBinding(ToolButtonControl.ToolEnabledProperty, new Binding("SubItems", converter: (IValueConverter)FindResource("ObjectIsNullToBooleanConverter")));
				buttonStack.Children.Add(forwardButton);

				buttonGrid.Children.Add(buttonStack);
				itemGrid.Children.Add(buttonGrid);
				return itemGrid;
			}

			/// <summary>
			/// Returns the first match found by walking parentValues in order. Entries that are not
			/// BindableObjects, or that have no name scope (handled by ?.), are skipped, and null
			/// is returned when nothing matches.
			/// </summary>
			private object FindWorkFlowForm()
			{
				foreach (object parent in parentValues)
				{
					if (parent is BindableObject bindable)
					{
						INameScope scope = NameScope.GetNameScope(bindable);
						object form = scope?.FindByName("workFlowForm");
						if (form != null)
							return form;
					}
				}
				return null;
			}

			/// <summary>
			/// Earlier parentValues entries take precedence. Only VisualElements with a Resources
			/// dictionary are searched, then the application resources are tried, and null is
			/// returned if the key appears in neither.
			/// </summary>
			private object FindResource(string key)
			{
				foreach (object parent in parentValues)
				{
					if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value))
						return value;
				}
				if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out object appValue))
					return appValue;
				return null;
			}
		}
	}
}
