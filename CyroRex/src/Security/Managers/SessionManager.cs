/*
 * Manages the user's sign-in session against an ArcGIS portal, using either OAuth or Integrated
 * Windows Authentication (IWA), with the mode fixed in the constructor. SignIn checks connectivity
 * and portal reachability. When both are present it signs in online: it tries a refresh token,
 * challenges for a credential, loads the portal, caches the license, then picks a portal group and
 * downloads its configuration file. Otherwise it falls back to offline checks against files saved
 * by an earlier online run. State is shared through the global AuthenticationManager, static
 * ApplicationManager fields, and three files: refresh token, license JSON and user details. The
 * constructor must run first, because it registers the server, installs the challenge handler and
 * resolves those file paths.
 */
using Esri.ArcGISRuntime.Http;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Security;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Security.Handlers;
using CyroRex.Security.Interfaces;
using CyroRex.Utils;
using CyroRex.Views;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using MediaPermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;
using AuthenticationManager = Esri.ArcGISRuntime.Security.AuthenticationManager;

namespace CyroRex.Security.Managers
{
    /// <summary>
    /// Holds one portal session. Every method reads or writes the process-wide
    /// AuthenticationManager.Current, so two instances with the same service URI would share the
    /// same credentials and challenge handler.
    /// </summary>
    public class SessionManager : ISessionManager
    {
        #region Private Members

        /// <summary>
        /// Static, so it outlives the instance. LoadPortalSettings sets it when the user cancels
        /// group selection, and from then on each SignInOnline in the process challenges for a
        /// credential even when a stored token is still valid; nothing shown here sets it back to
        /// false.
        /// </summary>
        private static bool _forceChallenge = false;
        /// <summary>
        /// Both statics are resolved through DependencyService when the type is first used, so
        /// their platform registrations must exist before any SessionManager member is touched.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();
        private static IEFCloudFile cyroRexFile = DependencyService.Get<IEFCloudFile>();

        /// <summary>
        /// Key and value placed in OperationCanceledException.Data by SetPortal when the portal has
        /// no user, so a catcher can tell a rejected login apart from a user cancel.
        /// </summary>
        public const string CANCEL_REASON = "Cancel Reason";
        public const string INVALID_LOGIN = "Invalid Login";
        private string _serviceUri;
        /// <summary>
        /// Full paths resolved in the constructor. They stay null if the constructor failed
        /// earlier, and the Store, Load and Delete helpers below then receive a null path.
        /// </summary>
        private string _refreshTokenFile;
        private string _arcGISLicenseFile;
        private string _userDetailsFile;
        /// <summary>
        /// When true, SignInOnline skips the credential challenge as long as the stored token
        /// credential has not yet expired.
        /// </summary>
        private bool _persistSession;

        public const string APPLICATON_CONFIG_FILE_NAME_WITHOUT_PATH = "ApplicationConfig.xml";

        /// <summary>
        /// The first underscore-separated segment of the selected group title must equal this value
        /// exactly, or LoadPortalSettings throws.
        /// </summary>
        private string m_EfApplicationName = "BrameNexCloud";
        /// <summary>
        /// Title prefix used to filter both the user's portal groups and the items inside the
        /// chosen group.
        /// </summary>
        public string m_EfPortalPrefix = "BrameNexCloud_";

        public bool _isIntegratedWindowsAuthentication;
        /// <summary>
        /// Set by SetPortal after a failed portal load; SignInOffline checks it first and shuts the
        /// application down.
        /// </summary>
        public bool _wrongCredentialsEntered;
        /// <summary>
        /// Kept so InitChallengeHandler can be rebuilt with the same setting after a failed login
        /// in SignInOnline.
        /// </summary>
        private bool _saveCredentials;


        #endregion

        #region Properties

        public ArcGISPortal Portal { get; set; }
        /// <summary>
        /// Throws NullReferenceException until SetPortal has assigned Portal.
        /// </summary>
        public PortalUser PortalUser => this.Portal.User;
        /// <summary>
        /// Filled by GetPortalInfo and holds only groups whose title starts with m_EfPortalPrefix;
        /// the list can be empty.
        /// </summary>
        public List<PortalGroup> EFPortalGroups { get; set; }

