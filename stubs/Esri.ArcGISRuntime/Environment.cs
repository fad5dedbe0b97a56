// Stand-in for ArcGIS Runtime's environment, licensing, errors, resources and internal helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Http;
using Esri.ArcGISRuntime.Security;

namespace Esri.ArcGISRuntime
{
    public static class ArcGISRuntimeEnvironment
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>The licence key set last; no key is valid on this host.</summary>
        internal static string LicenseKey { get; private set; }

        internal static bool IsLicenseValid { get; private set; }

        /// <summary>Records the key as an invalid licence: no key, nor any extension key, is accepted here.</summary>
        public static void SetLicense(string licenseKey, params string[] extensionLicenseKeys)
        {
            LicenseKey = licenseKey;
            IsLicenseValid = false;
        }

        public static void Initialize()
        {
            IsInitialized = true;
        }

        /// <summary>The engine needs no start-up on this host beyond noting that it is in use.</summary>
        internal static void OnBeforeFirstUseOfGeneratedWrapper()
        {
            IsInitialized = true;
        }
    }

    /// <summary>A licence as a portal describes it, in its JSON form.</summary>
    public sealed class LicenseInfo
    {
        readonly string json;

        internal LicenseInfo(string json)
        {
            this.json = json;
        }

        public string ToJson()
        {
            return json;
        }
    }

    /// <summary>An error of the runtime itself, such as data it cannot open.</summary>
    public class ArcGISException : Exception
    {
        internal ArcGISException(string message) : base(message)
        {
        }
    }
}

namespace Esri.ArcGISRuntime.Http
{
    /// <summary>An error a service answers with, and its code.</summary>
    public class ArcGISWebException : Exception
    {
        internal ArcGISWebException(string message, int code) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}

namespace Esri.ArcGISRuntime.Properties
{
    internal static class Resources
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["Method_InternalUseOnly"] = "'{0}' is for internal use only.",
            ["SceneView_MemoryLimit_TooLow"] = "The memory limit must be at least 256 MB."
        };

        public static string GetString(string name)
        {
            return strings.TryGetValue(name, out var value) ? value : name;
        }
    }
}

namespace Esri.ArcGISRuntime.Internal
{
    /// <summary>Forwards an event to an instance it holds weakly, and detaches once that instance is gone.</summary>
    internal sealed class WeakEventListener<TInstance, TSource, TEventArgs> where TInstance : class
    {
        readonly WeakReference<TInstance> instance;

        public WeakEventListener(TInstance instance)
        {
            this.instance = new WeakReference<TInstance>(instance);
        }

        public Action<TInstance, TSource, TEventArgs> OnEventAction { get; set; }

        public Action<TInstance, WeakEventListener<TInstance, TSource, TEventArgs>> OnDetachAction { get; set; }

        public void OnEvent(TSource source, TEventArgs eventArgs)
        {
            if (instance.TryGetTarget(out var target))
                OnEventAction?.Invoke(target, source, eventArgs);
            else
                Detach();
        }

        public void Detach()
        {
            OnDetachAction?.Invoke(instance.TryGetTarget(out var target) ? target : null, this);
            OnDetachAction = null;
        }
    }

    /// <summary>The error a request to an online service that is not rebuilt here gets (the online locator).</summary>
    internal static class Unreachable
    {
        public static HttpRequestException Service(Uri uri)
        {
            return new HttpRequestException($"The service at {uri} could not be reached.");
        }
    }

    /// <summary>
    /// Requests to ArcGIS REST endpoints: they ask for JSON and carry the token of the credential
    /// that covers the address; an error the service answers with is thrown as an ArcGISWebException.
    /// </summary>
    internal static class ArcGISRest
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>An address of the REST API (sharing/rest) of the portal at the address.</summary>
        public static Uri Sharing(Uri portal, string path)
        {
            return new Uri(portal.AbsoluteUri.TrimEnd('/') + "/sharing/rest/" + path);
        }

        /// <summary>A string member of a JSON answer; null when it is missing or not a string.</summary>
        public static string Text(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        public static Task<JsonElement> GetAsync(Uri uri, params (string Name, string Value)[] parameters)
        {
            return SendAsync(uri, false, parameters);
        }

        public static Task<JsonElement> PostAsync(Uri uri, params (string Name, string Value)[] parameters)
        {
            return SendAsync(uri, true, parameters);
        }

        /// <summary>The body of the answer to a GET, such as an item's data.</summary>
        public static async Task<Stream> GetStreamAsync(Uri uri)
        {
            var response = await client.SendAsync(Request(HttpMethod.Get, uri, Parameters(uri, new (string, string)[0]))).ConfigureAwait(false);
            byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
                Check(JsonDocument.Parse(bytes).RootElement);
            response.EnsureSuccessStatusCode();
            return new MemoryStream(bytes);
        }

        static async Task<JsonElement> SendAsync(Uri uri, bool post, (string Name, string Value)[] parameters)
        {
            var all = Parameters(uri, parameters);
            var response = await client.SendAsync(Request(post ? HttpMethod.Post : HttpMethod.Get, uri, all)).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!body.TrimStart().StartsWith("{"))
            {
                response.EnsureSuccessStatusCode();
                throw new HttpRequestException($"The service at {uri} did not answer in JSON.");
            }
            return Check(JsonDocument.Parse(body).RootElement);
        }

        static JsonElement Check(JsonElement answer)
        {
            if (answer.TryGetProperty("error", out var error))
                throw new ArcGISWebException(error.TryGetProperty("message", out var message) ? message.GetString() : "The service answered with an error.", error.TryGetProperty("code", out var code) ? code.GetInt32() : 0);
            return answer;
        }

        static List<KeyValuePair<string, string>> Parameters(Uri uri, (string Name, string Value)[] parameters)
        {
            var all = parameters.Where(p => p.Value != null).Select(p => new KeyValuePair<string, string>(p.Name, p.Value)).ToList();
            all.Add(new KeyValuePair<string, string>("f", "json"));
            if (!all.Any(p => p.Key == "token") && AuthenticationManager.Current.FindCredential(uri) is TokenCredential credential && !string.IsNullOrEmpty(credential.Token))
                all.Add(new KeyValuePair<string, string>("token", credential.Token));
            return all;
        }

        /// <summary>A GET with the parameters in its query or a POST with them as a form; without a token, the network credential that covers the address signs it in (Basic).</summary>
        static HttpRequestMessage Request(HttpMethod method, Uri uri, List<KeyValuePair<string, string>> parameters)
        {
            var request = method == HttpMethod.Post
                ? new HttpRequestMessage(method, uri) { Content = new FormUrlEncodedContent(parameters) }
                : new HttpRequestMessage(method, uri.AbsoluteUri + (uri.Query.Length > 0 ? "&" : "?") + string.Join("&", parameters.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))));
            if (!parameters.Any(p => p.Key == "token") && AuthenticationManager.Current.FindCredential(uri, AuthenticationType.NetworkCredential) is ArcGISNetworkCredential network
                && network.Credentials?.GetCredential(uri, "Basic") is System.Net.NetworkCredential signIn)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(signIn.UserName + ":" + signIn.Password)));
            return request;
        }
    }
}
