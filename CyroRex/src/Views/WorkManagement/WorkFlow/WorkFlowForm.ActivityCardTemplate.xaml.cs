/*
 * Builds the visual template for one workflow activity card in code and manages the page's event
 * subscriptions while the page is on screen. Each card is a bordered grid. Its colours, text, add
 * button, icons and a grey overlay are bound to the item's own properties, while the add button's
 * command is bound through the page's BindingContext. Converters and styles come from
 * FindTemplateResource, which checks the page's resources before the application's. OnAppearing
 * subscribes the sync indicator to sync status updates, and OnDisappearing removes that handler
 * along with the connectivity handler.
 */
using System.Linq;
using System.Net.Http;
using Plugin.Connectivity;
using CyroRex.Models.Management.API;
using CyroRex.Models.Management.Context;
using CyroRex.ViewModels;
using CyroRex.Models.Management;
using CyroRex.Models.WorkManagement.API;
using CyroRex.Models.WorkManagement.Context;
using CyroRex.Models.WorkManagement.Enums;
using CyroRex.Services.LocationService;
using CyroRex.Views.TableofValues;
using CyroRex.Views.WorkManagement.Assets;
using CyroRex.Views.WorkManagement.WorkFlow.SubWorkFlowSearch;
using CyroRex.Views.WorkManagement.WorkFlow.WorkFlowEntries;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Exception = System.Exception;
using Preference = CyroRex.Models.Management.Preference;
using TimeSpan = CyroRex.Models.Management.TimeSpan;
using Unit = CyroRex.Models.Management.Unit;
using Asset = CyroRex.Models.Management.Asset;
using CyroRex.Views.WorkManagement.WorkFlow.FilterWorkFlowSearch;
using CyroRex.ComponentModels;
using CyroRex.Components;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WorkFlowForm : EFWindowControl, System.IDisposable
	{
		/// <summary>
		/// Created first in the constructor, before InitializeComponent and ConstructState run.
		/// </summary>
		WorkFlowFormModel m_workFlowFormModel;

        /// <summary>
        /// Any exception during construction is logged and swallowed, so the page can still be
        /// returned partly built.
        /// </summary>
        public WorkFlowForm ()
		{
			try
			{
				m_workFlowFormModel = new WorkFlowFormModel();
				
				InitializeComponent ();

                // Runs after InitializeComponent, so the elements created from XAML already exist
                // when the normal state is applied.
                ConstructState(WorkflowPageState.NORMAL);
			}
			catch (Exception ex)
			{
				NLogger.WriteErrorLog(NLogger.TraceEvent(), ex);
			}
		}

		/// <summary>
		/// Only sets the shared flag AppConstants.m_isPopPageCancelled to true; the message text is
		/// not read, and any error is logged.
		/// </summary>
		private void Media_CaptureImageValidationError(string message)
		{
			try
            {
				AppConstants.m_isPopPageCancelled = true;
            }
            catch (Exception ex)
            {
				NLogger.WriteErrorLog(NLogger.TraceEvent(), ex);
            }
		}

        // When OnAppearing is called, subscribe SyncUpdateStatus event to update the SyncIndicator.
        // Unlike in OnDissaping, OnAppearing is also called when pressing back button and cancel.
        // If the SyncUpdateStatus event remains subscribed when OnDissaping is being called (eg: back
        // button clicked and pop page), the SyncIndicator event below will be invoked and cause Null
        // reference exception. 
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Subscribe to SyncIndicator Update event to update the status
            NInjector.Instance.DELETEME_WorkManagementSync.SyncUpdateStatus += SyncIndicator.UpdateOnEventTriggered;
        }

        // When OnDisappearing is called, un-subscribe SyncUpdateStatus event to prevent background API Sync
        // from updating the status.
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            CrossConnectivity.Current.ConnectivityChanged -= Current_ConnectivityChanged;
            // Pairs with the += in OnAppearing, so each appearance adds one handler and each
            // disappearance removes one; removing a handler that is not attached leaves the event
            // unchanged.
            NInjector.Instance.DELETEME_WorkManagementSync.SyncUpdateStatus -= SyncIndicator.UpdateOnEventTriggered;
        }

        // Template of a single workflow activity item.
        private DataTemplate CreateWorkflowItemTemplate()
        {
            // The factory lambda runs for every card that is realized, so each item gets its own
            // fresh tree of controls.
            return new DataTemplate(() =>
            {
                // With Padding 1 and the OutlineColor background, this outer grid shows as a
                // one-unit border around contentGrid.
                var itemGrid = new Grid
                {
                    Margin = new Thickness(0, 5, 10, 10),
                    Padding = new Thickness(1),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Fill
                };
                // A dynamic resource, so the border follows later changes to OutlineColor without
                // rebuilding the card.
                itemGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "OutlineColor");

                var contentGrid = new Grid
                {
                    Padding = new Thickness(10)
                };
                // FindTemplateResource returns null when the key exists in neither dictionary, and
                // the binding then has no converter.
                contentGrid.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("IsSelected", converter: (IValueConverter)FindTemplateResource("SelectedWorkflowItemColorConverter")));
                contentGrid.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsEnabled"));

                var lblValue = new Label
                {
                    StyleId = "lblValue",
                    Margin = new Thickness(10, 0),
                    FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.WordWrap,
                    VerticalOptions = LayoutOptions.Center
                };
                lblValue.SetBinding(View.HorizontalOptionsProperty, new Binding("HorizontalOptions"));
                lblValue.SetBinding(Label.TextProperty, new Binding("CheckBoxText"));
                lblValue.SetBinding(Label.TextColorProperty,
                    new Binding("IsSelected", converter: (IValueConverter)FindTemplateResource("WorkflowItemLabelColorConverter")));
                // lblValue and actionsLayout are added with no row or column, so both sit in the
                // single cell of contentGrid, with actionsLayout pushed right by EndAndExpand.
                contentGrid.Children.Add(lblValue);

                var actionsLayout = new StackLayout
                {
                    Margin = new Thickness(40, 0, 0, 0),
                    Padding = new Thickness(0),
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Orientation = StackOrientation.Horizontal
                };

                var addButton = new EFWorkflowButton
                {
                    HorizontalOptions = LayoutOptions.End
                };
                // source: this points the path at the page, so it resolves against the page's
                // BindingContext; every other binding in the card resolves against the item
                // itself.
                addButton.SetBinding(EFWorkflowButton.AddCommandProperty,
                    new Binding("BindingContext.AddActivityCodeSingleCommand", source: this));
                addButton.SetBinding(EFWorkflowButton.CountProperty, new Binding("Count"));
                // DisplayAddButton drives both the control's own property and its IsVisible, so a
                // false value hides the whole button.
                addButton.SetBinding(EFWorkflowButton.DisplayAddButtonProperty, new Binding("DisplayAddButton"));
                addButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("DisplayAddButton"));
                addButton.SetBinding(EFWorkflowButton.LabelProperty, new Binding("CheckBoxText"));
                actionsLayout.Children.Add(addButton);

                // Shown only while the item's IsAttachementRequired is true.
                var photoRequiredImage = new EFImage
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    Source = ImageSource.FromFile("Work_PhotoRequired.png")
                };
                photoRequiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAttachementRequired"));
                actionsLayout.Children.Add(photoRequiredImage);

                // The -3 left margin pulls this icon closer to the photo-required icon beside it.
                var fixOnSiteImage = new EFImage
                {
                    Margin = new Thickness(-3, 0, 0, 0),
                    Source = ImageSource.FromFile("Work_FixOnSite.png")
                };
                fixOnSiteImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFixOnSite"));
                actionsLayout.Children.Add(fixOnSiteImage);

                var descriptionLayout = new StackLayout
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center
                };
                // Visibility follows ActivityDescription through the converter; the two bracket
                // labels below wrap the description text.
                descriptionLayout.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("ActivityDescription", converter: (IValueConverter)FindTemplateResource("StringIsNullOrEmptyToBooleanConverter")));

                descriptionLayout.Children.Add(new Label
                {
                    Margin = new Thickness(0, 0, 0, 3),
                    Text = "[",
                    VerticalOptions = LayoutOptions.Center
                });

                // TailTruncation keeps a long description on one line and cuts off its end.
                var descriptionLabel = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    Style = (Style)FindTemplateResource("ListItemSubLabelStyle"),
                    VerticalOptions = LayoutOptions.Center
                };
                descriptionLabel.SetBinding(Label.TextProperty, new Binding("ActivityDescription"));
                descriptionLayout.Children.Add(descriptionLabel);

                descriptionLayout.Children.Add(new Label
                {
                    Margin = new Thickness(0, 0, 0, 3),
                    Text = "]",
                    VerticalOptions = LayoutOptions.Center
                });

                actionsLayout.Children.Add(descriptionLayout);
                contentGrid.Children.Add(actionsLayout);
                itemGrid.Children.Add(contentGrid);

                // Added to itemGrid after contentGrid, so this semi-transparent grey frame is
                // drawn over the whole card when IsDisablerVisible is true.
                var disablerFrame = new Frame
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Gainsboro,
                    CornerRadius = 5,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Opacity = 0.7,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                disablerFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDisablerVisible"));
                itemGrid.Children.Add(disablerFrame);

                return itemGrid;
            });
        }

        private object FindTemplateResource(string key)
        {
            // The page's dictionary is checked first, so a key defined both here and in the
            // application resolves to the page's value.
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value;
            // The null-conditional guards a missing Application.Current; if both lookups fail, the
            // caller receives null.
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }

    internal partial class WorkFlowFormModel : WorkFlowFormComponentModel
	{
        private bool isDeleteSyncRunning;
        private bool m_isLongPressed;

        /// <summary>
        /// Empty body; the base WorkFlowFormComponentModel parameterless constructor runs
        /// implicitly.
        /// </summary>
        public WorkFlowFormModel() { }
	}
}
