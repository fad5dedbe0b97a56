using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;
using Xamarin.Forms;
using CyroRex.Events;
using CyroRex.ViewModels;
using CyroRex.Views;
using System.Net;
using CyroRex.Utils;
using CyroRex.Security.Managers;
using AuthenticationManager = Esri.ArcGISRuntime.Security.AuthenticationManager;
namespace CyroRex.Security.Handlers
{
    /// <summary>
    /// Called when an ArcGIS authentication challenge is issued.
    /// </summary>
    internal class IwaChallengeHandler : IChallengeHandler
    {
        #region Member
        /// <summary>
        /// Changing this from false to true restores the saved credentials, but only the first
        /// time. Turning it off and on again does not restore a second time.
        /// </summary>
        private bool _allowSaveCredentials;
        private bool _areCredentialsRestored;
        /// <summary>
        /// One login page is created per handler and reused for every prompt. Its view model events
        /// are wired once, in the constructor.
        /// </summary>
        private LoginPage _loginPage = new LoginPage();
        /// <summary>
        /// Holds the login in progress. AsyncState carries the CredentialRequestInfo that
        /// LoginInfoEntered needs to build the credential.
        /// </summary>
        private TaskCompletionSource<Credential> _loginTaskCompletionSrc;
        #endregion Members

