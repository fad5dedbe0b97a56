/*
 * Builds, in code, the row template for workflow fields, and handles taps on the workflow grid's
 * cells. Each row is a two-row grid: a bold label with one-of-many and required icons on top, and
 * a comment entry below. A translucent overlay covers both rows when the field is hidden. Bindings
 * resolve against each row's item through the properties Label, IsRequired, IsOneOfManyRequired,
 * Comment and IsHidden. Converters are found by key, first in this form's resources and then in
 * the application's. A value-cell tap is handed to the WorkFlowVM binding context, and the grid
 * rows are refreshed only when that call reports a change.
 */
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.ViewModels;
using Syncfusion.Data.Extensions;
using Syncfusion.SfDataGrid.XForms;
using System;
using CyroRex.Components;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {
        #region Declarations


        public WorkFlowForm()
        {
        }

        public void setupDropDownMenu()
        {
        }

        #endregion

        #region Templates

        private DataTemplate CreateWorkFlowFieldTemplate()
        {
            // The factory runs each time the template creates content, so every row gets its own
            // controls and its own Focused handler.
            return new DataTemplate(() =>
            {
                var fieldGrid = new Grid
                {
                    Margin = new Thickness(0, 15, 0, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                // A hidden field is disabled in two ways: through the negating converter on
                // IsHidden here, and through the data trigger below. If the converter key is not
                // found, the binding gets a null converter.
                fieldGrid.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsHidden", converter: FindResource("NegateBooleanConverter") as IValueConverter));
                fieldGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                fieldGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var hiddenTrigger = new DataTrigger(typeof(Grid))
                {
                    Binding = new Binding("IsHidden"),
                    Value = "True"
                };
                hiddenTrigger.Setters.Add(new Setter { Property = VisualElement.IsEnabledProperty, Value = false });
                fieldGrid.Triggers.Add(hiddenTrigger);

                var labelStack = new StackLayout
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
                // The string format appends a colon, so a Label of "Name" is shown as "Name:".
                fieldLabel.SetBinding(Label.TextProperty, new Binding("Label", stringFormat: "{0}:"));
                // The label colour follows IsRequired through a converter looked up by key.
                fieldLabel.SetBinding(Label.TextColorProperty, new Binding("IsRequired", converter: FindResource("WorkflowIsRequiredBooleanToColorConverter") as IValueConverter));
                labelStack.Children.Add(fieldLabel);

                var oneOfManyImage = new Image
                {
                    Margin = new Thickness(0, 0, 4, 0),
                    HeightRequest = 16,
                    Source = "OneOfManyRequired.png",
                    WidthRequest = 16
                };
                oneOfManyImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOneOfManyRequired"));
                labelStack.Children.Add(oneOfManyImage);

                var requiredImage = new Image
                {
                    HeightRequest = 16,
                    Source = "IsRequired.png",
                    WidthRequest = 16
                };
                requiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRequired", BindingMode.TwoWay));
                labelStack.Children.Add(requiredImage);

                fieldGrid.Children.Add(labelStack);

                // Comments are capped at 255 characters.
                var commentEntry = new Entry
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    MaxLength = 255,
                    TextColor = Color.Black
                };
                // This puts the entry in the second row, under the label stack, which stays in the
                // default row 0.
                Grid.SetRow(commentEntry, 1);
                commentEntry.Focused += Entry_Focused;
                commentEntry.SetBinding(Entry.TextProperty, new Binding("Comment", BindingMode.TwoWay));
                fieldGrid.Children.Add(commentEntry);

                // The gray overlay is added last, so it draws above the label and the entry. With
                // Opacity 0.7 the field stays faintly visible beneath it.
                var hiddenFrame = new Frame
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Gainsboro,
                    CornerRadius = 5,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Opacity = 0.7,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                // Spanning both rows makes the overlay cover the label row as well as the entry.
                Grid.SetRowSpan(hiddenFrame, 2);
                hiddenFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHidden"));
                fieldGrid.Children.Add(hiddenFrame);

                return fieldGrid;
            });
        }

        /// <summary>
        /// This form's own resources take precedence over application-wide ones. If neither holds
        /// the key, the method returns null instead of throwing.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }

            return null;
        }

        #endregion

        #region Event Handlers

        private async void ValueCell_Tapped(DataGridCellTappedEventArgs fieldTapped)
		{
            
			// A null tap argument is ignored.
			if (fieldTapped != null)
			{
				var viewModel = this.BindingContext as WorkFlowVM;

                // The view model decides whether the tapped record changed. Only a true result
                // redraws the grid rows and sets RowIndex to -1 on the tap arguments.
                if (await viewModel.WorkFlowRecordChanged(fieldTapped))
                {
                    WorkflowDataGrid.RefreshRows();
                    fieldTapped.RowIndex = -1;
                }
			}
            
		}

        private async void LabelCell_Tapped(DataGridCellTappedEventArgs fieldTapped)
		{
        }

        #endregion
    }
}
