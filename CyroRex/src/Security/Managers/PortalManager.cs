/*
 * Gets portal settings through a view model and, when none are stored yet, shows a modal chooser
 * page so the user can pick them. Completion events from either the manager's own view model or
 * the chooser's binding context reach one handler. That handler closes the top modal page and
 * re-raises the result through this class's own event. Reset clears the stored portal and always
 * shows the chooser again.
 */
using CyroRex.ViewModels;
using CyroRex.Views;
using System;
using Xamarin.Forms;

namespace CyroRex.Security.Managers
{
    public class PortalManager
    {
        ContentPage _window;
        PortalSelectionViewModel _portalSelectionViewModel { get; set; } = new PortalSelectionViewModel();

        PortalSelection _portalChooser { get; set; } = new PortalSelection();

        public event PortalSelectionViewModel.PortalSelectionEventHandler PortalSettingsSetCompleted;

        public void GetPortalSettings(bool isStartUp = false)
        {
            bool isPostalSetAlready = false;
            // fires when completed
            _portalSelectionViewModel.PortalSettingsSetCompleted -= PortalGroupChooser_PortalSettingsSetCompleted;
            // Removing the handler before adding it keeps it attached once, so repeated calls do
            // not forward one completion several times.
            _portalSelectionViewModel.PortalSettingsSetCompleted += PortalGroupChooser_PortalSettingsSetCompleted;
            _portalSelectionViewModel.GetPortalSettings(out isPostalSetAlready, isStartUp);

            // At startup no chooser is shown here, even when nothing is stored yet.
            if (!isPostalSetAlready && !isStartUp)
            {
                ShowDialog();
            }
        }

        private void PortalGroupChooser_PortalSettingsSetCompleted(object sender, PortalSelectionViewModel.PortalSelectionEventArgs e)
        {
            // Pops whatever modal page is on top, without awaiting it, and only when the modal
            // stack is not empty.
            if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
            {
                Application.Current.MainPage.Navigation.PopModalAsync();
            }

            _window = null;
            
            // The sender becomes this manager, while the settings and startup flag are passed on
            // unchanged.
            OnPortalSettingsSetCompleted(new PortalSelectionViewModel.PortalSelectionEventArgs(e.PortalSettings, e.IsStartUp));
        }

        protected virtual void OnPortalSettingsSetCompleted(PortalSelectionViewModel.PortalSelectionEventArgs e)
        {
            PortalSettingsSetCompleted?.Invoke(this, e);
        }

        public void ShowDialog()
        {
            // Xamarin.Forms navigation has to run on the UI thread, so callers on any thread go
            // through this.
            Device.BeginInvokeOnMainThread(() =>
            {
                CreateAndDisplayDialog();
            });
        }

        private async void CreateAndDisplayDialog()
        {
            // The cast throws if the chooser's binding context is not a PortalSelectionViewModel.
            PortalSelectionViewModel model = (PortalSelectionViewModel)_portalChooser.BindingContext;
            model.PortalSettingsSetCompleted -= PortalGroupChooser_PortalSettingsSetCompleted;
            model.PortalSettingsSetCompleted += PortalGroupChooser_PortalSettingsSetCompleted;

            // Each call builds a new page around the same chooser view instance.
            _window = new ContentPage
            {
                Content = _portalChooser
            };

            await Application.Current.MainPage.Navigation.PushModalAsync(_window);
        }

        public void Reset()
        {
            // Clear out portal settings and prompt user for new portal settings
            _portalSelectionViewModel.ResetPortal();

            // UI
            ShowDialog();
        }

        public bool IsPortalAlreadySet()
        {
            var userPortalCortext = _portalSelectionViewModel.ReadUserPortalFile();
            return userPortalCortext.IsPortalSetAlready;
        }
    }
}
