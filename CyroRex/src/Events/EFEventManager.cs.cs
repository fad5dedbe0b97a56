using CyroRex.Components;
using CyroRex.Models;
using System;

namespace CyroRex.Events
{
    /// <summary>
    /// App-wide static hub. Subscribers live for the lifetime of the process, so handlers must be
    /// removed when their owner goes away, or the hub keeps them alive. Handlers run synchronously
    /// on the caller's thread, in subscription order.
    /// </summary>
    public static class EFEventManager
    {
        #region Event Handlers
        /// <summary>
        /// Event Handler to signal when Config is loaded
        /// </summary>
        public static event EventHandler<EventArgs> evConfigLoaded;

        /// <summary>
        /// Event Handler to signal EpochField tool changed
        /// </summary>
        public static event EventHandler<EFToolChangedEventArgs> evEFToolChanged;

        /// <summary>
        /// Event Handler to signal map tool changed
        /// </summary>
        public static event EventHandler<EFMapToolChangedEventArgs> evMapToolChanged;

        /// <summary>
        /// Event Handler to signal app data loaded
        /// </summary>
        public static event EventHandler<AppDataLoadedEventArgs> evAppDataLoaded;

        /// <summary>
        /// Event Handler to signal IsConnected value changed
        /// </summary>
        public static event EventHandler<IsConnectedChangedEventArgs> evIsConnectedChanged;

        /// <summary>
        /// Event Handler to signal splash screen text change
        /// </summary>
        public static event EventHandler<SplashScreenTextChangedEventArgs> evSplashScreenTextChanged;

        /// <summary>
        /// Event Handler to show or hide the Downloads pending animation
        /// </summary>
        public static event EventHandler<DownloadAnimationToggledEventArgs> evToggleDownloadAnimation;

        /// <summary>
        /// Event Handler to start or stop GPS breadcrumbing animation
        /// </summary>
        public static event EventHandler<GPSBreadcrumbToggledEventArgs> evToggleGPSBreadcrumbAnimation;

        /// <summary>
        /// Event Handler that signals that the number of downloads has been updated.
        /// </summary>
        public static event EventHandler<NewCountIndicatorUpdatedEventArgs> evDownloadCountIndicatorUpdated;

        /// <summary>
        /// Event Handler that signals that the number of new Work Assignment downloads available has been updated.
        /// </summary>
        public static event EventHandler<NewCountIndicatorUpdatedEventArgs> evNewWorkAssignmentCountIndicatorUpdated;

        /// <summary>
        /// Event to set the visibility of a layer.
        /// </summary>
        public static event EventHandler<SetLayerVisibilityEventArgs> evSetLayerVisibility;

        /// <summary>
        /// Event to let the application know that we have finished handling the dynamic layers. This means that the
        /// list of dynamic layers for the current map service should be filled in. All that should be left to do is 
        /// to actually enable those layers if they need to be.
        /// </summary>
        public static event EventHandler<DynamicLayersHandledEventArgs> evDynamicLayersHandled;

        /// <summary>
        /// Event Handler to signal that we have changed whether the current WA can be reloaded
        /// </summary>
        public static event EventHandler<CanReloadEventArgs> evCanReloadChanged;

        /// <summary>
        /// Event Handler to signal that the button states should be updated
        /// </summary>
        public static event EventHandler<EventArgs> evToggleButtonStates;

        /// <summary>
        /// Event Handler to signal that the selected workflow value has changed
        /// </summary>
        public static event EventHandler<SelectedWorkflowValueChangedEventArgs> evSelectedWorkflowValueChanged;

        /// <summary>
        /// Event to start the GPS breadcrumbing service not from a user clicking on a button.
        /// Useful for when coming back from a power nap.
        /// </summary>
        public static event EventHandler<EventArgs> evStartGPSBreadcrumbing;

        /// <summary>
        /// Event to let the application know that we did not choose any of the portal options
        /// from the slide up.
        /// </summary>
        public static event EventHandler<EventArgs> evPortalSelectionCancelled;

        /// <summary>
        /// Event to let the application know that we have now loaded everything we need to load
        /// for the simulator dialog.
        /// </summary>
        public static event EventHandler<EventArgs> evSimulatorLoaded;

        /// <summary>
        /// Event to stop GPS listening and recording not from a user clicking on a button.
        /// </summary>
        public static event EventHandler<EventArgs> evStopGPS;
        #endregion

        #region Invokers
        /// <summary>
        /// Event to signal when EF Config is loaded
        /// </summary>
        public static void ConfigLoaded(object sender, EventArgs clEventArgs)
        {
            // Raising with no subscribers is a no-op. The null check and the call each read the
            // field separately, while the ?.Invoke form used elsewhere reads it once.
            if (evConfigLoaded != null)
            {
                evConfigLoaded(sender, clEventArgs);
            }
        }

        /// <summary>
        /// Event to signal when the currently selected tool changes
        /// </summary>
        public static void EFToolChanged(object sender, EFEnums.EFTools currentTool, string dynToolName = "")
        {
            // The dynamic tool name identifies variable tools, such as a table row index. It is
            // not display text.
            evEFToolChanged?.Invoke(sender, new EFToolChangedEventArgs() { CurrentTool = currentTool, DynamicToolName = dynToolName });
        }

