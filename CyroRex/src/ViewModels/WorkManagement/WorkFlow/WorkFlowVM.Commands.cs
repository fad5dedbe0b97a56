/*
 * Holds the command side of the workflow view model: WireCommands builds each bindable command,
 * pairing the async ones with can-execute checks backed by flags whose setters re-query the
 * command, and the relay ones with handlers that start enabled. The handlers walk a tree of
 * related items, open the attachments page, remove the work feature from a helicopter patrol and
 * close the modal, and rebuild the selectable values of a workflow category for the selected
 * asset. A selection change is written back with SaveVMDataToCurrentAsset and followed by
 * SetUpIntelligentWorkflow. Helpers filter image paths by extension, write a compressed JPEG copy
 * under a free name and swap an attachment for one that points at that copy.
 */
using Android.Content;
using AsyncAwaitBestPractices.MVVM;
using AsyncAwaitBestPractices;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Interfaces;
using CyroRex.Models.WorkManagement;
using CyroRex.Views;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using SignaturePad.Forms;
using Syncfusion.Data;
using Syncfusion.Data.Extensions;
using Syncfusion.SfImageEditor.XForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CyroRex.Utils;
using WorkOrderValueResult = CyroRex.Models.WorkManagement.WorkOrderValueResult;
using CyroRex;
using CyroRex.Models;
using static CyroRex.Models.EFHierarchicalResultItem;
using Xamarin.Forms;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    /// <summary>
    /// This class represents  a WorkFlowVM object.
    /// </summary>
    public partial class WorkFlowVM : ViewModelBase, IDisposable
    {

        #region Private Methods

        /// <summary>
        /// Accepts a path when its extension appears in the configured image type list. The list is
        /// read as semicolon-separated patterns with every "*" removed, so a setting of
        /// "*.jpg;*.png" becomes ".jpg" and ".png". The match is exact and ordinal, so "photo.JPG"
        /// does not match ".jpg". Any exception is logged at debug level and gives false.
        /// </summary>
        private bool IsAcceptedImageType(string path)
        {
            try
            {
                string extension = System.IO.Path.GetExtension(path);
                if (ConfigManager.AttachmentSettings.ImageAttachmentFileTypes.Replace("*", string.Empty).Split(';').Contains(extension)) return true;
            }
            catch (Exception x)
            {
                nlogLogger.Debug($"WorkManagementWorkflowViewModel::IsAcceptedImageType.\n{x}");
            }
            return false;
        }

        /// <summary>
        /// Compresses image given inpath and return path of compressed image.
        /// </summary>
        /// <param name="imagePath">Path to uncompressed image</param>
        private async Task<string> CompressImageAsync(string imagePath, long ratio)
        {

            // The copy goes in the same folder as the source and always ends in ".jpeg", whatever
            // the source type. For example, "photo.png" gives "photoCompressed.jpeg".
            string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(imagePath);
            string directoryName = System.IO.Path.GetDirectoryName(imagePath);
            string extension = ".jpeg";
            string compressedFilePath = System.IO.Path.Combine(directoryName, fileNameWithoutExtension + "Compressed" + extension);
            int i = 1;
            // If that name is taken, a counter is added until a free name is found:
            // "photoCompressed(1).jpeg", then "photoCompressed(2).jpeg", and so on.
            while (File.Exists(compressedFilePath))
            {
                string tempFilename = string.Format("{0}Compressed({1})", fileNameWithoutExtension, i++);
                compressedFilePath = System.IO.Path.Combine(directoryName, tempFilename + extension);
            }

            // The platform's IImageCompressor, resolved through the DependencyService, writes the
            // compressed file with the given ratio. The caller gets the new path once that write
            // has been awaited.
            await DependencyService.Get<IImageCompressor>().CompressImage(imagePath, compressedFilePath, ratio);

            return compressedFilePath;
        }

        /// <summary>
        /// Swaps an attachment in the uncommitted list for a new uncommitted one built from the
        /// compressed file. The new attachment is appended to the end and also returned. If the
        /// given attachment is not in the list, nothing is removed, but the new one is still added.
        /// </summary>
        private EFAttachment ReplaceAttachment(List<EFAttachment> uncommittedAttachments, EFAttachment attachmentToReplace, string compressedFilePath)
        {
            /// Removing attachment
            uncommittedAttachments.Remove(attachmentToReplace);
            /// Getting the Id of the last attachment in the list
            long lastId = 0;
            // The new Id is one more than the highest Id left after the removal, not one more than
            // the last list entry. For example, remaining Ids 3 and 7 give 8, and an empty list
            // gives 1.
            foreach (var attachment in uncommittedAttachments)
            {
                if (attachment.Id > lastId)
                {
                    lastId = attachment.Id;
                }
            }

            // Name, size and URI are read from the file on disk, so the compressed file must
            // already exist when this runs.
            FileInfo fileInfo = new System.IO.FileInfo(compressedFilePath);
            EFAttachment replacementAttachment = new EFAttachment
            {
                Id = ++lastId,
                Name = fileInfo.Name,
                Uri = new Uri(fileInfo.FullName),
                Size = fileInfo.Length,
                ContentType = EFUtils.GetMimeType(compressedFilePath),
                Committed = false,
            };
            uncommittedAttachments.Add(replacementAttachment);
            return replacementAttachment;
        }

        #endregion Private Methods

        #region Public Commands

        /// <summary>
        /// Every command here is null until WireCommands has run. The async commands report whether
        /// they can run through the CanExecute methods below.
        /// </summary>
        public IAsyncCommand<object> SaveCommand { get; private set; }

        public IAsyncCommand<object> DeleteFeatureCommand { get; private set; }

        public IAsyncCommand<object> SaveAndCompleteCommand { get; private set; }

        public IAsyncCommand<object> ShowChildrenCommand { get; private set; }

        public IAsyncCommand<object> RemoveFromHelicoperPatrolCommand { get; private set; }

        public IAsyncCommand<object> AttachmentsCommand { get; private set; }

        public IAsyncCommand<object> DeleteAssetTabCommand { get; private set; }

        public IAsyncCommand<object> SignatureClickCommand { get; private set; }

        public IAsyncCommand<object> OpenWorkFlowDetailsModalCommand { get; private set; }

        /// <summary>
        /// These relay commands are switched on and off through IsEnabled, not through a predicate,
        /// and WireCommands turns them all on.
        /// </summary>
        public RelayCommand AddActivityCodeMultiCommand { get; set; }

        public RelayCommand AddActivityCodeSingleCommand { get; set; }

        public RelayCommand SingleSelectionCommand { get; set; }

        public RelayCommand ToggleCheckBoxSelectionCommand { get; set; }

        public RelayCommand ClearDateTimeValueCommand { get; private set; }
        public RelayCommand AssetSelectionChangedCommand { get; set; }

        public RelayCommand CategorySelectionChangedCommand { get; set; }

        public RelayCommand BackToParentCommand { get; private set; }

        public RelayCommand ClearCategoryValueCommand { get; private set; }

        public RelayCommand ToggleSortCommand { get; private set; }

        public RelayCommand FlowItemTappedCommand { get; private set; }

        public RelayCommand SaveCommentCommand { get; private set; }
        #endregion Public Commands

        #region Private Commands

        private void HandleAsyncCommandException(Exception ex)
        {
        }

        /// <summary>
        /// Used by the commands that have no flag of their own, so they can run whenever IsBusy is
        /// false.
        /// </summary>
        private bool CanExecuteSubmit(object arg) =>
    !IsBusy;

        /// <summary>
        /// Each flag property below raises CanExecuteChanged on its command only when the value
        /// really changes, so the bound control refreshes once. Because the setter calls into the
        /// command, it must not be set before WireCommands has created it.
        /// </summary>
        private bool IsExecuteAttachmentsEnabled
        {
            get { return _isExecuteAttachmentsEnabled; }
            set
            {
                if (_isExecuteAttachmentsEnabled != value)
                {
                    _isExecuteAttachmentsEnabled = value;
                    AttachmentsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool CanExecuteAttachments(object arg) =>
            IsExecuteAttachmentsEnabled;

        private bool IsExecuteSaveEnabled
        {
            get { return _isExecuteSaveEnabled; }
            set
            {
                if (_isExecuteSaveEnabled != value)
                {
                    _isExecuteSaveEnabled = value;
                    SaveCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool CanExecuteSave(object arg) =>
            IsExecuteSaveEnabled;

        private bool IsExecuteSaveAndCompleteEnabled
        {
            get { return _isExecuteSaveAndCompleteEnabled; }
            set
            {
                if (_isExecuteSaveAndCompleteEnabled != value)
                {
                    _isExecuteSaveAndCompleteEnabled = value;
                    SaveAndCompleteCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool CanExecuteSaveAndComplete(object arg) =>
            IsExecuteSaveAndCompleteEnabled;

        private bool IsExecuteRemoveFromHelicoperPatrolEnabled
        {
            get { return _isExecuteRemoveFromHelicoperPatrolEnabled; }
            set
            {
                if (_isExecuteRemoveFromHelicoperPatrolEnabled != value)
                {
                    _isExecuteRemoveFromHelicoperPatrolEnabled = value;
                    RemoveFromHelicoperPatrolCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool CanExecuteRemoveFromHelicoperPatrol(object arg) =>
            IsExecuteRemoveFromHelicoperPatrolEnabled;

        #endregion Private Commands

        #region Command Methods

        private void WireCommands()
        {
            // Each AsyncCommand gets three things: its handler, its can-execute check and
            // HandleAsyncCommandException as the handler for exceptions thrown from the task.
            SaveCommand = new AsyncCommand<object>(SaveResults, CanExecuteSave, HandleAsyncCommandException);

            SaveAndCompleteCommand = new AsyncCommand<object>(SaveAndComplete, CanExecuteSaveAndComplete, HandleAsyncCommandException);

            DeleteFeatureCommand = new AsyncCommand<object>(DeleteFeature, CanExecuteSubmit, HandleAsyncCommandException);

            ShowChildrenCommand = new AsyncCommand<object>(ShowChildren, CanExecuteSubmit, HandleAsyncCommandException);

            RemoveFromHelicoperPatrolCommand = new AsyncCommand<object>(RemoveFromHelicoperPatrol, CanExecuteRemoveFromHelicoperPatrol, HandleAsyncCommandException);

            AttachmentsCommand = new AsyncCommand<object>(ViewAttachments, CanExecuteAttachments, HandleAsyncCommandException);

            DeleteAssetTabCommand = new AsyncCommand<object>(DeleteAssetTab, CanExecuteSubmit, HandleAsyncCommandException);

            SignatureClickCommand = new AsyncCommand<object>(SignatureClick, CanExecuteSubmit, HandleAsyncCommandException);

            OpenWorkFlowDetailsModalCommand = new AsyncCommand<object>(OpenWorkFlowDetailsModal, CanExecuteSubmit, HandleAsyncCommandException);

            // The relay commands pass the bound parameter straight to their handler. Each one
            // starts enabled.
            AddActivityCodeSingleCommand = new RelayCommand((item) => AddActivityCodeSingle(item)) { IsEnabled = true};

            AddActivityCodeMultiCommand = new RelayCommand((item) => AddActivityCodeMulti(item)) { IsEnabled = true };

            SingleSelectionCommand = new RelayCommand((item) => SingleValueSelected(item)) { IsEnabled = true };

            ToggleCheckBoxSelectionCommand = new RelayCommand((item) => ToggleCheckBoxSelection(item)) { IsEnabled = true };

            ClearDateTimeValueCommand = new RelayCommand((pageName) => ClearDateTimeComment(pageName)) { IsEnabled = true };

            AssetSelectionChangedCommand = new RelayCommand((item) => ChangeAssetSelection(item)) { IsEnabled = true };

            CategorySelectionChangedCommand = new RelayCommand((item) => ChangeCategorySelection(item)) { IsEnabled = true };

            BackToParentCommand = new RelayCommand((item) => BackToParent(item)) { IsEnabled = true };

            FlowItemTappedCommand = new RelayCommand((item) => FlowItemTapped(item)) { IsEnabled = true };

            ClearCategoryValueCommand = new RelayCommand((item) => ClearCategoryValue(item)) { IsEnabled = true };

            ToggleSortCommand = new RelayCommand((item) => ToggleSort(item)) { IsEnabled = true };

            SaveCommentCommand = new RelayCommand((item) => SaveComment(item)) { IsEnabled = true };
        }

        /// <summary>
        /// The parameter is the text form of an item Id, and the item is found anywhere in the
        /// RelatedItems tree. Its children are loaded on demand only when it has none yet. If there
        /// are still none, a message is shown and the current list stays as it was.
        /// </summary>
        public async Task ShowChildren(object parameter)
        {
            try
            {
                var itemId = Convert.ToInt32(parameter.ToString());
                var selectedHeirarchicalResultItem = EFUtils.GetHierarchicalResultItemById(itemId, RelatedItems);
                if (selectedHeirarchicalResultItem.SubItems.Count() == 0)
                {
                    await LoadRelationshipsForItem(selectedHeirarchicalResultItem);
                    if (selectedHeirarchicalResultItem.SubItems == null || selectedHeirarchicalResultItem.SubItems.Count() == 0)
                    {
                        await EFMessenger.infoMsg("No related items found...");
                        return;
                    }
                }
                // The visible list is replaced by the children, the total is recounted, going back
                // is enabled, and the first child becomes selected.
                this.CurrentRelatedItems.Clear();
                selectedHeirarchicalResultItem.SubItems.ForEach(item =>
                {
                    this.CurrentRelatedItems.Add(item);
                });
                this.TotalItemCount = GetTotalItemCount();
                this.BackToParentCommand.IsEnabled = true;

                SelectedRelatedItem = this.CurrentRelatedItems.First();
            }
            catch(Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // IsBusy is cleared on every exit path, including the early return and a caught
                // exception.
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Steps the visible list up the tree for the item whose Id text is passed in. An item that
        /// is its own parent is treated as top level, so the full RelatedItems list comes back and
        /// going back is disabled.
        /// </summary>
        public void BackToParent(object parameter)
        {
            try
            {
                var resultItem = EFUtils.GetHierarchicalResultItemById(Convert.ToInt32(parameter.ToString()), RelatedItems);
                if (resultItem.ItemId == resultItem.ParentItemId)
                {
                    this.CurrentRelatedItems.Clear();
                    this.RelatedItems.ForEach(item =>
                    {
                        this.CurrentRelatedItems.Add(item);
                    });
                    TotalItemCount = GetTotalItemCount();
                    BackToParentCommand.IsEnabled = false;
                }
                else
                {
                    // Otherwise the parent's children are shown. If no parent is found in the
                    // tree, it falls back to the top-level list and disables going back, as in the
                    // top-level case.
                    resultItem = EFUtils.GetHierarchicalResultItemById(resultItem.ParentItemId, RelatedItems);
                    if (resultItem == null)
                    {
                        this.CurrentRelatedItems.Clear();
                        this.RelatedItems.ForEach(item =>
                        {
                            this.CurrentRelatedItems.Add(item);
                        });
                        TotalItemCount = GetTotalItemCount();
                        BackToParentCommand.IsEnabled = false;
                    }
                    else
                    {
                        this.CurrentRelatedItems.Clear();
                        resultItem.SubItems.ForEach(item =>
                        {
                            this.CurrentRelatedItems.Add(item);
                        });
                        TotalItemCount = GetTotalItemCount();
                    }
                   
                }

                // The first item is selected only when the list is not empty, so an empty level
                // leaves the current selection alone.
                if (CurrentRelatedItems.Any())
                {
                    SelectedRelatedItem = this.CurrentRelatedItems.First();
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        #region Remove From Helicopter Patrol

        /// <summary>
        /// Asks the user to confirm. On yes, the feature's ObjectID is added to the tool's
        /// removeHPFeature list, and then the assets are loaded, removed assets deleted, the
        /// circuit id removed and the results saved, each step awaited in turn. If a step throws,
        /// the remaining steps are skipped and Saved is not set.
        /// </summary>
        private async Task RemoveFromHelicoperPatrol(object parameter)
        {
            // toExit stays true, so the finally block pops the modal and completes the result task
            // whether the user confirms, declines or an exception is caught.
            bool toExit = true;
            try
            {
                var result = await EFMessenger.yesNoMsg("Are you sure that you want this " + Title + " to be removed from this helicopter patrol?", "Remove Work Feature");

                if (result)
                {
                    IsBusy = true;
                    BusyContent = "Saving results ...";

                    ApplicationManager.WorkManagementTool.removeHPFeature.Add(m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_ObjectID].ToString());
                    await LoadMultipleWorkFeatureAssets();
                    await DeleteRemovedAssets();
                    await RemoveCircuitId(m_WorkFeature);
                    await SaveWorkflowResults();
                    WorkFlowResults.Saved = true;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
                if (toExit)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                    WorkFlowResults.PageClosed = true;
                    // The awaiting caller gets WorkFlowResults with PageClosed set, and with Saved
                    // set only if the save sequence finished.
                    m_Tcs.SetResult(WorkFlowResults);
                    m_Tcs = null;
                }
            }
        }

        #endregion Remove From Helicopter Patrol

        /// <summary>
        /// Opens the attachments page modally for the current asset. The page works on that asset's
        /// uncommitted and deleted attachment lists. It is read-only when the form is disabled, and
        /// it is limited by the configured maximum number and edit setting.
        /// </summary>
        private async Task ViewAttachments(object parameter)
        {
            try
            {
                using (Attachments page = new Attachments(m_WorkAssetTable, CurrentWorkAsset.GeodatabaseFeature, CurrentWorkAsset.UncommittedAttachments, CurrentWorkAsset.DeletedAttachments, false, ConfigManager.WorkManagementToolSettings.MaxNumberOfAttachments, ConfigManager.WorkManagementToolSettings.CanEditAttachments, m_HyperlinkAttachments, !FormIsEnabled))
                {
                    await Application.Current.MainPage.Navigation.PushModalAsync(page);
                    // PageClosedTask completes when the page closes. The attachment count is
                    // reloaded only when that task gives true. The page is disposed only after
                    // that point, because the await runs inside the using block.
                    if (await page.PageClosedTask)
                    {
                        await GetAttachmentCount(CurrentWorkAsset);
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Works only when the form is enabled and a value Id is given. The Id must convert to a
        /// long, and it matches a MultiselectValues entry by its Id, which is the per-session
        /// counter value, not the GlobalId.
        /// </summary>
        private void ToggleCheckBoxSelection(object parameter)
        {
            if (FormIsEnabled)
            {
                if (parameter != null)
                {
                    var id = Convert.ToInt64(parameter);
                    var value = this.MultiselectValues.FirstOrDefault(m => m.Id == id);
                    if (value != null)
                    {
                        // A matching value has its check state flipped, marks the category dirty,
                        // so that SelectCategory later rebuilds from the in-memory ids rather than
                        // the saved results, and passes on to the multi-select activity code
                        // handler.
                        value.IsSelected = !value.IsSelected;
                        this.SelectedCategory.IsDirty = true;
                        AddActivityCodeMulti(parameter);
                    }
                    // The title, the asset data and the intelligent workflow are refreshed even
                    // when no value matched the Id.
                    SetMultiSelectCategoryTitle();
                    SaveVMDataToCurrentAsset();
                    SetUpIntelligentWorkflow(this.WorkFlowParams.WorkOrderTaskType.GlobalId);
                }
            }
            // The list selection is cleared on every call, including when the form is disabled.
            SelectedMultiselectValue = null;
        }

        /// <summary>
        /// Acts only when a value that is not already chosen is tapped on an enabled form. Tapping
        /// the chosen value again does nothing, so a single-select category cannot be cleared here.
        /// </summary>
        private void SingleValueSelected(object parameter)
        {
            if (SingleSelectionValue != null && SingleSelectionValue.IsSelected == false && FormIsEnabled)
            {
                // All values are cleared first, so only one stays selected. The category then
                // takes the value's text and GlobalId and is marked dirty.
                this.SingleSelectValues.ForEach(v =>
                {
                    v.IsSelected = false;
                });
                SingleSelectionValue.IsSelected = true;
                this.SelectedCategory.Value = SingleSelectionValue.CheckBoxText;
                this.SelectedCategory.SingleSelectionId = SingleSelectionValue.GlobalId;
                this.SelectedCategory.IsDirty = true;
                AddActivityCodeSingle(parameter);
                SaveVMDataToCurrentAsset();
                SetUpIntelligentWorkflow(this.WorkFlowParams.WorkOrderTaskType.GlobalId);
            }
        }

        private void ChangeAssetSelection(object parameter)
        {
            var assetVm = parameter as AssetVM;
            SelectAsset(assetVm);
        }

        private void ChangeCategorySelection(object parameter)
        {
            // The parameter is unboxed straight to a Guid, so anything else throws. An unknown
            // Guid gives null, which SelectCategory replaces with the first category.
            var categoryVm = WFCategories.FirstOrDefault(c => c.GlobalId == (Guid)parameter);
            SelectCategory(categoryVm);
        }

        /// <summary>
        /// Rebuilds the value list for a category. A null category falls back to the first one.
        /// With no categories, or when the category is already selected, it returns without
        /// changing anything.
        /// </summary>
        private void SelectCategory(CategoryVM categoryVM)
        {
            if (categoryVM == null)
            {
                categoryVM = WFCategories.FirstOrDefault();
                if (categoryVM == null)
                {
                    return;
                }
            }

            if (categoryVM.IsSelected)
            {
                return;
            }
            SelectedCategory = categoryVM;

            WFCategories.ForEach(cat => cat.IsSelected = false);
            categoryVM.IsSelected = true;
            // A category that is not multi-select is shown as single selection. Both value lists
            // are cleared before they are rebuilt.
            IsSingleSelection = !categoryVM.IsMultiselect;

            MultiselectValues.Clear();
            SingleSelectValues.Clear();

            // The category's lookup values, in ValueSequence order, set the order in which the
            // rows are built.
            var availableValues = this.WorkFlowParams.WorkflowValueLookups
                .Where(w => w.WorkflowCategoryLookupGlobalId == categoryVM.GlobalId)
                .OrderBy(w => w.ValueSequence).ToList();

            // If the selected asset is not found in Assets, no values start selected.
            var asset = this.Assets.FirstOrDefault(a => a.GlobalId == this.SelectedAssetVM.GlobalId);

            List<string> selectedValueGlobalIds = new List<string>();
            if (asset != null)
            {
                // A dirty category keeps the choices made in this session, taken from its
                // in-memory ids. A clean one takes them from the asset's saved value results for
                // this category. These are matched as exact strings, so a saved id must be in the
                // same form that Guid.ToString gives.
                if (categoryVM.IsDirty)
                {
                    if (categoryVM.IsMultiselect)
                    {
                        categoryVM.MultiSelectionIds.ForEach(f =>
                        {
                            selectedValueGlobalIds.Add(f.ToString());
                        });
                    }
                    else
                    {
                        selectedValueGlobalIds.Add(categoryVM.SingleSelectionId.ToString());
                    }
                }
                else
                {
                    selectedValueGlobalIds = asset.WorkOrderValueResultFeatures
                        .Where(f => f.Workflow_Category_Lookup_GlobalID == categoryVM.GlobalId.ToString())
                        .Select(f => f.Workflow_Value_Lookup_GlobalID).ToList();
                }
            }

            var currentCategory = CurrentWorkAsset.WorkflowCategories
                .FirstOrDefault(c => c.GlobalId == categoryVM.GlobalId);
            foreach (var value in availableValues)
            {
                // Each row gets a fresh Id from the application-wide counter, so the Ids change
                // every time the list is rebuilt. A row starts enabled and with a count of zero.
                var valueVM = new ValueVM
                {
                    Id = ApplicationManager.UniqueIdCounter++,
                    ValueSequence = value.ValueSequence,
                    GlobalId = value.GlobalId,
                    CheckBoxText = value.Value,
                    IsFixOnSite = value.FixOnSite,
                    Count = 0,
                    DisplayAddButton = value.AllowMultiples,
                    ActivityDescription = "",
                    HorizontalOptions = LayoutOptions.Center,
                    IsAttachementRequired = value.AttachmentRequired,
                    IsSelected = selectedValueGlobalIds.Contains(value.GlobalId.ToString()),
                    IsPhotoRequired = false,
                    IsEnabled = true,
                    AvailableWorkOrderActivityCodes = value.WorkOrderActivityCodes
                };

                // A row is disabled when the current work asset's copy of this category marks the
                // same value as hidden. Values that copy does not list stay enabled.
                if (currentCategory != null)
                {
                    if (currentCategory.IsMultiselect)
                    {
                        var multiSelect = currentCategory.MultiselectValues.FirstOrDefault(v => v.GlobalId == value.GlobalId);
                        if (multiSelect != null)
                            valueVM.IsEnabled = !multiSelect.IsHidden;
                    }
                    else
                    {
                        var single = currentCategory.Values.FirstOrDefault(v => v.GlobalId == value.GlobalId);
                        if(single != null)
                        valueVM.IsEnabled = !single.IsHidden;
                    }
                }

                // MultiSelectionIds is brought in line with the rows: selected values are added
                // once, and unselected ones are removed. For example, ids {A} with saved results
                // selecting only B become {B} when A is one of this category's values. Ids for
                // values outside this category are not touched.
                if (categoryVM.IsMultiselect)
                {
                    if (valueVM.IsSelected == true)
                    {
                        if (categoryVM.MultiSelectionIds.Contains(valueVM.GlobalId) == false)
                        {
                            categoryVM.MultiSelectionIds.Add(valueVM.GlobalId);
                        }
                    }
                    else
                    {
                        if (categoryVM.MultiSelectionIds.Contains(valueVM.GlobalId) == true)
                        {
                            categoryVM.MultiSelectionIds.Remove(valueVM.GlobalId);
                        }
                    }
                    MultiselectValues.Add(valueVM);
                }
                else
                {
                    // For single selection, the last selected row in sequence order sets
                    // SingleSelectionId. When no row is selected, the previous id is kept.
                    if (valueVM.IsSelected == true)
                    {
                        categoryVM.SingleSelectionId = valueVM.GlobalId;
                    }
                    SingleSelectValues.Add(valueVM);
                }
            }

            SortComponents();
        }
        /// <summary>
        /// Moves the highlight from the current work asset to the tapped one. If the parameter is
        /// not a WorkAsset, the cast throws after the old asset has already been deselected, so no
        /// asset is left marked, and the error is shown.
        /// </summary>
        public void FlowItemTapped(object parameter)
        {
            try
            {
                CurrentWorkAsset.Selected = false;
                CurrentWorkAsset = (WorkAsset)parameter;
                CurrentWorkAsset.Selected = true;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        #endregion Command Methods

    }
}
