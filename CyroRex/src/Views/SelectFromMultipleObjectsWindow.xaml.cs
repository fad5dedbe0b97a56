/*
 * Shows a modal list of objects, lets the user tap one, and reports the outcome through a task.
 * The constructor creates a TaskCompletionSource and exposes its Task as PageClosedTask. Tapping
 * an item stores it in SelectedObject, enables Ok and flashes the item's graphic. Ok completes the
 * task with the stored object, while Cancel and the window's closed event complete it with null.
 * Each of these paths then drops the completion source.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Utils;
using Xamarin.Forms;

namespace CyroRex.Views
{
    public partial class SelectFromMultipleObjectsWindow : EFWindowControl
    {

        private bool _keepGraphicHighlighted;
        
        /// <summary>
        /// Created once in the constructor and set to null after a result is set, so each instance
        /// yields one result.
        /// </summary>
        private TaskCompletionSource<SelectFromMultipleObject> tcs { get; set; }

        public bool KeepGraphicHighlighted
        {
            get { return _keepGraphicHighlighted; }
            set { _keepGraphicHighlighted = value; }
        }

        public Task<SelectFromMultipleObject> PageClosedTask
        {
            get { return tcs.Task; }
        }

        public SelectFromMultipleObject SelectedObject;

        public SelectFromMultipleObjectsWindow(string windowIcon, string windowTitle ,string objectTitle, ObservableCollection<SelectFromMultipleObject> objList, bool closeButtonVisible = false, bool keepGraphicHighlighted = false) : base("")
        {
            InitializeComponent();
            evEFWindowClosed += SelectFromMultipleObjectsWindow_evEFWindowClosed;

            tcs = new TaskCompletionSource<SelectFromMultipleObject>();

            // Sizes the window from the screen: a 1000 by 2000 screen gives a window 700 high and
            // 1000 wide.
            WindowHeight = ApplicationManager.screenHeight * 0.7;
            WindowWidth = ApplicationManager.screenWidth * 0.5;

            WindowIcon = windowIcon;
            WindowTitle = windowTitle;
            WindowMessage = objectTitle;

            KeepGraphicHighlighted = keepGraphicHighlighted;

            CloseButtonVisible = closeButtonVisible;
            lvObjects.ItemsSource = objList;
            lvObjects.ItemTapped += lvObjects_ItemTapped;
            WireCommands();
        }

        private void WireCommands()
        {
            // Ok starts disabled and is enabled by the first tap with a selection; Cancel starts
            // enabled and can be toggled through SetCancelButtonEnabled.
            tbcOk.Command = new RelayCommand(OkClick) { IsEnabled = false };
            tbcCancel.Command = new RelayCommand(CancelClick) { IsEnabled = true };
        }


        private void lvObjects_ItemTapped(object sender, ItemTappedEventArgs e)
        {

            try
            {
                SelectedObject = (SelectFromMultipleObject)e.Item;
                // SelectedObject is always taken from the tapped item, but Ok is enabled only when
                // the list also reports a selected item.
                if (lvObjects.SelectedItem == null)
                {
                    tbcOk.ToolEnabled = false;
                }
                else
                {
                    ((RelayCommand)tbcOk.Command).IsEnabled = true;
                    tbcOk.ToolEnabled = true;
                    EFUtils.FlashGraphic(SelectedObject.ObjectGraphic, KeepGraphicHighlighted, true);
                }
            }
            catch (Exception ex)
            {
                // Errors from the cast or the flash are shown and logged rather than leaving the
                // tap handler.
                EFMessenger.ShowAndLogExceptions(ex, "", false);
            }


        }

        private void OkClick(object parameter)
        {
            // The pop is started but not awaited before the task is completed.
            Application.Current.MainPage.Navigation.PopModalAsync(true);
            tcs.SetResult(SelectedObject);
            tcs = null;
        }


        private void CancelClick(object parameter)
        {
            // Cleared so SelectedObject reads null after a cancel, matching the null task result.
            SelectedObject = null;
            Application.Current.MainPage.Navigation.PopModalAsync(true);
            tcs.SetResult(null);
            tcs = null;
        }

        /// <summary>
        /// Runs when the base window raises its closed event and reports no selection, like Cancel.
        /// </summary>
        private void SelectFromMultipleObjectsWindow_evEFWindowClosed(object sender, EventArgs e)
        {
            SelectedObject = null;
            tcs.SetResult(null);
            tcs = null;
        }

        public void SetCancelButtonEnabled(bool isEnabled)
        {
            ((RelayCommand)tbcCancel.Command).IsEnabled = isEnabled;
        }


    }
}
