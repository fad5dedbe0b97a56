/*
 * Turns a work order's line records in a local geodatabase into WorkFeature entries, and decides
 * which per-line actions are offered. It also checks whether installed download packages cover a
 * work order's area and sets up GPS breadcrumbs. IsNecessaryDataDownloaded drives the second half
 * in a fixed order: package coverage check, then EnableGPSBreadcrumbs, then
 * SetEditMultipleWorkFeatures. State shared across calls includes WorkPointFilterVisible,
 * m_DataDownloadWarningGiven, GPSBreadcrumbStarted and the sync and breadcrumb command flags.
 * Connectivity events feed IsConnectedAsync, which can restart geodatabase generation that was
 * waiting for a connection.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using Newtonsoft.Json;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json.Serialization;
using System.Net.Http;

using Android.OS;
using Matcha.BackgroundService;
using Matcha.BackgroundService.Droid;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Appends to workOrder.WorkFeatures and increments WorkCodeCounts without clearing either
        /// first. Every queried line is counted, but only open lines and, when
        /// IncludeCompletedWorkFeatures is set, completed lines become WorkFeatures. Any exception
        /// is logged and shown rather than rethrown, so lines added before the failure stay on the
        /// order.
        /// </summary>
        private async Task LoadWorkLines(WorkOrder workOrder, Geodatabase geodatabase)
        {
            try
            {
                var workLineTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(geodatabase, "WorkOrderLine");

                // The GUID text is uppercased and wrapped in braces to match the stored value. For
                // example, Guid 3f2a…c1 becomes the clause "<field> = '{3F2A…C1}'".
                var queryWhere = WorkOrderLine_WorkOrder_GlobalID + " = '{" + workOrder.GlobalId.ToString().ToUpper() + "}'";
                // The results are sorted by feature class name first and sort value second. Lines
                // are appended in that order, so WorkFeatures come out grouped by class.
                var orderFeatureClassName = new OrderBy { FieldName = WorkOrderLine_FeatureClass_Name, SortOrder = SortOrder.Ascending };
                var orderSortValue = new OrderBy { FieldName = WorkOrderPoint_Sort_Value, SortOrder = SortOrder.Ascending };
                var orderBy = new List<OrderBy>();
                orderBy.Add(orderFeatureClassName);
                orderBy.Add(orderSortValue);
                var workLines = await m_LocalGDBStallion.QueryFeatureTable(workLineTable, queryWhere, orderBy);

                // Runs before the loop, which looks up each line's StatusDescription in
                // m_WorkStatusCodedValues.
                SetStatusCodedValues(workLineTable);

                if (workLines.Any())
                {
                    foreach (Feature workLine in workLines)
                    {
                        // Convert.ToSByte throws for non-numeric text or values outside -128–127. The
                        // outer catch then ends the whole load, and the remaining lines are
                        // skipped. WorkCodeCounts is indexed by status code and counts every line,
                        // including lines that are not listed below.
                        short statusCode = Convert.ToSByte(workLine.Attributes[WorkOrderLine_Status].ToString());
                        workOrder.WorkCodeCounts[statusCode] = workOrder.WorkCodeCounts[statusCode] + 1;

                        // Chooses the branch by comparing with WorkFeatureCompleteCodedValue. If
                        // that value were 1, a status of 2 or more lands here, and 1 goes to the
                        // else-if branch only when IncludeCompletedWorkFeatures is set. Anything
                        // lower is counted above but never listed.
                        if (statusCode > WorkFeatureCompleteCodedValue)
                        {
                            // A line counts as having results only when its result count is
                            // non-null and non-zero.
                            var hasGotResults = HasWorkLineGotResults(workLine);
                            if (!hasGotResults)
                            {
                                // Any line without results makes the filter visible. Nothing here
                                // sets it back to false, so one such line keeps it on for the rest
                                // of the load.
                                WorkPointFilterVisible = true;
                            }

                            string layerName = GetFeatureLayerName(workLine);
                            short status = Convert.ToSByte(workLine.Attributes[WorkOrderPoint_Status].ToString());
                            WorkOrderTaskType workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (Guid)workLine.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);
                            // Matches on both the task type and the layer name. With no match, or
                            // a null alias, FeatureClassAliasName falls back to the layer name, or
                            // to empty when that is empty.
                            WorkOrderFeatureClassRef workOrderFeatureClassRef = m_WorkOrderFeatureClassRefs.FirstOrDefault(w => (w.WorkOrderTaskTypeGlobalId == workOrderTaskType.GlobalId && w.FeatureClassName == layerName));
                            // CompleteWorkFeatureEnabled needs results, while AllOkEnabled needs
                            // no results plus one-click completion for the task type, so at most
                            // one of them is true. Both also need a status different from
                            // CompleteWorkCode. A missing creation date becomes DateTime.MinValue
                            // and a missing completion date becomes DateTime.MaxValue.
                            // EditWorkFeatureEnabled is awaited inside the initializer, so lines
                            // are built one after another.
                            var workFeature = new WorkFeature
                            {
                                WorkOrderTypeGlobalID = workOrder.WorkOrderTypeGlobalID,
                                LayerName = layerName,
                                FeatureClassAliasName = (workOrderFeatureClassRef == null) || (workOrderFeatureClassRef.FeatureClassAliasName == null) ? (string.IsNullOrEmpty(layerName) ? string.Empty : layerName) : workOrderFeatureClassRef.FeatureClassAliasName,
                                ObjectId = Convert.ToInt32(workLine.Attributes[workLineTable.ObjectIdField].ToString()),
                                GlobalId = (Guid)workLine.Attributes[workLineTable.GlobalIdField],
                                DisplayValue = (workLine.Attributes[WorkOrderPoint_Display_Value] == null ? string.Empty : workLine.Attributes[WorkOrderPoint_Display_Value].ToString()),
                                Status = status,
                                StatusDescription = m_WorkStatusCodedValues[status],
                                CreationDate = (workLine.Attributes[WorkOrderPoint_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)workLine.Attributes[WorkOrderPoint_Creation_Date]).ToLocalDateTime()),
                                CompletionDate = (workLine.Attributes[WorkOrderPoint_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)workLine.Attributes[WorkOrderPoint_Completion_Date]).ToLocalDateTime()),
                                EmployeeName = (workLine.Attributes[WorkOrderPoint_Employee_Name] == null ? string.Empty : workLine.Attributes[WorkOrderPoint_Employee_Name].ToString()),
                                CompleteWorkFeatureEnabled = hasGotResults && (status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode ? false : true),
                                IsDeleteWorkFeatureEnabled = workOrderTaskType.CanDeleteWorkFeatures,
                                AllOkEnabled = hasGotResults ? false : (GetOneClickCompleteEnabledForType(workOrderTaskType.GlobalId) ? (status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode ? false : true) : false),
                                NotWorkedEnabled = workOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode ? false : (status != WorkFeatureCompleteCodedValue ? false : (workOrderTaskType.CanEditCompletedWork ? true : false)),
                                EditWorkFeatureEnabled = await WorkFeatureHasWorkflow((Guid)workLine.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]),
                                AllOkVisible = workOrder.IncludeCompletedWorkFeatures ? (status == WorkFeatureCompleteCodedValue ? false : true) : true,
                                NotWorkedVisible = workOrder.IncludeCompletedWorkFeatures ? (status == WorkFeatureCompleteCodedValue ? true : false) : false,
                                CircuitId = (workLine.Attributes[WorkOrderLine_Circuit_Id] == null ? string.Empty : workLine.Attributes[WorkOrderLine_Circuit_Id].ToString()),
                                GeodatabaseFeature = workLine,
                                WorkOrderTaskTypeGlobalID = (Guid)workLine.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID],
                                SymbolField = (workLine.Attributes[WorkOrderLine_Symbol_Field] == null ? string.Empty : workLine.Attributes[WorkOrderLine_Symbol_Field].ToString()),
                                FeatureClassName = (workLine.Attributes[WorkOrderLine_FeatureClass_Name] == null ? string.Empty : workLine.Attributes[WorkOrderLine_FeatureClass_Name].ToString())
                            };

                            // Applied after construction, so for a completed work order these
                            // three flags end up false whatever the per-line rules produced.
                            if (workOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                            {
                                workFeature.CompleteWorkFeatureEnabled = false;
                                workFeature.AllOkEnabled = false;
                                workFeature.IsDeleteWorkFeatureEnabled = false;
                            }

                            workOrder.WorkFeatures.Add(workFeature);
                        }
                        else if (workOrder.IncludeCompletedWorkFeatures && statusCode == WorkFeatureCompleteCodedValue)
                        {
                            var hasGotResults = HasWorkLineGotResults(workLine);
                            if (!hasGotResults)
                            {
                                WorkPointFilterVisible = true;
                            }

                            string layerName = GetFeatureLayerName(workLine);
                            short status = Convert.ToSByte(workLine.Attributes[WorkOrderPoint_Status].ToString());
                            WorkOrderTaskType workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (Guid)workLine.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);
                            WorkOrderFeatureClassRef workOrderFeatureClassRef = m_WorkOrderFeatureClassRefs.FirstOrDefault(w => (w.WorkOrderTaskTypeGlobalId == workOrderTaskType.GlobalId && w.FeatureClassName == layerName));
                            var workFeature = new WorkFeature
                            {
                                WorkOrderTypeGlobalID = workOrder.WorkOrderTypeGlobalID,
                                LayerName = layerName,
                                FeatureClassAliasName = (workOrderFeatureClassRef == null) || (workOrderFeatureClassRef.FeatureClassAliasName == null) ? (string.IsNullOrEmpty(layerName) ? string.Empty : layerName) : workOrderFeatureClassRef.FeatureClassAliasName,
                                ObjectId = Convert.ToInt32(workLine.Attributes[workLineTable.ObjectIdField].ToString()),
                                GlobalId = (Guid)workLine.Attributes[workLineTable.GlobalIdField],
                                DisplayValue = (workLine.Attributes[WorkOrderPoint_Display_Value] == null ? string.Empty : workLine.Attributes[WorkOrderPoint_Display_Value].ToString()),
                                Status = WorkFeatureCompleteCodedValue,
                                StatusDescription = m_WorkStatusCodedValues[status],
                                CreationDate = (workLine.Attributes[WorkOrderPoint_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)workLine.Attributes[WorkOrderPoint_Creation_Date]).ToLocalDateTime()),
                                CompletionDate = (workLine.Attributes[WorkOrderPoint_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)workLine.Attributes[WorkOrderPoint_Completion_Date]).ToLocalDateTime()),
                                EmployeeName = (workLine.Attributes[WorkOrderPoint_Employee_Name] == null ? string.Empty : workLine.Attributes[WorkOrderPoint_Employee_Name].ToString()),
                                CompleteWorkFeatureEnabled = hasGotResults && (status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode ? false : true),
                                IsDeleteWorkFeatureEnabled = workOrderTaskType.CanEditCompletedWork && workOrderTaskType.CanDeleteWorkFeatures,
                                AllOkEnabled = hasGotResults ? false : (GetOneClickCompleteEnabledForType(workOrderTaskType.GlobalId) ? (status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode ? false : true) : false),
                                NotWorkedEnabled = workOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode ? false : (status != WorkFeatureCompleteCodedValue ? false : (workOrderTaskType.CanEditCompletedWork ? true : false)),
                                EditWorkFeatureEnabled = await WorkFeatureHasWorkflow((Guid)workLine.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]),
                                AllOkVisible = false,
                                NotWorkedVisible = workOrder.IncludeCompletedWorkFeatures ? (status == WorkFeatureCompleteCodedValue ? true : false) : false,
                                CircuitId = (workLine.Attributes[WorkOrderLine_Circuit_Id] == null ? string.Empty : workLine.Attributes[WorkOrderLine_Circuit_Id].ToString()),
                                GeodatabaseFeature = workLine,
                                WorkOrderTaskTypeGlobalID = (Guid)workLine.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID],
                                SymbolField = (workLine.Attributes[WorkOrderLine_Symbol_Field] == null ? string.Empty : workLine.Attributes[WorkOrderLine_Symbol_Field].ToString()),
                                FeatureClassName = (workLine.Attributes[WorkOrderLine_FeatureClass_Name] == null ? string.Empty : workLine.Attributes[WorkOrderLine_FeatureClass_Name].ToString())
                            };

                            // Same override as for open lines: a completed work order disables
                            // complete, all-ok and delete for every line.
                            if (workOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                            {
                                workFeature.CompleteWorkFeatureEnabled = false;
                                workFeature.AllOkEnabled = false;
                                workFeature.IsDeleteWorkFeatureEnabled = false;
                            }

                            workOrder.WorkFeatures.Add(workFeature);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The loop has no per-line catch. A bad attribute on one line therefore stops the
                // load at that line, while earlier lines and counts remain.
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Returns false when the result count is null or zero, and true for any other integer,
        /// negative values included. Text that is not a number makes Convert.ToInt32 throw. The
        /// line and polygon variants below follow the same rules with their own fields.
        /// </summary>
        bool HasWorkPointGotResults(Feature workPoint)
        {
            if (workPoint.Attributes[WorkOrderPoint_Result_Count] == null)
            {
                return false;
            }

            if (Convert.ToInt32(workPoint.Attributes[WorkOrderPoint_Result_Count].ToString()) == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called from both branches of LoadWorkLines. Its result sets WorkPointFilterVisible and
        /// the complete and all-ok flags.
        /// </summary>
        bool HasWorkLineGotResults(Feature workLine)
        {
            if (workLine.Attributes[WorkOrderLine_Result_Count] == null)
            {
                return false;
            }

            if (Convert.ToInt32(workLine.Attributes[WorkOrderLine_Result_Count].ToString()) == 0)
            {
                return false;
            }

            return true;
        }

        bool HasWorkPolygonGotResults(Feature workPolygon)
        {
            if (workPolygon.Attributes[WorkOrderPolygon_Result_Count] == null)
            {
                return false;
            }

            if (Convert.ToInt32(workPolygon.Attributes[WorkOrderPolygon_Result_Count].ToString()) == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An async void handler: it only forwards the new connectivity state to IsConnectedAsync.
        /// </summary>
        private async void EFEventManager_evIsConnectedChanged(object sender, IsConnectedChangedEventArgs e)
        {
            await IsConnectedAsync(e.IsConnected);
        }

        /// <summary>
        /// While auto-sync is running, connectivity changes are ignored and the sync flag keeps its
        /// value.
        /// </summary>
        private async Task IsConnectedAsync(bool isConnected)
        {
            if (IsAutoSyncRunning == false)
            {
                IsSyncCommandEnabled = isConnected;
                // Generation resumes only if the busy text matches this exact string. If the
                // waiting message is written differently elsewhere, the retry silently stops
                // happening.
                if (SyncCommand.IsEnabled == true && IsBusy == true && BusyContent == "Waiting for internet connection ...")
                {
                    await GenerateGeodatabase(m_WorkOrdersGdbPathAndName, ConfigManager.WorkManagementToolSettings.WorkAreaGeodatabaseLayerIDs);
                }
            }
        }

        /// <summary>
        /// Does nothing when the geodatabase still needs downloading. NecessaryDataDownloaded is
        /// set to true even when packages are reported missing, because the check only warns.
        /// </summary>
        void IsNecessaryDataDownloaded(WorkOrder workOrder)
        {
            try
            {
                if (workOrder.GeodatabaseDownloadRequired == false)
                {
                    List<Geometry> geometryList = new List<Geometry>();
                    geometryList.Add(workOrder.Geometry);

                    // The returned package list is discarded here; only the one-time warning
                    // reaches the user.
                    IsNecessaryDataDownloadedForAssignment(geometryList, "You may need to download the following data packages to accurately perform your work:");
                    workOrder.NecessaryDataDownloaded = true;

                    EnableGPSBreadcrumbs();
                    SetEditMultipleWorkFeatures();
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Collects each package whose extent contains a geometry's label point and whose status is
        /// not Installed. The status comparison ignores case, and a null status becomes "NULL",
        /// which counts as not installed. The check defaults to on when GeneralAppSettings is null.
        /// </summary>
        List<string> IsNecessaryDataDownloadedForAssignment(List<Geometry> envList, string msg)
        {
            List<string> packageNamesNeededToDownload = new List<string>();

            bool doCheckAssignmentsAgainstDownloadAreas = true;
            if (ConfigManager.GeneralAppSettings != null)
            {
                doCheckAssignmentsAgainstDownloadAreas = ConfigManager.GeneralAppSettings.DoCheckAssignmentsAgainstDownloadAreas;
            }

            if (doCheckAssignmentsAgainstDownloadAreas)
            {
                foreach (var geometry in envList)
                {
                    MapPoint labelPoint = null;
                    // An Envelope uses its centre and a Polygon uses its label point. Any other
                    // geometry type leaves labelPoint null.
                    if (geometry is Envelope)
                    {
                        labelPoint = ((Envelope)geometry).GetCenter();
                    }
                    else if (geometry is Polygon)
                    {
                        labelPoint = GeometryEngine.LabelPoint((Polygon)geometry);
                    }

                    if (labelPoint == null)
                    {
                        // Returns at once with the names gathered so far. This skips the remaining
                        // geometries and the warning below, even if earlier geometries found
                        // missing packages.
                        return packageNamesNeededToDownload;
                    }

                    // Packages with an empty FullExtent are skipped because they have no area to
                    // test.
                    foreach (var downloadPackage in ApplicationManager.DownloadTool.DownloadPackages.Where(p => string.IsNullOrEmpty(p.FullExtent) == false))
                    {
                        var packageArea = new Envelope(
                            Convert.ToDouble(downloadPackage.FullExtent.Split(',')[0]),
                            Convert.ToDouble(downloadPackage.FullExtent.Split(',')[1]),
                            Convert.ToDouble(downloadPackage.FullExtent.Split(',')[2]),
                            Convert.ToDouble(downloadPackage.FullExtent.Split(',')[3]),
                            ApplicationManager.MainMapView.Map.SpatialReference);

                        if (GeometryEngine.Contains(packageArea, labelPoint))
                        {
                            if ((downloadPackage.Status ?? "NULL").ToUpper() != "Installed".ToUpper())
                            {
                                // Keeps names unique when several geometries fall in the same
                                // package.
                                if (packageNamesNeededToDownload.Contains(downloadPackage.PackageName) == false)
                                {
                                    packageNamesNeededToDownload.Add(downloadPackage.PackageName);
                                }
                            }
                        }
                    }
                }

                if (packageNamesNeededToDownload.Count > 0)
                {
                    // The message layout is the caller's text, a blank line, then one "  - name"
                    // line per package.
                    msg = msg + System.Environment.NewLine + System.Environment.NewLine;
                    foreach (var packageName in packageNamesNeededToDownload)
                    {
                        msg = msg + "  - " + packageName + System.Environment.NewLine;
                    }

                    // The warning appears at most once while m_DataDownloadWarningGiven stays
                    // true. Later calls still return the list but show nothing.
                    if (m_DataDownloadWarningGiven == false)
                    {
                        EFMessenger.warningMsg(msg);
                        m_DataDownloadWarningGiven = true;
                    }
                }
            }

            return packageNamesNeededToDownload;
        }

        /// <summary>
        /// The command starts disabled. It is enabled when any task type of the selected order's
        /// type has DoBreadcrumb, and recording auto-starts when any has GpsBreadcrumbByDefault and
        /// none is running yet.
        /// </summary>
        void EnableGPSBreadcrumbs()
        {
            GPSBreadcrumbCommand.IsEnabled = false;


            if (SelectedWorkOrder != null || SelectedWorkOrder.WorkFeatures != null)
            {
                WorkOrderType workOrderType = m_WorkOrderTypes.FirstOrDefault(w => w.GlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID);
                if (workOrderType != null)
                {
                    GPSBreadcrumbCommand.IsEnabled = m_WorkOrderTaskTypes.Any(w => (w.WorkOrderTypeGlobalId == workOrderType.GlobalId && w.DoBreadcrumb));
                    if (GPSBreadcrumbCommand.IsEnabled == true && GPSBreadcrumbStarted == false && m_WorkOrderTaskTypes.Any(w => (w.WorkOrderTypeGlobalId == workOrderType.GlobalId && w.GpsBreadcrumbByDefault)))
                    {
                        GPSBreadcrumb(true);
                    }
                }
            }

            // Stops a running breadcrumb when no task type allows it.
            if (GPSBreadcrumbCommand.IsEnabled == false && GPSBreadcrumbStarted == true)
            {
                GPSBreadcrumb(false);
            }

            // Runs after the stop check above, so GPSUserControlDisabled only hides the toggle and
            // leaves an auto-started breadcrumb running.
            if (ConfigManager.GeneralAppSettings != null && ConfigManager.GeneralAppSettings.GPSUserControlDisabled)
            {
                GPSBreadcrumbCommand.IsEnabled = false;
            }

            // A completed order always ends with recording stopped and the command disabled,
            // whatever the task types allowed.
            if (SelectedWorkOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode && GPSBreadcrumbStarted == true)
            {
                GPSBreadcrumbStarted = true;
                GPSBreadcrumb(false);
                GPSBreadcrumbCommand.IsEnabled = false;
            }
        }
    }
}
