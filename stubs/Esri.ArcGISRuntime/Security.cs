// Stand-in for ArcGIS Runtime's security: credentials and the authentication manager that holds
// them. An OAuth sign-in asks the authorize handler for the portal's sign-in (the browser step),
// then the portal's token endpoint for the token; a refresh token is exchanged there too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Http;
using Esri.ArcGISRuntime.Internal;

namespace Esri.ArcGISRuntime.Security
{
    public enum AuthenticationType
    {
        Token,
        NetworkCredential
    }

    public enum TokenAuthenticationType
    {
        OAuthAuthorizationCode
    }

    public enum PreAuthenticateBehavior
    {
        AlwaysPreauthenticate
    }

    public abstract class Credential
    {
        private protected Credential()
        {
        }

        public Uri ServiceUri { get; set; }

        internal abstract AuthenticationType AuthenticationType { get; }
    }

    public class ArcGISNetworkCredential : Credential
    {
        public ICredentials Credentials { get; set; }

        public PreAuthenticateBehavior PreAuthenticateBehavior { get; set; }

        internal override AuthenticationType AuthenticationType => AuthenticationType.NetworkCredential;
    }

    public abstract class TokenCredential : Credential
    {
        private protected TokenCredential()
        {
        }

        public string Token { get; set; }

        public DateTimeOffset? ExpirationDate { get; set; }

        internal override AuthenticationType AuthenticationType => AuthenticationType.Token;
    }

    public class ArcGISTokenCredential : TokenCredential
    {
    }

    public class OAuthTokenCredential : TokenCredential
    {
        public string UserName { get; set; }

        public string OAuthRefreshToken { get; set; }

        public GenerateTokenOptions GenerateTokenOptions { get; set; }

        /// <summary>Asks the server for a new token with the refresh token; a refused refresh token is thrown as the server's error.</summary>
        public async Task RefreshTokenAsync()
        {
            var server = AuthenticationManager.Current.FindServer(ServiceUri);
            var token = await ArcGISRest.PostAsync(ArcGISRest.Sharing(server?.ServerUri ?? ServiceUri, "oauth2/token"), ("grant_type", "refresh_token"),
                ("refresh_token", OAuthRefreshToken), ("client_id", server?.OAuthClientInfo?.ClientId)).ConfigureAwait(false);
            Read(token);
        }

        /// <summary>Takes the token, its expiry and its user from the token endpoint's answer, and a new refresh token when there is one.</summary>
        internal void Read(JsonElement token)
        {
            Token = token.GetProperty("access_token").GetString();
            ExpirationDate = DateTimeOffset.UtcNow.AddSeconds(token.GetProperty("expires_in").GetDouble());
            UserName = ArcGISRest.Text(token, "username") ?? UserName;
            OAuthRefreshToken = ArcGISRest.Text(token, "refresh_token") ?? OAuthRefreshToken;
        }
    }

    public class GenerateTokenOptions
    {
        public TokenAuthenticationType TokenAuthenticationType { get; set; }
    }

    public class OAuthClientInfo
    {
        public string ClientId { get; set; }

        public Uri RedirectUri { get; set; }
    }

    public class ServerInfo
    {
        public Uri ServerUri { get; set; }

        public TokenAuthenticationType TokenAuthenticationType { get; set; }

        public OAuthClientInfo OAuthClientInfo { get; set; }
    }

    public class CredentialRequestInfo
    {
        public Uri ServiceUri { get; set; }

        public AuthenticationType AuthenticationType { get; set; }

        public GenerateTokenOptions GenerateTokenOptions { get; set; }

        /// <summary>The response that asked for the credential, when a request was refused; unset for a request made up front.</summary>
        public HttpResponseMessage Response { get; internal set; }
    }

    public interface IChallengeHandler
    {
        Task<Credential> CreateCredentialAsync(CredentialRequestInfo info);
    }

    /// <summary>The browser step of an OAuth sign-in: it shows the authorize address and hands back the parameters the server redirects to the callback address with.</summary>
    public interface IOAuthAuthorizeHandler
    {
        Task<IDictionary<string, string>> AuthorizeAsync(Uri serviceUri, Uri authorizeUri, Uri callbackUri);
    }

    /// <summary>Answers a challenge by signing in to the server, and keeps the credentials it got when allowed to.</summary>
    public class SignInChallengeHandler : IChallengeHandler
    {
        readonly List<Credential> saved = new List<Credential>();

        public bool AllowSaveCredentials { get; set; }

        public async Task<Credential> CreateCredentialAsync(CredentialRequestInfo info)
        {
            var credential = await AuthenticationManager.Current.GenerateCredentialAsync(info.ServiceUri).ConfigureAwait(false);
            if (AllowSaveCredentials)
            {
                lock (saved)
                    saved.Add(credential);
            }
            return credential;
        }

