/*
 * Tears down the workflow view model, loads a workflow's work assets into the form, and copies
 * values between the form's editors and the current work asset. LoadData fills Assets, decides
 * from the task type settings and the status attribute of the work features whether the form,
 * save, save-and-complete and delete controls are enabled, then builds AssetTabs and selects the
 * first tab. SaveVMDataToCurrentAsset pushes category choices and comments from WFCategories,
 * MultiselectValues and WorkComments into CurrentWorkAsset, and SyncVMAttributes pulls required
 * and hidden flags back the other way. Both rely on CurrentWorkAsset, which LoadData sets.
 * SetMultiSelectCategoryTitle records the ticked ids that the save step later reads.
 */
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Commanding;
using CyroRex.Components;
using static CyroRex.Components.ApplicationManager;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Views;
using CyroRex.Views.WorkManagement.WorkFlow;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.Controls;
using Matcha.BackgroundService;
using Newtonsoft.Json;
using Plugin.Permissions.Abstractions;
using Syncfusion.Data.Extensions;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Location = Esri.ArcGISRuntime.Location;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public partial class WorkFlowVM : ViewModelBase, IDisposable
    {

        #region IDisposable

        /// <summary>
        /// Finalizer path: Dispose(false) skips the whole managed cleanup block and only marks the
        /// instance as disposed.
        /// </summary>
        ~WorkFlowVM()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            // Dispose(true) releases this class's references first, and then the parameterless
            // base Dispose runs.
            Dispose(true);
            base.Dispose();
        }

        /// <summary>
        /// isDisposed makes repeated calls do nothing. Only the disposing branch touches other
        /// objects. Collections have their items disposed through DisposeObservableCollection or
        /// DisposeEnumerables before being cleared. Owned single objects such as CurrentWorkAsset
        /// and the selected related item are disposed and then nulled. Commands and geodatabase
        /// helpers are only dereferenced.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    // The base view model is cleaned up before this class's own members are
                    // released.
                    base.Dispose(disposing);

                    if (m_Tcs != null)
                    {
                        this.m_Tcs = null;
                    }

                    if (this.m_GDBStallion != null)
                        m_GDBStallion = null;

                    if (this.CurrentWorkAsset != null)
                    {
                        this.CurrentWorkAsset.Dispose();
                        this.CurrentWorkAsset = null;
                    }


                    if (FeatureAttributes != null)
                    {
                        FeatureAttributes.DisposeObservableCollection();
                        FeatureAttributes.Clear();
                    }

                    if (AssetTabs != null)
                    {
                        AssetTabs.DisposeObservableCollection();
                        AssetTabs.Clear();
                    }

                    if (RelatedItems != null)
                    {
                        RelatedItems.DisposeObservableCollection();
                        RelatedItems.Clear();
                    }

                    if (m_WorkAssetTable != null)
                        this.m_WorkAssetTable = null;

                    if (Assets != null)
                    {
                        this.Assets.DisposeEnumerables();
                        this.Assets.Clear();
                    }

                    if (CurrentRelatedItems != null)
                    {
                        CurrentRelatedItems.DisposeObservableCollection();
                        CurrentRelatedItems.Clear();
                    }

                    if (this._selectedRelatedItem != null)
                    {
                        this._selectedRelatedItem.Dispose();
                        this._selectedRelatedItem = null;
                    }

                    if (this.ShowChildrenCommand != null)
                        this.ShowChildrenCommand = null;

                    if (this.BackToParentCommand != null)
                        this.BackToParentCommand = null;

                    if (this.OpenWorkFlowDetailsModalCommand != null)
                        this.OpenWorkFlowDetailsModalCommand = null;

                    if (this.SingleSelectionCommand != null)
                        this.SingleSelectionCommand = null;

                    if (this.AssetSelectionChangedCommand != null)
                        this.AssetSelectionChangedCommand = null;

                    if (this.CategorySelectionChangedCommand != null)
                        this.CategorySelectionChangedCommand = null;

                    if (this.BackToParentCommand != null)
                        this.BackToParentCommand = null;

                    if (this.ShowChildrenCommand != null)
                        this.ShowChildrenCommand = null;

                    if (this.OpenWorkFlowDetailsModalCommand != null)
                        this.OpenWorkFlowDetailsModalCommand = null;

                    if (this.DeleteAssetTabCommand != null)
                        this.DeleteAssetTabCommand = null;

                    if (this.SaveCommand != null)
                        this.SaveCommand = null;

                    if (this.SaveAndCompleteCommand != null)
                        this.SaveAndCompleteCommand = null;

                    if (this.AttachmentsCommand != null)
                        this.AttachmentsCommand = null;

                    if (this.RemoveFromHelicoperPatrolCommand != null)
                        this.RemoveFromHelicoperPatrolCommand = null;

                    if (this.ClearCategoryValueCommand != null)
                        this.ClearCategoryValueCommand = null;

                    if (this.ToggleSortCommand != null)
                        this.ToggleSortCommand = null;

                    if (this.ToggleCheckBoxSelectionCommand != null)
                        this.ToggleCheckBoxSelectionCommand = null;

                    if (this.FlowItemTappedCommand != null)
                        this.FlowItemTappedCommand = null;

                    if (this.ClearDateTimeValueCommand != null)
                        this.ClearDateTimeValueCommand = null;

                    if (this.DeleteFeatureCommand != null)
                        this.DeleteFeatureCommand = null;

                    if (this.SignatureClickCommand != null)
                        this.SignatureClickCommand = null;
                    if (this.AddActivityCodeSingleCommand != null)
                        this.AddActivityCodeSingleCommand = null;
                    if (this.AddActivityCodeMultiCommand != null)
                        this.AddActivityCodeMultiCommand = null;
                }

                // Set on both paths, so after a finalizer run a later Dispose() call skips the
                // cleanup block.
                isDisposed = true;
            }
        }

        #endregion

        #region Main

        /// <summary>
        /// Returns false only when no assets exist after loading. A caught exception is shown and
        /// logged, and the method still returns true. The finally block runs on every path,
        /// including the early false return, so intelligent workflow setup always runs and
        /// WorkflowLoaded always ends up true.
        /// </summary>
        public async Task<bool> LoadData()
        {

            try
            {

                LoadingWorkflow = true;

                // Assets must be filled before anything below reads or adds to it.
                await LoadWorkAssets();

                //dont let the user save the workflow cause there's no save button.
                if (WorkFlowParams.WorkOrderTaskType.JsonConfigSettings != null && WorkFlowParams.WorkOrderTaskType.JsonConfigSettings.SaveButtonEnabled == false)
                {
                    IsExecuteSaveEnabled = false;
                }

                //Allow the form to be deleted only if the workflow is configured to turn adding/editing on
                if (DeleteWorkFeatureVisible == true)
                {
                    // A visible delete button stays visible only when the config exists and
                    // explicitly turns the save button off. A missing config or an enabled save
                    // button hides it.
                    if (WorkFlowParams.WorkOrderTaskType.JsonConfigSettings == null || WorkFlowParams.WorkOrderTaskType.JsonConfigSettings.SaveButtonEnabled == true)
                    {
                        DeleteWorkFeatureVisible = false;
                    }
                }


                // The form starts enabled. Each rule below can only turn it off.
                FormIsEnabled = true;
                //if workflow is for multiple features then check if complete had been set if so disable the
                //save button and hide the "new" button
                if (WorkFlowParams.WorkFeatures != null && WorkFlowParams.WorkFeatures.Count() > 1)
                {
                    foreach (var feature in WorkFlowParams.WorkFeatures)
                    {
                        // A status of 0 is treated as complete. Convert.ToSByte returns 0 for a
                        // null attribute, so a missing status also counts as complete. A value
                        // outside the sbyte range throws OverflowException, which lands in the
                        // catch. With several features, one completed feature is enough to lock
                        // the whole form, unless the task type allows editing completed work.
                        var wfsByteVal = Convert.ToSByte(feature.Attributes[WorkManagementTool.WorkOrderPoint_Status]);
                        if (wfsByteVal == 0 && WorkFlowParams.WorkOrderTaskType.CanEditCompletedWork == false)
                        {
                            FormIsEnabled = false;
                            break;
                        }
                    }
                }
                else
                {

                    // With zero or one work features the single m_WorkFeature decides instead of
                    // the WorkFeatures list.
                    var wfsByteVal = Convert.ToSByte(m_WorkFeature.Attributes[WorkManagementTool.WorkOrderPoint_Status]);
                    //if loading a completed form, handle the controls
                    if (wfsByteVal == 0 && WorkFlowParams.WorkOrderTaskType.CanEditCompletedWork == false)
                    {
                        FormIsEnabled = false;
                    }
                }
                //Make sure the WorkOrder status is not complete
                if (WorkFlowParams.WorkOrder.StatusCode == CyroRex.Components.ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                {
                    FormIsEnabled = false;
                }

                //Make the fields Read-only if the WorkOrderPoint is complete
                if (!FormIsEnabled)
                {
                    // In read-only mode the title is marked, attachments are switched on and
                    // clearing category values is blocked.
                    Title += " (Read Only)";
                    IsExecuteAttachmentsEnabled = true;
                    ClearCategoryValueCommand.IsEnabled = false;
                }

                foreach (WorkAsset asset in Assets)
                {
                    //Load the results from the Work Flow into controls
                    LoadWorkOrderValueResults(asset);
                    //Load the results from the Work Flow comments into controls
                    LoadWorkOrderCommentResults(asset);

                    // The loop and the rest of the method resume on the captured context, so
                    // they stay on the UI thread.
                    await GetAttachmentCount(asset);
                    

                    // Each asset opens on its first category when it has any.
                    if (asset.WorkflowCategories.Any())
                        asset.CurrentWorkflowCategory = asset.WorkflowCategories.FirstOrDefault();
                }

                //If the WorkOrder allows the user to add work assets then provide the add tab
                if (WorkFlowParams.WorkOrderTaskType.CanAddWorkAssets && FormIsEnabled == true)
                    Assets.Add(new WorkAsset(null, "New") { GlobalId = Guid.NewGuid(), Header = "New", ObjectId = NewAssetCount, DeleteButtonVisibility = false });

                
                //make sure the work point table exists
                if (m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderPointLayer) is null)
                    throw new Exception("Unable to find work point table in geodatabase ...");

                // Unlike the form lock above, save-and-complete ignores CanEditCompletedWork. Any
                // completed feature disables it.
                IsExecuteSaveAndCompleteEnabled = true;
                //if workflow is for multiple features then check if complete had been set if so disable the
                //save and complete buttons
                if (WorkFlowParams.WorkFeatures != null && WorkFlowParams.WorkFeatures.Count() > 1)
                {
                    foreach (var feature in WorkFlowParams.WorkFeatures)
                    {
                        var wfsByteVal = Convert.ToSByte(feature.Attributes[WorkManagementTool.WorkOrderPoint_Status]);
                        if (wfsByteVal == 0)
                        {
                            IsExecuteSaveAndCompleteEnabled = false;
                            break;
                        }
                    }
                }
                else
                {

                    var wfsByteVal = Convert.ToSByte(m_WorkFeature.Attributes[WorkManagementTool.WorkOrderPoint_Status]);
                    if (wfsByteVal == 0)
                    {
                        IsExecuteSaveAndCompleteEnabled = false;
                    }
                }
                //Make sure the WorkOrder status is not complete
                if (WorkFlowParams.WorkOrder.StatusCode == CyroRex.Components.ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                {
                    // A completed work order turns off both save buttons, even where the checks
                    // above left them on.
                    IsExecuteSaveAndCompleteEnabled = false;
                    IsExecuteSaveEnabled = false;
                }

                if (Assets.Any())
                {
                    // The first asset becomes current before its tab is selected, so SelectAsset
                    // finds CurrentWorkAsset already set.
                    CurrentWorkAsset = Assets.First();

                    // Tabs are rebuilt from scratch, one AssetVM per asset in the same order,
                    // carrying its GlobalId, header and delete-button visibility.
                    AssetTabs.Clear();
                    Assets.ForEach(asset => AssetTabs.Add(new AssetVM(asset.GlobalId, asset.Header, asset.DeleteButtonVisibility)));

                    SelectAsset(AssetTabs.First());
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
            finally
            {
                //handle intelligent workflow if any
                SetUpIntelligentWorkflow(WorkFlowParams.WorkOrderTaskType.GlobalId);

                LoadingWorkflow = false;

                WorkflowLoaded = true;
            }

            return true;
        }

        #endregion

        #region Event Manager

        /// <summary>
        /// The config, tool and map-tool event hooks, SetTool and UnsetTool have no behavior in
        /// this view model.
        /// </summary>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {

        }

        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {

        }

        public override void SetTool()
        {

        }
        public override void UnsetTool()
        {
        }

        #endregion

        #region Misc

        #region Save WF Values
        /// <summary>
        /// Writes the editor state into CurrentWorkAsset, matching categories by GlobalId.
        /// Multiselect categories are always rewritten. A single-select category is written only
        /// when it has a nonzero SingleSelectionId, so an unselected one keeps its stored value.
        /// Categories with no match on the asset are skipped.
        /// </summary>
        private void SaveVMDataToCurrentAsset()
        {
            foreach (CategoryVM catVM in WFCategories)
            {
                if (catVM.IsMultiselect)
                {
                    var category = CurrentWorkAsset.WorkflowCategories.FirstOrDefault(f => f.GlobalId == catVM.GlobalId);
                    if (category != null)
                    {
                        foreach (var msVal in category.MultiselectValues)
                        {
                            // Checked comes from the ids that SetMultiSelectCategoryTitle stored
                            // in MultiSelectionIds. Count is copied only when the editor list
                            // holds the same value.
                            msVal.Checked = catVM.MultiSelectionIds.Contains(msVal.GlobalId);
                            var vmVal = MultiselectValues.FirstOrDefault(f => f.GlobalId == msVal.GlobalId);
                            if (vmVal != null)
                                msVal.Count = vmVal.Count;
                        }

                        if (category.MultiselectValues.Any(m => m.Checked))
                        {
                            var newValue = String.Empty;
                            // Each checked text gets ", " appended, and the trims remove the tail.
                            // For ticked "A" and "B": "A, B, " becomes "A, B," after Trim and "A,
                            // B" after TrimEnd. With nothing ticked the value is EmptyCategory.
                            category.MultiselectValues.Where(m => m.Checked).ToList().ForEach(msValue => newValue += $"{msValue.CheckBoxText}, ");
                            newValue = newValue.Trim().TrimEnd(',');
                            category.Value = newValue;
                        }
                        else
                            category.Value = EmptyCategory;

                    }
                }
                else if (catVM.SingleSelectionId != Guid.Empty)
                {
                    var category = CurrentWorkAsset.WorkflowCategories.FirstOrDefault(f => f.GlobalId == catVM.GlobalId);
                    if (category != null)
                    {

                        foreach (var value in category.Values)
                        {
                            // Exactly the value whose id matches is marked selected. All others
                            // are cleared.
                            value.Selected = value.GlobalId == catVM.SingleSelectionId;
                        }
                        var cv = category.Values.FirstOrDefault(f => f.GlobalId == catVM.SingleSelectionId);
                        if (cv != null)
                        {
                            // A selected value with a null text is stored as EmptyCategory rather
                            // than null.
                            category.Value = cv.Value ?? EmptyCategory;
                        }
                    }
                }
            }

            //iterate the comments and grab the values into the current asset
            foreach (var comment in WorkComments)
            {
                // Comments are matched to the asset by their lookup GlobalId. See SaveVMComment.
                SaveVMComment(comment);
            }

            //the intelligent workflow updates the current asset so the buttons are enabled/disabled accordingly
            SetUpIntelligentWorkflow(WorkFlowParams.WorkOrderTaskType.GlobalId);


        }

        /// <summary>
        /// Copies one editor comment into the asset's comment with the same lookup GlobalId, and
        /// does nothing if none matches. The cast is chosen by the asset comment's type. If the
        /// editor comment doesn't implement the same generic interface, an InvalidCastException is
        /// thrown. An unlisted type throws NotImplementedException. Neither is caught here.
        /// </summary>
        private void SaveVMComment(WorkComment comVM)
        {
            var comment = CurrentWorkAsset.WorkComments.FirstOrDefault(f => f.WorkOrderCommentLookupGlobalId == comVM.WorkOrderCommentLookupGlobalId);
            if (comment != null)
            {
                //take the comment value and cast it properly to save it into the current asset
                switch (comment.TypeOfComment)
                {
                    // Address, string, text and signature comments all carry their value as a
                    // string.
                    case WorkComment.DataType.Address:
                    case WorkComment.DataType.String:
                    case WorkComment.DataType.Text:
                    case WorkComment.DataType.Signature:
                        ((IWorkFlowComment<string>)comment).Comment = ((IWorkFlowComment<string>)comVM).Comment;
                        break;
                    case WorkComment.DataType.Date:
                        ((IWorkFlowComment<DateTime?>)comment).Comment = ((IWorkFlowComment<DateTime?>)comVM).Comment;
                        break;
                    case WorkComment.DataType.Double:
                        ((IWorkFlowComment<double?>)comment).Comment = ((IWorkFlowComment<double?>)comVM).Comment;
                        break;

                    case WorkComment.DataType.Integer:
                        ((IWorkFlowComment<int?>)comment).Comment = ((IWorkFlowComment<int?>)comVM).Comment;
                        break;
                    default:
                        throw new NotImplementedException($"Comment DataType is not implemented {comVM.TypeOfComment}");
                }
            }
        }

        /// <summary>
        /// Reverse of the save step: for every asset category and comment that has a matching
        /// editor, copies the value and the required and hidden flags into it. A null category
        /// value is shown as EmptyCategory. Comment values are not copied, only the flags.
        /// </summary>
        private void SyncVMAttributes()
        {

            foreach (var wfCat in CurrentWorkAsset.WorkflowCategories)
            {
                var catVM = WFCategories.FirstOrDefault(f => f.GlobalId == wfCat.GlobalId);
                if (catVM != null)
                {
                    catVM.Value = wfCat.Value == null ? EmptyCategory : wfCat.Value;
                    catVM.IsRequired = wfCat.IsRequired;
                    catVM.IsHidden = wfCat.IsHidden;
                }
            }

            foreach (var wfComm in CurrentWorkAsset.WorkComments)
            {
                var commVM = WorkComments.FirstOrDefault(f => f.WorkOrderCommentLookupGlobalId == wfComm.WorkOrderCommentLookupGlobalId);
                if (commVM != null)
                {
                    commVM.IsRequired = wfComm.IsRequired;
                    commVM.IsHidden = wfComm.IsHidden;
                }
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds FeatureAttributes from a dictionary, turning each key into a title-cased field
        /// name with en-US rules and no user overrides. For example, "asset type" becomes "Asset
        /// Type", while all-uppercase words such as "OBJECTID" are left as they are. The old items
        /// are disposed first. The collection is cleared and refilled only after every entry has
        /// been converted. Exceptions are shown and logged rather than rethrown.
        /// </summary>
        private void PopulateFeatureAttributes(Dictionary<string, object> attDict)
        {
            try
            {
                FeatureAttributes.DisposeObservableCollection();
                TextInfo titleCase = new CultureInfo("en-US", false).TextInfo;

                List<FeatureAttribute> tempAttributes = new List<FeatureAttribute>();
                foreach (var a in attDict)
                {
                    tempAttributes.Add(new FeatureAttribute()
                    {
                        FieldName = titleCase.ToTitleCase(a.Key),
                        FieldValue = a.Value
                    });
                }


                FeatureAttributes.Clear();
                tempAttributes.ForEach(attribute => FeatureAttributes.Add(attribute));

            }
            catch (Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
        }

        /// <summary>
        /// Same rebuild for a hierarchical result item. It uses the alias attributes when there are
        /// any and falls back to the raw feature attributes otherwise. A null item or feature ends
        /// in the catch.
        /// </summary>
        private void PopulateFeatureAttributes(EFHierarchicalResultItem selectedAsset)
        {
            try
            {
                IDictionary<string, object> attDict = new Dictionary<string, object>();

                if (selectedAsset.OriginalAliasAttributes != null && selectedAsset.OriginalAliasAttributes.Count > 0)
                {
                    attDict = selectedAsset.OriginalAliasAttributes;
                }
                else
                {
                    attDict = selectedAsset.Feature.Attributes;
                }

                FeatureAttributes.DisposeObservableCollection();

                //Reformat the FieldNames to title case.
                TextInfo titleCase = new CultureInfo("en-US", false).TextInfo;

                List<FeatureAttribute> tempAttributes = new List<FeatureAttribute>();
                foreach (var a in attDict)
                {
                    tempAttributes.Add(new FeatureAttribute()
                    {
                        FieldName = titleCase.ToTitleCase(a.Key),
                        FieldValue = a.Value
                    });
                }

                //Pass list to the UI and show the values.
                FeatureAttributes.Clear();
                tempAttributes.ForEach(attribute => FeatureAttributes.Add(attribute));

            }
            catch (Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
        }

        /// <summary>
        /// Blanks the circuit id on the feature and writes it back to the work-point table in the
        /// work geodatabase. Nothing catches errors here, so a missing table or failed update
        /// surfaces to the caller.
        /// </summary>
        private async Task RemoveCircuitId(Feature workFeature)
        {
            var table = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderPointLayer);

            workFeature.Attributes[WorkManagementTool.WorkOrderPoint_Circuit_Id] = null;

            await m_GDBStallion.UpdateFeature(table, workFeature);
        }

        /// <summary>
        /// Builds the selected category's display text from the ticked MultiselectValues, with the
        /// same ", " join and trim as the save step. With none ticked the text is EmptyCategory.
        /// </summary>
        private void SetMultiSelectCategoryTitle()
        {
            if (MultiselectValues.Any(m => m.IsSelected))
            {
                var newValue = String.Empty;
                MultiselectValues.Where(m => m.IsSelected).ToList().ForEach(msValue => newValue += $"{msValue.CheckBoxText}, ");
                newValue = newValue.Trim().TrimEnd(',');
                SelectedCategory.Value = newValue;
            }
            else
                SelectedCategory.Value = EmptyCategory;

            // Stores the ticked ids on the category. SaveVMDataToCurrentAsset later reads them to
            // set each asset value's Checked flag.
            SelectedCategory.MultiSelectionIds = MultiselectValues.Where(m => m.IsSelected).Select(m => m.GlobalId).ToList();
        }

        #endregion
    }
}