        #region Constructor
        public IwaChallengeHandler()
        {
            Initialize();
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Gets or sets whether to allow saving the credentials.
        /// If true, the credentials are automatically saved and restored when the app is restarted.
        /// </summary>
        public bool AllowSaveCredentials
        {
            get { return _allowSaveCredentials; }
            set
            {
                if (_allowSaveCredentials != value)
                {
                    _allowSaveCredentials = value;

                    if (_allowSaveCredentials && !_areCredentialsRestored)
                    {
                        _areCredentialsRestored = true;
                        RestoreSavedCredentials();
                    }
                }
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Publicly exposing access method of all saved credentials
        /// </summary>
        /// <returns>Returns collection of Credentials</returns>
        internal async Task<IEnumerable<Credential>> RetrieveAllSavedCredentials()
        {
            return await CredentialManager.RetrieveAll();
        }
        #endregion

        #region "NetworkCredential"

        /// <summary>
        /// Creates a Credential
        /// </summary>
        /// <param name="info">Request from the server that requires authentication</param>
        /// <returns>This method returns a task that is completed with the created credential object.</returns>
        public async Task<Credential> CreateCredentialAsync(CredentialRequestInfo info)
        {
            // Only network credential challenges get a credential. Every other authentication type
            // returns null.
            if (info.AuthenticationType != AuthenticationType.NetworkCredential)
            {
                Console.WriteLine("Authentication for " + info.ServiceUri.Host + " skipped.");
                return null;
            }

            // While a source exists whose task is not cancelled, whether still pending or already
            // completed, later challenges return null at once. A new prompt needs Reset or a
            // cancelled login first.
            if (_loginTaskCompletionSrc != null && !_loginTaskCompletionSrc.Task.IsCanceled)
            {
                return null;
            }

            // Create a new Task Completion Source to manage the async login process
            _loginTaskCompletionSrc = new TaskCompletionSource<Credential>(info);

            // A credential already in AuthenticationManager completes the task straight away, and
            // no login page is shown.
            var existingCredentials = AuthenticationManager.Current.FindCredential(info.ServiceUri, AuthenticationType.NetworkCredential) as ArcGISNetworkCredential;
            bool didPromptForLogin = false;
            if (existingCredentials != null)
            {
                _loginTaskCompletionSrc.TrySetResult(existingCredentials);
            }
            else
            {
                // Navigation is posted to the main thread because the challenge can be raised from
                // any thread.
                Device.BeginInvokeOnMainThread(async () =>
                                                     {
                                                         await Application.Current.MainPage.Navigation.PushAsync(_loginPage);
                                                     }
                                              );
                didPromptForLogin = true;
            }

            // Wait for the user to complete the login. If login is cancelled, the operation will fail.
            var collectedCredential = await _loginTaskCompletionSrc.Task;

            if (didPromptForLogin) // prompted for login
            {
                // Only a credential the user typed in is checked against the endpoint. If the
                // endpoint does not resolve, the result is null and all stored credentials are
                // removed.
                var isEndpointResolvable = await PortalEndpointValidator.Instance.IsEndpointResolvable(info.ServiceUri.ToString(), true);
                if (!isEndpointResolvable)
                {
                    collectedCredential = null;
                    CredentialManager.RemoveAllCredentials();
                }
            }
            return collectedCredential;
        }

        /// <summary>
        /// Handles login attempts
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="e">LoginDialog Event Arguments containging Username, Password</param>
        void LoginInfoEntered(object sender, LoginDialogEventArgs e)
        {
            // If there is no completion available, nothing more to do.
            if (_loginTaskCompletionSrc == null || _loginTaskCompletionSrc.Task == null || _loginTaskCompletionSrc.Task.AsyncState == null)
            {
                return;
            }

            // The request from AsyncState supplies the ServiceUri the new credential is bound to.
            try
            {
                // Get the original request to fill out the credential
                var request = _loginTaskCompletionSrc.Task.AsyncState as CredentialRequestInfo;
                var networkCredentials = new NetworkCredential(e.Username, e.Password);

                // Create the ARCGIS credential
                var cred = new ArcGISNetworkCredential()
                {
                    Credentials = networkCredentials,
                    ServiceUri = request.ServiceUri,
                    PreAuthenticateBehavior = PreAuthenticateBehavior.AlwaysPreauthenticate
                };
                // The credential is persisted only while saving is allowed. It is returned either
                // way.
                if (AllowSaveCredentials)
                {
                    CredentialManager.AddCredential(cred);
                }

                // This is set before the task completes, so the validator already holds these
                // credentials when CreateCredentialAsync resumes and checks the endpoint.
                PortalEndpointValidator.Instance.SetNetworkCredential(networkCredentials);

                // Complete the task by returning the created credential
                _loginTaskCompletionSrc.TrySetResult(cred);
            }
            catch (Exception ex)
            {
                // If there is any problem, complete the task with the error.
                _loginTaskCompletionSrc.TrySetException(ex);
            }
            finally
            {

                // Close the login dialog
                Application.Current.MainPage.Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Handles cancellation of the login dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void LoginCanceled(object sender, EventArgs e)
        {
            // Close the login dialog
            Application.Current.MainPage.Navigation.PopAsync();

            // Cancel the login task
            _loginTaskCompletionSrc.TrySetCanceled();
        }

        /// <summary>
        /// Resets the challenge handler
        /// </summary>
        public void Reset()
        {
            // Clearing the source lets the next challenge show the login page again.
            _loginTaskCompletionSrc = null;
        }

        /// <summary>
        /// Clears cached credentials
        /// </summary>
        public void ClearCredentialsCache()
        {
            // This clears the CredentialManager store only. AuthenticationManager.Current keeps
            // its cache.
            CredentialManager.RemoveAllCredentials();
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Subscribes to the Login events
        /// </summary>
        private void Initialize()
        {
            // This assumes the page's BindingContext is a LoginPageViewModel. Any other type makes
            // obj null and the subscription throws.
            LoginPageViewModel obj = _loginPage.BindingContext as LoginPageViewModel;
            obj.OnLoginInfoEntered += LoginInfoEntered;
            obj.OnCanceled += LoginCanceled;
        }

        /// <summary>
        /// Clear current credentials, then restore persisted ones.
        /// </summary>
        private async void RestoreSavedCredentials()
        {
            // The in-memory cache is emptied first, so afterwards it holds only the persisted set.
            AuthenticationManager.Current.RemoveAllCredentials();
            foreach (Credential c in await RetrieveAllSavedCredentials())
            {
                // Add each restored credential to the AuthenticationManager's CredentialCache.
                AuthenticationManager.Current.AddCredential(c);
            }
        }
        #endregion
    }
}