        public void ClearCredentialsCache()
        {
            lock (saved)
                saved.Clear();
        }
    }

    /// <summary>Holds the credentials and registered servers of the app, and who to ask for a missing credential.</summary>
    public sealed class AuthenticationManager
    {
        readonly List<Credential> credentials = new List<Credential>();
        readonly List<ServerInfo> servers = new List<ServerInfo>();

        AuthenticationManager()
        {
        }

        public static AuthenticationManager Current { get; } = new AuthenticationManager();

        public IChallengeHandler ChallengeHandler { get; set; }

        public IOAuthAuthorizeHandler OAuthAuthorizeHandler { get; set; }

        public TimeSpan TokenExpirationInterval { get; set; }

        /// <summary>A copy of the credentials held, so a caller may remove them as it goes.</summary>
        public IEnumerable<Credential> Credentials
        {
            get
            {
                lock (credentials)
                    return credentials.ToArray();
            }
        }

        /// <summary>Adds a credential, in place of one held for the same address and kind.</summary>
        public void AddCredential(Credential credential)
        {
            lock (credentials)
            {
                credentials.RemoveAll(c => c.AuthenticationType == credential.AuthenticationType && c.ServiceUri == credential.ServiceUri);
                credentials.Add(credential);
            }
        }

        public void RemoveCredential(Credential credential)
        {
            lock (credentials)
                credentials.Remove(credential);
        }

        public void RemoveAllCredentials()
        {
            lock (credentials)
                credentials.Clear();
        }

        /// <summary>The credential for the address: the one whose service address is the longest start of it.</summary>
        public Credential FindCredential(Uri requestUri)
        {
            return Find(requestUri, credentials);
        }

        public Credential FindCredential(Uri requestUri, AuthenticationType authenticationType)
        {
            return Find(requestUri, credentials.Where(c => c.AuthenticationType == authenticationType));
        }

        public void RegisterServer(ServerInfo serverInfo)
        {
            lock (servers)
                servers.Add(serverInfo);
        }

        /// <summary>The server registered last whose address covers the address.</summary>
        internal ServerInfo FindServer(Uri serviceUri)
        {
            lock (servers)
                return servers.LastOrDefault(s => Covers(s.ServerUri, serviceUri));
        }

        /// <summary>
        /// Signs in to the registered OAuth server of the address: the authorize handler gets an
        /// authorization code for the user, which the token endpoint exchanges for a token and a
        /// refresh token. A sign-in the server refuses is an AuthenticationException.
        /// </summary>
        internal async Task<Credential> GenerateCredentialAsync(Uri serviceUri)
        {
            var server = FindServer(serviceUri);
            if (server?.OAuthClientInfo == null || OAuthAuthorizeHandler == null)
                throw new ArcGISWebException($"No OAuth sign-in is registered for {serviceUri}.", 499);
            var client = server.OAuthClientInfo;
            string query = $"client_id={Uri.EscapeDataString(client.ClientId ?? string.Empty)}&response_type=code&expiration={(int)TokenExpirationInterval.TotalMinutes}&redirect_uri={Uri.EscapeDataString(client.RedirectUri.OriginalString)}";
            var answer = await OAuthAuthorizeHandler.AuthorizeAsync(server.ServerUri, ArcGISRest.Sharing(server.ServerUri, "oauth2/authorize?" + query), client.RedirectUri).ConfigureAwait(false);
            if (!answer.TryGetValue("code", out string code))
                throw new AuthenticationException(answer.TryGetValue("error_description", out string error) ? error : "The sign-in was refused.");
            var token = await ArcGISRest.PostAsync(ArcGISRest.Sharing(server.ServerUri, "oauth2/token"), ("grant_type", "authorization_code"), ("code", code), ("client_id", client.ClientId),
                ("redirect_uri", client.RedirectUri.OriginalString), ("expiration", ((int)TokenExpirationInterval.TotalMinutes).ToString())).ConfigureAwait(false);
            var credential = new OAuthTokenCredential { ServiceUri = server.ServerUri, GenerateTokenOptions = new GenerateTokenOptions { TokenAuthenticationType = server.TokenAuthenticationType } };
            credential.Read(token);
            return credential;
        }

        Credential Find(Uri requestUri, IEnumerable<Credential> candidates)
        {
            lock (credentials)
            {
                return candidates
                    .Where(c => Covers(c.ServiceUri, requestUri))
                    .OrderByDescending(c => c.ServiceUri.AbsoluteUri.Length)
                    .FirstOrDefault();
            }
        }

        static bool Covers(Uri serviceUri, Uri requestUri)
        {
            return serviceUri != null && requestUri.AbsoluteUri.StartsWith(serviceUri.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
