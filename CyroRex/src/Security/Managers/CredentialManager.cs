/*
 * Keeps credentials across sessions as one JSON list stored under a single secure-storage key.
 * Each write method loads the whole list, edits it and saves it back, so the list is the only
 * place entries live. FromCredential flattens a runtime credential into a SavedCredential, and
 * ToCredential rebuilds it by matching the saved type name. RetrieveAll and
 * GetArcGISTokenCredential read through that path. The write methods are async void: they hand
 * back nothing to await and send any failure to the log only.
 */
using Esri.ArcGISRuntime.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using AuthenticationManager = Esri.ArcGISRuntime.Security.AuthenticationManager;

namespace CyroRex.Security.Managers
{
    /// <summary>
    /// Keeps the credentials a user allowed to be saved in the device's secure storage, so that a
    /// later session can restore them.
    /// </summary>
    public static class CredentialManager
    {
        /// <summary>
        /// Every saved credential shares this one key, so each save replaces the whole list.
        /// </summary>
        private const string SECURE_STORAGE_KEY = "SavedCredentials";

        /// <summary>
        /// Resolved once, when the class is first used, so the log manager must be registered
        /// before then.
        /// </summary>
        private static CyroRex.Interfaces.INLogLogger nlogLogger = Xamarin.Forms.DependencyService.Get<CyroRex.Interfaces.INLogManager>().GetLog();

        /// <summary>
        /// A credential as it is saved: the kind of credential and the parts that rebuild it.
        /// </summary>
        private class SavedCredential
        {
            /// <summary>
            /// Holds the runtime type name of the credential, and ToCredential rebuilds only the
            /// three names it switches on.
            /// </summary>
            public string Kind { get; set; }
            public string ServiceUri { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public string Domain { get; set; }
            public string Token { get; set; }
            public string RefreshToken { get; set; }
            /// <summary>
            /// Only token credentials fill Token and ExpirationDate; the other kinds leave both
            /// null.
            /// </summary>
            public DateTimeOffset? ExpirationDate { get; set; }
        }

        #region Public Methods
        public static async Task<IEnumerable<Credential>> RetrieveAll()
        {
            // Entries with an unrecognised Kind come back null and are dropped here. Load errors
            // are not caught.
            return (await Load()).Select(ToCredential).Where(c => c != null).ToList();
        }

        public static async void AddCredential(Credential credential)
        {
            try
            {
                var saved = await Load();
                // Keeps at most one entry per service and credential type: the old entry is
                // removed before the new one is added, so repeated saves don't grow the list.
                saved.RemoveAll(s => s.ServiceUri == credential.ServiceUri?.ToString() && s.Kind == credential.GetType().Name);
                saved.Add(FromCredential(credential));
                await Save(saved);
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Records the portal user's name on the saved credential of the service, so that the
        /// saved credential says whose it is.
        /// </summary>
        public static async void UpdateCachedCredentialUserName(Credential credential, string userName, string serviceUri)
        {
            try
            {
                if (credential == null)
                    return;
                var saved = await Load();
                // Compares the given string with the stored Uri text exactly. If nothing matches,
                // storage is left unchanged.
                var entry = saved.FirstOrDefault(s => s.ServiceUri == serviceUri && s.Kind == credential.GetType().Name);
                if (entry != null)
                {
                    entry.UserName = userName;
                    await Save(saved);
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message);
            }
        }

        public static async void RemoveAllCredentials()
        {
            try
            {
                // Writes an empty list rather than removing the key, so Load then returns an empty
                // list.
                await Save(new List<SavedCredential>());
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message);
            }
        }

        public static void DeleteCachedCredentials()
        {
            // Starts the clear without waiting for it, because RemoveAllCredentials returns no
            // task.
            RemoveAllCredentials();
        }

        /// <summary>
        /// The token credential of the session's services, as the authentication manager holds it,
        /// else as it was saved; null when there is none.
        /// </summary>
        public static async Task<ArcGISTokenCredential> GetArcGISTokenCredential()
        {
            // Credentials held in memory win over saved ones, and storage is read only when none
            // is found there.
            return AuthenticationManager.Current.Credentials.OfType<ArcGISTokenCredential>().FirstOrDefault()
                ?? (await RetrieveAll()).OfType<ArcGISTokenCredential>().FirstOrDefault();
        }
        #endregion

        #region Helper Methods
        private static async Task<List<SavedCredential>> Load()
        {
            var json = await SecureStorage.GetAsync(SECURE_STORAGE_KEY);
            // A missing or empty value means nothing has been saved yet, which gives an empty
            // list.
            return string.IsNullOrEmpty(json) ? new List<SavedCredential>() : JsonConvert.DeserializeObject<List<SavedCredential>>(json);
        }

        private static Task Save(List<SavedCredential> saved)
        {
            return SecureStorage.SetAsync(SECURE_STORAGE_KEY, JsonConvert.SerializeObject(saved));
        }

        private static SavedCredential FromCredential(Credential credential)
        {
            // The type checks below are not exclusive, so a credential that matches several of
            // them gets the parts of each.
            var saved = new SavedCredential { Kind = credential.GetType().Name, ServiceUri = credential.ServiceUri?.ToString() };
            if (credential is ArcGISNetworkCredential networkCredential && networkCredential.Credentials is NetworkCredential network)
            {
                saved.UserName = network.UserName;
                saved.Password = network.Password;
                saved.Domain = network.Domain;
            }
            if (credential is TokenCredential tokenCredential)
            {
                saved.Token = tokenCredential.Token;
                saved.ExpirationDate = tokenCredential.ExpirationDate;
            }
            if (credential is OAuthTokenCredential oAuthCredential)
            {
                saved.UserName = oAuthCredential.UserName;
                saved.RefreshToken = oAuthCredential.OAuthRefreshToken;
            }
            return saved;
        }

        private static Credential ToCredential(SavedCredential saved)
        {
            // An empty ServiceUri restores as a null Uri instead of reaching the Uri constructor.
            var serviceUri = string.IsNullOrEmpty(saved.ServiceUri) ? null : new Uri(saved.ServiceUri);
            switch (saved.Kind)
            {
                case nameof(ArcGISNetworkCredential):
                    // Restored network credentials always pre-authenticate, because no setting
                    // from the original is saved.
                    return new ArcGISNetworkCredential { ServiceUri = serviceUri, Credentials = new NetworkCredential(saved.UserName, saved.Password, saved.Domain), PreAuthenticateBehavior = PreAuthenticateBehavior.AlwaysPreauthenticate };
                case nameof(ArcGISTokenCredential):
                    return new ArcGISTokenCredential { ServiceUri = serviceUri, Token = saved.Token, ExpirationDate = saved.ExpirationDate };
                case nameof(OAuthTokenCredential):
                    return new OAuthTokenCredential { ServiceUri = serviceUri, Token = saved.Token, ExpirationDate = saved.ExpirationDate, UserName = saved.UserName, OAuthRefreshToken = saved.RefreshToken };
                default:
                    return null;
            }
        }
        #endregion
    }
}
