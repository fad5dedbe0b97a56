/*
 * Builds, in code, the per-item template for a workflow form's fields. Each item becomes a grid
 * with a bold label header, two indicator images, a bound comment editor and a translucent overlay
 * shown while the item is hidden. Converters are looked up by key, first in the control's own
 * resources and then in the application's. Focusing any editor from the template resizes the rows
 * of the form's outer grid.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CyroRex.Components;
using CyroRex.ViewModels;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WorkFlowForm : EFWindowControl, IDisposable
	{
		public WorkFlowForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Null when the binding context is not a WorkFlowControlViewModel.
		/// </summary>
		WorkFlowControlViewModel ViewModel => BindingContext as WorkFlowControlViewModel;

		/// <summary>
		/// Every editor built by the template shares this handler, so focusing any field sets the
		/// same two outer rows; nothing shown here restores them.
		/// </summary>
		private void Editor_Focused(object sender, FocusEventArgs e)
		{
			FormGrid.RowDefinitions[0].Height = GridLength.Auto;
			FormGrid.RowDefinitions[1].Height = new GridLength(80);
		}

		/// <summary>
		/// Local resources win over application resources for the same key. Returns null if neither
		/// has the key or the value is not a converter, and a binding given a null converter passes
		/// values through unchanged.
		/// </summary>
		private IValueConverter FindConverter(string key)
		{
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return value as IValueConverter;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return value as IValueConverter;
			return null;
		}

		private DataTemplate CreateFieldTemplate()
		{
			// The factory runs once per templated item, so each field gets its own controls, whose
			// bindings resolve against that item's binding context.
			return new DataTemplate(() =>
			{
				var fieldGrid = new Grid
				{
					Margin = new Thickness(0, 15, 0, 0),
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				fieldGrid.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsHidden", converter: FindConverter("NegateBooleanConverter")));
				fieldGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				fieldGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				// A second route to IsEnabled, setting it false when IsHidden matches the trigger
				// value, separate from the converter binding above.
				var hiddenTrigger = new DataTrigger(typeof(Grid))
				{
					Binding = new Binding("IsHidden"),
					Value = "True"
				};
				hiddenTrigger.Setters.Add(new Setter { Property = VisualElement.IsEnabledProperty, Value = false });
				fieldGrid.Triggers.Add(hiddenTrigger);

				var headerLayout = new StackLayout
				{
					Margin = new Thickness(0, 0, 10, 0),
					HorizontalOptions = LayoutOptions.StartAndExpand,
					Orientation = StackOrientation.Horizontal,
					VerticalOptions = LayoutOptions.Center
				};

				var fieldLabel = new Label
				{
					FontAttributes = FontAttributes.Bold,
					HorizontalOptions = LayoutOptions.StartAndExpand
				};
				// The format appends a colon, so a label "Name" shows as "Name:".
				fieldLabel.SetBinding(Label.TextProperty, new Binding("Label", stringFormat: "{0}:"));
				fieldLabel.SetBinding(Label.TextColorProperty, new Binding("IsRequired", converter: FindConverter("WorkflowIsRequiredBooleanToColorConverter")));
				headerLayout.Children.Add(fieldLabel);

				var oneOfManyImage = new Image
				{
					Margin = new Thickness(0, 0, 4, 0),
					HeightRequest = 16,
					Source = "OneOfManyRequired.png",
					WidthRequest = 16
				};
				oneOfManyImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOneOfManyRequired"));
				headerLayout.Children.Add(oneOfManyImage);

				var requiredImage = new Image
				{
					HeightRequest = 16,
					Source = "IsRequired.png",
					WidthRequest = 16
				};
				requiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRequired", BindingMode.TwoWay));
				headerLayout.Children.Add(requiredImage);

				// No row is set, so the header sits in row 0.
				fieldGrid.Children.Add(headerLayout);

				var commentEditor = new ExtendedEditor
				{
					HeightRequest = 80,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					MaxLength = 255,
					TextColor = Color.Black
				};
				Grid.SetRow(commentEditor, 1);
				commentEditor.Focused += Editor_Focused;
				// Two-way, so typed text is written back to Comment, capped at 255 characters by
				// MaxLength.
				commentEditor.SetBinding(Editor.TextProperty, new Binding("Comment", BindingMode.TwoWay));
				fieldGrid.Children.Add(commentEditor);

				var hiddenOverlay = new Frame
				{
					Margin = new Thickness(0, 0, 0, 0),
					BackgroundColor = Color.Gainsboro,
					CornerRadius = 5f,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Opacity = 0.7,
					VerticalOptions = LayoutOptions.FillAndExpand
				};
				// Spanning both rows lets the overlay cover header and editor; being added last,
				// it draws above them.
				Grid.SetRowSpan(hiddenOverlay, 2);
				hiddenOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHidden"));
				fieldGrid.Children.Add(hiddenOverlay);

				return fieldGrid;
			});
		}
	}
}
