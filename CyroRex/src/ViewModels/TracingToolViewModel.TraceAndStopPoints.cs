/*
 * Handles the tracing tool's tab switching, placing the trace start point and stop points by
 * tapping the map, starting an electric or gas trace, and clearing the results. Each placement
 * begins with a command (AddTracePoint or AddTraceStopPoint) that attaches a GeoViewTapped handler
 * to the main map view. The handler identifies features under the tap and may ask the user to
 * choose among several in a modal picker. It records the outcome in shared state: m_SelectedAsset,
 * AddedStopPointList and marker graphics on m_TracingToolGraphicsLayer. In this file
 * StartTraceCommand is enabled only after an asset has been chosen, and StartTrace picks its trace
 * from m_TracingType and the current trace option. The two ClearTrace overloads and
 * ClearTraceStopPoints undo that state at different depths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Views;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks;
using Esri.ArcGISRuntime.Tasks.Offline;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using CyroRex.Utils;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        //Settings for various Electric tabs
        private void ElectricTabTapped(object parameter)
        {
            try
            {
                // Shows the electric panel with its Options sub-tab open and the stop-points panel
                // hidden. The two tab colors mark which side is active.
                ElectricTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                GasTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                ElectricTraceVisible = true;
                OptionsTraceVisible = true;
                StopPointsTraceVisible = false;
                GasTraceVisible = false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        //Settings for various Gas tabs
        private void GasTabTapped(object parameter)
        {
            try
            {
                // The options and stop-point panels are hidden along with the electric panel,
                // because both belong to the electric side only.
                ElectricTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                GasTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                ElectricTraceVisible = false;
                OptionsTraceVisible = false;
                StopPointsTraceVisible = false;
                GasTraceVisible = true;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Switches the gas panel to its Squeezes sub-tab and records that mode for later gas
        /// tracing.
        /// </summary>
        private void SqueezesTabTapped(object parameter)
        {
            try
            {
                SqueezesTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                OpenValvesTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor); ;
                SqueezesVisible = true;
                OpenValvesVisible = false;
                // m_TracingTypeGas holds the chosen gas sub-mode; the visibility flags alone do
                // not carry that choice.
                m_TracingTypeGas = TracingTypeGas.Squeezes;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        private void OpenValvesTabTapped(object parameter)
        {
            try
            {
                SqueezesTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                OpenValvesTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                SqueezesVisible = false;
                OpenValvesVisible = true;
                // Same as the squeezes case, with the roles of the two sub-tabs swapped.
                m_TracingTypeGas = TracingTypeGas.OpenValves;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Tab for when user has selected the Options tab.
        /// Sets all the visible and selections for tabs, buttons, and layout
        /// </summary>
        private void OptionsTabTapped(object parameter)
        {
            try
            {
                OptionsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                OptionsTraceVisible = true;
                StopPointsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                StopPointsTraceVisible = false;

                // Leaving the stop-points tab detaches the stop-point tap handler, so later map
                // taps no longer place stop points. Removing a handler that is not attached does
                // nothing.
                CyroRex.Components.ApplicationManager.MainMapView.GeoViewTapped -= AddTraceStopPoint_GeoViewTapped;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        private void StopPointsTabTapped(object parameter)
        {
            try
            {
                // Only switches panels. The stop-point tap handler is attached by
                // AddTraceStopPoint, not here.
                StopPointsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                OptionsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                OptionsTraceVisible = false;
                StopPointsTraceVisible = true;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Method begins the new trace point process. Clears current trace, current draw, and traceable point.
        /// </summary>
        /// <param name="parameter"></param>
        public void AddTracePoint(object parameter)
        {
            try
            {
                ResetTool(true, true, false);
                EFMessenger.toastMsg("Please select an asset on the map...");

                //Remove event before adding it in case tool has already been hit before
                // --- This shouldn't happen but doing it as a precautionary measure... ---
                CyroRex.Components.ApplicationManager.MainMapView.GeoViewTapped -= AddTraceStopPoint_GeoViewTapped;
                // Once the stop-point handler is detached, a tap reaches only the trace-point
                // handler, so one tap cannot place both kinds of point.
                CyroRex.Components.ApplicationManager.MainMapView.GeoViewTapped += AddTracePoint_GeoViewTapped;
                //Open the Options tab
                OptionsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                // Opens the Options tab with the same settings OptionsTabTapped applies.
                StopPointsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                OptionsTraceVisible = true;
                StopPointsTraceVisible = false;

                // m_activeTool keeps the tool for this view model, and MapToolChanged broadcasts
                // the same value to other listeners.
                m_activeTool = EFEnums.MapToolType.AddTracePoint;
                CyroRex.Events.EFEventManager.MapToolChanged(this, m_activeTool);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Handles one map tap while the trace-point tool is active. It identifies features at the
        /// screen position, stores the tapped map location in m_LastMapPoint, and then branches on
        /// how many assets were found. Because the method is async void, no exception can reach the
        /// caller, so every failure is handled in the catch blocks here.
        /// </summary>
        private async void AddTracePoint_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            try
            {
                BusyContent = "Adding trace point...";
                // Reset before identification because IsSelectedAssetADevice only ever raises this
                // flag. Without the reset, a previous tap's result would carry over.
                m_LastIdentifiedFeaturesHadEFZoneDevice = false;
                IsBusy = true;
                ResetTool(true, true, false);
                m_activeTool = EFEnums.MapToolType.Tracing;

                //Identify results for assets and devices
                Point screenPoint = e.Position;
                // The switch below reads m_AssetList after this call completes.
                await IdentifyFeatures(screenPoint);
                MapPoint mapPoint = e.Location;
                m_LastMapPoint = mapPoint;

                switch (m_AssetList.Count)
                {
                    case 0://No asset selected
                        //Check if there were mapservices for the current tracing type, inform user if no selection
                        int numElectricMapServices = getMapServiceCount(TracingType.Electric);
                        int numGasMapServices = getMapServiceCount(TracingType.Gas);
                        // The retry message appears only when the current tracing type has at
                        // least one map service. For example, in Gas mode with zero gas services,
                        // the toast is skipped but the tool is still re-armed.
                        if ((m_TracingType == TracingType.Electric && numElectricMapServices != 0) || (m_TracingType == TracingType.Gas && numGasMapServices != 0))
                        {
                            EFMessenger.toastMsg("You did not select a traceable device. Please try again...");
                        }

                        // Subscribes this handler again and restores the AddTracePoint tool, so
                        // the user can simply tap another spot.
                        CyroRex.Components.ApplicationManager.MainMapView.GeoViewTapped += AddTracePoint_GeoViewTapped;
                        m_activeTool = EFEnums.MapToolType.AddTracePoint;
                        CyroRex.Events.EFEventManager.MapToolChanged(this, m_activeTool);
                        return;
                    case 1://Move forward with single asset
                        // A single hit is taken without asking. The steps that follow all work
                        // from m_SelectedAsset, so it must be set first.
                        m_SelectedAsset = m_AssetList[0];
                        await IsSelectedAssetADevice();
                        FilterIdentifiedItems();
                        await MarkSelectedAssetOnMap(mapPoint);
                        SelectedAssetDescription = m_SelectedAsset.ObjectHeader + " - " + m_SelectedAsset.ObjectSubheader;
                        // The trace, clear, squeeze and open-valve commands become usable only
                        // once an asset has been chosen.
                        StartTraceCommand.IsEnabled = true;
                        ClearTraceCommand.IsEnabled = true;
                        AddSqueezePointCommand.IsEnabled = true;
                        AddOpenValvePointCommand.IsEnabled = true;
                        await SetZoneSubtypes(false);
                        break;
                    default://Multiple assets
                        // Several hits open a modal picker whose prompt shows the count, for
                        // example "Select an Asset (3):".
                        SelectFromMultipleObjectsWindow sfmowAdd = new SelectFromMultipleObjectsWindow("AddTracePoint_ToolHeader.png", "Add Trace Point", "Select an Asset (" + m_AssetList.Count + "):", m_AssetList,false, false);
                        await Application.Current.MainPage.Navigation.PushModalAsync(sfmowAdd, true);
                        // A null result from PageClosedTask means the picker closed without a
                        // selection.
                        if ((await sfmowAdd.PageClosedTask) != null)
                        {
                            m_SelectedAsset = sfmowAdd.SelectedObject;
                            await IsSelectedAssetADevice();
                            FilterIdentifiedItems();
                            await MarkSelectedAssetOnMap(mapPoint);
                            SelectedAssetDescription = m_SelectedAsset.ObjectHeader + " - " + m_SelectedAsset.ObjectSubheader;
                            StartTraceCommand.IsEnabled = true;
                            ClearTraceCommand.IsEnabled = true;
                            AddSqueezePointCommand.IsEnabled = true;
                            AddOpenValvePointCommand.IsEnabled = true;
                            await SetZoneSubtypes(false);
                        }
                        else
                        {
                            // Cancelling disables the trace commands and re-arms the tap handler,
                            // leaving the tool waiting for another tap.
                            StartTraceCommand.IsEnabled = false;
                            ClearTraceCommand.IsEnabled = false;
                            AddSqueezePointCommand.IsEnabled = false;
                            AddOpenValvePointCommand.IsEnabled = false;
                            CyroRex.Components.ApplicationManager.MainMapView.GeoViewTapped += AddTracePoint_GeoViewTapped;
                            m_activeTool = EFEnums.MapToolType.AddTracePoint;
                            CyroRex.Events.EFEventManager.MapToolChanged(this, m_activeTool);
                        }
                        break;
                }
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Method begins the new tracing stop point process.
        /// </summary>
        /// <param name="parameter">Object passed in from command binding</param>
        public void AddTraceStopPoint(object parameter)
        {
            try
            {
                EFMessenger.toastMsg("Please select a stop point on the map...");

                //Remove event before adding it in case tool has already been hit before
                // --- This shouldn't happen but doing it as a precautionary measure... ---
                CyroRex.Components.ApplicationManager.MainMapView.GeoViewTapped -= AddTraceStopPoint_GeoViewTapped;
                // Detaching first keeps the handler from being attached twice. A double
                // subscription would run it twice per tap and add two stop points.
                CyroRex.Components.ApplicationManager.MainMapView.GeoViewTapped += AddTraceStopPoint_GeoViewTapped;

                m_activeTool = EFEnums.MapToolType.AddTraceStopPoint;
                CyroRex.Events.EFEventManager.MapToolChanged(this, m_activeTool);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }

        }

        /// <summary>
        /// Builds one TraceStopPoint from all features identified at the tap. It keeps the point
        /// only when it can be tied to the chosen asset in nodal mode, or to at least one zone or
        /// zone device otherwise.
        /// </summary>
        private async void AddTraceStopPoint_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            try
            {                
                IsBusy = true;
                m_activeTool = EFEnums.MapToolType.AddTraceStopPoint;

                Point screenPoint = e.Position;
                MapPoint mapPoint = e.Location;

                var _IdentifiedFeatures = await GetIdentifiedFeatures(screenPoint);
                // The stop point is created up front and filled as each feature is examined. It is
                // added to AddedStopPointList only in the branches further down.
                TraceStopPoint aTraceStopPoint = new TraceStopPoint(mapPoint, this);

                RetrievedZones _RetrievedZones = new RetrievedZones();
                // _RetrievedZones collects the zones of every identified feature, so the nodal
                // decision sees them all at once.
                _RetrievedZones.ZoneFeatures = new List<Feature>();
                List<Feature> featuresForSelection = new List<Feature>();
                foreach(Feature feature in _IdentifiedFeatures)
                {
                    Feature stopPointAsset = feature;

                    // Each feature is wrapped in its own one-item list because AddPlacedOnFeatures
                    // takes a list.
                    List<Feature> placedOnFeatures = new List<Feature>();

                    placedOnFeatures.Add(stopPointAsset);

                    List<Feature> featZones = await GetZonesForFeatureAsync(stopPointAsset, false);

                    _RetrievedZones.ZoneFeatures.AddRange(featZones);

                    aTraceStopPoint.AddZones(featZones);

                    List<Feature> zoneDevices = await GetZoneDevicesForFeatureAsync(stopPointAsset);
                    aTraceStopPoint.AddZoneDevices(zoneDevices);

                    // Only features with zones become candidates for the nodal picker. A feature
                    // with zone devices but no zones is still recorded as placed-on; for example,
                    // 0 zones and 2 devices passes the second test and fails the first.
                    if (featZones.Count > 0)
                    {
                        featuresForSelection.Add(stopPointAsset);
                    }

                    if ((featZones.Count + zoneDevices.Count) > 0)
                    {
                        aTraceStopPoint.AddPlacedOnFeatures(placedOnFeatures);
                    }
                }

                // The nodal decision is made once per tap, from the combined zones of all features
                // rather than per feature.
                Boolean isNodal = await ShouldUseNodalTraceAsync(_RetrievedZones);

                if (isNodal == true)
                {
                    Feature stopPointAsset = null;
                    // Exactly one candidate is used directly. Any other count, including zero,
                    // goes through the picker.
                    if (featuresForSelection.Count == 1)
                    {
                        stopPointAsset = featuresForSelection[0];
                    }
                    else
                    {
                        ObservableCollection<SelectFromMultipleObject> assetList = new ObservableCollection<SelectFromMultipleObject>();
                        foreach (Feature feature in featuresForSelection)
                        {
                            //TASK 5477: Determine Popup Title

                            GeodatabaseFeatureTable pointFeatureTable = (GeodatabaseFeatureTable)feature.FeatureTable;
                            // A feature without the configured id column gets an empty global id
                            // instead of throwing.
                            string strGlobalId = feature.Attributes.Keys.Contains(ConfigManager.TracingToolSettings.FeatureIdColumnName)
                                ? feature.Attributes[ConfigManager.TracingToolSettings.FeatureIdColumnName].ToString()
                                : string.Empty;
                            // The object id is parsed through its string form, so a missing or
                            // non-numeric value throws, and the tap then ends in the catch below.
                            int intObjectIDField = Convert.ToInt32(feature.Attributes[pointFeatureTable.ObjectIdField].ToString());
                            string displayFieldName = EFUtils.SafeGetDisplayFieldName(pointFeatureTable.LayerInfo, pointFeatureTable);
                            // A null display value is shown as the literal text Null.
                            string displayFieldValue = feature.Attributes[displayFieldName] == null ? "Null" : feature.Attributes[displayFieldName].ToString();
                            string sHeader = feature.Attributes[displayFieldName] == null ? "Null" : feature.Attributes[displayFieldName].ToString();
                            if (String.IsNullOrEmpty(displayFieldValue))
                            {
                                displayFieldValue = sHeader;
                            }

                            Graphic graFeature = new Graphic(feature.Geometry, feature.Attributes);
                            // Id and ObjectId both carry the object id. Feature keeps the source
                            // feature, so the chosen row maps straight back to it.
                            SelectFromMultipleObject newSelectFromMultipleObject = new SelectFromMultipleObject
                            {
                                Id = intObjectIDField,
                                ObjectHeader = EFUtils.StripLayersScalePrefix(pointFeatureTable.LayerInfo.ServiceLayerName),
                                ObjectSubheader = displayFieldValue,
                                ObjectSubheaderVisible = !(String.IsNullOrEmpty(displayFieldValue)),
                                ObjectId = intObjectIDField,
                                ObjectIdVisible = false,
                                ObjectGraphic = graFeature,
                                GlobalId = strGlobalId,
                                Feature = feature
                            };
                            //TASK 5477: Popup Title - End

                            assetList.Add(newSelectFromMultipleObject);

                        }

                        SelectFromMultipleObjectsWindow sfmowAdd = new SelectFromMultipleObjectsWindow("AddTracePoint_ToolHeader.png", "Add Stop Point", "Select an Asset (" + assetList.Count + "):", assetList, false, false);
                        await Application.Current.MainPage.Navigation.PushModalAsync(sfmowAdd, true);

                        SelectFromMultipleObject selectedObject = null;
                        if (await sfmowAdd.PageClosedTask != null)
                        {
                            // The task has already completed, so awaiting it again returns the
                            // same selected object without reopening the page.
                            selectedObject = await sfmowAdd.PageClosedTask;
                            stopPointAsset = selectedObject.Feature;
                        }
                    }
                    // stopPointAsset stays null when the picker closes without a choice, and in
                    // that case nothing is added.
                    if (stopPointAsset != null)
                    {
                        String globalId = stopPointAsset.Attributes.Keys.Contains(ConfigManager.TracingToolSettings.FeatureIdColumnName)
                                ? stopPointAsset.Attributes[ConfigManager.TracingToolSettings.FeatureIdColumnName].ToString()
                                : string.Empty;

                        Graphic pointGraphic = new Graphic();
                        pointGraphic.Geometry = mapPoint;
                        pointGraphic.Symbol = await EFUtils.GetPointLocationPictureMarkerSymbol();
                        m_TracingToolGraphicsLayer.Graphics.Add(pointGraphic);

                        // In nodal mode the stop point is identified by the chosen asset's global
                        // id. The zones and devices gathered earlier stay on it as well.
                        aTraceStopPoint.NodalStopGlobalID = globalId;
                        AddedStopPointList.Add(aTraceStopPoint);
                        ClearTraceStopPointsCommand.IsEnabled = true;
                    }
                }
                else
                {
                    // Outside nodal mode the point is kept when all features together produced at
                    // least one zone or zone device. For example, two features with 0 zones and 1
                    // device each give 0 + 2 = 2, so the point is kept.
                    if (aTraceStopPoint.GetZones().Count + aTraceStopPoint.GetZoneDevices().Count > 0)
                    {

                        // The marker's geometry is the same tapped mapPoint that was passed to the
                        // TraceStopPoint constructor. RemoveTraceStopPoint and
                        // ClearTraceStopPoints match on it later.
                        Graphic pointGraphic = new Graphic();
                        pointGraphic.Geometry = mapPoint;
                        pointGraphic.Symbol = await EFUtils.GetPointLocationPictureMarkerSymbol();
                        m_TracingToolGraphicsLayer.Graphics.Add(pointGraphic);

                        AddedStopPointList.Add(aTraceStopPoint);
                        ClearTraceStopPointsCommand.IsEnabled = true;
                    }

                    else
                    {

                        EFMessenger.warningMsg("The selected assets are not traceable, so a stop point cannot be placed here.");
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Nodal detection for a zone is disabled; always returns false.
        /// </summary>
        /// <param name="aZone"></param>
        /// <returns></returns>
        private bool IsZoneNodal(Feature aZone)
        {

            return false;
        }

        /// <summary>
        /// Marks the selected feature as either either being an asset or device by setting the flag m_IsSelectedAssetADevice accordingly.
        /// Applies only to devices being assets and not devices being devices.
        /// </summary>
        public async Task IsSelectedAssetADevice()
        {
            // The asset's graphic must hold the configured feature id attribute; a missing key
            // throws to the caller. An asset that no zone table lists is not a device.
            Feature feature = await GetZoneDeviceForFeatureAsync(m_SelectedAsset.ObjectGraphic.Attributes[ConfigManager.TracingToolSettings.FeatureIdColumnName].ToString(), 0, m_SelectedAsset.ObjectGraphic.Geometry.GeometryType);
            // The flag only moves from false to true; the trace-point tap handler clears it before
            // each identification. Setting it needs both a zone-device row and a
            // DEV_FEATURE_CLASS_OBJECTID attribute on that row.
            if (m_LastIdentifiedFeaturesHadEFZoneDevice == false)
            {
                m_LastIdentifiedFeaturesHadEFZoneDevice = feature != null && feature.Attributes.ContainsKey("DEV_FEATURE_CLASS_OBJECTID");
            }
        }

        /// <summary>
        /// Parameter will attempt to identify all traceable features.  
        /// Will show other features with a highlight that are in the general area of the click but are not considered traceable.
        /// </summary>
        /// <param name="parameter"></param>
        public async void StartTrace(object parameter)
        {
            try
            {
                BusyContent = "Starting trace...";
                IsBusy = true;
                // ClearTrace() removes the previous result lines but leaves stop points and the
                // selected asset in place, so a new trace starts from the same inputs.
                ClearTrace();
                m_MissingLayerDisplayed = false;

                if (m_TracingType == TracingType.Electric)
                {
                    // Options are matched by their configured names. A name that matches no case
                    // runs no trace, yet the electric results panel is still shown.
                    switch (CurrentElectricTraceOption.Name)
                    {
                        case m_ElectricDownstreamFeaturesName:
                            await TraceDownstreamFeatures(false, false);
                            break;
                        case m_ElectricDownstreamAffectedCustomersName:
                            await TraceDownstreamFeatures(false, true);
                            break;
                        case m_ElectricDownstreamProtectiveDevicesName:
                            await TraceDownstreamFeatures(true, false);
                            break;
                        case m_ElectricUpstreamProtectiveDevicesName:
                            // Upstream traces receive the table-name whitelist configured for that
                            // option. An option with none configured gets an empty list.
                            await TraceUpstreamProtectiveDevices(false, GetTableNameWhitelist(m_ElectricUpstreamProtectiveDevicesName));
                            break;
                        case m_ElectricFirstUpstreamProtectiveDeviceName:
                            await TraceUpstreamProtectiveDevices(true, GetTableNameWhitelist(m_ElectricFirstUpstreamProtectiveDeviceName));
                            break;
                    }
                    ElectricTraceAssetsVisible = true;

                    // Starting an electric trace ends stop-point placement by detaching its tap
                    // handler.
                    CyroRex.Components.ApplicationManager.MainMapView.GeoViewTapped -= AddTraceStopPoint_GeoViewTapped;
                }
                else //Gas
                {                    
                    // A null result from GasTrace skips displaying features, and the gas results
                    // panel stays hidden as ClearTrace left it.
                    var stopPoints = await GasTrace(CurrentGasTraceOption.Name);
                    if (stopPoints != null)
                    {
                        await GasTrace_ReturnFeatures(stopPoints);
                        GasTraceAssetsVisible = true;
                    }                    
                }
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// It makes sense to use lists of table names, rather than their long descriptions, since our queries use table names to filter 
        /// which types of downstream devices should be traced.
        /// 
        /// In our data model, the names given in the "traceOptions" list in ms_TracingToolSettings are not the same as the SDE table names 
        /// included in our queries. In order to construct these lists, we'll need to first iterate over our list of downstream 
        /// trace options included in "traceOptions", in ms_TracingToolSettings, and check to see if the "name" field matches the  
        /// "traceType" parameter passed in. If it does, we'll use the items in the "whitelistTableNames" field to create our 
        /// List&lt;string&gt; and return it.
        /// </summary>
        /// <param name="traceType"></param>
        /// <returns></returns>
        private IReadOnlyList<string> GetTableNameWhitelist(string traceType)
        {
            // Every option whose name matches contributes its tables. For example, two options
            // named A with [T1, T2] and [T3] give [T1, T2, T3]; a name matching nothing gives an
            // empty list. Equals compares names exactly and case-sensitively.
            List<string> traceOptions = new List<string>();
            if (ConfigManager.TracingToolSettings != null)
            {
                foreach (TraceOption option in ConfigManager.TracingToolSettings.TraceOptions)
                {
                    if (traceType.Equals(option.Name))
                    {
                        foreach (string traceOption in option.WhitelistTableNames)
                        {
                            traceOptions.Add(traceOption);
                        }
                    }
                }
            }
            // AsReadOnly wraps the list, so callers cannot add to or remove from it.
            return traceOptions.AsReadOnly();
        }

        /// <summary>
        /// Removes only trace result lines, meaning graphics whose symbol's exact runtime type is
        /// SimpleLineSymbol. Markers drawn with other symbols remain, as do AddedStopPointList and
        /// every command state except FlashAllAssetCommand.
        /// </summary>
        public void ClearTrace()
        {
            FeatureAttributes.Clear();
            if (m_TracingToolGraphicsLayer != null)
            {
                var graphics1 = m_TracingToolGraphicsLayer.Graphics;
                // ToList copies the matches first, so removing from Graphics does not disturb the
                // enumeration.
                var removableGraphics = graphics1.Where(x => ((x.Symbol != null && ((Symbol)x.Symbol).GetType().ToString() == "Esri.ArcGISRuntime.Symbology.SimpleLineSymbol"))).ToList();
                foreach (Graphic aGraphic in removableGraphics)
                {
                    m_TracingToolGraphicsLayer.Graphics.Remove(aGraphic);
                }
            }
            FlashAllAssetCommand.IsEnabled = false;
            // The stored trace extent is dropped together with the result lines.
            m_TraceExtent = null;
            GasTraceAssetsVisible = false;
        }

        /// <summary>
        /// Full reset run from the clear command. Unlike ClearTrace(), it empties the whole
        /// graphics layer, disables every trace, squeeze and open-valve command, and clears the
        /// stop points.
        /// </summary>
        public async void ClearTrace(object parameter)
        {
            try
            {
                BusyContent = "Clearing trace...";
                IsBusy = true;
                FeatureAttributes.Clear();
                // SimulateLatency inserts the configured delay before the reset.
                if (ConfigManager.TracingToolSettings.SimulateLatency)
                {
                    await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
                }
                ResetTool(true, true, true);
                m_TracingToolGraphicsLayer.Graphics.Clear();
                StartTraceCommand.IsEnabled = false;
                ZoomToTraceCommand.IsEnabled = false;
                ClearTraceCommand.IsEnabled = false;
                AddSqueezePointCommand.IsEnabled = false;
                RemoveSqueezePointCommand.IsEnabled = false;
                RemoveAllSqueezePointsCommand.IsEnabled = false;
                ZoomToSqueezesCommand.IsEnabled = false;
                HighlightSqueezeCommand.IsEnabled = false;
                AddOpenValvePointCommand.IsEnabled = false;
                RemoveOpenValvePointCommand.IsEnabled = false;
                RemoveAllOpenValvePointsCommand.IsEnabled = false;
                ZoomToOpenValvesCommand.IsEnabled = false;
                HighlightOpenValvesCommand.IsEnabled = false;
                GasTraceAssetsVisible = false;
                ElectricTraceAssetsVisible = false;
                FlashAllAssetCommand.IsEnabled = false;

                // The graphics layer is already empty at this point, so ClearTraceStopPoints finds
                // no markers. Its effect here is to empty AddedStopPointList and disable its clear
                // command.
                ClearTraceStopPoints();
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Removes one stop point, passed as the command parameter, together with its marker. The
        /// cast throws for any other parameter type, and the call then ends quietly in the catch.
        /// </summary>
        public void RemoveTraceStopPoint(Object parameter)
        {
            try
            {
                TraceStopPoint aTraceStopPoint = (TraceStopPoint)parameter;
                AddedStopPointList.Remove(aTraceStopPoint);
                // The marker is found by comparing its geometry with the stop point's MapPoint
                // using ==. The loop stops at the first match, which also avoids enumerating
                // Graphics after it has changed.
                foreach (Graphic aGraphic in m_TracingToolGraphicsLayer.Graphics)
                {
                    if (aGraphic.Geometry == aTraceStopPoint.MapPoint)
                    {
                        m_TracingToolGraphicsLayer.Graphics.Remove(aGraphic);
                        break;
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Removes every added stop point together with its marker graphic, and disables the
        /// clear command until a new stop point is added.
        /// </summary>
        /// <param name="parameter">Object passed in from command binding</param>
        public void ClearTraceStopPoints(object parameter = null)
        {
            try
            {
                // With a null graphics layer the marker removal is skipped, but the list is still
                // cleared.
                if (m_TracingToolGraphicsLayer != null)
                {
                    foreach (TraceStopPoint aTraceStopPoint in AddedStopPointList)
                    {
                        foreach (Graphic aGraphic in m_TracingToolGraphicsLayer.Graphics)
                        {
                            // Markers are matched exactly as in RemoveTraceStopPoint. The break
                            // ends the inner loop right after a removal, so at most one marker
                            // goes per stop point.
                            if (aGraphic.Geometry == aTraceStopPoint.MapPoint)
                            {
                                m_TracingToolGraphicsLayer.Graphics.Remove(aGraphic);
                                break;
                            }
                        }
                    }
                }
                AddedStopPointList.Clear();
                ClearTraceStopPointsCommand.IsEnabled = false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Removes every operational layer whose name contains EF_ZONE (case-sensitive) and skips
        /// layers with a null name. ToList takes a snapshot first, so the layer collection can be
        /// changed inside the loop.
        /// </summary>
        private void ClearZoneFeatureLayers()
        {
            var zoneFeatures = System.Linq.Enumerable.Where<Layer>(CyroRex.Components.ApplicationManager.MainMapView.Map.OperationalLayers, x => x.Name != null && x.Name.Contains("EF_ZONE")).ToList();
            foreach (Layer zoneFeature in zoneFeatures)
            {
                CyroRex.Components.ApplicationManager.MainMapView.Map.OperationalLayers.Remove(zoneFeature);
            }
        }

    }
}
