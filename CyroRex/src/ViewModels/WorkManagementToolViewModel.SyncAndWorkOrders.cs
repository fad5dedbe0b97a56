/*
 * Syncs the offline work-area geodatabase with the feature service, loads work orders from that
 * geodatabase, and drives the work order panel: filtering the list, opening an order's work
 * features, going back to the list, and enabling editing tools. Sync chooses the sync direction. A
 * manual sync always runs bidirectionally. An auto sync uploads only when local related tables
 * changed and downloads only when the server holds newer matching work orders. LoadWorkOrders
 * queries local work order features, turns each into a WorkOrder, loads its work items through
 * LoadWorkOrder, then sorts and replaces the WorkOrders collection. Shared flags such as
 * IsSyncingAll, IsBreadcrumbQueuing, SelectedWorkOrder and the panel visibility properties tie
 * these methods together.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Tasks.Offline;
using CyroRex.Components;
using CyroRex.Models.WorkManagement;
using CyroRex.Models;
using Esri.ArcGISRuntime.UI.Controls;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Extensions;
using System.IO;
using CyroRex.Events;
using CyroRex.Views.WorkManagement;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Security;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// A true parameter means an automatic sync. The method is async void, so callers cannot
        /// await it, and IsSyncingAll is the only guard against overlapping runs. The flag is set
        /// before the first await, so a second call during the endpoint check returns at once.
        /// </summary>
        public async void Sync(object parameter)
        {
            if (IsSyncingAll) return;

            IsSyncingAll = true;
            nlogLogger.Trace("Entering Sync");

            // The reachability check runs before the breadcrumb and popup flags change, so this
            // early return only has to reset IsSyncingAll.
            if (!await PortalEndpointValidator.Instance.IsEndpointResolvable(ApplicationManager.AppSetts.ServiceUri, ApplicationManager.AppSetts.IsIntegratedWindowsAuthentication))
            {
                nlogLogger.Trace("Problem encountered syncing offline geodatabase. Application is offline");
                EFMessenger.toastMsg("Problem encountered syncing offline geodatabase.  Please ensure your internet connection is active.");
                IsSyncingAll = false;
                return;
            }

            bool usingAutoSync = false;
            bool success = false;
            // Breadcrumbs are queued while syncing and written in the finally block. Every return
            // after this line must reset IsBreadcrumbQueuing, as the auto-sync-disabled branch
            // does.
            IsBreadcrumbQueuing = true;
            IsOtherWorkToolsPopupOpen = false;
            IsAdditionToolsPopupOpen = false;

            try
            {
                // A parameter that is not a boxed bool makes the cast throw. The empty catch then
                // leaves usingAutoSync false, so the call runs as a manual sync.
                if (parameter != null)
                {
                    usingAutoSync = (bool)parameter;
                }
            }
            catch (Exception)
            {

            }

            // _autoSyncDisabled only stops automatic runs; a manual sync ignores it.
            if (usingAutoSync && _autoSyncDisabled)
            {
                nlogLogger.Trace("AutoSync disabled");
                IsSyncingAll = false;
                IsBreadcrumbQueuing = false;
                return;
            }

            string syncLogEntry = "Perform sync. Auto: ";

            if (usingAutoSync)
            {
                this.IsAutoSyncRunning = true;
                syncLogEntry += "true";
            }
            else
            {
                syncLogEntry += "false";
            }

            nlogLogger.Info(syncLogEntry);

            this.IsSyncingAll = true;

            try
            {
                // Progress counters show one unit of work and are reset to zero in the finally
                // block.
                this.SyncCountTotal = 1;
                this.SyncCountComplete = 0;
                success = true;

                // If the geodatabase file is missing it is generated first, and the result seeds
                // success. Because later sync calls are written as success && await PerformSync, a
                // failed generation skips PerformSync entirely.
                if (!File.Exists(m_WorkOrdersGdbPathAndName))
                {
                    success = await GenerateGeodatabase(m_WorkOrdersGdbPathAndName, ConfigManager.WorkManagementToolSettings.WorkAreaGeodatabaseLayerIDs);
                }

                DateTime lastSyncDate = new DateTime();
                bool syncDirectionUpload = false;
                bool syncDirectionDownload = false;
                // Only the auto-sync branch computes a direction; the manual branch ignores these
                // locals.
                SyncDirection syncDirection = SyncDirection.None;

                // Upload only to work order table if any changes have been made
                var hasChanges = await WorkOrderRelatedTableChanges();

                nlogLogger.Trace($"Work Order Related Table Changes: {hasChanges}");

                // Stamping happens for manual and automatic syncs alike. Only the auto path uses
                // hasChanges to choose the upload direction.
                if (hasChanges)
                {
                    // Add Last_Updated_Time to any modified work orders so server knows to send back all work points when downloading
                    if (ConfigManager.WorkManagementToolSettings.SetLastUpdatedDateOnModifiedWorkOrders)
                    {
                        GeodatabaseFeatureTable workGeodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                        nlogLogger.Trace("workGeodatabaseFeatureTable: " + workGeodatabaseFeatureTable.TableName);

                        nlogLogger.Trace($"ModifiedWorkOrders Count: {ModifiedWorkOrders.Count}");

                        foreach (var workorder in ModifiedWorkOrders)
                        {
                            nlogLogger.Trace($"workOrder Guid: {workorder.GlobalId}");
                            workorder.LastUpdatedDateTime = DateTime.Now;
                            // The model keeps local time while the feature attribute gets the
                            // server-converted value. UpdateFeature stores it locally so it is
                            // part of the next upload.
                            workorder.GeodatabaseFeature.Attributes[WorkOrder_LastUpdatedTime] = DateTime.Now.ToServerDateTime();
                            await m_LocalGDBStallion.UpdateFeature(workGeodatabaseFeatureTable, workorder.GeodatabaseFeature);
                            nlogLogger.Trace($"workOrder {workorder.GlobalId} has been updated in database in the ModifiedWorkOrder loop.");
                        }
                    }

                    if (usingAutoSync)
                    {
                        syncDirectionUpload = true;
                    }
                }

                if (usingAutoSync)
                {
                    // The last sync date bounds the server query below, so only work orders
                    // updated since then count as downloadable changes.
                    lastSyncDate = GetLastSyncDate();

                    Uri workOrderFeatureServiceUri = new Uri(ConfigManager.WorkManagementToolSettings.SyncEndpoint + @"/" + ConfigManager.WorkManagementToolSettings.WorkOrderLayerID.ToString());
                    ServiceFeatureTable workOrderFeatureTable = new Esri.ArcGISRuntime.Data.ServiceFeatureTable(workOrderFeatureServiceUri);

                    // Keeps local work orders assigned to all workers or to the current user. The
                    // user name is matched in lower case inside double quotes within the
                    // assignment list text.
                    IEnumerable<WorkOrder> filteredWorkOrders = this.WorkOrders.Where(wo => wo.AssignmentList.Contains(AllWorkersUserName) || wo.AssignmentList.Contains("\"" + ApplicationManager.SessionManager.UserName.ToLower() + "\""));

                    // Each id becomes an upper-case, braced, single-quoted literal, joined with
                    // commas for the SQL IN list.
                    var guids = filteredWorkOrders.Select(w => "'{" + w.GlobalId.ToString().ToUpper() + "}'");
                    var globalidWhereString = string.Join(",", guids);

                    // Single quotes are doubled so the name can sit inside a SQL string literal,
                    // e.g. o'neil becomes o''neil.
                    string escapedUserName = ApplicationManager.SessionManager.UserName.ToLower().Replace("'", "''");
                    // Matches work orders that are either among the filtered local ids or assigned
                    // to all workers or this user. It also requires LAST_UPDATED_TIME to be later
                    // than the last sync date, converted to server time and formatted as
                    // yyyy-MM-dd HH:mm:ss.
                    string whereClause = $@"(GLOBALID IN ({globalidWhereString}) or (ASSIGNMENT_LIST like '%""AllWorkers""%' or LOWER(ASSIGNMENT_LIST) like '%""{escapedUserName}""%')) AND LAST_UPDATED_TIME > TIMESTAMP '{DateTimeExtension.FromLocalToServer(lastSyncDate).ToString("yyyy-MM-dd HH:mm:ss")}'";
                    nlogLogger.Trace(whereClause);

                    QueryParameters workOrderQueryParameters = new QueryParameters();
                    workOrderQueryParameters.WhereClause = whereClause;
                    workOrderQueryParameters.ReturnGeometry = true;

                    // The service table is built from SyncEndpoint plus "/" plus the work order
                    // layer id and is only used for this count. Any returned row means a download
                    // is needed.
                    if (((await workOrderFeatureTable.PopulateFromServiceAsync(workOrderQueryParameters, true, new List<string> { "*" }))).Count() != 0)
                    {
                        syncDirectionDownload = true;
                    }

                    // Determine Sync so that both view are not executed
                    if (syncDirectionUpload && syncDirectionDownload)
                    {
                        // Upload and download together give Bidirectional, one alone gives that
                        // direction, and neither leaves None.
                        syncDirection = SyncDirection.Bidirectional;
                    }
                    else if (syncDirectionUpload)
                    {
                        syncDirection = SyncDirection.Upload;
                    }
                    else if (syncDirectionDownload)
                    {
                        syncDirection = SyncDirection.Download;
                    }

                    // With no changes in either direction no sync call is made, and success keeps
                    // its earlier value.
                    if (syncDirection != SyncDirection.None)
                    {
                        // Auto sync uses WorkOrderRelatedLayerIDs, while the manual path below
                        // uses WorkAreaGeodatabaseLayerIDs.
                        success = success && await PerformSync(m_WorkGeodatabase, syncDirection,
                        ConfigManager.WorkManagementToolSettings.WorkOrderRelatedLayerIDs);
                    }
                }
                else
                {
                    success = success && await PerformSync(m_WorkGeodatabase, SyncDirection.Bidirectional,
                        ConfigManager.WorkManagementToolSettings.WorkAreaGeodatabaseLayerIDs);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from stamping, querying or syncing marks failure. A toast is shown
                // even during auto sync, and the finally block still runs.
                success = false;
                nlogLogger.Error(ex, ex.Message);
                EFMessenger.toastMsg("Problem encountered syncing offline geodatabase.  Please ensure your internet connection is active or contact your support staff.");
            }
            finally
            {
                // Runs on every path after the try starts, so flags and counters are always reset.
                this.IsSyncingAll = false;
                this.SyncCountComplete = 0;
                this.SyncCountTotal = 0;

                if (success)
                {
                    // Pending-change state is cleared only after a successful sync.
                    this.HasSyncChanges = false;
                }

                if (success)
                {
                    // CompleteGeodatabaseSyncAsync runs only after success, and its result
                    // replaces success, so the final message and log reflect it.
                    success = await CompleteGeodatabaseSyncAsync();
                }

                // Breadcrumbs collected during the sync are written now, and only then is queuing
                // turned off.
                AddBreadcrumbsInQueueToDb();
                this.IsBreadcrumbQueuing = false;
                IsBusy = false;

                //turn off busy indicator
                if (usingAutoSync)
                {
                    // Auto sync ends without a success or failure message; only its running flag
                    // is cleared.
                    this.IsAutoSyncRunning = false;
                }
                else
                {
                    if (success)
                    {
                        EFMessenger.infoMsg("All offline geodatabases synced successfully.");
                    }
                    else
                    {
                        EFMessenger.toastMsg("Problem encountered syncing offline geodatabases.  Please ensure your internet connection is active.");
                    }
                }

                nlogLogger.Info("Sync finished. Success: " + (success ? "true." : "false."));
            }
            nlogLogger.Trace("Exiting Sync");
        }

        /// <summary>
        /// Opens the filter page modally and waits for PageClosedTask. A null result clears the
        /// filter. An empty result leaves it untouched. Otherwise the result supplies Field,
        /// Operator and Value.
        /// </summary>
        public async void AddWorkOrderFilter(object parameter)
        {
            var filterWindow = new WorkManagementTool_WorkOrderFilter(ConfigManager.WorkManagementToolSettings.WorkOrderFilterFields, WorkOrders.ToList(), WorkOrderFilter, "FilterWorkOrder.png", "Add Filter", string.Empty, true);

            await Application.Current.MainPage.Navigation.PushModalAsync(filterWindow);

            var temp_WorkOrderFilter = await filterWindow.PageClosedTask;

            if (temp_WorkOrderFilter != null)
            {
                if (temp_WorkOrderFilter.Count > 0)
                {
                    // If the new filter equals the current one, the method returns without
                    // refiltering. If it differs, the collection is cleared so the three keys can
                    // be added again.
                    if (WorkOrderFilter.Count != 0)
                    {
                        if (WorkOrderFilter["Field"] != temp_WorkOrderFilter["Field"] ||
                        WorkOrderFilter["Operator"] != temp_WorkOrderFilter["Operator"] ||
                        WorkOrderFilter["Value"] != temp_WorkOrderFilter["Value"])
                        {
                            WorkOrderFilter.Clear();
                        }
                        else
                        {
                            return;
                        }
                    }
                    WorkOrderFilter.Add("Field", temp_WorkOrderFilter["Field"]);
                    WorkOrderFilter.Add("Operator", temp_WorkOrderFilter["Operator"]);
                    WorkOrderFilter.Add("Value", temp_WorkOrderFilter["Value"]);

                    SetFilteredWorkOrders();
                }
            }
            else
            {
                // A null result from the page removes any filter and reapplies the list.
                WorkOrderFilter.Clear();
                SetFilteredWorkOrders();
            }
        }

        /// <summary>
        /// Besides clearing the filter and refreshing the list, this also disables the clear
        /// button.
        /// </summary>
        public void ClearWorkOrderFilter(object parameter)
        {
            WorkOrderFilter.Clear();
            SetFilteredWorkOrders();
            IsWorkOrderFilterClearEnabled = false;
        }

        /// <summary>
        /// Builds "&lt;type id field&gt; IN ('{A}','{B}')" from every loaded work order type, with
        /// upper-case braced GUIDs. With no types it returns an empty string. For example, two
        /// types A and B give the field name followed by IN ('{A}','{B}').
        /// </summary>
        private string GenerateWorkOrderTypeWhereINClause()
        {
            var results = string.Empty;

            foreach (WorkOrderType woType in m_WorkOrderTypes)
            {
                if (results == string.Empty)
                {
                    results = WorkOrder_WorkOrderType_GlobalID + " IN ('{" + woType.GlobalId.ToString().ToUpper() + "}'";
                }
                else
                {
                    results += @",'{" + woType.GlobalId.ToString().ToUpper() + @"}'";
                }
            }

            if (results != string.Empty)
            {
                results += ")";
            }
            return results;
        }

        /// <summary>
        /// Rebuilds WorkOrders from the local geodatabase. It filters by the user's assignments and
        /// known work order types, then maps attributes, loads work items, sorts the orders and
        /// updates helicopter patrol availability.
        /// </summary>
        public async Task LoadWorkOrders()
        {
            try
            {
                BusyContent = "Loading Work Orders...";
                AddAdhocWorkOrderCommand.IsEnabled = IsAddAdhocWorkOrderEnabled;

                var workOrderTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                string whereClause = string.Empty;
                string userAssignmentWhere = string.Empty;

                // Builds an IN clause over the global ids of the user's assignments in the same
                // braced upper-case form as the type clause.
                foreach (var userAssignment in this.UserAssignments)
                {
                    if (userAssignmentWhere == string.Empty)
                    {
                        userAssignmentWhere = workOrderTable.GlobalIdField + " IN ('{" + userAssignment.WorkOrderGlobalId.ToString().ToUpper() + "}'";
                    }
                    else
                    {
                        userAssignmentWhere += @",'{" + userAssignment.WorkOrderGlobalId.ToString().ToUpper() + @"}'";
                    }
                }

                if (userAssignmentWhere == string.Empty)
                {
                    // With no assignments, the method returns and leaves WorkOrders unchanged. The
                    // finally block still clears IsBusy.
                    return;
                }
                else
                {
                    userAssignmentWhere += ")";
                }

                string workOrderTypeWhere = GenerateWorkOrderTypeWhereINClause();

                // The assignment clause is never empty here because of the early return, so this
                // test only decides whether the type clause is appended.
                if (userAssignmentWhere != string.Empty && workOrderTypeWhere != string.Empty)
                {
                    whereClause = userAssignmentWhere + " AND " + workOrderTypeWhere;
                }
                else
                {
                    whereClause = userAssignmentWhere;
                }

                var featureQueryResults = await m_LocalGDBStallion.QueryFeatureTable(workOrderTable, whereClause);
                List<WorkOrder> unorderedWorkOrders = new List<WorkOrder>();

                foreach (var workOrderFeature in featureQueryResults)
                {
                    var workOrder = new WorkOrder();

                    // The object id attribute is converted through its string form into an int.
                    workOrder.ObjectId = Convert.ToInt32(workOrderFeature.Attributes[workOrderTable.ObjectIdField].ToString());
                    workOrder.GlobalId = (Guid)workOrderFeature.Attributes[workOrderTable.GlobalIdField];
                    workOrder.Geometry = workOrderFeature.Geometry;
                    workOrder.GeodatabaseFeature = workOrderFeature;
                    // Null text attributes become empty strings so the model never holds null for
                    // these fields.
                    workOrder.AreaDescription = (workOrderFeature.Attributes[WorkOrder_Area_Descr] == null) ? string.Empty : workOrderFeature.Attributes[WorkOrder_Area_Descr].ToString();
                    workOrder.CreationDate = GetDateFromAttribute(workOrderFeature, WorkOrder_Creation_Date);
                    workOrder.DistrictName = (workOrderFeature.Attributes[WorkOrder_District_Name] == null) ? string.Empty : workOrderFeature.Attributes[WorkOrder_District_Name].ToString();

                    // Actual start and finish dates are set only when present. Scheduled dates
                    // always go through GetDateFromAttribute.
                    if (workOrderFeature.Attributes[WorkOrder_StartDate] != null)
                    {
                        workOrder.StartDate = ((DateTimeOffset?)workOrderFeature.Attributes[WorkOrder_StartDate]).ToLocalDateTime();
                    }

                    if (workOrderFeature.Attributes[WorkOrder_FinishDate] != null)
                    {
                        workOrder.FinishDate = ((DateTimeOffset?)workOrderFeature.Attributes[WorkOrder_FinishDate]).ToLocalDateTime();
                    }

                    workOrder.ScheduledStartDate = GetDateFromAttribute(workOrderFeature, WorkOrder_ScheduledStartDate);
                    workOrder.ScheduledFinishDate = GetDateFromAttribute(workOrderFeature, WorkOrder_ScheduledFinishDate);
                    workOrder.SourceWorkId = (workOrderFeature.Attributes[WorkOrder_SourceWorkId] == null) ? string.Empty : workOrderFeature.Attributes[WorkOrder_SourceWorkId].ToString();
                    workOrder.WorkOrderJSONFieldValues = (workOrderFeature.Attributes[WorkOrder_JSONFieldValues] == null) ? string.Empty : workOrderFeature.Attributes[WorkOrder_JSONFieldValues].ToString();
                    // A missing status defaults to code 1. The description is then looked up in
                    // the status field's domain.
                    workOrder.StatusCode = (workOrderFeature.Attributes[WorkOrder_Status] == null) ? Convert.ToInt16(1) : Convert.ToInt16(workOrderFeature.Attributes[WorkOrder_Status].ToString());
                    workOrder.StatusDescription = EFUtils.GetDomainValueFromCode(workOrderFeature.FeatureTable.GetField(WorkOrder_Status).Domain, Convert.ToInt16(workOrder.StatusCode)).ToString();
                    workOrder.WorkOrderTypeGlobalID = (Guid)workOrderFeature.Attributes[WorkOrder_WorkOrderType_GlobalID];
                    // A null or unparsable value gives false; for example "True" gives true, while
                    // "1" fails Boolean.TryParse and gives false.
                    workOrder.IsAdhoc = (workOrderFeature.Attributes[WorkOrder_IsAdhoc] == null) ? false : (Boolean.TryParse(workOrderFeature.Attributes[WorkOrder_IsAdhoc].ToString(), out bool tempAdhoc) ? tempAdhoc : false);

                    // Settings from the matching work order type are copied onto each work order,
                    // so later UI checks read them from the order itself.
                    var workOrderTypeQuery = m_WorkOrderTypes.FirstOrDefault(w => w.GlobalId == workOrder.WorkOrderTypeGlobalID);
                    workOrder.IsWorkOrderTypeCanComplete = workOrderTypeQuery.CanComplete;
                    workOrder.IsWorkOrderTypeCanCreateAdHocWorkOrder = workOrderTypeQuery.CanCreateAdHocWorkOrder;
                    workOrder.IsWorkOrderTypeCanCreateChildWorkOrders = workOrderTypeQuery.CanCreateChildWorkOrders;
                    workOrder.WorkOrderTypeDisplayField1 = workOrderTypeQuery.DisplayField1;
                    workOrder.WorkOrderTypeDisplayField2 = workOrderTypeQuery.DisplayField2;
                    workOrder.WorkOrderTypeDisplayField3 = workOrderTypeQuery.DisplayField3;
                    workOrder.WorkOrderTypeUnits = workOrderTypeQuery.Units;
                    workOrder.IsWorkOrderTypeCanAddWorkFeatureToCompletedWork = workOrderTypeQuery.JsonConfig.CanAddWorkFeatureToCompletedWork;
                    workOrder.LastUpdatedDateTime = GetDateFromAttribute(workOrderFeature, WorkOrder_LastUpdatedTime);

                    // Types with DisableWorkPriorToStartDate drop orders whose scheduled start is
                    // now or later. For example, an order scheduled for tomorrow is not added to
                    // the list.
                    if (workOrderTypeQuery.DisableWorkPriorToStartDate && (workOrder.ScheduledStartDate >= DateTime.Now))
                    {
                        continue;
                    }

                    workOrder.IncludeCompletedWorkFeatures = true;
                    // Any exception while reading or casting the assignment list is swallowed,
                    // leaving AssignmentList as it was.
                    try
                    {
                        workOrder.AssignmentList = (string)workOrderFeature.Attributes[WorkOrder_AssignmentList];
                    }
                    catch { }

                    unorderedWorkOrders.Add(workOrder);
                }

                // A second pass loads each order's details and reports progress, e.g. "Loading
                // Work Order 2 of 5 ...". Passing false unloads the work features once counts are
                // computed.
                int count = 0;
                int total = unorderedWorkOrders.Count;

                foreach (var workOrder in unorderedWorkOrders)
                {
                    count += 1;
                    BusyContent = "Loading Work Order " + count.ToString() + " of " + total.ToString() + " ...";
                    await LoadWorkOrder(m_WorkGeodatabase, workOrder, false);
                }

                // A new ObservableCollection replaces the old one rather than changing it in
                // place.
                var orderedWorkOrders = CyroRex.Extensions.WorkOrderExtension.SortWorkOrders(unorderedWorkOrders);
                WorkOrders = new ObservableCollection<WorkOrder>(orderedWorkOrders.ToList());

                await SetHelicopterPatrolAvailability();
            }
            catch (System.Exception e)
            {
                nlogLogger.Error(e, e.StackTrace);
                EFMessenger.ShowAndLogExceptions(e);
            }
            finally
            {
                // IsBusy is cleared on every path, including the early return and caught
                // exceptions.
                if (IsBusy)
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// The order matters here: work items are loaded first, counts and the complete-enabled
        /// state are computed from them, and only then are work features unloaded when
        /// keepWorkFeaturesLoaded is false.
        /// </summary>
        private async Task LoadWorkOrder(Geodatabase workAreaGeodatabase, WorkOrder workOrder, bool keepWorkFeaturesLoaded)
        {
            // Get details from WorkOrderType
            var workOrderType = m_WorkOrderTypes.Where(x => x.GlobalId == workOrder.WorkOrderTypeGlobalID).FirstOrDefault();

            if (workOrderType != null)
            {
                workOrder.WorkOrderTypeName = workOrderType.WOType;
                workOrder.WorkOrderTypeDescription = workOrderType.Description;
            }

            await LoadWorkItems(workOrder, workAreaGeodatabase);
            SetCountText(workOrder);
            SetCompleteWorkOrderEnabled(workOrder);

            if (!keepWorkFeaturesLoaded)
            {
                workOrder.UnloadWorkFeatures();
            }
        }

        /// <summary>
        /// Command entry point; it discards the bool result of the Task overload.
        /// </summary>
        public async void ViewWorkFeatures(object parameter)
        {
            await ViewWorkFeatures(parameter, null, true);
        }

        /// <summary>
        /// Uses the given workOrder if there is one; otherwise the parameter must be a Guid. When
        /// helicopter patrols are loaded, HPWorkOrder is used whatever the Guid is. It returns
        /// false only for a non-Guid parameter or an unmatched order, and returns true even after a
        /// caught exception.
        /// </summary>
        public async Task<bool> ViewWorkFeatures(object parameter, WorkOrder workOrder = null, bool doZoom = true)
        {
            try
            {
                WorkOrder tempWorkOrder = workOrder;

                if (workOrder == null)
                {
                    if (!(parameter is Guid guidParameter))
                    {
                        return false;
                    }

                    if (HelicopterPatrolsLoaded)
                    {
                        tempWorkOrder = HPWorkOrder;
                    }
                    else
                    {
                        tempWorkOrder = this.WorkOrders.FirstOrDefault(a => a.GlobalId == guidParameter);
                    }

                    if (tempWorkOrder == null)
                    {
                        return false;
                    }
                }

                SetSelectedWorkOrder(tempWorkOrder, doZoom);

                // Work features are loaded the first time an order is opened, with the busy
                // indicator shown until the finally block clears it.
                if (!this.SelectedWorkOrder.WorkFeaturesLoaded)
                {
                    IsBusy = true;
                    await LoadWorkFeaturesForWorkOrder(SelectedWorkOrder, true);
                }

                IsNecessaryDataDownloaded(SelectedWorkOrder);

                // The panel switches from the order list to work features only when the necessary
                // data is downloaded. WorkOrderOpen is set true either way.
                if (this.SelectedWorkOrder.NecessaryDataDownloaded)
                {
                    WorkOrdersVisible = false;
                    WorkPointsVisible = true;

                    WorkFeatures = this.SelectedWorkOrder.WorkFeatures;
                }

                WorkOrderOpen = true;

                EnableGPSBreadcrumbs();
                SetWorkFeatureFilter();
                nlogLogger.Trace(this.SelectedWorkOrder.SourceWorkId + " entered.");
            }
            catch (System.Exception e)
            {
                nlogLogger.Error(e, e.StackTrace);
                EFMessenger.ShowAndLogExceptions(e);
            }
            finally
            {
                IsBusy = false;
            }

            return true;
        }

        /// <summary>
        /// Restores the order list and starts a map refresh without awaiting it, so the rest of
        /// this method runs before that refresh completes.
        /// </summary>
        public void BackToWorkOrders(object parameter)
        {
            this.WorkOrdersVisible = true;
            this.WorkPointsVisible = false;
            UpdateMapWithCurrentWorkOrdersAsync();
            WorkOrderOpen = false;
            nlogLogger.Trace(this.SelectedWorkOrder.SourceWorkId + " exited.");

            // Leaving an order stops running breadcrumbs, stops their animation and tells the
            // user.
            if (GPSBreadcrumbStarted)
            {
                GPSBreadcrumbVisible = false;
                GPSBreadcrumbStarted = false;
                EFEventManager.ToggleGPSBreadcrumbAnimation(this, false);
                EFMessenger.infoMsg($@"You have exited work order {SelectedWorkOrder.SourceWorkId} and turned off breadcrumbs");
            }
        }

        /// <summary>
        /// Completed orders reject new work features unless their type allows it, and the map tool
        /// is reset to Pan. Otherwise the panel state is saved, the editing mode is set and map
        /// taps are subscribed before the tool switches.
        /// </summary>
        public void AddWorkFeature(object parameter)
        {
            try
            {
                if (SelectedWorkOrder.IsWorkOrderTypeCanAddWorkFeatureToCompletedWork == false && SelectedWorkOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                {
                    EFMessenger.toastMsg($@"Unable to add work feature to completed work order");
                    EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                    return;
                }

                IsAdditionToolsPopupOpen = false;

                SaveCurrentStateOfLeftPanel();
                m_EditingType = EditingType.AddWorkFeature;
                SubscribeToMapViewTappedEvent(true);
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.AddWorkFeature);
            }
            catch (System.Exception e)
            {
                nlogLogger.Error(e, e.StackTrace);
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        /// <summary>
        /// Records panel visibility only when one panel is showing, so a state with both hidden
        /// does not overwrite the saved state.
        /// </summary>
        private void SaveCurrentStateOfLeftPanel()
        {
            if (!WorkOrdersVisible && !WorkPointsVisible) return;

            IsWorkOrdersVisiblePreviousState = WorkOrdersVisible;
            IsWorkPointsVisiblePreviousState = WorkPointsVisible;
        }

        /// <summary>
        /// Enables work feature commands from the task types of the selected order's type.
        /// AddWorkToolsCommand is set last because it depends on AddWorkFeatureCommand being set
        /// first.
        /// </summary>
        public void SetWorkOrderTaskTypeConfigSettings()
        {
            if (this.SelectedWorkOrder == null)
            {
                return;
            }

            var workOrderType = GetWorkOrderTypeForWorkOrder(SelectedWorkOrder);
            var taskTypes = GetWorkOrderTaskTypesForWorkOrderType(workOrderType);

            // The patrol toggle needs a task type that belongs to this work order type and has
            // DoSegment set.
            this.IsPatrolToggleEnabled = taskTypes.Any(w => w.WorkOrderTypeGlobalId == workOrderType.GlobalId && w.DoSegment);
            this.MoveWorkFeatureCommand.IsEnabled = taskTypes.Any(wt => wt.CanMoveWorkFeatures);
            this.AddWorkFeatureCommand.IsEnabled = taskTypes.Any(wt => wt.CanAddWorkFeatures) || WorkOrderContainsFeatureClass(SelectedWorkOrder.WorkOrderTypeGlobalID);
            this.EditMultipleWorkFeaturesCommand.IsEnabled = taskTypes.Any(wt => wt.EditMultipleFeatures);
            this.CompleteMultipleWorkFeaturesCommand.IsEnabled = taskTypes.Any(wt => wt.CompleteMultipleFeatures);

            this.AddWorkToolsCommand.IsEnabled = this.AddWorkFeatureCommand.IsEnabled || this.AddAdhocWorkOrderFeaturesCommand.IsEnabled;
        }
    }
}