        /// <summary>
        /// USER NAME - IWA
        /// </summary>
        public string UserName
        {
            // Resolves the name in three ways. Under IWA it reads the network credential stored
            // for the service URI, and the result is empty when there is none. Under OAuth it
            // reads the credential's UserName, and when that is blank it copies the portal user's
            // name into the credential. When no OAuth credential exists it falls back to
            // ApplicationManager.GlobalUserId, which LoadUserDetails or StoreUserDetails set.
            get
            {
                string userName = string.Empty;

                if (this._isIntegratedWindowsAuthentication)
                {
                    // The empty string passed as the authentication type asks the credentials
                    // object for its default entry for this URI.
                    var netCredential = AuthenticationManager.Current.FindCredential(new Uri(this._serviceUri), AuthenticationType.NetworkCredential) as ArcGISNetworkCredential;
                    if (netCredential != null)
                        userName = netCredential.Credentials.GetCredential(new Uri(this._serviceUri), string.Empty).UserName;
                }
                else
                {
                    var oAuthCredential = AuthenticationManager.Current.FindCredential(new Uri(this._serviceUri)) as OAuthTokenCredential;
                    if (oAuthCredential == null)
                        userName = ApplicationManager.GlobalUserId;
                    else
                    {
                        if (string.IsNullOrEmpty(oAuthCredential.UserName))
                        {
                            // Writes the portal user's name back into the cached credential so
                            // later reads skip this branch; this needs Portal to be loaded, or
                            // PortalUser throws.
                            oAuthCredential.UserName = this.PortalUser.UserName;
                            userName = this.PortalUser.UserName;
                        }
                        else
                            userName = oAuthCredential.UserName;
                    }

                }
                return userName;
            }
        }
        public string Email => this.PortalUser.Email;
        /// <summary>
        /// Under IWA it looks up only a NetworkCredential-type entry for the service URI; under
        /// OAuth it takes any credential for that URI. The result is null when none is stored.
        /// </summary>
        public Credential Credential
        {
            get
            {
                if (this._isIntegratedWindowsAuthentication)
                {
                    return AuthenticationManager.Current.FindCredential(new Uri(this._serviceUri), AuthenticationType.NetworkCredential) as ArcGISNetworkCredential;
                }
                else
                    return AuthenticationManager.Current.FindCredential(new Uri(this._serviceUri));
            }
        }

        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// tokenLifetime is in minutes. The three file names are resolved to full paths through
        /// IEFCloudFile. Any failure is shown and logged, not thrown, so the instance can be left
        /// partly set up.
        /// </summary>
        public SessionManager(string serviceUri, string clientId, string redirectUri, bool saveCredentials, bool persistSession, int tokenLifetime, string refreshTokenFile, string arcGISLicenseFile, string userDetailsFile, bool isIntegratedWindowsAuthentication)
        {
            // The fields are assigned in order, so if an early step throws, later fields such as
            // the three file paths are never set.
            try
            {
                this._serviceUri = serviceUri;

                this._persistSession = persistSession;
                this._isIntegratedWindowsAuthentication = isIntegratedWindowsAuthentication;

                // Only OAuth registers the server with the authorization-code flow; IWA relies on
                // the network credential challenge alone.
                if (!isIntegratedWindowsAuthentication)
                {
                    AuthenticationManager.Current.RegisterServer(new ServerInfo
                    {
                        ServerUri = new Uri(serviceUri),
                        TokenAuthenticationType = TokenAuthenticationType.OAuthAuthorizationCode,
                        OAuthClientInfo = new OAuthClientInfo
                        {
                            ClientId = clientId,
                            RedirectUri = new Uri(redirectUri)
                        }
                    });
                }

                this._saveCredentials = saveCredentials;
                // The handler is installed before any portal request so that every challenge
                // raised later is routed to it.
                InitChallengeHandler(this._saveCredentials);

                // The TimeSpan takes hours, minutes and seconds, so tokenLifetime is taken as
                // minutes; for example 90 gives an interval of 1 hour 30 minutes.
                AuthenticationManager.Current.TokenExpirationInterval = new TimeSpan(0, tokenLifetime, 0);

                this._refreshTokenFile = cyroRexFile.GetFilePathAndName(refreshTokenFile);
                this._arcGISLicenseFile = cyroRexFile.GetFilePathAndName(arcGISLicenseFile);
                this._userDetailsFile = cyroRexFile.GetFilePathAndName(userDetailsFile);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error constructing the sesion manager.");
            }
        }
        /// <summary>
        /// Replaces the global challenge handler with a new instance, dropping anything the
        /// previous handler held. OAuth also installs the authorize handler that drives the browser
        /// sign-in.
        /// </summary>
        private void InitChallengeHandler(bool saveCredentials)
        {
            if (this._isIntegratedWindowsAuthentication)
            {
                AuthenticationManager.Current.ChallengeHandler = new IwaChallengeHandler { AllowSaveCredentials = saveCredentials };
            }
            else
            {
                AuthenticationManager.Current.ChallengeHandler = new SignInChallengeHandler() { AllowSaveCredentials = saveCredentials };
                AuthenticationManager.Current.OAuthAuthorizeHandler = new OAuthAuthorizeHandler();
            }
        }

        #endregion

        #region Sign In / Out Methods

