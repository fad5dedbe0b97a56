/*
 * Builds the workflow form window and the per-item template for its asset tabs. The optional-model
 * constructor binds a view model that holds this form and the model, then shows an error and
 * closes the window when there is no internet connection. Item views come from a code-built
 * template whose delete button calls back into the form's view model, and whose selection colour
 * comes from a converter found in the form's or the application's resources.
 */
using CyroRex.Components;
using CyroRex.Helpers;
using CyroRex.Models;
using CyroRex.Services;
using CyroRex.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {
        public WorkFlowForm(WorkFlowModel model = null)
        {
            InitializeComponent();
            BindingContext = new WorkFlowFormViewModel(this, model);

            // Runs after the binding context is set, so the view model is created before the
            // window closes.
            if (!Common.IsConnectedToInternet())
            {
                UIHelpers.ShowMessage(CyroRex.Resources.Locales.Locale.ErrorMessageNoInternet, CyroRex.Resources.Locales.Locale.ErrorMessage);
                CloseWindow();
            }
        }

        /// <summary>
        /// A call with no argument resolves to this constructor rather than the one with the
        /// optional parameter, so it skips the connectivity check.
        /// </summary>
        public WorkFlowForm()
        {
            InitializeComponent();
            BindingContext = new WorkFlowFormViewModel(this);
        }

        private DataTemplate CreateWorkFlowItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var outerGrid = new Grid
                {
                    Margin = new Thickness(0, 5, 10, 0),
                    Padding = new Thickness(1),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Fill
                };
                // The outer grid's one-unit padding lets this background show around the item grid
                // as a thin border.
                outerGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "InverseBackgroundColor");

                var itemGrid = new Grid
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Fill,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Star }
                    }
                };
                // The converter maps IsSelected to a colour. If the lookup returns null, the
                // binding uses no converter.
                itemGrid.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("IsSelected", converter: FindStaticResource("SelectedWorkflowItemColorConverter") as IValueConverter));

                var nameLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                nameLabel.SetBinding(Label.TextProperty, "DisplayValue");
                itemGrid.Children.Add(nameLabel);

                var deleteButton = new ToolButtonControl
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(deleteButton, 1);
                // The source is the form, because each item's binding context is the item itself,
                // which lacks the command.
                deleteButton.SetBinding(ToolButtonControl.CommandProperty, new Binding("BindingContext.DeleteAssetTabCommand", source: this));
                // The "." path passes the whole item as the command parameter.
                deleteButton.SetBinding(ToolButtonControl.CommandParameterProperty, new Binding("."));
                deleteButton.SetValue(ToolButtonControl.ImageProperty, ImageSource.FromFile("Delete32.png"));
                deleteButton.SetBinding(VisualElement.IsVisibleProperty, "CanDelete");
                itemGrid.Children.Add(deleteButton);

                outerGrid.Children.Add(itemGrid);
                return outerGrid;
            });
        }

        /// <summary>
        /// Looks in the form's resources first, so a form-level key overrides an application-level
        /// one, and returns null when neither has it.
        /// </summary>
        private object FindStaticResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
