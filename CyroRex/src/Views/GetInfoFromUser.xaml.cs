using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
	/// <summary>
	/// General editor control for allowing user to edit comments
	/// or other meta data across multiple projects
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GetInfoFromUser : EFWindowControl
	{
        /// <summary>
        /// awaitable task allows the underlying window for this control
        /// to put this control as modal so it can perform an independent
        /// async/await operation from a named callback event
        /// </summary>
        public Task<string> PageClosedTask => tcs.Task;
        /// <summary>
        /// Reset to null once a result is set, so each instance delivers at most one result; any
        /// later SetResult call on it would throw a NullReferenceException.
        /// </summary>
        TaskCompletionSource<string> tcs { get; set; }

        /// <summary>
        /// creates control in edit text mode with label text indicator
        /// of what is being edited
        /// </summary>
        public GetInfoFromUser(string existingText
            ,string labelText 
            ,string windowTitle
            ,string windowIcon
            ,bool showCancelButton
            ,LayoutOptions verticleLayoutOptions
            ,double screenHeightPercentage = 0.25
            ,double screenWidthPercentage = 0.3
            ,bool useEntryControl = true ) : base(string.Empty)
		{
			InitializeComponent ();
            evEFWindowClosed += GetInfoFromUser_evEFWindowClosed;
            // Created after the close handler is attached but before any command is wired, so no
            // path can complete it before it exists.
            tcs = new TaskCompletionSource<string>();
            // Size is a fraction of the screen, e.g. 0.25 of a 2000-pixel height gives 500 and 0.3
            // of a 1200-pixel width gives 360.
            WindowHeight = ApplicationManager.screenHeight * screenHeightPercentage;
            WindowWidth = ApplicationManager.screenWidth * screenWidthPercentage;
            VerticleLayoutOptions = verticleLayoutOptions;
            tbTitle.Text = labelText;
            // Exactly one of the entry or the editor is shown; the visible one decides what
            // OnAppearing focuses and what SaveClick returns.
            commentEditor.IsVisible = !useEntryControl;
            tbNewName.IsVisible = useEntryControl;
            cbItemList.IsVisible = false;
            if (useEntryControl)
                tbNewName.Text = existingText;
            else
                commentEditor.Text = existingText;
            WindowTitle = windowTitle;
            WindowIcon = windowIcon;
            btnCancel.IsVisible = showCancelButton;
            WireCommands();
        }

        /// <summary>
        /// creates control to show item list in combo box and select
        /// an item from the list for return as string
        /// </summary>
        public GetInfoFromUser(List<LookupItem> itemList
            , string titleText
            , string windowTitle
            , string windowIcon
            , bool showCancelButton) : base(string.Empty)
        {
            InitializeComponent();
            evEFWindowClosed += GetInfoFromUser_evEFWindowClosed;
            tcs = new TaskCompletionSource<string>();
            WindowHeight = ApplicationManager.screenHeight * 0.25;
            WindowWidth = ApplicationManager.screenWidth * 0.3;
            tbTitle.Text = titleText;
            // The list mode hides both text inputs, so SaveClick falls through to the combo box's
            // selected value.
            tbNewName.IsVisible = commentEditor.IsVisible = false;
            cbItemList.IsVisible = true;
            cbItemList.ItemsSource = itemList;
            cbItemList.DisplayMemberPath = "Description";
            WindowTitle = windowTitle;
            WindowIcon = windowIcon;
            btnCancel.IsVisible = showCancelButton;
            WireCommands();
        }

        /// <summary>
        /// automatically set focus to the interface
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Save starts disabled from WireCommands, so prefilled text has to enable it here,
            // because no TextChanged fires for the initial value.
            if (tbNewName.IsVisible)
            {
                tbNewName.Focus();
                if (!string.IsNullOrEmpty(tbNewName.Text))
                    ((RelayCommand)btnSave.Command).IsEnabled = true;
            }
            else if (commentEditor.IsVisible)
            {
                commentEditor.Focus();
                if (!string.IsNullOrEmpty(commentEditor.Text))
                    ((RelayCommand)btnSave.Command).IsEnabled = true;
            }
        }
        #region EVENTS
        /// <summary>
        /// Set results to null and kill task completion source
        /// when the window is closed
        /// </summary>
        private void GetInfoFromUser_evEFWindowClosed(object sender, EventArgs e)
        {
            // Closing the window completes the caller's await with null, the same result as
            // Cancel.
            tcs.SetResult(null);
            // This throws if Save or Cancel already completed the task and set the field to null.
            tcs = null;
        }

        /// <summary>
        /// If the editor has text, enable the save button but change the results only
        /// on save button click
        /// </summary>
        private void tbNewName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // no text so no need to do anything
            if (tbNewName.Text == string.Empty)
            {
                // TextChanged can fire from the constructor's initial Text assignment before
                // WireCommands sets the command, hence the null check.
                if (btnSave.Command != null)
                {
                    ((RelayCommand)btnSave.Command).IsEnabled = false;
                    btnSave.ToolEnabled = false;
                }
                return;
            }
            // text is here, but we have to check changes one letter/number
            // at a time
            var invalidText = ValidationUtil.ValidateCharactersAllowedText(e.OldTextValue, e.NewTextValue);
            // Restoring the old value raises TextChanged again; that second pass validates the old
            // text against the rejected text.
            if (!string.IsNullOrEmpty(invalidText))
            {
                EFMessenger.infoMsg($"There are invalid characters in the text entered: {invalidText}");
                ((Entry)sender).Text = e.OldTextValue;
                return;
            }
            if (btnSave.Command != null)
            {
                ((RelayCommand)btnSave.Command).IsEnabled = true;
                btnSave.ToolEnabled = true;
            }

        }

        /// <summary>
        /// If the editor has text, enable the save button but change the results only
        /// on save button click
        /// </summary>
        private void commentEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // no text so no need to do anything
            if (commentEditor.Text == string.Empty)
            {
                if (btnSave.Command != null)
                {
                    ((RelayCommand)btnSave.Command).IsEnabled = false;
                    btnSave.ToolEnabled = false;
                }
                return;
            }
            // text is here, but we have to check changes one letter/number
            // at a time
            var invalidText = ValidationUtil.ValidateCharactersAllowedText(e.OldTextValue, e.NewTextValue);
            // The editor is handled the same way as the entry: the rejected change is rolled back
            // to the previous text.
            if (!string.IsNullOrEmpty(invalidText))
            {
                EFMessenger.infoMsg($"There are invalid characters in the text entered: {invalidText}");
                ((Editor)sender).Text = e.OldTextValue;
                return;
            }
            if (btnSave.Command != null)
            {
                ((RelayCommand)btnSave.Command).IsEnabled = true;
                btnSave.ToolEnabled = true;
            }
        }

        /// <summary>
        /// Allow save button availability only when an item has been
        /// selected in the combo box
        /// </summary>
        private void cbItemList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbItemList.SelectedItem != null)
            {
                if (btnSave.Command != null)
                {
                    ((RelayCommand)btnSave.Command).IsEnabled = true;
                    btnSave.ToolEnabled = true;
                }
            }
            else if (btnSave.Command != null)
            {
                ((RelayCommand)btnSave.Command).IsEnabled = false;
                btnSave.ToolEnabled = false;
            }
        }
        #endregion
        #region COMMANDS
        private async void SaveClick(object parameter)
        {
            // The pop is not awaited, so the result is delivered while the modal is still being
            // dismissed.
            Application.Current.MainPage.Navigation.PopModalAsync();
            if (tbNewName.IsVisible)
                tcs.SetResult(tbNewName.Text);
            else if (commentEditor.IsVisible)
                tcs.SetResult(commentEditor.Text);
            else
                tcs.SetResult(cbItemList.SelectedValue.ToString());
            tcs = null;
        }
        private void CancelClick(object parameter)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
            tcs.SetResult(null);
            tcs = null;
        }
        private void WireCommands()
        {
            // Save stays disabled until text or a selection exists, so an empty value is never
            // returned through the button.
            btnSave.Command = new RelayCommand(SaveClick) { IsEnabled = false };
            btnCancel.Command = new RelayCommand(CancelClick) { IsEnabled = true };
            tbNewName.Completed += TbNewName_Completed;
        }
        private void TbNewName_Completed(object sender, EventArgs e)
        {
            // Pressing return in the entry saves directly and skips the command's IsEnabled check,
            // so empty entry text can be returned this way.
            SaveClick(null);
        }
        #endregion
    }
}