        /// <summary>
        /// Chooses online or offline sign-in, then requires a credential (outside startup) and a
        /// non-empty user name. Cancellation, HTTP and InvalidOperation exceptions propagate to the
        /// caller. Every other failure, including the two AuthenticationExceptions thrown below, is
        /// shown and logged here, so the caller sees the task complete normally.
        /// </summary>
        public async Task SignIn(bool isStartUp = false)
        {
            try
            {
                nlogLogger.Trace("Entering SignIn");

                EFEventManager.SplashScreenTextChanged(this, $"Signing in ...");

                //check for connection and for arcgis services
                nlogLogger.Trace("Checking Intenet connection and portal availability");

                // Two gates apply: device connectivity first, then whether the portal endpoint
                // resolves under the current authentication mode.
                if (CrossConnectivity.Current.IsConnected)
                {
                    bool isPortalAvailable = await PortalEndpointValidator.Instance.IsEndpointResolvable(this._serviceUri, this._isIntegratedWindowsAuthentication);

                    nlogLogger.Trace("isPortalAvailable:" + isPortalAvailable.ToString());

                    // ApplicationManager.ConnectedToInternet is checked as well as the live test,
                    // so the online path needs both flags to be true.
                    if (ApplicationManager.ConnectedToInternet && isPortalAvailable)
                    {
                        try
                        {
                            // LoadPortalSettings runs only after a successful SignInOnline,
                            // because it needs Portal and the user's groups.
                            await this.SignInOnline(isStartUp);
                            await this.LoadPortalSettings(isStartUp);
                        }
                        catch (OperationCanceledException)
                        {
                            // These three exception types pass straight out so the caller can
                            // react to a cancelled, unreachable or aborted startup login instead
                            // of silently going offline.
                            throw;
                        }
                        catch (HttpRequestException)
                        {
                            throw;
                        }
                        catch (InvalidOperationException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other online failure is logged and treated as if the portal were
                            // unreachable, so the offline checks decide whether the session can
                            // continue.
                            nlogLogger.Error(ex, ex.Message);
                            await this.SignInOffline(isStartUp);
                        }
                    }
                    else
                    {
                        await this.SignInOffline(isStartUp);
                    }
                }
                else
                {
                    await this.SignInOffline(isStartUp);
                }

                // During startup a missing credential is tolerated, but the user name must still
                // resolve, either from a credential or from the saved user details.
                if ((this.Credential == null) && (!isStartUp))
                {
                    throw new AuthenticationException("NULL Credentials ...");
                }

                if (string.IsNullOrEmpty(this.UserName))
                {
                    throw new AuthenticationException("NULL UserName ...");
                }
                // Needs ApplicationManager.MainMapPage to be set before sign-in runs.
                ApplicationManager.MainMapPage.LoggedInUser = this.UserName;
            }
            catch (OperationCanceledException err)
            {
                nlogLogger.Trace($"Operation cancelled Exception");
                throw;
            }
            catch (HttpRequestException)
            {
                nlogLogger.Trace($" Http Request Exception");
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error siging in to the application.");
            }
            nlogLogger.Trace("Exiting SignIn");
        }
        /// <summary>
        /// Tries the saved refresh token (OAuth only), then decides whether to challenge for a new
        /// credential, loads the portal, updates the cached credential's user name, saves the
        /// license JSON and marks the login as authenticated. An AuthenticationException shows a
        /// message, rebuilds the challenge handler and calls this method again without isStartUp,
        /// so each rejected attempt prompts again.
        /// </summary>
        public async Task SignInOnline(bool isStartUp = false)
        {
            nlogLogger.Trace("Enter SignInOnline");
            try
            {
                bool isUserInvalid = false;

                //check for refresh token                
                if (!this._isIntegratedWindowsAuthentication)
                {
                    // A web error whose message contains "invalid user" is recorded instead of
                    // thrown, which forces a fresh challenge below and skips the token-validity
                    // check.
                    try
                    {
                        await this.CheckUseRefreshToken(offlineMode: false);
                    }
                    catch (ArcGISWebException awe)
                    {
                        if (awe.Message != null && awe.Message.ToLower().Contains("invalid user"))
                        {
                            isUserInvalid = true;
                        }
                        else
                            throw awe;
                    }
                }

                //check for valid saved credentials
                bool isCredentialValid = false;
                // Only a TokenCredential whose expiration date is set and not earlier than the
                // current UTC time counts as valid; IWA never sets this flag.
                if (!this._isIntegratedWindowsAuthentication && !isUserInvalid)
                {
                    if (this.Credential is TokenCredential tokenCredential)
                        isCredentialValid = (tokenCredential != null) && (tokenCredential.ExpirationDate != null && tokenCredential.ExpirationDate.Value >= DateTime.UtcNow);
                }

                var serviceUri = new Uri(this._serviceUri);
                // For example, with _persistSession false the challenge always runs; with
                // _persistSession true and a token that is still valid it is skipped, unless
                // _forceChallenge or isUserInvalid is set.
                if (!(this._persistSession && isCredentialValid) || _forceChallenge || isUserInvalid)
                {
                    //need to cancel IWA login if user was doing startup and try cancels at the Credentials Prompt
                    // if this is a start up IWA challenge there should already be a challenge submitted
                    // if not, cancel this challenge - it may have somehow gotten requested without the user
                    // in the startup process
                    if (isStartUp && _isIntegratedWindowsAuthentication)
                    {
                        // At IWA startup a network credential is expected to be stored already;
                        // without one, an InvalidOperationException cancels the login and passes
                        // straight out through the catch below.
                        if (!(AuthenticationManager.Current.FindCredential(serviceUri, AuthenticationType.NetworkCredential)
                                is ArcGISNetworkCredential))
                        {
                            throw new InvalidOperationException("An error occurred during startup login. Cancelling the login.");
                        }
                    }

                    if (this._isIntegratedWindowsAuthentication)
                        await this.CreateIwaCredentialAsync(new CredentialRequestInfo { ServiceUri = serviceUri, AuthenticationType = AuthenticationType.NetworkCredential });
                    else
                        await this.CreateCredentialAsync(new CredentialRequestInfo { ServiceUri = serviceUri, AuthenticationType = AuthenticationType.Token });
                }

                // SetPortal uses whatever credential is now registered with AuthenticationManager;
                // if it fails, SetPortal flags wrong credentials and rethrows.
                await this.SetPortal();

                // Stores the portal user's name on the cached credential, using the OAuth or
                // network credential lookup that matches the mode.
                if (!this._isIntegratedWindowsAuthentication)
                    CredentialManager.UpdateCachedCredentialUserName(AuthenticationManager.Current.FindCredential(serviceUri) as OAuthTokenCredential, this.PortalUser.UserName, this._serviceUri);
                else
                    CredentialManager.UpdateCachedCredentialUserName(AuthenticationManager.Current.FindCredential(serviceUri, AuthenticationType.NetworkCredential) as ArcGISNetworkCredential, this.PortalUser.UserName, this._serviceUri);

                var portalLicense = this.Portal.PortalInfo.LicenseInfo;
                // The license JSON is saved so that a later offline sign-in can confirm a license
                // exists.
                this.StoreArcGISLicense(portalLicense.ToJson());

                ApplicationManager.LoginAuthenticated = true;

                nlogLogger.Info($"Logged in as {this.UserName}");
            }
            catch (HttpRequestException)
            {
                nlogLogger.Trace($" Http Request Exception");
                throw;
            }
            catch (OperationCanceledException err)
            {
                nlogLogger.Trace($"Operation cancelled Exception");

                // Clears the IWA handler's state so the next attempt prompts for credentials
                // again; under OAuth this does nothing.
                ResetIwaChallengeHandler();
                throw;
            }
            catch (AuthenticationException)
            {
                await EFMessenger.infoMsg("Could not log in. Check your username and password and try again.");
                // The handler is recreated before the retry so the new attempt starts without the
                // previous handler's state.
                this.InitChallengeHandler(this._saveCredentials);
                await this.SignInOnline();
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are shown and logged but not rethrown, so SignIn then carries on
                // to its credential and user-name checks.
                EFMessenger.ShowAndLogExceptions(ex, "Error siging in online to the application.");
            }
            nlogLogger.Trace("Exit SignInOnline");
        }
        /// <summary>
        /// Runs a series of checks against state saved by earlier online sessions, and calls
        /// EFUtils.CloseApplication after the warning for each one that fails. The checks are: a
        /// wrong-credentials flag from SetPortal, a saved user name, an existing configuration
        /// file, a credential (outside startup), and a non-empty license file. Any exception is
        /// logged as fatal, shown in an alert, and also ends in CloseApplication.
        /// </summary>
        public async Task SignInOffline(bool isStartUp = false)
        {
            nlogLogger.Trace("Enter SignInOffline");
            try
            {
                if (this._wrongCredentialsEntered)
                {
                    await EFMessenger.warningMsg($"Wrong credentials are entered, the application is shutting down.{Environment.NewLine}{Environment.NewLine}Please relaunch the application and try again ...");
                    EFUtils.CloseApplication();
                }
                // Loads the saved user name and group into ApplicationManager first, so the
                // UserName check below can fall back to GlobalUserId when no credential exists.
                this.LoadUserDetails();

                if (string.IsNullOrEmpty(this.UserName))
                {
                    var message = $"You are logging in for the first time and the device is either disconnected or the server is not responding. Please ensure you are connected or contact your support representative.{Environment.NewLine}{Environment.NewLine}BrameNex is shutting down ...";

                    nlogLogger.Warn(message);
                    await EFMessenger.warningMsg(message);
                    EFUtils.CloseApplication();
                }
                if (!ConfigManager.ConfigFileExists)
                {
                    var message = $"Your configuration file has been removed. You may have changed Portal Groups in your last application session. Please launch the application again when your device is connected to a network. ";

                    nlogLogger.Warn(message);
                    await EFMessenger.warningMsg(message);
                    EFUtils.CloseApplication();
                }
                if ((this.Credential == null) && (!isStartUp))
                {
                    var message = $"Your saved credentials do not exist or they have expired!  Reconnect your device to the internet and login again.{Environment.NewLine}{Environment.NewLine}BrameNex is shutting down ...";

                    nlogLogger.Warn(message);
                    await EFMessenger.warningMsg(message);
                    EFUtils.CloseApplication();
                }
                // LoadArcGISLicense returns null when the file is missing, so both a missing and
                // an empty license file fail this check.
                if (string.IsNullOrEmpty(this.LoadArcGISLicense()))
                {
                    var message = $"Your BrameNex license is invalid!  Reconnect your device to the internet and login again.{Environment.NewLine}{Environment.NewLine}BrameNex is shutting down ...";
                    
                    nlogLogger.Warn(message);
                    await EFMessenger.warningMsg(message);

                    EFUtils.CloseApplication();
                }
            }

            catch (Exception e)
            {
                nlogLogger.Fatal(e, e.Message);

                // Needs Application.Current.MainPage to exist in order to show the alert.
                await Application.Current.MainPage.DisplayAlert("BrameNex Mobile:  ERROR", e.Message, "Ok");

                EFUtils.CloseApplication();
            }
            nlogLogger.Trace("Exit SignInOffline");
        }
        /// <summary>
        /// Removes every global credential whose service URI string contains this session's URI.
        /// With deleteUserSettings true it also clears the challenge handler's credential cache and
        /// deletes the refresh token, license, user details and configuration files, so the next
        /// SignIn starts as a first login.
        /// </summary>
        public void SignOut(bool deleteUserSettings = true)
        {
            foreach (var credential in AuthenticationManager.Current.Credentials)
            {
                if (credential.ServiceUri.ToString().Contains(this._serviceUri))
                {
                    AuthenticationManager.Current.RemoveCredential(credential);
                }
            }

            if (deleteUserSettings)
            {
                // The cast matches the handler type that InitChallengeHandler installed for this
                // mode.
                if (this._isIntegratedWindowsAuthentication)
                    (AuthenticationManager.Current.ChallengeHandler as IwaChallengeHandler).ClearCredentialsCache();
                else
                    (AuthenticationManager.Current.ChallengeHandler as SignInChallengeHandler).ClearCredentialsCache();

                // File.Delete does nothing when the file is absent, so these calls can run even
                // when the files were never written.
                this.DeleteRefreshToken();
                this.DeleteArcGISLicense();
                this.DeleteUserDetails();
                this.DeleteConfigFile();
            }

            return;
        }
        /// <summary>
        /// Removes the downloaded application config, which ConfigManager.ConfigFileExists checks
        /// during offline sign-in. The file is renamed before deletion, as
        /// DecompressConfigurationFile also does.
        /// </summary>
        public void DeleteConfigFile()
        {
            var configFile = DependencyService.Get<IEFCloudFile>().GetFilePathAndName(APPLICATON_CONFIG_FILE_NAME_WITHOUT_PATH);
            if (File.Exists(configFile))
            {
                // Rename the file and then delete it
                var renamedFile = configFile + ".deleted";
                File.Move(configFile, renamedFile);
                File.Delete(renamedFile);
            }
        }

