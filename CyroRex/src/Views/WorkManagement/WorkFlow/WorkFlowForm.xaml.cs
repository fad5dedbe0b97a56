/*
 * Hosts a work flow view model in a window and exposes its outcome as a task: the constructor
 * creates a TaskCompletionSource that is shared with the WorkFlowVM, and closing the window
 * completes it with the view model's WorkFlowResults. Focusing a comment entry or editor opens a
 * CommentEditor modal for the focused item's WorkComment. SetToolPanelState animates a collapsible
 * attribute panel in the first column of MasterGrid open or shut. OnAppearing applies the
 * constructor's visibility choices once, on the first display. Disposal releases the view model
 * and clears the bindings.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyroRex.Interfaces;
using CyroRex.Models.WorkManagement;
using CyroRex.ViewModels.WorkManagement.WorkFlow;
using CyroRex.Components;
using static CyroRex.Components.EFEnums;

using Syncfusion.SfDataGrid.XForms;




namespace CyroRex.Views.WorkManagement.WorkFlow
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {
        /// <summary>
        /// Full width of the attribute column, taken from the grid the first time the panel is
        /// animated; 0 means it has not been captured yet.
        /// </summary>
        private double m_AttributePanelWidth;
        private WorkFlowVM m_WorkFlowVM;
        /// <summary>
        /// Logical panel state, which SetToolPanelState flips as soon as an animation starts rather
        /// than when it ends.
        /// </summary>
        private bool m_AttributePanelVisible = true;
        private bool m_SlidingPanelHandleVisible = true;

        bool isDisposed;
        /// <summary>
        /// Makes OnAppearing apply the initial panel layout only once, even if the page appears
        /// again.
        /// </summary>
        private bool m_FirstLaunch = true;
        public WorkFlowForm(WorkFlowParams workFlowParams, bool attributesVisible, 
            bool splitterVisible) : base("")
        {
            // Subscribed before anything else so that every close completes the result task.
            evEFWindowClosed += WorkFlowForm_evEFWindowClosed;

            // Created before the view model so that the view model and PageClosedTask share the
            // same completion source.
            tcs = new TaskCompletionSource<WorkFlowResults>();
            m_AttributePanelVisible = attributesVisible;
            m_SlidingPanelHandleVisible = splitterVisible;

            InitializeComponent();
            m_WorkFlowVM = new WorkFlowVM(workFlowParams, tcs);
            BindingContext = m_WorkFlowVM;

        }
        private void WorkFlowForm_evEFWindowClosed(object sender, EventArgs e)
        {
            // Completes PageClosedTask for awaiting callers; clearing tcs afterwards lets Dispose
            // find nothing left to release.
            tcs.SetResult(m_WorkFlowVM.WorkFlowResults);
            tcs = null;
        }
        /// <summary>
        /// Delegates to the view model; the bool result is whatever WorkFlowVM.LoadData reports.
        /// </summary>
        public Task<bool> LoadData()
        {
            return m_WorkFlowVM.LoadData();
        }
        
        public Task<WorkFlowResults> PageClosedTask
        {
            get { return tcs.Task; }
        }

        private TaskCompletionSource<WorkFlowResults> tcs { get; set; }

        private async void Entry_Focused(object sender, FocusEventArgs e)
        {
            // The stack is searched by type name only when more than one modal page is open, so a
            // focus event that fires again does not push a second CommentEditor.
            if (Application.Current.MainPage.Navigation.ModalStack.Count > 1)
            {
                foreach (Page p in Application.Current.MainPage.Navigation.ModalStack)
                {
                    if (p.GetType().Name == "CommentEditor")
                        return;
                }
            }

            // The keyboard is hidden because editing continues in the modal, not in the focused
            // control.
            DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            // The focused control's BindingContext must be a WorkComment, otherwise the cast
            // throws.
            CommentEditor cv = new CommentEditor((WorkComment)(e.VisualElement).BindingContext);
            await Application.Current.MainPage.Navigation.PushModalAsync(cv, true);

        }
        private async void Editor_Focused(object sender, FocusEventArgs e)
        {
            // Same guard and modal launch as Entry_Focused, for multi-line editors.
            if (Application.Current.MainPage.Navigation.ModalStack.Count > 1)
            {
                foreach (Page p in Application.Current.MainPage.Navigation.ModalStack)
                {
                    if (p.GetType().Name == "CommentEditor")
                        return;
                }
            }

            DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            CommentEditor cv = new CommentEditor((WorkComment)(e.VisualElement).BindingContext);
            await Application.Current.MainPage.Navigation.PushModalAsync(cv, true);
        }

        private void ToolPanelTapped(object sender, EventArgs args)
        {
            SetToolPanelState(ToolPanelState.Toggle);
        }
        /// <summary>
        /// Builds both the open and the close animation sets, then commits only the one the
        /// requested state selects. For example, with a 300 wide column, closing shrinks the width
        /// from 300 to 0 over 500 ms, fades the panel in the first 250 ms, and rotates the arrow to
        /// 0; opening grows the width from 0 to 300, fades the panel in during the last 250 ms, and
        /// rotates the arrow to 180.
        /// </summary>
        public void SetToolPanelState(ToolPanelState tpState)
        {
            try
            {

                bool open = false;
                var sliderCd = MasterGrid.ColumnDefinitions[0];
                // Captured only while the panel is still open, because once it is collapsed the
                // column width would read 0.
                if (m_AttributePanelWidth == 0)
                    m_AttributePanelWidth = sliderCd.Width.Value;
                var openAnimation = new Animation();
                var closeAnimation = new Animation(
                  callback: d => sliderCd.Width = new GridLength(d),
                  start: m_AttributePanelWidth,
                  end: 0
                  );
                Animation pnlCloseAnimation = new Animation(
                    callback: d => {
                        if (AttributeGrid != null)
                            AttributeGrid.Opacity = d;
                    },
                    start: 1,
                    end: 0);
                var arrowCloseAnimation = new Animation(
                    callback: d => arrowImg.Rotation = d,
                    start: arrowImg.Rotation,
                    end: 0);
                var openpnlAnimation = new Animation(
                    callback: d => sliderCd.Width = new GridLength(d),
                    start: 0,
                    end: m_AttributePanelWidth
                    );
                Animation pnlOpenAnimation = new Animation(
                    callback: d => {
                        if (AttributeGrid != null)
                            AttributeGrid.Opacity = d;
                    },
                    start: 0,
                    end: 1);
                var arrowOpenAnimation = new Animation(
                    callback: d => arrowImg.Rotation = d,
                    start: arrowImg.Rotation,
                    end: 180);

                switch (tpState)
                {
                    case ToolPanelState.Close:
                        // Close and Open return without animating when the panel is already in the
                        // requested state; Toggle always animates.
                        if (!m_AttributePanelVisible) return;
                        open = false;
                        break;
                    case ToolPanelState.Open:
                        if (m_AttributePanelVisible) return;
                        open = true;
                        break;
                    case ToolPanelState.Toggle:
                        if (m_AttributePanelVisible)
                            open = false;
                        else
                            open = true;
                        break;
                }

                if (open)
                {
                    openAnimation.Add(0, 1, openpnlAnimation);
                    openAnimation.Add(0.5, 1, pnlOpenAnimation);
                    openAnimation.Add(0, 1, arrowOpenAnimation);
                    m_AttributePanelVisible = true;
                }
                else
                {
                    openAnimation.Add(0, 1, closeAnimation);
                    openAnimation.Add(0, 0.5, pnlCloseAnimation);
                    openAnimation.Add(0, 1, arrowCloseAnimation);
                    m_AttributePanelVisible = false;

                }
                // Runs under the fixed name "ChildAnimations" on MasterGrid, so a new commit with
                // that name replaces one that is still running.
                openAnimation.Commit(MasterGrid, "ChildAnimations", length: 500);

            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }
        protected override void OnAppearing()
        {
            try
            {
                if (m_FirstLaunch)
                {
                    m_FirstLaunch = false;
                    // The panel grid stays visible whenever the handle is shown, so that it can be
                    // slid open later.
                    if (m_SlidingPanelHandleVisible || m_AttributePanelVisible)
                        AttributeGrid.IsVisible = true;
                    if (!m_AttributePanelVisible)
                    {
                        // Set to true first so that the already-closed guard in SetToolPanelState
                        // does not skip the close animation.
                        m_AttributePanelVisible = true;
                        SetToolPanelState(ToolPanelState.Close);
                    }

                    SlidingPanelHandle.IsVisible = m_SlidingPanelHandleVisible ? true : false;
                    // Column 1 holds the sliding handle, so it is 35 units wide when shown and
                    // collapsed to 0 otherwise.
                    MasterGrid.ColumnDefinitions[1].Width = m_SlidingPanelHandleVisible ? 35d : 0d;
                }
                base.OnAppearing();

            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        #region Disposing
        ~WorkFlowForm()
        {
            // Called from the finalizer with false, so only the disposed flag is set and no
            // managed objects are touched.
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    m_WorkFlowVM.Dispose();
                    // This cast throws if the binding context is not IDisposable.
                    if (BindingContext != null)
                        ((IDisposable)BindingContext).Dispose();
                    if (tcs != null)
                    {
                        tcs = null;
                    }
                    // Bindings are removed before BindingContext is cleared, and any exception
                    // from clearing the context is swallowed so that the disposed flag is still
                    // set.
                    this.UnapplyBindings();
                    if (this.BindingContext != null)
                    {
                        try
                        { this.BindingContext = null; }
                        catch { }
                    }
                }
                this.isDisposed = true;
            }
        }

        #endregion
    }
}
