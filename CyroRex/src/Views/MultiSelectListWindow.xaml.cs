using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultiSelectListWindow : EFWindowControl
    {
        /// <summary>
        /// Callers await this to learn how the window ended: true after Save, false after Cancel or
        /// the window's own close. Read it before the window completes, because every completion
        /// path sets the source to null and this getter would then throw.
        /// </summary>
        public Task<bool> PageClosedTask
        {
            get { return tcs.Task; }
        }

        // The task completion source.
        private TaskCompletionSource<bool> tcs { get; set; }

        /// <summary>
        /// Holds the caller's list itself, so toggling Selected on an item is visible to the caller
        /// with no copy-back step.
        /// </summary>
        List<GenericLookupItem> _multiSelectList = new List<GenericLookupItem>();

        public List<GenericLookupItem> MultiSelectList
        {
            get { return _multiSelectList; }
            set
            {
                if (_multiSelectList != value)
                {
                    _multiSelectList = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The window takes up half the screen height and 40% of its width, so on a 1000 by 800
        /// screen it is 500 by 320.
        /// </summary>
        public MultiSelectListWindow(string windowIcon, string windowTitle, string listHeader, List<GenericLookupItem> multiSelectList) : base("")
        {
            InitializeComponent();
            this.evEFWindowClosed += MultiSelectListWindow_evEFWindowClosed;

            tcs = new TaskCompletionSource<bool>();

            this.VerticleLayoutOptions = LayoutOptions.Center;
            this.WindowHeight = ApplicationManager.screenHeight * 0.5;
            this.WindowWidth = ApplicationManager.screenWidth * 0.4;

            WireCommands();

            this.WindowIcon = windowIcon;
            this.WindowTitle = windowTitle;
            this.tbListHeader.Text = listHeader;

            // Both the property and the list view get the same list instance, so the bound rows
            // and MultiSelectList always show the same items.
            this.MultiSelectList = multiSelectList;
            this.lvMultiSelectList.ItemsSource = multiSelectList;
        }

        /// <summary>
        /// Handles the EFWindowClosed event of the MultiSelectListWindow control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void MultiSelectListWindow_evEFWindowClosed(object sender, EventArgs e)
        {
            // The close event completes the task with false, meaning nothing was saved. The source
            // is then cleared, so any later completion attempt fails on a null reference.
            this.tcs.SetResult(false);
            tcs = null;
        }

        /// <summary>
        /// Method to run when save button is clicked.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void SaveClick(object parameter)
        {
            // Close the window
            Application.Current.MainPage.Navigation.PopModalAsync();
            
            // The modal pop is started but not awaited, so the caller's awaiting code can run
            // before the window has left the stack.
            this.tcs.SetResult(true);
            tcs = null;
        }

        /// <summary>
        /// Method to run when cancel button is clicked.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void CancelClick(object parameter)
        {
            // Close the window
            Application.Current.MainPage.Navigation.PopModalAsync();
            
            this.tcs.SetResult(false);
            tcs = null;
        }

        /// <summary>
        /// Toggles the selection of the checked item.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void CheckBoxChecked(object parameter)
        {
            try
            {
                // The cast throws if the command parameter is not a GenericLookupItem. The catch
                // then reports the error and the selection stays as it was.
                GenericLookupItem gli = (GenericLookupItem)parameter;
                gli.Selected = !gli.Selected;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Gets the Checkbox checked command.
        /// </summary>
        public RelayCommand CheckBoxCheckedCommand { get; private set; }
        
        /// <summary>
        /// Wires up the commands.
        /// </summary>
        private void WireCommands()
        {
            // Wire up the save command
            this.btnSave.Command = new RelayCommand(SaveClick) { IsEnabled = true };

            // Wire up the cancel command
            this.btnCancel.Command = new RelayCommand(CancelClick) { IsEnabled = true };
            
            // Wire up the Checkbox checked command.
            this.CheckBoxCheckedCommand = new RelayCommand(CheckBoxChecked) { IsEnabled = true };
        }
    }
}
