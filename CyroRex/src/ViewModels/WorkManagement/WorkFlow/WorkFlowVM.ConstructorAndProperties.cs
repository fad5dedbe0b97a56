/*
 * Sets up the view model behind a work-order workflow form for one or more work features and
 * persists comment answers into a geodatabase. The constructor stores the parameters and
 * completion source, looks up three feature tables through the shared m_GDBStallion, and takes the
 * first work feature as the one the form describes. It also creates the bindable collections, each
 * registered for cross-thread access, and finally builds Title from that feature.
 * SaveWorkOrderCommentResult turns one typed comment into a result record, appends it to the
 * asset's list and writes the whole list back as JSON. SetCommentTemplates copies the selected
 * multiselect value's template into its linked string comment, and the properties raise change
 * notification through SetProperty.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;


namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public partial class WorkFlowVM : ViewModelBase, IDisposable
    {
        public WorkFlowResults WorkFlowResults { get; set; } = new WorkFlowResults();
        /// <summary>
        /// Single helper instance used both for the table lookups in the constructor and for the
        /// lookup and feature update in SaveWorkOrderCommentResult.
        /// </summary>
        private EFLocalGDBStallion m_GDBStallion = new EFLocalGDBStallion();

        private bool _isExecuteAttachmentsEnabled = true;
        private bool _isExecuteSaveEnabled = true;
        private bool _isExecuteSaveAndCompleteEnabled = true;
        private List<WorkAsset> m_DeletedWorkAssets = new List<WorkAsset>();

        #region Data Members

        private List<WorkAsset> Assets { get; set; } = new List<WorkAsset>();
        private List<HyperlinkAttachments> m_HyperlinkAttachments = new List<HyperlinkAttachments>();
        private List<WorkflowRule> m_CachedWorkflowRules = new List<WorkflowRule>();
        private List<WorkMultiselect> m_MultiSelectValuesHidden = new List<WorkMultiselect>();
        private int NewAssetCount = 1;
        private bool _SortWithDisabledComponents = true;
        /// <summary>
        /// Placeholder with a fresh Guid and a "Loading..." label, so bindings have an object to
        /// show until a real asset is selected.
        /// </summary>
        private AssetVM _SelectedAssetVM = new AssetVM(Guid.NewGuid(), "Loading...", false);
        /// <summary>
        /// Placeholder category in the same way as the asset above, with a new Guid and loading
        /// text.
        /// </summary>
        private CategoryVM _SelectedCategory = new CategoryVM(Guid.NewGuid(), "Loading ...", false, false, false, "...", 0);
        /// <summary>
        /// Starts true; the setter below only ever stores false on UWP.
        /// </summary>
        private bool _uwpDateTimeClearButtonVisible = true;

        #endregion Data Members
        #region Key Methods

        /// <summary>
        /// Order matters: WorkFlowParams must be assigned before the table lookups and the feature
        /// selection, because both read from it. Only the work asset table is checked for null; the
        /// outbound queue and hyperlink attachment tables may stay null.
        /// </summary>
        public WorkFlowVM(WorkFlowParams workFlowParams, TaskCompletionSource<WorkFlowResults> taskCompletionSource) : base("")
        {
            WireCommands();
            m_Tcs = taskCompletionSource;
            WorkFlowParams = workFlowParams;
            m_WorkAssetTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderAsset);
            m_OutboundQueueGeodatabaseFeatureTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, OutboundQueueLayer);
            m_HyperlinkAttachmentsTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, HyperlinkAttachmentsLayer);
            // The first feature drives the title and reverse geocoding even when several features
            // are passed; the null-conditional leaves m_WorkFeature null if WorkFeatures is null.
            m_WorkFeature = WorkFlowParams.WorkFeatures?.ElementAt(0);
            AssetTabs = new ObservableCollection<AssetVM>();
            // Goes through the setter, so on any platform other than UWP the stored value ends up
            // true whatever the configuration says.
            UWPDateTimeClearButtonVisible = CyroRex.Components.ConfigManager.WorkManagementToolSettings.UWPDateTimeClearButtonVisible;
            DeleteWorkFeatureVisible = WorkFlowParams.DeleteWorkFeatureVisible;
            // Lets Xamarin.Forms reach this collection from threads other than the UI thread,
            // routing each access through ObservableCollectionCallback; the same call follows each
            // collection created below.
            BindingBase.EnableCollectionSynchronization(AssetTabs, null, ObservableCollectionCallback);
            RelatedItems = new ObservableCollection<EFHierarchicalResultItem>();
            BindingBase.EnableCollectionSynchronization(RelatedItems, null, ObservableCollectionCallback);
            CurrentRelatedItems = new ObservableCollection<EFHierarchicalResultItem>();
            BindingBase.EnableCollectionSynchronization(CurrentRelatedItems, null, ObservableCollectionCallback);
            FeatureAttributes = new ObservableCollection<object>();
            BindingBase.EnableCollectionSynchronization(FeatureAttributes, null, ObservableCollectionCallback);
            WFCategories = new ObservableCollection<CategoryVM>();
            BindingBase.EnableCollectionSynchronization(WFCategories, null, ObservableCollectionCallback);
            SingleSelectValues = new ObservableCollection<ValueVM>();
            BindingBase.EnableCollectionSynchronization(SingleSelectValues, null, ObservableCollectionCallback);
            MultiselectValues = new ObservableCollection<ValueVM>();
            BindingBase.EnableCollectionSynchronization(MultiselectValues, null, ObservableCollectionCallback);
            WorkCommentsCol1 = new ObservableCollection<WorkComment>();
            BindingBase.EnableCollectionSynchronization(WorkCommentsCol1, null, ObservableCollectionCallback);
            WorkCommentsCol2 = new ObservableCollection<WorkComment>();
            BindingBase.EnableCollectionSynchronization(WorkCommentsCol2, null, ObservableCollectionCallback);

            // Checked after the collections exist, so a failure here still leaves a partly built
            // object for the caller to discard.
            if (m_WorkAssetTable == null)
            {
                throw new Exception("Unable to find work asset table in geodatabase ...");
            }

            // Attachments are enabled only when exactly one work feature is being edited; with two
            // or more the button is disabled.
            IsExecuteAttachmentsEnabled = WorkFlowParams.WorkFeatures.Count == 1;
            // Runs last because it needs m_WorkFeature and the parameters set above.
            SetTitle();
        }

        /// <summary>
        /// Builds the form title from the first work feature. With an alias name the alias is the
        /// prefix; otherwise the feature class name field is mapped to a layer name, falling back
        /// to the raw field value. Example: mapper returns "Valves" and the display value is
        /// "V-12", giving "Valves - V-12"; with two or more features it becomes "Valves - Multiple
        /// asset".
        /// </summary>
        private void SetTitle()
        {
            if (!string.IsNullOrEmpty(WorkFlowParams.FeatureClassAliasName))
            {
                // The display value field of the feature's own geometry type, as below.
                string displayValueField = m_WorkFeature.Geometry is MapPoint ? ApplicationManager.WorkManagementTool.WorkOrderPoint_Display_Value
                    : m_WorkFeature.Geometry is Polyline ? ApplicationManager.WorkManagementTool.WorkOrderLine_Display_Value : ApplicationManager.WorkManagementTool.WorkOrderPolygon_Display_Value;
                // The display field is chosen from the first feature's geometry before this check,
                // but only the single-feature branch below uses it.
                if (WorkFlowParams.WorkFeatures.Count > 1)
                {
                    Title = WorkFlowParams.FeatureClassAliasName + " - Multiple asset";
                }
                else if (m_WorkFeature.Attributes[displayValueField] != null)
                {
                    Title = $"{WorkFlowParams.FeatureClassAliasName} - {m_WorkFeature.Attributes[displayValueField]}";
                }
                else
                {
                    Title = WorkFlowParams.FeatureClassAliasName ?? "";
                }
            }
            else
            {
                string featureType;
                // For several features the point feature class field name is always used, whatever
                // the geometry of the first feature.
                if (WorkFlowParams.WorkFeatures.Count > 1)
                {
                    featureType = EFUtils.MapFeatureClassNameToLayerName(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_FeatureClass_Name]
                        .ToString());

                    // A null or empty mapping falls back to the raw attribute; FirstOrDefault here
                    // returns the same first feature as m_WorkFeature.
                    if (string.IsNullOrEmpty(featureType))
                    {
                        featureType = WorkFlowParams.WorkFeatures.FirstOrDefault().Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_FeatureClass_Name].ToString();
                    }
                    Title = featureType + " - Multiple asset";

                }
                else
                {
                    // Geometry type picks the field pair: MapPoint uses the point fields, Polyline
                    // the line fields, and any other geometry the polygon fields.
                    if (m_WorkFeature.Geometry is MapPoint)
                    {
                        featureType = EFUtils.MapFeatureClassNameToLayerName(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_FeatureClass_Name].ToString());
                        // Unlike the multi-feature branch, only an exactly empty result triggers
                        // the fallback here; a null mapping is kept as is.
                        if (featureType == string.Empty) //No Work Order Layers found
                        {
                            featureType = m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_FeatureClass_Name].ToString();
                        }
                        // When the display value is null the title is just the feature type, with
                        // no separator.
                        if (m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Display_Value] != null)
                        {
                            Title = featureType + " - " + m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Display_Value].ToString();
                        }
                        else
                        {
                            Title = featureType;
                        }
                    }
                    else if (m_WorkFeature.Geometry is Polyline)
                    {
                        featureType = EFUtils.MapFeatureClassNameToLayerName(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_FeatureClass_Name].ToString());
                        if (featureType == string.Empty) //No Work Order Layers found
                        {
                            featureType = m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_FeatureClass_Name].ToString();
                        }
                        if (m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_Display_Value] != null)
                        {
                            Title = featureType + " - " + m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_Display_Value].ToString();
                        }
                        else
                        {
                            Title = featureType;
                        }
                    }
                    else
                    {
                        featureType = EFUtils.MapFeatureClassNameToLayerName(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_FeatureClass_Name].ToString());
                        if (featureType == string.Empty) //No Work Order Layers found
                        {
                            featureType = m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_FeatureClass_Name].ToString();
                        }
                        if (m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_Display_Value] != null)
                        {
                            Title = featureType + " - " + m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_Display_Value].ToString();
                        }
                        else
                        {
                            Title = featureType;
                        }

                    }

                }
            }
        }



        /// <summary>
        /// Records one answered comment against a work asset and saves the asset feature. The table
        /// is looked up again rather than reusing m_WorkAssetTable; if it is missing a message is
        /// shown and nothing is saved. Every exception inside is shown and logged, not rethrown, so
        /// an awaiting caller cannot tell a failed save from a successful one.
        /// </summary>
        private async Task SaveWorkOrderCommentResult(WorkAsset workAsset, Guid workCommentLookupGlobalId, WorkComment workComment)
        {
            try
            {
                var workOrderAssetTable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderAsset);
                if (workOrderAssetTable == null)
                {
                    await CyroRex.Components.EFMessenger.infoMsg("Unable to find Work Order Asset table in geodatabase ...");
                    return;
                }
                // Copies the lookup identity, label, field name and data type so the stored result
                // can be matched back to its comment definition.
                var newCommentResult = new WorkOrderCommentResult();
                newCommentResult.Workflow_Comment_Lookup_GlobalID = workCommentLookupGlobalId.ToString();
                newCommentResult.Workflow_Comment_Lookup_Label = workComment.Label;
                newCommentResult.Workflow_Comment_Lookup_FieldName = workComment.Feature_Class_Name_Field_Name;
                newCommentResult.Workflow_Comment_Lookup_DataType = workComment.TypeOfComment.ToString();

                // Each case casts the comment to the interface matching its data type; a comment
                // whose runtime type does not implement that interface throws
                // InvalidCastException, which the catch below handles.
                switch (workComment.TypeOfComment)
                {
                    case WorkComment.DataType.Address:
                        // Without automatic reverse geocoding, an Address result is stored as the
                        // plain typed text.
                        if (!WorkFlowParams.WorkOrderTaskType.AutoReverseGeocode)
                        {
                            newCommentResult.Comment_Result = ((IWorkFlowComment<string>)workComment).Comment;
                        }
                        else
                        {
                            var workAddressGeoCode = new WorkAddressGeoCode();
                            // Reverse geocodes the first work feature's geometry with the
                            // configured tolerance; only the first candidate is used below.
                            var geocodeResult = await EFLocationStallion.ReverseGeocode(m_WorkFeature.Geometry, ConfigManager.WorkManagementToolSettings.ReverseGeocodeTolerance);
                            // No candidates fall back to the plain typed text, so stored Address
                            // results can be either plain text or JSON.
                            if (geocodeResult == null || !geocodeResult.Any())
                            {
                                newCommentResult.Comment_Result = ((IWorkFlowComment<string>)workComment).Comment;
                            }
                            else
                            {
                                workAddressGeoCode.AddressCommentGuid = workCommentLookupGlobalId;
                                var formattedGeocodeString = EFLocationStallion.FormatReverseGeocodeAddressString(geocodeResult.FirstOrDefault(), EFLocationStallion.AddressFormatType.CommaSeparated);
                                // Text the user typed wins over the geocoded address; the geocode
                                // only fills an empty comment. In both cases the string is split
                                // into street, city, state and zip code parts.
                                if (string.IsNullOrEmpty((((IWorkFlowComment<string>)workComment).Comment)))//When comment not filled in fill with reversed geocoded address
                                {
                                    workAddressGeoCode.FormattedAddressString = formattedGeocodeString;
                                    var formattedAddress = EFLocationStallion.updateAdressString(workAddressGeoCode.FormattedAddressString, EFLocationStallion.AddressFormatType.CommaSeparated);
                                    workAddressGeoCode.Street = formattedAddress.Street;
                                    workAddressGeoCode.City = formattedAddress.City;
                                    workAddressGeoCode.State = formattedAddress.State;
                                    workAddressGeoCode.ZipCode = formattedAddress.ZipCode;
                                }
                                else
                                {
                                    var formattedWorkFlowComment = EFLocationStallion.updateAdressString(((IWorkFlowComment<string>)workComment).Comment, EFLocationStallion.AddressFormatType.CommaSeparated);
                                    workAddressGeoCode.FormattedAddressString = formattedWorkFlowComment.FormattedAddressString;
                                    workAddressGeoCode.Street = formattedWorkFlowComment.Street;
                                    workAddressGeoCode.State = formattedWorkFlowComment.State;
                                    workAddressGeoCode.City = formattedWorkFlowComment.City;
                                    workAddressGeoCode.ZipCode = formattedWorkFlowComment.ZipCode;
                                }
                                // The address object, including its comment GUID, is stored as a
                                // JSON string in the result.
                                newCommentResult.Comment_Result = JsonConvert.SerializeObject(workAddressGeoCode);
                            }
                        }
                        break;

                    case WorkComment.DataType.String:
                        newCommentResult.Comment_Result = ((IWorkFlowComment<string>)workComment).Comment;
                        break;

                    case WorkComment.DataType.Text:
                        newCommentResult.Comment_Result = ((IWorkFlowComment<string>)workComment).Comment;
                        break;

                    case WorkComment.DataType.Date:
                        // A null nullable value turns into an empty string; a present date uses
                        // DateTime's default culture-dependent formatting.
                        newCommentResult.Comment_Result = ((IWorkFlowComment<DateTime?>)workComment).Comment.ToString();
                        break;

                    case WorkComment.DataType.Double:
                        newCommentResult.Comment_Result = ((IWorkFlowComment<double?>)workComment).Comment.ToString();
                        break;

                    case WorkComment.DataType.Integer:
                        newCommentResult.Comment_Result = ((IWorkFlowComment<int?>)workComment).Comment.ToString();
                        break;

                    case WorkComment.DataType.Signature:
                        newCommentResult.Comment_Result = ((IWorkFlowComment<string>)workComment).Comment;
                        break;

                    // Any data type without a case throws; the catch shows the error and the
                    // result is neither added nor saved.
                    default:
                        throw new NotImplementedException($"Comment DataType is not implemented {workComment.TypeOfComment}");
                }

                // Always appended, with no check for an existing entry with the same lookup
                // GlobalId, so saving the same comment twice stores two results.
                workAsset.WorkOrderCommentResultFeatures.Add(newCommentResult);
                // The whole list is serialized again and overwrites the JSON attribute, so the
                // attribute always holds every result collected on this asset.
                workAsset.WorkOrderCommentResultJson = JsonConvert.SerializeObject(workAsset.WorkOrderCommentResultFeatures);
                workAsset.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderComment_Result_Json] = workAsset.WorkOrderCommentResultJson;
                // Persists the edited feature to the work order asset table found at the start.
                await m_GDBStallion.UpdateFeature(workOrderAssetTable, workAsset.GeodatabaseFeature);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Copies the selected multiselect value's comment template into the current asset's linked
        /// string comment. It returns early if there is no selected value or its template or label
        /// is blank. Only the first WorkCommentString with the same lookup GlobalId changes: an
        /// empty comment takes the template, otherwise a comma and the template are appended.
        /// Example: "Pipe replaced" plus template "Valve closed" becomes "Pipe replaced,Valve
        /// closed". If no comment matches, nothing changes.
        /// </summary>
        private void SetCommentTemplates()
        {
            if (CurrentWorkAsset?.CurrentWorkflowCategory?.CurrentMultiselectValue == null) { return; }
            if (string.IsNullOrWhiteSpace(CurrentWorkAsset?.CurrentWorkflowCategory?.CurrentMultiselectValue?.CommentTemplate)) { return; }
            if (string.IsNullOrWhiteSpace(CurrentWorkAsset?.CurrentWorkflowCategory?.CurrentMultiselectValue?.Label)) { return; }
            var workOrderCommentLookupGloalId = CurrentWorkAsset.CurrentWorkflowCategory.CurrentMultiselectValue.WorkCommentLookupGlobalId;
            foreach (var item in CurrentWorkAsset.WorkComments)
            {
                if (item is WorkCommentString && item.WorkOrderCommentLookupGlobalId == workOrderCommentLookupGloalId)
                {
                    if (string.IsNullOrWhiteSpace(((WorkCommentString)item).Comment))
                    {
                        ((WorkCommentString)item).Comment = CurrentWorkAsset.CurrentWorkflowCategory.CurrentMultiselectValue.CommentTemplate;
                        return;
                    }
                    ((WorkCommentString)item).Comment += "," + CurrentWorkAsset.CurrentWorkflowCategory.CurrentMultiselectValue.CommentTemplate;
                    return;

                }
            }
        }

        #endregion Key Methods
        #region Properties

        public ObservableCollection<object> FeatureAttributes { get; }

        public ObservableCollection<AssetVM> AssetTabs { get; }

        public ObservableCollection<CategoryVM> WFCategories { get; }

        public ObservableCollection<EFHierarchicalResultItem> RelatedItems { get; }
        public ObservableCollection<EFHierarchicalResultItem> CurrentRelatedItems { get; }

        public ObservableCollection<ValueVM> SingleSelectValues { get; }

        public ObservableCollection<ValueVM> MultiselectValues { get; }

        public ValueVM SelectedMultiselectValue
        {
            get => _SelectedMultiselectValue;
            set
            {
                SetProperty(ref _SelectedMultiselectValue, value);
            }
        }

        /// <summary>
        /// Builds a new list on each read, column one first, then column two; changing the returned
        /// list does not change either column.
        /// </summary>
        public List<WorkComment> WorkComments => WorkCommentsCol1.Concat(WorkCommentsCol2).ToList();

        public ObservableCollection<WorkComment> WorkCommentsCol1 { get; }

        public ObservableCollection<WorkComment> WorkCommentsCol2 { get; }

        public ValueVM SingleSelectionValue
        {
            get => _SingleSelectionValue;
            set => SetProperty(ref _SingleSelectionValue, value);
        }

        public bool IsSingleSelection
        {
            get => _IsSingleSelection;
            set => SetProperty(ref _IsSingleSelection, value);
        }

        public bool ValueSearchTextBoxVisible
        {
            get => _ValueSearchTextBoxVisible;
            set => SetProperty(ref _ValueSearchTextBoxVisible, value);
        }

        public string ValueSearchText
        {
            get => _ValueSearchText;
            set => SetProperty(ref _ValueSearchText, value);
        }

        public string MultiSelectValueSearchText
        {
            get => _MultiSelectValueSearchText;
            set => SetProperty(ref _MultiSelectValueSearchText, value);
        }

        public int TotalItemCount
        {
            get => _totalItemCount;
            set => SetProperty(ref _totalItemCount, value);
        }

        public bool SortWithDisabledComponents
        {
            get => _SortWithDisabledComponents;
            set => SetProperty(ref _SortWithDisabledComponents, value);
        }

        public string AttachmentCountText
        {
            get => _AttachmentCountText;
            set => SetProperty(ref _AttachmentCountText, value);
        }

        public bool AttachmentCountVisible
        {
            get => _AttachmentCountVisible;
            set => SetProperty(ref _AttachmentCountVisible, value);
        }

        public AssetVM SelectedAssetVM
        {
            get => _SelectedAssetVM;
            set => SetProperty(ref _SelectedAssetVM, value);
        }

        public CategoryVM SelectedCategory
        {
            get => _SelectedCategory;
            set => SetProperty(ref _SelectedCategory, value);
        }

        public string Title
        {
            get => _Title;
            set => SetProperty(ref _Title, value);
        }

        public bool FormIsEnabled
        {
            get => _FormIsEnabled;
            set => SetProperty(ref _FormIsEnabled, value);
        }

        public bool DeleteWorkFeatureVisible
        {
            get => _DeleteWorkFeatureVisible;
            set => SetProperty(ref _DeleteWorkFeatureVisible, value);
        }


        /// <summary>
        /// Change notification is raised only when the incoming value differs from the stored one.
        /// On UWP the value is stored as given; elsewhere true is stored instead. Example: off UWP
        /// with the field true, setting false leaves it true but still raises PropertyChanged.
        /// </summary>
        public bool UWPDateTimeClearButtonVisible
        {
            get => _uwpDateTimeClearButtonVisible;
            set
            {
                if (_uwpDateTimeClearButtonVisible != value)
                {
                    if (Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.UWP)
                        _uwpDateTimeClearButtonVisible = value;
                    else
                        _uwpDateTimeClearButtonVisible = true;

                    OnPropertyChanged(nameof(UWPDateTimeClearButtonVisible));
                }
            }
        }

        #endregion
    }
}
