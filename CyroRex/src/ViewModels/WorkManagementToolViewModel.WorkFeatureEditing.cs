/*
 * Keeps the work management tool's map, popups and work feature editing in step with the user's
 * actions. Lookup helpers filter the cached m_WorkOrderTypes, m_WorkOrderTaskTypes,
 * m_WorkOrderFeatureClassRefs and m_WorkflowValueLookups lists, and the photo checks read count
 * attributes and asset results from the local work geodatabase. EditWorkFeature ties the pieces
 * together in a fixed order: it selects the feature, asks the user to confirm through
 * ConfirmMultiEdit, builds WorkFlowParams, shows a WorkFlowForm modally and waits for it to close.
 * When the form closes with results, it writes them back, then refreshes the map and the
 * geodatabase state. GetDisplayValue and FilteredWorkPointsCount turn display-type strings into
 * the summary text shown for work orders and filtered work points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI.Controls;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Data;
using System.Threading.Tasks;
using System.Diagnostics;
using Esri.ArcGISRuntime.Geometry;
using Newtonsoft.Json;
using Syncfusion.TreeView.Engine;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using CyroRex.Models;
using CyroRex.Views.WorkManagement;
using Syncfusion.Data;
using System.Windows.Input;
using CyroRex.Events;
using CyroRex.Components;
using Syncfusion.SfDataGrid.XForms;
using CyroRex.Views.WorkManagement.WorkFlow;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using Esri.ArcGISRuntime.Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region public functions
        /// <summary>
        /// Does nothing unless m_GPSActivityCheckTimer is set. Otherwise it copies the map's
        /// LocationDisplay.IsEnabled state once into both the breadcrumb animation and
        /// GPSBreadcrumbVisible, so the two always agree after a call.
        /// </summary>
        public void StartGPSActivityTimer()
        {
            if (m_GPSActivityCheckTimer)
            {
                // The else-if tests the opposite of this condition, so exactly one branch runs
                // whenever the flag is set.
                if (!ApplicationManager.MainMapView.LocationDisplay.IsEnabled)
                {
                    EFEventManager.ToggleGPSBreadcrumbAnimation(this, false);
                    GPSBreadcrumbVisible = false;
                }
                else if (ApplicationManager.MainMapView.LocationDisplay.IsEnabled)
                {
                    EFEventManager.ToggleGPSBreadcrumbAnimation(this, true);
                    GPSBreadcrumbVisible = true;
                }
            }
        }

        /// <summary>
        /// Toggles the other-tools popup and always closes the addition-tools popup first, so at
        /// most one of the two is open.
        /// </summary>
        public void OtherWorkTools(object parameter)
        {
            try
            {
                IsAdditionToolsPopupOpen = false;
                IsOtherWorkToolsPopupOpen = !IsOtherWorkToolsPopupOpen;
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace.ToString());
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Mirror of OtherWorkTools: toggling the addition-tools popup always closes the
        /// other-tools popup.
        /// </summary>
        public void AddWorkTools(object parameter)
        {
            try
            {
                IsOtherWorkToolsPopupOpen = false;
                IsAdditionToolsPopupOpen = !IsAdditionToolsPopupOpen;
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace.ToString());
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        #endregion // end public functions

        #region private here

        /// <summary>
        /// Returns the cached type whose GlobalId matches the work order's type id, or null if none
        /// matches.
        /// </summary>
        private CyroRex.Models.WorkManagement.WorkOrderType GetWorkOrderTypeForWorkOrder(CyroRex.Models.WorkManagement.WorkOrder workOrder)
        {
            return m_WorkOrderTypes.FirstOrDefault(w => w.GlobalId == workOrder.WorkOrderTypeGlobalID);
        }

        private CyroRex.Models.WorkManagement.WorkOrderType GetWorkOrderTypeForGuid(Guid workOrderTypeGuid)
        {
            return m_WorkOrderTypes.FirstOrDefault(w => w.GlobalId == workOrderTypeGuid);
        }

        /// <summary>
        /// Builds a new list on each call, which is empty when the type has no task types.
        /// </summary>
        private List<CyroRex.Models.WorkManagement.WorkOrderTaskType> GetWorkOrderTaskTypesForWorkOrderType(CyroRex.Models.WorkManagement.WorkOrderType workOrderType)
        {
            return m_WorkOrderTaskTypes.Where(t => t.WorkOrderTypeGlobalId == workOrderType.GlobalId).ToList();
        }

        private List<CyroRex.Models.WorkManagement.WorkOrderFeatureClassRef> GetWorkOrderFeatureClassRefsForWorkOrderTaskType(CyroRex.Models.WorkManagement.WorkOrderTaskType workOrderTaskType)
        {
            return m_WorkOrderFeatureClassRefs.Where(w => w.WorkOrderTaskTypeGlobalId == workOrderTaskType.GlobalId).ToList();
        }

        /// <summary>
        /// With no features, resets the viewpoint to the current visible extent over half a second,
        /// so the map animates but the view stays the same.
        /// </summary>
        private async Task ZoomToFeatures(List<Feature> features)
        {

            if (features.Count == 0)
            {
                await ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(ApplicationManager.MainMapView.VisibleArea.Extent), duration: TimeSpan.FromSeconds(0.5));
                return;
            }

            // Grows one envelope over all feature extents. Two points at (0,0) and (10,5), for
            // example, give an extent from (0,0) to (10,5) that is passed on with the configured
            // zoom scale.
            Envelope extent = null;
            foreach (Feature feature in features)
            {
                if (extent == null)
                    extent = feature.Geometry.Extent;
                else
                    extent = GeometryEngine.CombineExtents(extent, feature.Geometry.Extent);
            }
            EFUtils.IntelligentMapZoom(extent, ConfigManager.WorkManagementToolSettings.ZoomScale);
        }

        /// <summary>
        /// Replaces null count attributes with 0 so later Convert.ToInt32 calls and displays see a
        /// number. Keys that are missing are not added, and the point field names are used for
        /// every geometry type.
        /// </summary>
        private void SetNullWorkCounts(Feature feature)
        {
            if (feature.Attributes.ContainsKey(WorkOrderPoint_Result_Count) && feature.Attributes[WorkOrderPoint_Result_Count] == null)
            {
                feature.Attributes[WorkOrderPoint_Result_Count] = 0;
            }
            if (feature.Attributes.ContainsKey(WorkOrderPoint_Comment_Count) && feature.Attributes[WorkOrderPoint_Comment_Count] == null)
            {
                feature.Attributes[WorkOrderPoint_Comment_Count] = 0;
            }
            if (feature.Attributes.ContainsKey(WorkOrderPoint_Attachment_Count) && feature.Attributes[WorkOrderPoint_Attachment_Count] == null)
            {
                feature.Attributes[WorkOrderPoint_Attachment_Count] = 0;
            }
        }

        /// <summary>
        /// Answers in a fixed order: a null feature gives false, then no results gives false, then
        /// any existing attachment gives false. Only after that are the feature's asset rows
        /// queried for a value lookup that demands an attachment.
        /// </summary>
        private async Task<bool> DoesWorkFeatureRequireAPhoto(Feature workFeature)
        {
            if (workFeature == null)
            {
                return false;
            }
            // When the result-count key is absent this check is skipped rather than treated as
            // zero, and the asset query still runs.
            if (workFeature.Attributes.ContainsKey(WorkOrderPoint_Result_Count))
            {
                if (workFeature.Attributes[WorkOrderPoint_Result_Count] == null || Convert.ToInt32(workFeature.Attributes[WorkOrderPoint_Result_Count].ToString()) == 0)
                {
                    //no results so there is no photo requirement
                    return false;
                }
            }

            if (workFeature.Attributes.ContainsKey(WorkOrderPoint_Attachment_Count) && workFeature.Attributes[WorkOrderPoint_Attachment_Count] != null && Convert.ToInt32(workFeature.Attributes[WorkOrderPoint_Attachment_Count].ToString()) > 0)
            {
                //photo exists so not required
                return false;
            }
            // The parent-id field is chosen from the geometry type. Anything that is not a
            // polyline or point, including a null geometry, uses the polygon field.
            string assetWhereClause;
            GeodatabaseFeatureTable assetTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderAssetLayer);
            if (workFeature.Geometry?.GeometryType == GeometryType.Polyline)
            {
                // The triple braces print literal braces, so the id is compared as an upper-case
                // braced GUID string inside single quotes.
                assetWhereClause = $"{WorkOrderAsset_WorkOrderLine_GlobalID} = '{{{workFeature.Attributes[WorkOrderLine_GlobalID].ToString().ToUpper()}}}'";
            }
            else if (workFeature.Geometry?.GeometryType == GeometryType.Point)
            {
                assetWhereClause = $"{WorkOrderAsset_WorkOrderPoint_GlobalID} = '{{{workFeature.Attributes[WorkOrderPoint_GlobalID].ToString().ToUpper()}}}'";
            }
            else
            {
                assetWhereClause = $"{WorkOrderAsset_WorkOrderPolygon_GlobalID} = '{{{workFeature.Attributes[WorkOrderPolygon_GlobalID].ToString().ToUpper()}}}'";
            }
        
            foreach (Feature assetFeature in await m_LocalGDBStallion.QueryFeatureTable(assetTable, assetWhereClause))
            {
                string resultJson = assetFeature.Attributes[WorkOrderAsset_WorkOrderValue_Result_Json] == null ? null : assetFeature.Attributes[WorkOrderAsset_WorkOrderValue_Result_Json].ToString();
                // Skips rows whose result JSON is null or the literal text NULL in any case, since
                // neither holds results to check.
                if (resultJson == null || resultJson.ToUpper() == "NULL")
                {
                    continue;
                }

                List<WorkOrderValueResult> workOrderValueResults = JsonConvert.DeserializeObject<List<WorkOrderValueResult>>(resultJson);

                if (workOrderValueResults == null)
                {
                    continue;
                }

                foreach (WorkOrderValueResult valResult in workOrderValueResults)
                {
                    // Each result's lookup id string is parsed into a Guid before matching against
                    // the cached lookups. The first lookup marked AttachmentRequired ends the
                    // search with true.
                    WorkflowValueLookup valLookup = m_WorkflowValueLookups.FirstOrDefault(w => w.GlobalId == new Guid(valResult.Workflow_Value_Lookup_GlobalID));
                    if (valLookup != null && valLookup.AttachmentRequired)
                    {
                        //the work order value lookup indicates that this sub task requires a photo
                        return true;
                    }
                }

            }
            return false;            
        }

        /// <summary>
        /// Unlike DoesWorkFeatureRequireAPhoto, this reads the attachment count without a
        /// ContainsKey check. A null or zero count means no photos.
        /// </summary>
        private bool DoesWorkFeatureHavePhotos(Feature workFeature)
        {
            if (workFeature == null)
            {
                return false;
            }
            
            if (workFeature.Attributes[WorkOrderPoint_Attachment_Count] == null || Convert.ToInt32( workFeature.Attributes[WorkOrderPoint_Attachment_Count].ToString()) == 0)
            {
                //no photos exist 
                return false;
            }
            return true;                   
        }

        /// <summary>
        /// Tallies the features, then shows at most one yes/no prompt. Prompts are chosen in this
        /// order: read-only, single feature, mixed completions, own completions, partially worked.
        /// Returns false only when the user answers no, and true when no prompt applies.
        /// </summary>
        private async Task<bool> ConfirmMultiEdit(List<Feature> workFeatures, WorkOrderTaskType wott)
        {
            int countCompleteByMe = 0;
            int countCompleteByOthers = 0;
            int countPartiallyWorked = 0;
            bool countReadOnly = false;
            Dictionary<string,int> dictCompleteByMe = new Dictionary<string,int>();
            Dictionary<string,int> dictCompleteByOthers = new Dictionary<string,int>();
            Dictionary<string,int> dictPartiallyWorked = new Dictionary<string,int>();
            foreach (var feature in workFeatures)
            {
                // One read-only feature stops the tally at once. Later counts are incomplete, but
                // the read-only prompt wins anyway.
                if (IsReadOnly(feature, wott))
                {
                    countReadOnly = true;
                    break;
                }
                // Every inactive feature is counted as complete by others, including the user's
                // own, so countCompleteByOthers is always at least countCompleteByMe.
                if (!IsWorkFeatureActive(feature))
                {
                    // Groups features by the first segment of the symbol field, split on
                    // SymbolFieldSeparator. That segment is the text listed in the prompts.
                    string displayVal = feature.Attributes[WorkOrderPoint_Symbol_Field].ToString().Split(SymbolFieldSeparator)[0];
                    if (!dictCompleteByOthers.ContainsKey(displayVal))
                    {
                        dictCompleteByOthers.Add(displayVal, 0);
                    }
                    dictCompleteByOthers[displayVal]++;
                    countCompleteByOthers++;

                    // Compares the completing employee with the session user by lower-casing both,
                    // so the match ignores case.
                    if (feature.Attributes[WorkOrderPoint_Employee_Name].ToString()?.ToLower() == ApplicationManager.SessionManager.UserName.ToLower())
                    {
                        if (!dictCompleteByMe.ContainsKey(displayVal))
                        {
                            dictCompleteByMe.Add(displayVal, 0);
                        }
                        dictCompleteByMe[displayVal]++;

                        countCompleteByMe++;
                    }
                }

                // Looks at children of this feature within SelectedWorkOrder. The break means a
                // parent is counted as partially worked at most once, keyed by the first such
                // child's symbol text.
                foreach (WorkFeature childWorkFeature in SelectedWorkOrder.WorkFeatures.Where(_=>_.ParentWorkFeatureGlobalID==feature.WorkFeatureGuid()).ToList())
                {
                    if(!childWorkFeature.AllOkEnabled)
                    {
                        string displayVal = childWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0];
                        if (!dictPartiallyWorked.ContainsKey(displayVal))
                        {
                            dictPartiallyWorked.Add(displayVal, 0);
                        }
                        dictPartiallyWorked[displayVal]++;

                        countPartiallyWorked++;
                        break;
                    }
                }
            }

            // Answering yes here still returns true, so the caller goes on to the form.
            // EditWorkFeature then passes allowEdit as false for read-only features.
            if (countReadOnly)
            {
                //trying to edit Completed Read Only
                if (!await EFMessenger.yesNoMsg($"Editing a completed {(workFeatures.FirstOrDefault().Attributes[WorkOrderPoint_Symbol_Field] == null ? string.Empty : workFeatures.FirstOrDefault().Attributes[WorkOrderPoint_Symbol_Field].ToString().Split(SymbolFieldSeparator)[0])} is not allowed.{Environment.NewLine}{Environment.NewLine}Review Read Only Form?",
                    theTitle: "Edit Work Feature")) return false;
            }
            else if (workFeatures.Count() == 1)
            {
                //this is an edit nad not a multi edit
                if (countCompleteByMe == 1)
                {
                    // this complete work point was done by me
                    if (!await EFMessenger.yesNoMsg($"You are attempting to edit a {(workFeatures.FirstOrDefault().Attributes[WorkOrderPoint_Symbol_Field] == null? string.Empty: workFeatures.FirstOrDefault().Attributes[WorkOrderPoint_Symbol_Field].ToString().Split(SymbolFieldSeparator)[0])} that you have already completed.{Environment.NewLine}{Environment.NewLine}Do you want to continue?",
                        theTitle: "Edit Work Feature")) return false;
                }
                else if (countCompleteByOthers == 1)
                {
                    // this complete work point was done by someone else
                    if (!await EFMessenger.yesNoMsg($"You are attempting to edit a {(workFeatures.FirstOrDefault().Attributes[WorkOrderPoint_Symbol_Field] == null ? string.Empty : workFeatures.FirstOrDefault().Attributes[WorkOrderPoint_Symbol_Field].ToString().Split(SymbolFieldSeparator)[0])} that another user already completed.{Environment.NewLine}{Environment.NewLine}Do you want to continue?",
                        theTitle: "Edit Work Feature")) return false;
                }
            }
            else if (countCompleteByMe > 0 &&  countCompleteByOthers > countCompleteByMe) //this is the case where we are editing a number of features and some of them have already been complete b this user - the conflict dialog will handle the case where the feature has been completed by another user.
            {
                // Because the others tally includes the user's own, this condition means at least
                // one feature was completed by someone else. Example: two Pole features done by
                // others and one Valve done by me give 3 > 1, and both Pole and Valve are listed.
                string completedByMe = string.Empty;
                foreach (var item in dictCompleteByOthers)
                {
                    completedByMe += Environment.NewLine;
                    completedByMe += item.Key;               
                }
                if (!await EFMessenger.yesNoMsg($"You are attempting to edit the following that another user already completed:{completedByMe}{Environment.NewLine}Do you want to continue?",
                        theTitle: "Edit Work Features")) return false;
            }
            else if (countCompleteByMe > 0)
            {
                // we are editing a number of features and some of them have already been completed by this user
                string completedByMe = string.Empty;
                // Only the user's own completions are listed here, one key per line.
                foreach (var item in dictCompleteByMe)
                {
                    completedByMe += Environment.NewLine;
                    completedByMe += item.Key;
                }
                if (!await EFMessenger.yesNoMsg($"You are attempting to edit the following that you have already completed:{completedByMe}{Environment.NewLine}Do you want to continue?",
                        theTitle: "Edit Work Features")) return false;
            }
            else if (countPartiallyWorked>0)
            {
                // Each partially worked key appears once, however many parents share it.
                string partiallyWorked = string.Empty;
                foreach (var item in dictPartiallyWorked)
                {
                    partiallyWorked += Environment.NewLine;
                    partiallyWorked += item.Key;
                }
                if (!await EFMessenger.yesNoMsg($"You are attempting to edit the following that have been partially worked:{partiallyWorked}{Environment.NewLine}Do you want to continue?",
                        theTitle: "Edit Work Features")) return false;
            }
            return true;
        }
        #endregion
        #region commands uned WorkManagementTool.cs
        /// <summary>
        /// Runs as a command with the work feature's GlobalId. Any other parameter is ignored.
        /// IsBusy is cleared in the outer finally, so it is also reset when the user declines the
        /// prompt or an error is shown.
        /// </summary>
        public async void EditWorkFeature(object parameter)
        {
            nlogLogger.Trace("Entering EditWorkFeature");
            if (!(parameter is Guid guidParameter))
                return;

            try
            {
                BusyContent = "Editing work feature ...";
                IsBusy = true;
                nlogLogger.Trace("Entering EditWorkFeature");
                // Selects the first work feature with the given id. SelectedWorkFeature is used
                // for the rest of the method.
                SetSelectedWorkFeature(WorkFeatures.FirstOrDefault(a => a.GlobalId == guidParameter));
                nlogLogger.Trace("Exiting SetSelectedWorkFeature");
                nlogLogger.Trace(string.Format("Before selecting work order task types. SelectedWorkFeature is null = {0}", SelectedWorkFeature == null));
                // The task type is found from the selected feature's task-type id and drives the
                // prompt, the alias lookup and the form settings.
                WorkOrderTaskType wott = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == SelectedWorkFeature.WorkOrderTaskTypeGlobalID);
                nlogLogger.Trace(string.Format("After selecting work order task types.  wott is null = {0}", wott == null));


                // Passes a one-item list, so ConfirmMultiEdit only gives the read-only or
                // single-feature prompts.
                if (!await ConfirmMultiEdit(new List<Esri.ArcGISRuntime.Data.Feature> { SelectedWorkFeature.GeodatabaseFeature }, wott))
                {
                    return;
                }

                nlogLogger.Trace(string.Format("Before WorkFeatureHasAssets. SelectedWorkFeature.GeodatabaseFeature is null = {0}", SelectedWorkFeature.GeodatabaseFeature == null));
                bool hasAsset = await WorkFeatureHasAssets(SelectedWorkFeature.GeodatabaseFeature, true);
                nlogLogger.Trace(string.Format("Before WorkFeatureHasAssets. SelectedWorkFeature.GeodatabaseFeature is null = {0}", SelectedWorkFeature.GeodatabaseFeature == null));
                nlogLogger.Trace(string.Format("Before WorkFeatureHasAssets. SelectedWorkFeature.GeodatabaseFeature is null = {0}", SelectedWorkFeature.GeodatabaseFeature == null));

                // The form is told there are multiple assets only when the feature has an asset
                // and AttributePanelOpen is true for its task type.
                bool hasMultipleAssets = hasAsset && AttributePanelOpen(SelectedWorkFeature.WorkOrderTaskTypeGlobalID);

                nlogLogger.Trace(string.Format("After selecting work order task types.  wott is null = {0}", wott == null));
                nlogLogger.Trace("Before featureClassAliasName");
                string featureClassAliasName = SelectedWorkFeature.FeatureClassAliasName;
                // When the work feature has no alias, the alias is taken from the feature class
                // ref that matches both this task type and the feature class name. If none
                // matches, it is an empty string.
                if (string.IsNullOrEmpty(featureClassAliasName))
                {
                    featureClassAliasName = m_WorkOrderFeatureClassRefs.FirstOrDefault(w => w.WorkOrderTaskTypeGlobalId == wott.GlobalId && w.FeatureClassName == SelectedWorkFeature.FeatureClassName)?.FeatureClassAliasName ?? string.Empty;
                }
                nlogLogger.Trace($"After featureClassAliasName.  featureClassAliasName={featureClassAliasName}");
                // Editing is allowed only when the task type's SaveButtonEnabled setting is false
                // and the feature is not read-only.
                bool allowEdit = !wott.JsonConfigSettings.SaveButtonEnabled && !IsReadOnly(SelectedWorkFeature.GeodatabaseFeature, wott);                

                // The work order type is resolved from SelectedWorkOrder, and all cached lookup
                // lists are passed so the form works from the same data as this view model.
                var wfParam = new WorkFlowParams(wott, m_WorkOrderTypes.FirstOrDefault(wt => wt.GlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID),
                    SelectedWorkOrder, new List<Feature> { SelectedWorkFeature.GeodatabaseFeature }, m_WorkGeodatabase, m_WorkOrderFeatureClassRefs, m_WorkflowCategoryLookups,
                    m_WorkflowValueLookups, m_WorkOrderCommentLookups, m_WorkflowRules, m_WorkflowRuleQueries, m_WorkflowRuleResults, m_WorkOrderTaskTypes, featureClassAliasName, allowEdit);
                WorkFlowForm workFlowForm = new WorkFlowForm(wfParam, hasMultipleAssets, hasAsset);
                // Data is loaded before the page is pushed, so the form opens already filled.
                await workFlowForm.LoadData();
                
                // The main page is hidden while the modal form is up. The inner finally shows it
                // again even if pushing or processing throws.
                Application.Current.MainPage.IsVisible = false;
                WorkFlowResults results = null;
                try
                {
                    await Application.Current.MainPage.Navigation.PushModalAsync(workFlowForm);

                    // Waits until the form closes. Results are applied only when they exist and
                    // report PageClosed.
                    results = await workFlowForm.PageClosedTask;
                    if (results != null && results.PageClosed)
                    {
                        // Results are written to the feature before the map refresh and the
                        // geodatabase-change step, so both see the edited values.
                        ProcessWorkflowResults(new List<Feature> { SelectedWorkFeature.GeodatabaseFeature }, results);
                        await UpdateMapWithCurrentWorkOrdersAsync();

                        await GeodatabaseChanges();
                    }
                    workFlowForm.Dispose();
                    workFlowForm = null;
                }
                finally
                {
                    Application.Current.MainPage.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace.ToString());
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }

        }

        /// <summary>
        /// Free the filter Work Point Summary Text
        /// </summary>
        /// <param name="units">
        /// repersents units
        /// </param>
        public void FilteredWorkPointsCount(IEnumerable<WorkFeature> workFeatures, string units)
        {
            // Turns a units setting into a suffix: Imperial becomes ft and Metric becomes m. Any
            // other value is passed unchanged to GetCountText, and the text is stored in
            // WorkPointFilterValuesCountText.
            if (units.Contains("Imperial"))
            {
                units = "ft";
            }
            else if (units.Contains("Metric"))
            {
                units = "m";
            }
            WorkPointFilterValuesCountText = GetCountText(workFeatures, units);
        }

        /// <summary>
        ///  Generates the Text for the display value in the grid depending on the display type being used.
        /// </summary>
        public string GetDisplayValue(IEnumerable<WorkFeature> workFeatures, string workOrderDisplayType, string workOrderJSONFieldValues, DateTime? startDate, DateTime? finishDate, WorkOrder workOrder = null)
        {
            // Branches are tried in order, so a type containing Active/Complete wins over the
            // later matches. The default text stays when the JSON branch has no usable data.
            string displayValue = "Display not configured";
            if (workOrderDisplayType.Contains("Active/Complete"))
            {
                string unitType = string.Empty;
                if (workOrderDisplayType.Contains("Imperial"))
                {
                    unitType = "ft";
                }
                else if (workOrderDisplayType.Contains("Metric"))
                {
                    unitType = "m";
                }
                else
                {
                    // A count display with neither Imperial nor Metric in its name is shown as a
                    // percentage.
                    unitType = "percent";
                }
                displayValue = GetCountText(workFeatures, unitType);
            }
            else if (workOrderDisplayType.Contains("Start Date/End Date"))
            {
                // Formats both dates as abbreviated month, day and four-digit year, joined by a
                // dash. A null date formats as empty text.
                displayValue = String.Format("{0:MMM d, yyyy} - {1:MMM d, yyyy}", startDate, finishDate);
            }
            else if (string.IsNullOrEmpty(workOrderDisplayType)) displayValue = string.Empty;
            else if (workOrderDisplayType.ToLower().Contains("workordertype"))
            {
                // We need some way of dynamically adding the display value to each work order (and it's workfeatures) because we 
                // are using the WorkOrderPanelWorkOrderTemplate.. need to check the back end to see if there is any effect.
                if (workOrder != null)
                {
                    displayValue = workOrder.WorkOrderTypeName;
                }
            }
            else
            {
                //display the value in the JSON data for the selected field
                if (workOrderJSONFieldValues != null && workOrderJSONFieldValues.ToUpper() != "NULL")
                {
                    // Reads the work order's JSON as a field dictionary and looks up the display
                    // type as a key, with exact case. A missing key gives a default pair with a
                    // null value, which shows as No data provided.
                    var workOrderFieldValues = JsonConvert.DeserializeObject<Dictionary<string, object>>(workOrderJSONFieldValues);
                    KeyValuePair<string, object> idValuePair = workOrderFieldValues.Where(x => x.Key == workOrderDisplayType).FirstOrDefault();
                    displayValue = (idValuePair.Value == null || idValuePair.Value.ToString() == string.Empty) ? "No data provided" : idValuePair.Value.ToString() as string;
                }
            }
            return displayValue;
        }
        #endregion
    }
}