        /// <summary>
        /// The dynamic name defaults to empty, which matches the property default in
        /// EFMapToolChangedEventArgs.
        /// </summary>
        public static void MapToolChanged(object sender, EFEnums.MapToolType toolType, string dynamicToolName = "")
        {
            evMapToolChanged?.Invoke(sender, new EFMapToolChangedEventArgs() { ToolType = toolType, DynamicToolName = dynamicToolName });
        }
        /// <summary>
        /// Both parameters except sender are ignored, and a fresh EventArgs is always raised.
        /// </summary>
        public static void SetButtonStateDependingOnActiveToolText(object sender, EventArgs e)
        {
            evToggleButtonStates?.Invoke(sender, new EventArgs());
        }

        public static void AppDataLoaded(object sender, AppDataLoadedEventArgs.DataType loadedDataType)
        {
            if (evAppDataLoaded != null)
            {
                evAppDataLoaded(sender, new AppDataLoadedEventArgs { LoadedDataType = loadedDataType });
            }
        }

        public static void IsConnectedChanged(object sender, bool isConnected)
        {
            if (evIsConnectedChanged != null)
            {
                evIsConnectedChanged(sender, new IsConnectedChangedEventArgs { IsConnected = isConnected });
            }
        }

        public static void SplashScreenTextChanged(object sender, string splashScreenText)
        {
            if (evSplashScreenTextChanged != null)
            {
                evSplashScreenTextChanged(sender, new SplashScreenTextChangedEventArgs { SplashScreenText = splashScreenText });
            }
        }

        /// <summary>
        /// Used to start breadcrumbing from code rather than from a button press, for example when
        /// resuming.
        /// </summary>
        public static void StartGPSBreadcrumbing(object sender)
        {
            evStartGPSBreadcrumbing?.Invoke(sender, new EventArgs());
        }

        public static void PortalSelectionCancelled(object sender)
        {
            evPortalSelectionCancelled?.Invoke(sender, new EventArgs());
        }

        public static void SimulatorLoaded(object sender)
        {
            evSimulatorLoaded?.Invoke(sender, new EventArgs());
        }

        /// <summary>
        /// Stops GPS listening and recording from code rather than from the user.
        /// </summary>
        public static void StopGPS(object sender)
        {
            evStopGPS?.Invoke(sender, new EventArgs());
        }

        public static void ToggleGPSBreadcrumbAnimation(object sender, bool isAnimating)
        {
            evToggleGPSBreadcrumbAnimation?.Invoke(sender, new GPSBreadcrumbToggledEventArgs { IsAnimating = isAnimating });
        }

        public static void ToggleDownloadAnimation(object sender, bool isAnimating)
        {
            if (evToggleDownloadAnimation != null)
            {
                evToggleDownloadAnimation(sender, new DownloadAnimationToggledEventArgs() { IsAnimating = isAnimating });
            }
        }

        /// <summary>
        /// Listeners receive the absolute count, not a delta.
        /// </summary>
        public static void UpdateDownloadCountIndicator(object sender, int downloadCount)
        {
            if (evDownloadCountIndicatorUpdated != null)
            {
                evDownloadCountIndicatorUpdated(sender, new NewCountIndicatorUpdatedEventArgs() { DownloadCount = downloadCount });
            }
        }

        public static void UpdateNewWorkAssignmentDownloadCountIndicator(object sender, int downloadCount)
        {
            if (evNewWorkAssignmentCountIndicatorUpdated != null)
            {
                evNewWorkAssignmentCountIndicatorUpdated(sender, new NewCountIndicatorUpdatedEventArgs() { DownloadCount = downloadCount });
            }
        }

        /// <summary>
        /// Pass suppressNoDataMessage as true for bulk visibility resets, so the "no data" message
        /// is not shown for each layer.
        /// </summary>
        public static void LayerVisibilityChanged(object sender, string layerName, bool isVisible, bool suppressNoDataMessage = false)
        {
            if (evSetLayerVisibility != null)
            {
                evSetLayerVisibility(sender, new SetLayerVisibilityEventArgs()
                {
                    LayerName = layerName,
                    Visible = isVisible,
                    SuppressNoDataMessage = suppressNoDataMessage
                });
            }
        }

        /// <summary>
        /// Raise this only after the dynamic layer list of ms is fully populated. Listeners only
        /// need to enable the layers that require it.
        /// </summary>
        public static void DynamicLayersHandled(object sender, MapService ms)
        {
            if (evDynamicLayersHandled != null)
            {
                evDynamicLayersHandled(sender, new DynamicLayersHandledEventArgs()
                {
                    CurrentMapService = ms
                });
            }
        }

        public static void CanReloadChanged(object sender, bool canReload)
        {
            if (evCanReloadChanged != null)
            {
                evCanReloadChanged(sender, new CanReloadEventArgs { CanReload = canReload });
            }
        }

        /// <summary>
        /// The Guid identifies the WorkflowValueLookup that was checked or unchecked, and
        /// isSelected is its new state.
        /// </summary>
        public static void SelectedWorkflowValueChanged(object sender, Guid selectedWorkflowValueGlobalId, bool isSelected)
        {
            if (evSelectedWorkflowValueChanged != null)
            {
                evSelectedWorkflowValueChanged(sender, new SelectedWorkflowValueChangedEventArgs()
                {
                    WorkflowValueLookupGlobalId = selectedWorkflowValueGlobalId,
                    IsSelected = isSelected
                });
            }
        }
        #endregion
    }
}
