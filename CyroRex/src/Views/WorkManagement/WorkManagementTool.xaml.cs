/*
 * Keeps the selected work feature centred in its list and relays app-wide GPS breadcrumb events to
 * the view model and an animated image. Both handlers cast BindingContext to
 * WorkManagementToolViewModel, so it must be that type whenever these events fire.
 */
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views.WorkManagement
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkManagementTool : Grid
    {
        public WorkManagementTool()
        {
            InitializeComponent();
            
            this.WorkFeaturesListView.ItemSelected += (sender, e) =>
            {
                try
                {
                    // Any exception from scrolling is swallowed, so a failed scroll leaves the
                    // selection as it is.
                    WorkFeaturesListView.ScrollTo(e.SelectedItem, ScrollToPosition.Center, false);
                }
                catch
                {
                }
            };

            EFEventManager.evToggleGPSBreadcrumbAnimation += EFEventManager_evToggleGPSBreadcrumbAnimation;
            EFEventManager.evStartGPSBreadcrumbing += EFEventManager_evStartGPSBreadcrumbing;
        }

        /// <summary>
        /// Clears the animation flag and then starts the view model's GPS activity timer.
        /// </summary>
        private void EFEventManager_evStartGPSBreadcrumbing(object sender, EventArgs e)
        {
            ((WorkManagementToolViewModel)BindingContext).IsBreadCrumbAnimationRunning = false;
            ((WorkManagementToolViewModel)BindingContext).StartGPSActivityTimer();
        }

        private void EFEventManager_evToggleGPSBreadcrumbAnimation(object sender, GPSBreadcrumbToggledEventArgs e)
        {
            // One chained assignment sets both the view model flag and the image animation to the
            // event's value.
            imgGPSBreadcrumb.IsAnimating = ((WorkManagementToolViewModel)BindingContext).IsBreadCrumbAnimationRunning = e.IsAnimating;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Removing first stops repeated parent changes from stacking duplicate handlers, and
            // on detach leaves the static events without a reference to this view.
            EFEventManager.evToggleGPSBreadcrumbAnimation -= EFEventManager_evToggleGPSBreadcrumbAnimation;
            EFEventManager.evStartGPSBreadcrumbing -= EFEventManager_evStartGPSBreadcrumbing;
            if (Parent != null)
            {
                EFEventManager.evToggleGPSBreadcrumbAnimation += EFEventManager_evToggleGPSBreadcrumbAnimation;
                EFEventManager.evStartGPSBreadcrumbing += EFEventManager_evStartGPSBreadcrumbing;
            }
        }
    }
}
