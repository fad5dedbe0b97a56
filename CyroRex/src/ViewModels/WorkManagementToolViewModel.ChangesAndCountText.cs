/*
 * Drives the completion of a single work feature, records which work orders carry unsynced local
 * edits, and builds the Active/Completed summary text for a work order's features.
 * CompleteWorkFeature checks the photo and required-data rules, asks the user to confirm, and
 * completes the feature. It then calls GeodatabaseChanges so that HasSyncChanges and the
 * modified-order list stay current. WorkOrderRelatedTableChanges is a separate probe that looks
 * for pending adds, updates or deletes in five work-order tables. GetCountText summarises the
 * features of one geometry type, as lengths in feet or meters, as counts, or as percentages.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CyroRex.Components;
using CyroRex.Interfaces;
using CyroRex.Events;
using Esri.ArcGISRuntime.Data;
using CyroRex.Models.WorkManagement;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Geometry;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using AsyncAwaitBestPractices;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Resets the work-point filter to show everything and recounts over the full WorkFeatures
        /// list. SelectedWorkOrder must be set, because its WorkOrderTypeUnits is read.
        /// </summary>
        public void ClearFilter(object parameter)
        {
            this.SelectedWorkPointFilter = WorkManagementToolViewModel.FilterAll;
            FilteredWorkPointsCount(WorkFeatures, SelectedWorkOrder.WorkOrderTypeUnits);
            ClearFilterCommandVisible = false;
        }

        /// <summary>
        /// Arms the map for picking a work feature to edit: it closes the popups, saves the left
        /// panel state and subscribes to map taps, and only then raises MapToolChanged. Any
        /// exception is logged and shown to the user instead of reaching the caller.
        /// </summary>
        public void EditWorkFeatureFromMap(object parameter)
        {
            try
            {
                this.IsOtherWorkToolsPopupOpen = false;
                this.IsAdditionToolsPopupOpen = false;
                m_EditingType = EditingType.EditWorkFeature;
                this.SaveCurrentStateOfLeftPanel();
                this.SubscribeToMapViewTappedEvent(true);
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.EditWorkFeatureFromMap);
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Sets HasSyncChanges from whether the work geodatabase has local edits. While edits
        /// exist, it also records the selected work order as modified.
        /// </summary>
        public async Task GeodatabaseChanges()
        {
            if (this.m_WorkGeodatabase.HasLocalEdits())
            {
                this.HasSyncChanges = true;

                if (this.SelectedWorkOrder != null)
                {
                    // The Contains check keeps each order in the list once, so
                    // SetModifiedWorkOrders is only called when the list grows.
                    if (!this.ModifiedWorkOrders.Contains(this.SelectedWorkOrder))
                    {
                        this.ModifiedWorkOrders.Add(this.SelectedWorkOrder);

                        var modifiedWorkOrders = string.Empty;
                        // Joins the GlobalId of every modified order with commas; for example, two
                        // orders A and B give "A,B".
                        modifiedWorkOrders = string.Join(",", this.ModifiedWorkOrders.Select(w => w.GlobalId));
                        
                        this.SetModifiedWorkOrders(modifiedWorkOrders);
                    }
                }
            }
            else
            {
                // Only the flag is reset here; ModifiedWorkOrders keeps its entries.
                this.HasSyncChanges = false;
            }
        }

        /// <summary>
        /// Returns true as soon as one table reports any updated, added or deleted features,
        /// checking the point, line, polygon, work order and asset tables in that order. Returns
        /// false when there is no work geodatabase or when nothing has changed.
        /// </summary>
        public async Task<bool> WorkOrderRelatedTableChanges()
        {
            if (this.m_WorkGeodatabase != null)
            {
                var workOrderTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                var workOrderPointTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint");
                var workOrderLineTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderLine");
                var workOrderPolygonTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPolygon");
                var workOrderAssetTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkManagementToolViewModel.WorkOrderAssetLayer);
                
                // The || operators short-circuit, so a later count on a table, and every later
                // table, is only queried while all earlier counts are zero.
                if (await workOrderPointTable.GetUpdatedFeaturesCountAsync() > 0 || await workOrderPointTable.GetAddedFeaturesCountAsync() > 0 || await workOrderPointTable.GetDeletedFeaturesCountAsync() > 0)
                {
                    nlogLogger.Trace("WorkOrderPointTable Changes");
                    return true;
                }
                if (await workOrderLineTable.GetUpdatedFeaturesCountAsync() > 0 || await workOrderLineTable.GetAddedFeaturesCountAsync() > 0 || await workOrderLineTable.GetDeletedFeaturesCountAsync() > 0)
                {
                    nlogLogger.Trace("WorkOrderLineTable Changes");
                    return true;
                }
                if (await workOrderPolygonTable.GetUpdatedFeaturesCountAsync() > 0 || await workOrderPolygonTable.GetAddedFeaturesCountAsync() > 0 || await workOrderPolygonTable.GetDeletedFeaturesCountAsync() > 0)
                {
                    nlogLogger.Trace("WorkOrderPolygonTable Changes");
                    return true;
                }
                if (await workOrderTable.GetUpdatedFeaturesCountAsync() > 0 || await workOrderTable.GetAddedFeaturesCountAsync() > 0 || await workOrderTable.GetDeletedFeaturesCountAsync() > 0)
                {
                    nlogLogger.Trace("WorkOrderTable Changes");
                    return true;
                }
                if (await workOrderAssetTable.GetUpdatedFeaturesCountAsync() > 0 || await workOrderAssetTable.GetAddedFeaturesCountAsync() > 0 || await workOrderAssetTable.GetDeletedFeaturesCountAsync() > 0)
                {
                    nlogLogger.Trace("WorkOrderAssetTable Changes");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Command handler that completes the work feature whose GlobalId is passed in. Because it
        /// is async void, it catches its own exceptions, logs them and shows them to the user.
        /// </summary>
        public async void CompleteWorkFeature(object parameter)
        {
            // A parameter that is not a boxed Guid becomes null here, and the method returns
            // without doing anything. That return is outside the try, so the finally block below
            // does not run for it.
            var guidParameter = parameter as Guid?;

            if (!guidParameter.HasValue)
            {
                return;
            }

            try
            {
                // Looks the feature up by GlobalId in WorkFeatures and makes it the selected one,
                // which the checks below read.
                this.SetSelectedWorkFeature(WorkFeatures.FirstOrDefault(a => a.GlobalId == guidParameter));

                // Completion is blocked only when the feature's type requires a photo and no photo
                // is attached.
                if (await this.DoesWorkFeatureRequireAPhoto(this.SelectedWorkFeature.GeodatabaseFeature)
                    && !this.DoesWorkFeatureHavePhotos(this.SelectedWorkFeature.GeodatabaseFeature))
                {
                    // The label is the part of SymbolField before the first SymbolFieldSeparator;
                    // a SymbolField without the separator is used whole.
                    await EFMessenger.warningMsg($"This {this.SelectedWorkFeature.SymbolField.Split(this.SymbolFieldSeparator, StringSplitOptions.None)[0]} requires an attached photo before it can be completed.");
                    return;
                }

                if (await this.SelectedWorkFeature.HasAllRequiredData())
                {
                    var message = $"Are you sure you want to complete this {this.SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator, StringSplitOptions.None)[0]}?";
                    if (await EFMessenger.yesNoMsg(message, "Complete Work Feature"))
                    {
                        // The overload receives "I" when HelicopterPatrolCircuitId equals
                        // string.Empty and "H" otherwise, including when it is null.
                        await this.CompleteWorkFeature(this.HelicopterPatrolCircuitId == string.Empty ? "I" : "H");
                        // Runs after completion so that the new edit is reflected in
                        // HasSyncChanges and the modified-order list.
                        await GeodatabaseChanges();
                    }
                }
                else
                {
                    EFMessenger.warningMsg("The selected work feature cannot be completed until all required data is entered.");
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // Runs after every path inside the try, including the early photo return and any
                // failure, so the complete-work-order state is refreshed each time.
                SetCompleteWorkOrderEnabled(this.SelectedWorkOrder);
            }
        }

        /// <summary>
        /// Returns true when attName ends with any listed type once that type's first character is
        /// dropped, compared without regard to case. For example, ".jpg" becomes "JPG" and matches
        /// "site.Jpg".
        /// </summary>
        private bool IsAttachmentType(List<string> typesList, string attName)
        {
            foreach (var type in typesList)
            {
                if (!string.IsNullOrEmpty(type))
                {
                    // A one-character entry leaves an empty checkType, and every name ends with
                    // the empty string, so such an entry matches all names.
                    var checkType = type.Substring(1).ToUpper();
                    var test = attName.ToUpper().EndsWith(checkType, true, m_CultureInfo);
                    if (test)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the Active/Completed text for a set of work features. Only one geometry type is
        /// summarised: polylines when any exist, otherwise points when any exist, otherwise
        /// polygons. In a mixed set, points and polygons are ignored once a polyline is present.
        /// </summary>
        public string GetCountText(IEnumerable<WorkFeature> workFeatures, string units)
        {
            string countText;
            // The completed status is the first coded value whose text contains "complete" in any
            // case, and every other status counts as active. First throws when no coded value
            // matches.
            var completedStatus = m_WorkStatusCodedValues.First(c => c.Value.ToLower().Contains("complete"));
            if (workFeatures.Any(wf => wf.GeodatabaseFeature.Geometry?.GeometryType == GeometryType.Polyline))
            {
                var polylineFeatures = workFeatures.Where(wf => wf.GeodatabaseFeature.Geometry?.GeometryType == GeometryType.Polyline);
                if (ConfigManager.WorkManagementToolSettings.ExcludedFeatureClassesFromTotal.Count > 0)
                {
                    // Excluded feature classes are compared without regard to case. In this
                    // branch, features with a null or empty FeatureClassName are also dropped.
                    polylineFeatures = polylineFeatures.Where(
                        wp => !string.IsNullOrEmpty(wp.FeatureClassName)
                            && !ConfigManager.WorkManagementToolSettings.ExcludedFeatureClassesFromTotal.Contains(wp.FeatureClassName.ToLower(), StringComparer.OrdinalIgnoreCase));
                }
                var completedFeatures = polylineFeatures.Where(wf => wf.Status == completedStatus.Key);
                var completedTotal = 0.0;

                foreach (var feature in completedFeatures)
                {
                    // Lengths are geodesic. The units value "ft" measures in feet; any other
                    // value, including "percent", measures in meters.
                    if (units == "ft")
                    {
                        completedTotal += GeometryEngine.LengthGeodetic(feature.GeodatabaseFeature.Geometry, LinearUnits.Feet,
                                    GeodeticCurveType.Geodesic);
                    }
                    else
                    {
                        completedTotal += GeometryEngine.LengthGeodetic(feature.GeodatabaseFeature.Geometry, LinearUnits.Meters,
                                    GeodeticCurveType.Geodesic);
                    }
                }

                var activeFeatures = polylineFeatures.Where(wf => wf.Status != completedStatus.Key);
                var activeTotal = 0.0;

                foreach (var feature in activeFeatures)
                {
                    if (units == "ft")
                    {
                        activeTotal += GeometryEngine.LengthGeodetic(feature.GeodatabaseFeature.Geometry, LinearUnits.Feet,
                                    GeodeticCurveType.Geodesic);
                    }
                    else
                    {
                        activeTotal += GeometryEngine.LengthGeodetic(feature.GeodatabaseFeature.Geometry, LinearUnits.Meters,
                                    GeodeticCurveType.Geodesic);
                    }
                }

                // Percent mode shows each share of the total length. For example, 300 active and
                // 100 completed give 0.75 and 0.25, each formatted as a whole-number percentage.
                if (units  == "percent")
                {
                    var activePcnt = 0.0;
                    var completedPcnt = 0.0;
                    // When there is no length at all, both shares stay 0 rather than dividing by
                    // zero.
                    if ((activeTotal + completedTotal) != 0)
                    {
                        activePcnt = activeTotal / (activeTotal + completedTotal);
                        completedPcnt = 1 - activePcnt;
                    }
                    countText = "Active: " + activePcnt.ToString("P0", CultureInfo.InvariantCulture) +
                        " Completed: " + completedPcnt.ToString("P0", CultureInfo.InvariantCulture);
                }
                else
                {
                    // N0 rounds to whole units with invariant group separators; for example,
                    // 1234.6 feet shows as "1,235 ft".
                    countText = "Active: " + activeTotal.ToString("N0", CultureInfo.InvariantCulture) + " " + units +
                        " Completed: " + completedTotal.ToString("N0", CultureInfo.InvariantCulture) + " " + units;
                }

            }
            else if (workFeatures.Any(wf => wf.GeodatabaseFeature.Geometry?.GeometryType == GeometryType.Point))
            {
                var pointsOnlyList = workFeatures.Where(wf => wf.GeodatabaseFeature.Geometry?.GeometryType == GeometryType.Point);
                if (ConfigManager.WorkManagementToolSettings.ExcludedFeatureClassesFromTotal.Count > 0)
                {
                    // Unlike the polyline branch, a null FeatureClassName does not drop the
                    // feature by itself; it is compared as an empty string.
                    pointsOnlyList = pointsOnlyList.Where(
                        wp => !ConfigManager.WorkManagementToolSettings.ExcludedFeatureClassesFromTotal.Contains(wp.FeatureClassName != null ? wp.FeatureClassName.ToLower() : string.Empty, StringComparer.OrdinalIgnoreCase));
                }
                // The double cast makes the share computed below a floating division. With 3
                // active and 1 completed, the active share is 0.75, where integer division would
                // give 0.
                var completedCount = (double)pointsOnlyList.Where(wp => wp.Status == completedStatus.Key).Count();
                // Counts the filtered points whose status differs from the completed code.
                var activeCount = pointsOnlyList.Where(wp => wp.Status != completedStatus.Key).Count();

                if (units == "percent")
                {
                    var activePcnt = 0.0;
                    var completedPcnt = 0.0;
                    if ((activeCount + completedCount) != 0)
                    {
                        activePcnt = activeCount / (activeCount + completedCount);
                        completedPcnt = 1 - activePcnt;
                    }

                    countText = "Active: " + activePcnt.ToString("P0", CultureInfo.InvariantCulture) +
                        " Completed: " + completedPcnt.ToString("P0", CultureInfo.InvariantCulture);
                }
                else
                {
                    // Point and polygon counts are shown without a units suffix.
                    countText = "Active: " + activeCount.ToString("N0", CultureInfo.InvariantCulture) + " Completed: " + completedCount.ToString("N0", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                // Reached when there are no polylines or points, including when the input is
                // empty. With no polygons, both counts are 0, which gives "Active: 0 Completed: 0"
                // or 0% for each.
                var features = workFeatures.Where(wp => wp.GeodatabaseFeature.Geometry?.GeometryType == GeometryType.Polygon);

                if (ConfigManager.WorkManagementToolSettings.ExcludedFeatureClassesFromTotal.Count > 0)
                {
                    features = features.Where(
                        wp => !ConfigManager.WorkManagementToolSettings.ExcludedFeatureClassesFromTotal.Contains(wp.FeatureClassName != null ? wp.FeatureClassName.ToLower() : string.Empty, StringComparer.OrdinalIgnoreCase));
                }

                // Same counting rule as the point branch, here over polygons. Features without
                // geometry are dropped by the polygon filter above.
                var completedCount = (double)features.Where(wp => wp.Status == completedStatus.Key).Count();
                var activeCount = features.Where(wp => wp.Status != completedStatus.Key).Count();
                if (units == "percent")
                {
                    var activePcnt = 0.0;
                    var completedPcnt = 0.0;
                    // As in the other branches, a zero total leaves both percentages at 0.
                    if ((activeCount + completedCount) != 0)
                    {
                        activePcnt = activeCount / (activeCount + completedCount);
                        completedPcnt = 1 - activePcnt;
                    }

                    countText = "Active: " + activePcnt.ToString("P0", CultureInfo.InvariantCulture) +
                        " Completed: " + completedPcnt.ToString("P0", CultureInfo.InvariantCulture);
                }
                else
                {
                    countText = "Active: " + activeCount.ToString("N0", CultureInfo.InvariantCulture) + " Completed: " + completedCount.ToString("N0", CultureInfo.InvariantCulture);
                }
            }
            return countText;
        }
    }
}
