// Stand-in for ArcGIS Runtime's security: credentials and the authentication manager that holds
// them. Servers are not rebuilt: getting or refreshing a token asks a server that cannot be
// reached, so it fails.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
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

        /// <summary>Asks the server for a new token with the refresh token; the server cannot be reached.</summary>
        public Task RefreshTokenAsync()
        {
            return Task.FromException(Unreachable.Service(ServiceUri));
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

    /// <summary>The browser step of an OAuth sign-in; it would follow the server's first answer, which never comes here.</summary>
    public interface IOAuthAuthorizeHandler
    {
    }

    public class OAuthAuthorizeHandler : IOAuthAuthorizeHandler
    {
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

        /// <summary>Signs in to the server of the address, the registered one if any; the server cannot be reached.</summary>
        internal Task<Credential> GenerateCredentialAsync(Uri serviceUri)
        {
            ServerInfo server;
            lock (servers)
                server = servers.LastOrDefault(s => Covers(s.ServerUri, serviceUri));
            return Task.FromException<Credential>(Unreachable.Service(server?.ServerUri ?? serviceUri));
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
