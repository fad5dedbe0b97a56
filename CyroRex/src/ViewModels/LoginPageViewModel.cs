/*
 * Gathers login credentials from a form and reports the result through two events: the login
 * command checks that username and password are filled in and raises OnLoginInfoEntered with
 * trimmed values, while the cancel command raises OnCanceled.
 */
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using Esri.ArcGISRuntime.Mapping;
using System;

namespace CyroRex.ViewModels
{
    public class LoginPageViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }

        public event EventHandler<LoginDialogEventArgs> OnLoginInfoEntered;
        public event EventHandler OnCanceled;

        public RelayCommand LoginCommand { get; private set; }
        public RelayCommand CancelCommand { get; private set; }

        public LoginPageViewModel()
        {
            WireCommands();
        }

        private void WireCommands()
        {
            LoginCommand = new RelayCommand(Login)
            {
                IsEnabled = true
            };
            CancelCommand = new RelayCommand(Cancel)
            {
                IsEnabled = true
            };
        }

        private async void Login(object parameter)
        {
            // Null or empty entries stop here with a message and no event is raised.
            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
            {
                await EFMessenger.infoMsg("Please enter a username and password");
                return;
            }

            if (OnLoginInfoEntered != null)
            {
                // Domain isn't passed on; only the trimmed username and password go into the args.
                LoginDialogEventArgs args = new LoginDialogEventArgs(Username.Trim(), Password.Trim());
                OnLoginInfoEntered(this, args);
            }
        }

        private void Cancel(object parameter)
        {
            if (OnCanceled != null)
            {
                // Handlers get this model as sender and null args.
                OnCanceled(this, null);
            }
        }
    }
}