        #endregion

        #region Sign In a User

        /// <summary>
        /// Either returns true after SignInOnline or throws a plain Exception when the endpoint
        /// does not resolve; it never returns false.
        /// </summary>
        public async Task<bool> AttemptSignInOnline()
        {
            var successful = false;
            if (await PortalEndpointValidator.Instance.IsEndpointResolvable(this._serviceUri, this._isIntegratedWindowsAuthentication))
            {
                await this.SignInOnline();
                successful = true;
            }
            else throw new Exception();

            return successful;
        }
        /// <summary>
        /// Loads the user's prefixed portal groups and picks one. With several groups it reuses the
        /// group saved in the user details file or prompts for one; with one group it takes it
        /// directly. It then validates the group title, saves the user details, and unless a
        /// configuration is already loaded, downloads the single prefixed item shared with the
        /// group and unzips it. With no prefixed groups it warns, signs out with deletion and
        /// closes.
        /// </summary>
        private async Task LoadPortalSettings(bool isStartUp = false)
        {
            nlogLogger.Trace("Entering LoadPortalSettings");

            EFEventManager.SplashScreenTextChanged(this, $"Loading portal settings ...");

            await this.GetPortalInfo();  // this is the list of portal groups user is assigned to

            if (this.EFPortalGroups != null && this.EFPortalGroups.Any())
            {
                PortalGroup selectedGroup = null;
                if ((this.EFPortalGroups.Count() > 1))
                {
                    // A missing user details file means no group has been chosen on this device
                    // yet, so the user has to pick one.
                    if (!File.Exists(_userDetailsFile))
                    {
                        // Pick one and that is the one the application will use
                        if (isStartUp) // Cancel out of the login if no user selections in start up
                            throw new InvalidOperationException("No portal group selected. Aborting startup login.");

                        selectedGroup = await this.SelectPortalGroupFromList(removeCurrentFromList: false);

                        // Cancel out of the login if no user selections
                        if (selectedGroup == null)
                        {
                            // Setting the static flag makes the next SignInOnline challenge for
                            // credentials again instead of reusing the current session.
                            _forceChallenge = true;
                            throw new OperationCanceledException("No portal group selected.");
                        }
                        
                    }
                    else
                    {
                        // Use the user defaults selection
                        this.LoadUserDetails();
                        // ApplicationManager.SelectedPortalGroupId was just set by LoadUserDetails
                        // from the saved file.
                        selectedGroup = this.EFPortalGroups.FirstOrDefault(t => t.GroupId == ApplicationManager.SelectedPortalGroupId);
                        if (selectedGroup == null)
                        {
                            
                                // Deleting the file means the recursive call takes the prompt
                                // branch, so the user picks again from the current groups.
                                File.Delete(_userDetailsFile);
                            await EFMessenger.warningMsg($"You have been removed from your current portal group.  Please select a new one ...");
                            await LoadPortalSettings(isStartUp);
                            return;
                        }
                    }
                }
                else
                {
                    selectedGroup = this.EFPortalGroups[0];
                }

                var nameTag = string.Empty;
                var appName = string.Empty;
                var prodOrDev = string.Empty;
                var operatingCompany = string.Empty;
                var functionalGroup = string.Empty;

                if (selectedGroup != null) 
                {  
                    ApplicationManager.SelectedPortalGroupName = selectedGroup.Title;
                }

                // Title layout: app_environment_company-functionalGroup. For example,
                // "BrameNexCloud_Prod_Acme-Gas" gives app "BrameNexCloud", environment "Prod",
                // company "Acme" and functional group "Gas". A missing part stays empty and fails
                // a check below.
                var nameTagParts = selectedGroup.Title.Split('_').ToList();
                if (nameTagParts.Count > 0)
                    appName = nameTagParts.ElementAt(0);

                if (nameTagParts.Count > 1)
                    prodOrDev = nameTagParts.ElementAt(1);

                if (nameTagParts.Count > 2)
                    nameTag = nameTagParts.ElementAt(2);

                // When the title has fewer than three segments, nameTag is empty and Split returns
                // a single empty element; for example "X_Prod" leaves operatingCompany empty, so
                // the check below throws.
                var envOpcoFunctinalGroup = nameTag.Split('-').ToList();
                if (envOpcoFunctinalGroup.Count > 0)
                    operatingCompany = envOpcoFunctinalGroup.ElementAt(0);

                if (envOpcoFunctinalGroup.Count > 1)
                    functionalGroup = envOpcoFunctinalGroup.ElementAt(1);

                // The comparison is exact and case-sensitive.
                if (string.IsNullOrEmpty(appName) || appName != this.m_EfApplicationName)
                    throw new Exception($"{this.m_EfApplicationName} application name not found for user ...");

                if (string.IsNullOrEmpty(operatingCompany))
                    throw new Exception("Operating company not found for user ...");

                if (string.IsNullOrEmpty(prodOrDev))
                    throw new Exception("Environment not found for user ...");

                if (string.IsNullOrEmpty(functionalGroup))
                    throw new Exception("Functional group not found for user ...");

                // The choice is saved before the download, so a later launch reuses this group
                // even if the download below fails.
                this.StoreUserDetails(this.UserName, selectedGroup.GroupId, operatingCompany, selectedGroup.Title);

                if (ConfigManager.ConfigLoaded) // No need to re-download - configuration is already loaded
                    return;

                // Queries items shared with the group, at most 100 per request and sorted by item
                // id; only items whose title carries the prefix are kept.
                var queryParams = new PortalQueryParameters($"group:{selectedGroup.GroupId}")
                {
                    Limit = 100,                          //100 items 
                    SortField = "id",                     //Sort by item id
                    SortOrder = PortalQuerySortOrder.Ascending
                };

                var portalGroupItems =
                    (await this.PortalUser.Portal.FindItemsAsync(queryParams)).Results
                        .Where(x => x.Title.StartsWith(this.m_EfPortalPrefix)).ToList();

                if (portalGroupItems != null && portalGroupItems.Any())
                {
                    // Exactly one prefixed item must exist, because that single item is taken as
                    // the configuration package.
                    if (portalGroupItems.Count() > 1)
                    {
                        throw new Exception($"Multiple {m_EfApplicationName} portal group items found for user ...");
                    }
                    var portalItem = portalGroupItems.FirstOrDefault();
                    if (portalItem == null)
                    {
                        throw new Exception($"Unable to find portal group items that start with {m_EfPortalPrefix} ...");
                    }

                    var itemId = portalItem.ItemId;

                    var fullPortalItem = await PortalItem.CreateAsync(this.PortalUser.Portal, itemId);
                    var cyroRexFileService = DependencyService.Get<IEFCloudFile>();
                    var unzippedConfigFileNameAndPath = string.Empty;
                    if (cyroRexFileService != null)
                    {
                        var tempPath = cyroRexFileService.GetFilePathAndName("Temp");
                        unzippedConfigFileNameAndPath = Path.Combine(tempPath, fullPortalItem.Name);
                    }

                    // Only a file name ending in exactly ".zip" is decompressed; any other
                    // download stays in the Temp folder under the item's name.
                    var configFileNameAndPath = await this.DownloadConfigurationFile(itemId);
                    if (!string.IsNullOrEmpty(configFileNameAndPath) && Path.GetExtension(configFileNameAndPath) == ".zip")
                    {
                        this.DecompressConfigurationFile(configFileNameAndPath);
                    }
                }
                else
                {
                    var message = "Exiting BrameNex ...";
                    if (isStartUp) // Cancel out of the login if no user selections in start up
                        message = "Aborting login ...";

                    throw new Exception("Cannot find a configuration file shared with your portal group. " + message);
                }
            }
            else
            {
                // No prefixed groups is final: at startup the message reads as aborting the login,
                // otherwise as exiting the application, and both paths sign out with full deletion
                // before closing.
                var message = "Exiting BrameNex ...";
                if (isStartUp) // Cancel out of the login if no user selections in start up
                    message = "Aborting login ...";

                await EFMessenger.warningMsg($"No {m_EfApplicationName} portal groups found for user. {message}");
                SignOut(deleteUserSettings: true);
                EFUtils.CloseApplication();
            }

            nlogLogger.Trace("Exiting LoadPortalSettings");
        }
        /// <summary>
        /// Makes sure Portal is loaded, then keeps only the groups whose title starts with the
        /// prefix. An empty result is allowed here and handled by LoadPortalSettings.
        /// </summary>
        private async Task GetPortalInfo()
        {
            if (this.Portal == null)
                await this.SetPortal();

            var groups = GetPortalGroups();
            if (groups == null)
            {
                throw new Exception("No portal groups found for user ...");
            }

            this.EFPortalGroups = groups.Where(x => x.Title.StartsWith(this.m_EfPortalPrefix)).ToList();
        }
        /// <summary>
        /// Creates the portal object using the credentials registered with AuthenticationManager
        /// and requires a signed-in user. A missing user becomes an OperationCanceledException
        /// tagged with the invalid-login reason.
        /// </summary>
        private async Task SetPortal()
        {
            nlogLogger.Trace("Enter SetPortal");
            try
            {
                this.Portal = await ArcGISPortal.CreateAsync(new Uri(this._serviceUri));
                if (this.Portal == null)
                    throw new Exception($"Unable to connect to Portal: {this._serviceUri}");

                if (this.PortalUser == null)
                {
                    var canEx = new OperationCanceledException("Unable to retrieve Portal user account.");
                    canEx.Data.Add(CANCEL_REASON, INVALID_LOGIN);
                    throw canEx;
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message);
                // HTTP and cancel failures are treated as bad credentials: cached credentials are
                // deleted, the IWA handler is reset and the wrong-credentials flag is set so
                // SignInOffline shuts down. Every exception is then rethrown.
                if ((ex is HttpRequestException) || (ex is OperationCanceledException))
                {
                    // The message task is not awaited, so the rethrow happens without waiting for
                    // the message.
                    EFMessenger.infoMsg("Invalid username or password");
                    CredentialManager.DeleteCachedCredentials();
                    ResetIwaChallengeHandler();
                    this._wrongCredentialsEntered = true;
                }

                throw;
            }
            nlogLogger.Trace("Exiting SetPortal");
        }
        /// <summary>
        /// Reloads the filtered groups when none are cached, then shows the picker. The result is
        /// null when the user cancels or no group is left to offer.
        /// </summary>
        public async Task<PortalGroup> SelectPortalGroupFromList(bool removeCurrentFromList)
        {
            if (this.EFPortalGroups == null || this.EFPortalGroups.Count == 0)
            {
                await GetPortalInfo();
            }

            return await this.PromptUserForPortalGroup(removeCurrentFromList);
        }
        /// <summary>
        /// Bridges a modal selection page to an awaitable task through a TaskCompletionSource. The
        /// page is shown on the main thread, and the task completes with the chosen group, with
        /// null on cancel, or with the page's exception.
        /// </summary>
        private Task<PortalGroup> PromptUserForPortalGroup(bool removeCurrentFromList)
        {
            var tcs = new TaskCompletionSource<PortalGroup>();
            var portalList = new ObservableCollection<SelectFromMultipleObject>();
            if (this.EFPortalGroups != null && this.EFPortalGroups.Count > 0)
            {
                foreach (var group in this.EFPortalGroups.OrderBy(x => x.Title))
                {
                    // With removeCurrentFromList true, the group already saved as selected is left
                    // out, which lets the user switch to a different group.
                    if (!removeCurrentFromList || group.GroupId != ApplicationManager.SelectedPortalGroupId)
                    {
                        var selObj = new SelectFromMultipleObject
                        {
                            ObjectHeader = group.Title,
                            ObjectSubheader = group.GroupDescription,
                            ObjectSubheaderVisible = true,
                            ObjectIdVisible = false
                        };

                        portalList.Add(selObj);
                    }
                }
            }
            if (portalList.Count > 0)
            {
                Device.BeginInvokeOnMainThread(
                async () =>
                {
                    try
                    {
                        var sfmowPortalGroup = new SelectFromMultipleObjectsWindow("PortalGroups_ToolHeader32.png", "Select Portal Group", "Portal Groups:", portalList, false, false);
                        await Application.Current.MainPage.Navigation.PushModalAsync(sfmowPortalGroup);
                        // PageClosedTask yields null when the page closes without a selection.
                        var pageResult = await sfmowPortalGroup.PageClosedTask;
                        if (pageResult != null)
                        {
                            nlogLogger.Info($"{sfmowPortalGroup.SelectedObject.ObjectHeader} portal group selected");
                            // The chosen row is mapped back to a group by title, so if two groups
                            // share a title the first one in the list is returned.
                            tcs.SetResult(this.EFPortalGroups.FirstOrDefault(t => t.Title == sfmowPortalGroup.SelectedObject.ObjectHeader));
                        }
                        else
                        {
                            tcs.SetResult(null); //Cancelled
                        }

                    }
                    catch (System.Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                });
            }
            else
            {
                // When the list is empty the task completes with null, as on cancel.
                EFMessenger.warningMsg($"You are not assigned to any other portal groups ...");
                tcs.SetResult(null);
            }
            return tcs.Task;
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Downloads the portal item's data into the Temp folder under the item's name and returns
        /// that path. The full stream is copied into memory first, so an empty download can be
        /// rejected before any file is created.
        /// </summary>
        private async Task<string> DownloadConfigurationFile(string itemId) //downloads the .zip file
        {
            EFEventManager.SplashScreenTextChanged(this, $"Downloading configuration file ...");

            DateTimeOffset? modified = DateTimeOffset.MinValue;
            var portalItem = await PortalItem.CreateAsync(this.PortalUser.Portal, itemId);

            var cyroRexFileService = DependencyService.Get<IEFCloudFile>();
            var fileName = string.Empty;
            if (cyroRexFileService != null)
            {
                var tempPath = cyroRexFileService.GetFilePathAndName("Temp");
                // Directory.CreateDirectory returns the existing directory without error, so
                // repeated downloads reuse the folder.
                DirectoryInfo info = Directory.CreateDirectory(tempPath);
                if (!info.Exists)
                    throw new Exception("Unable to create temp directory for config file download!!!");

                fileName = Path.Combine(tempPath, portalItem.Name);
            }
            modified = portalItem.Modified;

            var itemStream = await portalItem.GetDataAsync();
            MemoryStream memStream = new MemoryStream();
            await itemStream.CopyToAsync(memStream);
            if (memStream.Length == 0)
            {
                throw new Exception("Downloaded config file is empty.  Exiting app ...");
            }

            // File.Create overwrites any earlier download with the same item name.
            using (var filestream = File.Create(fileName))
            {
                memStream.Seek(0, SeekOrigin.Begin);
                memStream.CopyTo(filestream);
                filestream.Close();
                memStream.Dispose();
                filestream.Dispose();
            }

            return fileName;
        }
        /// <summary>
        /// Reads the name of the archive's first entry, unzips the archive next to it, and moves
        /// that entry's file to the application config path, replacing any existing config by
        /// renaming it and then deleting it.
        /// </summary>
        private void DecompressConfigurationFile(string configFileNameAndPath)
        {
            EFEventManager.SplashScreenTextChanged(this, $"Decompressing configuration file ...");

            if (!File.Exists(configFileNameAndPath))
            {
                throw new ArgumentException($"Config zip file does not at exist at {configFileNameAndPath} ...");
            }

            var decompressFolderPath = Path.GetDirectoryName(configFileNameAndPath);
            var decompressedFileNameWithoutPath = string.Empty;

            using (ZipArchive archive = ZipFile.OpenRead(configFileNameAndPath))
            {
                // Entries[0] throws when the archive has no entries.
                decompressedFileNameWithoutPath = archive.Entries[0].FullName; //assumes only one file in the zip archive
            }

            ZipFileManager zh = new ZipFileManager();
            zh.UnzipFile(configFileNameAndPath, decompressFolderPath, false);

            var existingConfigFile = Path.Combine(decompressFolderPath, decompressedFileNameWithoutPath);
            var cyroRexFileService = DependencyService.Get<IEFCloudFile>();
            if (cyroRexFileService != null)
            {
                var finalConfigFileNameAndPath = cyroRexFileService.GetFilePathAndName(APPLICATON_CONFIG_FILE_NAME_WITHOUT_PATH);
                if (File.Exists(finalConfigFileNameAndPath))
                {
                    // Rename the file and then delete it
                    var renamedFile = finalConfigFileNameAndPath + ".deleted";
                    File.Move(finalConfigFileNameAndPath, renamedFile);
                    File.Delete(renamedFile);
                }

                File.Move(existingConfigFile, finalConfigFileNameAndPath);
            }
            else
                throw new Exception("Unable to unzip config file into its final resting place ...");
        }

        /// <summary>
        /// Posts the username, password, a fixed expiration value and a JSON format flag to the
        /// endpoint's generateToken resource. It returns the token with its expiration converted
        /// from Unix-epoch milliseconds. A null credential returns a default pair with both parts
        /// null.
        /// </summary>
        public async Task<KeyValuePair<string, DateTime?>> GetTokenAsync(string endpoint, NetworkCredential netCred)
        {
            string token = null;
            double expiration = 0;

            if (netCred == null)
            {
                return new KeyValuePair<string, DateTime?>();
            }

            var httpConfig = new HttpConfig() { Credentials = netCred, Uri = endpoint };

            var httpClient = DependencyService.Get<IHttpClientService>().GetHttpClient(httpConfig);
            Dictionary<string, string> collection = new Dictionary<string, string>();

            //generateToken requires
            var username = netCred.UserName;
            collection.Add("username", username);

            var password = netCred.Password;
            collection.Add("password", password);

            collection.Add("expiration", "480");

            //f is the response type format (JSON or HTML  f ="html" or f = "json")
            collection.Add("f", "json");
            collection.Add("referer", "http://www.arcgis.com");

            // The endpoint is joined without a separator, so it must already end with a slash.
            var requestUri = $"{endpoint}{"generateToken"}";
            var postContent = new FormUrlEncodedContent(collection);

            var httpResponse = await httpClient.PostAsync(requestUri, postContent);

            var responseContent = await httpResponse.Content.ReadAsStringAsync();
            // Parse errors are swallowed, leaving the token null and the expiration 0, which
            // converts to the Unix epoch itself.
            try
            {
                JObject jsonResult = JObject.Parse(responseContent);
                token = (string)jsonResult.GetValue("token");
                expiration = Convert.ToDouble(jsonResult.GetValue("expires"));
            }
            catch (Exception)
            {
                // ignored
            }

            // Convert from milliseconds since the Unix epoch to Date
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // For example, an expires value of 60000 gives one minute after midnight UTC on the
            // epoch day.
            DateTime expirationDate = origin.AddMilliseconds(expiration);

            return new KeyValuePair<string, DateTime?>(token, expirationDate);
        }

        /// <summary>
        /// Asks the OAuth challenge handler for a credential. It requires an OAuthTokenCredential
        /// carrying a refresh token and throws AuthenticationException otherwise, which
        /// SignInOnline catches and retries. The refresh token is saved to disk, and the credential
        /// is added globally only for a direct request, not one raised by a failed response.
        /// </summary>
        private async Task<Credential> CreateCredentialAsync(CredentialRequestInfo credRequestInfo)
        {
            if (credRequestInfo.Response != null)
            {
                // Do not ask credential for alternate portal requested by role
                if (credRequestInfo.ServiceUri.ToString().StartsWith(this._serviceUri))
                {
                    // For a request raised by a response on this portal while a credential already
                    // exists, the user lacks access, so it fails instead of prompting again.
                    if (AuthenticationManager.Current.FindCredential(credRequestInfo.ServiceUri) != null)
                    {
                        throw new Exception($"Current logged in user does not have access ...");
                    }
                }
            }

            if (credRequestInfo.GenerateTokenOptions == null)
                credRequestInfo.GenerateTokenOptions = new GenerateTokenOptions();

            if (!(await AuthenticationManager.Current.ChallengeHandler.CreateCredentialAsync(credRequestInfo) is OAuthTokenCredential oAuthCredential))
                throw new AuthenticationException("NULL oAuth Credential ...");

            if (oAuthCredential.OAuthRefreshToken == null)
                throw new AuthenticationException("NULL oAuth Credential Token ...");


            // Saved so the next launch can sign in silently through CheckUseRefreshToken.
            this.StoreRefreshToken(oAuthCredential.OAuthRefreshToken);

            if (credRequestInfo.Response == null)
                // If we are challenging for alternate portal content, then the original or returned credential should not
                // be returned to the challenger
                AuthenticationManager.Current.AddCredential(oAuthCredential);

            return oAuthCredential;
        }
        /// <summary>
        /// IWA counterpart of CreateCredentialAsync: same access check and same rule for adding the
        /// credential, but it expects an ArcGISNetworkCredential and saves no refresh token.
        /// </summary>
        private async Task<Credential> CreateIwaCredentialAsync(CredentialRequestInfo credRequestInfo)
        {
            if (credRequestInfo.Response != null)
            {
                // Do not ask credential for alternate portal requested by role
                if (credRequestInfo.ServiceUri.ToString().StartsWith(this._serviceUri))
                {
                    if (AuthenticationManager.Current.FindCredential(credRequestInfo.ServiceUri) != null)
                    {
                        throw new Exception($"Current logged in user does not have access ...");
                    }
                }
            }

            if (credRequestInfo.GenerateTokenOptions == null)
                credRequestInfo.GenerateTokenOptions = new GenerateTokenOptions();

            if (!(await AuthenticationManager.Current.ChallengeHandler.CreateCredentialAsync(credRequestInfo) is ArcGISNetworkCredential netCred))
                throw new AuthenticationException("Unable to retrieve credentials.");


            if (credRequestInfo.Response == null)
                // If we are challenging for alternate portal content, then the original or returned credential should not
                // be returned to the challenger
                AuthenticationManager.Current.AddCredential(netCred);

            return netCred;
        }

        /// <summary>
        /// Copies the credentials into an array first, so removing them does not change the
        /// collection being enumerated.
        /// </summary>
        private void RemovePreviousCredentials()
        {
            var credentials = AuthenticationManager.Current.Credentials.ToArray();

            foreach (var credential in credentials)
            {
                AuthenticationManager.Current.RemoveCredential(credential);
            }
        }
        /// <summary>
        /// Loads the saved refresh token, exchanges it for a new access token, saves the token the
        /// credential then holds, and registers the credential. With no saved token it returns
        /// without adding a credential, so SignInOnline goes on to challenge.
        /// </summary>
        private async Task CheckUseRefreshToken(bool offlineMode)
        {
            try
            {
                //[0] This should be the only place where new tokens are submitted - through refresh token process
                //    else you get the "Another sessions is in progress message"
                //[1] Load the saved refresh token
                //[2] Create an OAuth token credential using the refresh token
                //[3] We need to refresh the token
                //[4] Store the new refresh token
                //[5] Add the new token credentials
                var refreshToken = this.LoadRefreshToken();
                if (string.IsNullOrEmpty(refreshToken))
                {
                    return;
                }

                var credential = new OAuthTokenCredential { OAuthRefreshToken = refreshToken };
                credential.ServiceUri = new Uri(this._serviceUri);
                credential.GenerateTokenOptions = new GenerateTokenOptions
                {
                    TokenAuthenticationType = TokenAuthenticationType.OAuthAuthorizationCode
                };

                await credential.RefreshTokenAsync();
                this.StoreRefreshToken(credential.OAuthRefreshToken);

                AuthenticationManager.Current.AddCredential(credential);
            }
            catch (ArcGISWebException exception)
            {
                // Error code 498 is swallowed online, leaving no new credential so a challenge
                // follows; offline it becomes an AuthenticationException. Other codes are
                // rethrown.
                if (exception.Code == 498)
                {
                    if (offlineMode)
                    {
                        throw new AuthenticationException("Your offline session has expired.  You need to restart this application when connected to the network in order to start a new session.\r\nBrameNex will now close ...");
                    }
                }
                else
                    throw exception;
            }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the license file with the portal's license
        /// JSON.
        /// </summary>
        private void StoreArcGISLicense(string licenseJSON)
        {
            var folderPath = Path.GetDirectoryName(this._arcGISLicenseFile);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            File.WriteAllText(this._arcGISLicenseFile, licenseJSON);
        }
        /// <summary>
        /// Returns null when the file is missing, which SignInOffline treats the same as an empty
        /// license.
        /// </summary>
        private string LoadArcGISLicense()
        {
            if (!File.Exists(this._arcGISLicenseFile))
            {
                return null;
            }

            var license = File.ReadAllText(this._arcGISLicenseFile);
            return license;
        }
        private void DeleteArcGISLicense()
        {
            File.Delete(this._arcGISLicenseFile);
        }

        /// <summary>
        /// Overwrites the token file each time, so only the most recent refresh token is kept.
        /// </summary>
        private void StoreRefreshToken(string refreshToken)
        {
            var folderPath = Path.GetDirectoryName(this._refreshTokenFile);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            File.WriteAllText(this._refreshTokenFile, refreshToken);
        }
        /// <summary>
        /// A missing file returns null, which CheckUseRefreshToken treats as no saved session.
        /// </summary>
        private string LoadRefreshToken()
        {
            if (!File.Exists(this._refreshTokenFile))
            {
                return null;
            }

            var refreshToken = File.ReadAllText(this._refreshTokenFile);
            return refreshToken;
        }
        private void DeleteRefreshToken()
        {
            File.Delete(this._refreshTokenFile);
        }

        /// <summary>
        /// Writes four lines in a fixed order: user name, group id, company name, group title.
        /// LoadUserDetails reads them back in the same order, and this method also updates the
        /// matching ApplicationManager globals.
        /// </summary>
        public void StoreUserDetails(string userName, string portalGroupId, string opcoName, string portalGroupName)
        {
            // Only the folder check expands environment variables; the write below uses the path
            // unchanged.
            var folderPath = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(this._userDetailsFile));
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            ApplicationManager.GlobalUserId = userName;
            ApplicationManager.SelectedPortalGroupId = portalGroupId;

            File.WriteAllLines(this._userDetailsFile, new List<string>() { userName, portalGroupId, opcoName, portalGroupName });
        }
        /// <summary>
        /// Reads the four lines back into ApplicationManager. When the file is missing, the globals
        /// are set to null; a short file leaves its missing lines null because ReadLine returns
        /// null at end of file. The company name is read but not copied to a global.
        /// </summary>
        private void LoadUserDetails()
        {
            var userDetails = new UserDetails();
            if (File.Exists(this._userDetailsFile))
            {
                using (var sr = new StreamReader(this._userDetailsFile))
                {
                    var userName = sr.ReadLine();
                    var groupId = sr.ReadLine();
                    var opcoName = sr.ReadLine();
                    var groupName = sr.ReadLine();
                    userDetails = new UserDetails { GlobalUserId = userName, PortalGroupId = groupId, OperatingCompanyName = opcoName, PortalGroupName = groupName };
                }
            }

            ApplicationManager.GlobalUserId = userDetails.GlobalUserId;
            ApplicationManager.SelectedPortalGroupId = userDetails.PortalGroupId;
            ApplicationManager.SelectedPortalGroupName = userDetails.PortalGroupName;
        }
        private void DeleteUserDetails()
        {
            File.Delete(this._userDetailsFile);
        }

        /// <summary>
        /// Requires Portal to be loaded, or this throws NullReferenceException.
        /// </summary>
        public IEnumerable<PortalGroup> GetPortalGroups()
        {
            return this.Portal.User.Groups;
        }
        /// <summary>
        /// Returns the items in the signed-in user's own content, and requires Portal to be loaded.
        /// </summary>
        public async Task<IEnumerable<PortalItem>> GetPortalItems()
        {
            var content = await this.Portal.User.GetContentAsync();
            var items = content.Items;

            return items;
        }

        /// <summary>
        /// Does nothing under OAuth, because the cast yields null and the call is skipped.
        /// </summary>
        private static void ResetIwaChallengeHandler()
        {
            // If IWA challenge handler was setup ...
            (AuthenticationManager.Current.ChallengeHandler as IwaChallengeHandler)?.Reset();
        }

        #endregion

        /// <summary>
        /// Mirrors the four lines of the user details file.
        /// </summary>
        private class UserDetails
        {
            public string GlobalUserId { get; set; }
            public string OperatingCompanyName { get; set; }
            public string PortalGroupId { get; set; }
            public string PortalGroupName { get; set; }
        }
    }
}
