/*
 * Holds the comments, workflow categories, attachment counts and result data of one work feature
 * for a Xamarin.Forms view, raising change notifications through NotifyBase. LoadComments deals
 * WorkComments alternately into two columns, sorts each, and replaces the bound column lists only
 * when the count, label, hidden or required state differs, so reloads with nothing changed raise
 * no notifications. SortWithHiddenComponents is copied into every category and controls how
 * SortComponents orders categories and how LoadComments orders comments. ToggleSortCommand flips
 * that flag and re-sorts. Setting CurrentWorkflowCategory enables it, marks it as the only
 * selected category and chooses which value panel is visible. Dispose(true) disposes and drops the
 * owned lists and the current category.
 */
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Extensions;
using Esri.ArcGISRuntime.Data;
using Newtonsoft.Json;
using Plugin.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.Models.WorkManagement
{
    /// <summary>
    /// Bindable model of one work feature; also disposable so its lists and category can be
    /// released on demand.
    /// </summary>
    public class WorkAsset: NotifyBase, IDisposable
    {
        #region Private Variable(s)

        /// <summary>
        /// Raw JSON behind MiscResultsJson; MiscResultsJsonObject holds its parsed form.
        /// </summary>
        private string _miscResultsJson;
        private bool _selected = false;
        private bool _attachmentCountVisible = false;
        private int _attachmentCount;
        private string _attachmentCountText;
        private bool _deleteButtonVisibility = true;
        private string _header;
        private WorkflowCategory _currentWorkflowCategory;
        private bool _multiselectValuesVisible;
        private bool _workflowCategoryValuesVisible;

        #endregion

        #region Public Properties

        #region Object properties

        /// <summary>
        /// The feature, its ids and layer name are plain auto-properties with no change
        /// notification, so setting them does not refresh bound views.
        /// </summary>
        public Feature GeodatabaseFeature { get; set; }
        public long ObjectId { get; set; }
        public Guid GlobalId { get; set; }
        public string LayerName { get; set; }

        #endregion

        /// <summary>
        /// These lists start empty rather than null, so LoadComments and SortComponents can run
        /// before any data is loaded; after Dispose they are null.
        /// </summary>
        public List<WorkflowCategory> WorkflowCategories { get; set; } = new List<WorkflowCategory>();
        public List<WorkComment> WorkComments { get; set; } = new List<WorkComment>();
        public List<WorkOrderCommentResult> WorkOrderCommentResultFeatures { get; set; } = new List<WorkOrderCommentResult>();
        public string WorkOrderCommentResultJson { get; set; }
        public string WorkOrderValueResultJson { get; set; }
        public List<WorkOrderValueResult> WorkOrderValueResultFeatures { get; set; } = new List<WorkOrderValueResult>();
        public List<EFAttachment> UncommittedAttachments { get; set; } = new List<EFAttachment>();
        public List<Attachment> DeletedAttachments { get; set; } = new List<Attachment>();
        /// <summary>
        /// The setter notifies first and then parses. A null or empty value leaves
        /// MiscResultsJsonObject at its previous object. Malformed JSON throws from JsonConvert
        /// after the new text is already stored and announced.
        /// </summary>
        public string MiscResultsJson { get
            {
                return _miscResultsJson;
            }
            set
            {
                if (_miscResultsJson != value)
                {
                    _miscResultsJson = value;
                    OnPropertyChanged(nameof(MiscResultsJson));
                    if (!String.IsNullOrEmpty(value))
                    {
                        MiscResultsJsonObject = JsonConvert.DeserializeObject<WorkAssetMiscResultsJson>(value);
                    }
                }
            }
        }
        public WorkAssetMiscResultsJson MiscResultsJsonObject { get; set; }
        public WorkAssetSettings JsonConfigSettings { get; set; } = new WorkAssetSettings();

        #region Work properties

        /// <summary>
        /// Each of these setters compares before storing, so assigning the same value raises no
        /// PropertyChanged.
        /// </summary>
        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }        
        public bool AttachmentCountVisible
        {
            get
            {
                return _attachmentCountVisible;
            }
            set
            {
                if (_attachmentCountVisible != value)
                {
                    _attachmentCountVisible = value;
                    OnPropertyChanged(nameof(AttachmentCountVisible));
                }
            }
        }
        /// <summary>
        /// Also derives AttachmentCountText: values below 10 are shown as digits and anything from
        /// 10 up as "9+", e.g. 7 gives "7" and 12 gives "9+". The text notification fires before
        /// the count's own. Because the field starts at 0 and assigning 0 changes nothing,
        /// AttachmentCountText stays null until the count is first set to something else.
        /// </summary>
        public int AttachmentCount 
        {
            get
            {
                return _attachmentCount;
            }
            set
            {
                if (_attachmentCount != value)
                {
                    _attachmentCount = value;
                    if (_attachmentCount < 10)
                    {
                        AttachmentCountText = _attachmentCount.ToString();
                    }
                    else
                    {
                        AttachmentCountText = "9+";
                    }
                    OnPropertyChanged(nameof(AttachmentCount));
                }
            }
        }
        public string AttachmentCountText
        { 
            get
            {
                return _attachmentCountText;
            }
            set
            {
                if (_attachmentCountText != value)
                {
                    _attachmentCountText = value;
                    OnPropertyChanged(nameof(AttachmentCountText));
                }
            }
        }
        public bool DeleteButtonVisibility
        {
            get
            {
                return _deleteButtonVisibility;
            }
            set
            {
                if (_deleteButtonVisibility != value)
                {
                    _deleteButtonVisibility = value;
                    OnPropertyChanged(nameof(DeleteButtonVisibility));
                }
            }
        }
        public string Header
        {
            get
            {
                return _header;
            }
            set
            {
                if (_header != value)
                {
                    _header = value;
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        /// <summary>
        /// The two column lists are filled in place by LoadComments. Views that hold these list
        /// instances see new contents only through the explicit notifications raised there.
        /// </summary>
        public List<WorkComment> WorkCommentsCol1 { get; set; } = new List<WorkComment>();
        public List<WorkComment> WorkCommentsCol2 { get; set; } = new List<WorkComment>();

        /// <summary>
        /// Builds the two column lists from WorkComments. The column is chosen by position in
        /// WorkComments before sorting, so a comment never moves to the other column because of its
        /// CommentSequence.
        /// </summary>
        public void LoadComments()
        {
            // loop through all the work comments
            // splitting them into two lists
            // so we can display them in two columnar groups
            List<WorkComment> col1 = new List<WorkComment>();
            List<WorkComment> col2 = new List<WorkComment>();
            // Even indices go to column 1 and odd ones to column 2; with five comments at indices
            // 0 to 4, col1 gets 0, 2, 4 and col2 gets 1, 3.
            for (int i = 0; i < WorkComments.Count; i++)
            {
                if (i % 2 == 0)
                {
                    col1.Add(WorkComments[i]);
                }
                else if (i % 2 == 1)
                {
                    col2.Add(WorkComments[i]);
                }
            }

            // should the will with hidden components be sorted with necessary and optional first, then hidden underneath?
            if (SortWithHiddenComponents)
            {
                // OrderBy on a bool puts false before true, so visible comments come before hidden
                // ones, each group ordered by CommentSequence; LINQ OrderBy keeps equal keys in
                // their existing order.
                col1 = col1.OrderBy(c => c.IsHidden).ThenBy(c => c.CommentSequence).ToList();
                col2 = col2.OrderBy(c => c.IsHidden).ThenBy(c => c.CommentSequence).ToList();
            }
            else
            {
                col1 = col1.OrderBy(c => c.CommentSequence).ToList();
                col2 = col2.OrderBy(c => c.CommentSequence).ToList();
            }

            // have we changed since last load?
            bool haveChanged = (col1.Count != WorkCommentsCol1.Count || col2.Count != WorkCommentsCol2.Count);

            // if not changed yet, check all values
            if (haveChanged == false)
            {
                // Counts already match here, so indexing the stored columns stays in range. Only
                // Label, IsHidden and IsRequired are compared, position by position; a comment
                // differing in any other field does not trigger a rebuild.
                for (int i = 0; i < col1.Count; i++)
                {
                    if (col1[i].Label != WorkCommentsCol1[i].Label || col1[i].IsHidden != WorkCommentsCol1[i].IsHidden || col1[i].IsRequired != WorkCommentsCol1[i].IsRequired)
                    {
                        haveChanged = true;
                        break;
                    }
                }
            }
            if (haveChanged == false)
            {
                for (int i = 0; i < col2.Count; i++)
                {
                    if (col2[i].Label != WorkCommentsCol2[i].Label || col2[i].IsHidden != WorkCommentsCol2[i].IsHidden || col2[i].IsRequired != WorkCommentsCol2[i].IsRequired)
                    {
                        haveChanged = true;
                        break;
                    }
                }
            }

            // The stored lists are cleared and refilled rather than replaced, so their instances
            // stay the same for anything holding them.
            if (haveChanged)
            {
                WorkCommentsCol1.Clear();
                WorkCommentsCol2.Clear();
                col1.ForEach(comment => WorkCommentsCol1.Add(comment));
                col2.ForEach(comment => WorkCommentsCol2.Add(comment));

                OnPropertyChanged("WorkCommentsCol1");
                OnPropertyChanged("WorkCommentsCol2");
            }
        }


        /// <summary>
        /// Setting null only stores and announces it: visibility flags, Enabled and selection flags
        /// keep their previous values, and the previously current category is not disabled here.
        /// </summary>
        public WorkflowCategory CurrentWorkflowCategory
        {
            get
            {
                return _currentWorkflowCategory;
            }
            set
            {
                if (_currentWorkflowCategory != value)
                {
                    _currentWorkflowCategory = value;

                    // loop through each workflow category and enable the appropriate one
                    if (_currentWorkflowCategory != null)
                    {
                        _currentWorkflowCategory.Enabled = true;
                        // Must follow the field assignment above, because
                        // SetSelectedWorkflowCategory compares each category with the
                        // CurrentWorkflowCategory property.
                        SetSelectedWorkflowCategory();

                        if (_currentWorkflowCategory.IsMultiselect)
                        {
                            MultiselectValuesVisible = true;
                            WorkflowCategoryValuesVisible = false;
                        }
                        else
                        {
                            MultiselectValuesVisible = false;
                            WorkflowCategoryValuesVisible = true;
                            // Runs only for single-value categories; multiselect categories skip
                            // this call and show the multiselect panel instead.
                            _currentWorkflowCategory.SetSelectedWorkflowCategoryValue(false);
                        }
                    }

                    OnPropertyChanged(nameof(CurrentWorkflowCategory));
                }
            }
        }
        /// <summary>
        /// Unlike the properties above, these two setters notify on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public bool MultiselectValuesVisible
        {
            get
            {
                return _multiselectValuesVisible;
            }
            set
            {
                _multiselectValuesVisible = value;
                OnPropertyChanged(nameof(MultiselectValuesVisible));
            }
        }
        public bool WorkflowCategoryValuesVisible
        {
            get
            {
                return _workflowCategoryValuesVisible;
            }
            set
            {
                _workflowCategoryValuesVisible = value;
                OnPropertyChanged(nameof(WorkflowCategoryValuesVisible));
            }
        }


        /// <summary>
        /// Starts true, so hidden items are grouped last until the user toggles the sort.
        /// </summary>
        private bool _sortWithHiddenComponents = true;
        /// <summary>
        /// The value is pushed into each category currently in WorkflowCategories; categories added
        /// later keep their own setting. Only notifications are raised here, and nothing is
        /// re-sorted, so callers follow up with SortComponents as ToggleSort does.
        /// </summary>
        public bool SortWithHiddenComponents
        {
            get
            {
                return _sortWithHiddenComponents;
            }
            set
            {
                _sortWithHiddenComponents = value;
                foreach (WorkflowCategory workflowCategory in WorkflowCategories)
                {
                    workflowCategory.SortWithHiddenComponents = value;
                }
                OnPropertyChanged(nameof(WorkComments));
                OnPropertyChanged(nameof(SortWithHiddenComponents));
            }
        }

        /// <summary>
        /// Makes selection exclusive: the category equal to CurrentWorkflowCategory under == gets
        /// Selected true and every other one false.
        /// </summary>
        private void SetSelectedWorkflowCategory()
        {
            foreach (WorkflowCategory workflowCategory in WorkflowCategories)
            {
                workflowCategory.Selected = workflowCategory == CurrentWorkflowCategory ? true : false;
            }
        }

        /// <summary>
        /// Target of ToggleSortCommand; the parameter is ignored. If no category is current, the
        /// flag still flips but SortComponents returns without reordering. Errors are shown and
        /// logged, not rethrown.
        /// </summary>
        public void ToggleSort(object parameter)
        {
            try
            {
                SortWithHiddenComponents = !SortWithHiddenComponents;
                SortComponents(CurrentWorkflowCategory);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error toggling the sort.");
            }
        }

        /// <summary>
        /// The argument only acts as a guard against null. The whole WorkflowCategories list is
        /// reordered in place and the comment columns are rebuilt.
        /// </summary>
        public void SortComponents(WorkflowCategory workflowCategory)
        {
            try
            {
                // do not sort if current category is null
                if (workflowCategory == null)
                {
                    return;
                }

                // sort first by the defined order
                if (SortWithHiddenComponents)
                {
                    // List.Sort is not stable, so the second sort compares IsHidden and then the
                    // sequence to keep the sequence order inside the visible and hidden groups.
                    WorkflowCategories.Sort((a, b) => a.CategorySequence.CompareTo(b.CategorySequence));
                    // For example, sequences 1 (hidden), 2 and 3 sort as 2, 3, 1.
                    WorkflowCategories.Sort((a, b) => a.IsHidden != b.IsHidden ? a.IsHidden.CompareTo(b.IsHidden) : a.CategorySequence.CompareTo(b.CategorySequence));
                }
                else
                {
                    WorkflowCategories.Sort((a, b) => a.CategorySequence.CompareTo(b.CategorySequence));
                }
                // Rebuilds the columns from WorkComments, so the comment order follows the same
                // SortWithHiddenComponents setting as the categories.
                LoadComments();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error sorting components.");
            }
        }

        /// <summary>
        /// The setter ignores an assignment of the same category, so this re-raises the
        /// notification to make bindings re-read a category whose internal state has changed.
        /// </summary>
        public void ForceCurrentWorkflowCategoryUIUpdate()
        {
            OnPropertyChanged(nameof(CurrentWorkflowCategory));
        }
        #endregion

        #endregion

        #region Private Properties

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Commands are wired first, so ToggleSortCommand exists even for copies. With a source
        /// asset, both objects hold the same list instances for WorkflowCategories and
        /// WorkComments, so Dispose on either clears those lists for both. Everything else starts
        /// at its defaults.
        /// </summary>
        public WorkAsset(WorkAsset workAsset = null, string instanceName = "") : base(instanceName)
        {
            WireCommands();
            if (workAsset != null)
            {
                WorkflowCategories = workAsset.WorkflowCategories;
                WorkComments = workAsset.WorkComments;
            }
        }

        #endregion

        #region Command(s)

        public RelayCommand ToggleSortCommand { get; private set; }

        #region Wire Command(s)

        private void WireCommands()
        {
            // Enabled from creation; it runs ToggleSort with whatever parameter the view supplies.
            ToggleSortCommand = new RelayCommand(ToggleSort) { IsEnabled = true };
        }

        #endregion

        #region Command(s)

        #endregion

        #region Command(s) Predicate  Method(s) 

        #endregion

        #endregion

        #region Private Method(s) 

        #endregion

        #region Public Method(s) 


        #endregion

        #region Background Task Method(s)


        #endregion

        #region IDiscpose

        /// <summary>
        /// Set at the end of the first Dispose(bool) call, so later calls return at once.
        /// </summary>
        bool isDisposed = false;

        /// <summary>
        /// The finalizer passes false, which only sets isDisposed; the managed lists are released
        /// only through Dispose().
        /// </summary>
        ~WorkAsset()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            
        }

        /// <summary>
        /// With disposing true, each owned list has DisposeEnumerables applied to it and is then
        /// set to null, the current category is disposed, and the command is dropped. Afterwards
        /// the list properties are null, so LoadComments would throw, and SortComponents would
        /// catch the error and report it.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    if (GeodatabaseFeature != null)
                    {
                        GeodatabaseFeature = null;
                    }
                    if (WorkOrderCommentResultFeatures != null)
                    {
                        WorkOrderCommentResultFeatures.DisposeEnumerables();
                        WorkOrderCommentResultFeatures = null;
                    }
                    if (WorkOrderValueResultFeatures != null)
                    {
                        WorkOrderValueResultFeatures.DisposeEnumerables();
                        WorkOrderValueResultFeatures = null;
                    }
                    if (UncommittedAttachments != null)
                    {
                        UncommittedAttachments.DisposeEnumerables();
                        UncommittedAttachments = null;
                    }
                    if (DeletedAttachments != null)
                    {
                        DeletedAttachments.DisposeEnumerables();
                        DeletedAttachments = null;
                    }
                    if (JsonConfigSettings != null)
                    {
                        JsonConfigSettings = null;
                    }
                    if (MiscResultsJsonObject != null)
                    {
                        MiscResultsJsonObject = null;
                    }
                    if (WorkflowCategories != null)
                    {
                        WorkflowCategories.DisposeEnumerables();
                        // Clear runs on the list object itself, so an asset created from this one
                        // by the copy constructor also sees these lists emptied.
                        WorkflowCategories.Clear();
                        WorkflowCategories = null;
                    }
                    if (WorkComments != null)
                    {
                        WorkComments.DisposeEnumerables();
                        WorkComments.Clear();
                        WorkComments = null;
                    }
                    if (_currentWorkflowCategory != null)
                    {
                        _currentWorkflowCategory.Dispose();
                        _currentWorkflowCategory = null;
                    }
                    if (ToggleSortCommand !=  null)
                    {
                        ToggleSortCommand = null;
                    }
                    if (WorkCommentsCol1 != null)
                    {
                        WorkCommentsCol1.DisposeEnumerables();
                        WorkCommentsCol1.Clear();
                        WorkCommentsCol1 = null;
                    }
                    if (WorkCommentsCol2 != null)
                    {
                        WorkCommentsCol2.DisposeEnumerables();
                        WorkCommentsCol2.Clear();
                        WorkCommentsCol2 = null;
                    }
                }

                isDisposed = true;
            }
        }

        #endregion

    }
}
