/*
 * Checks whether a portal or ArcGIS Online address answers its sharing REST info request, and, as
 * a lazily created singleton, holds the network credential used for retries. IsEndpointResolvable
 * derives the sharing base address from the given URI, posts f=json to its info resource through
 * TestServerInfoRetrieval, and, when allowed, retries with a stored or system default credential.
 * TestServerInfoRetrieval does not throw: it reports success and the HTTP status in a dictionary
 * that IsEndpointResolvable reads back by key.
 */
using CyroRex.Interfaces;
using CyroRex.Models;
using Esri.ArcGISRuntime.Portal;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.Utils
{
    public class PortalEndpointValidator
    {
        /// <summary>
        /// Set by SetNetworkCredential or adopted from system defaults inside IsEndpointResolvable;
        /// once set, later calls reuse it.
        /// </summary>
        private NetworkCredential NetCred;

        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\devuser\\source\\repos\\work\\BrameNex_Mobile\\EFCloud\\EFCloud.Shared\\Utils\\PortalEndpointValidator.cs");
        private static PortalEndpointValidator _Instance = null;
        public static PortalEndpointValidator Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new PortalEndpointValidator();
                }
                return _Instance;
            }
        }

        private PortalEndpointValidator()
        {
        }

        public void SetNetworkCredential(NetworkCredential netCred)
        {
            NetCred = netCred;
        }
        public NetworkCredential GetNetworkCredential()
        {
            return NetCred;
        }
        public async Task<bool> IsEndpointResolvable(string serviceURI, bool useNetCred)
        {
            bool result = true;

            Dictionary<string, object> serverInfo = null;
            // Null or empty input counts as unresolvable; a non-empty string that isn't an
            // absolute URI makes the Uri constructor throw.
            if (String.IsNullOrEmpty(serviceURI))
            {
                result = false;
            }
            else
            {
                Uri uri = new Uri(serviceURI);
                string baseEndPoint = null;
                // Hosts ending in arcgis.com use the ArcGIS Online sharing root; any other host
                // keeps its scheme and authority plus the URI's first path segment after the root.
                if (uri.Host.EndsWith("arcgis.com"))
                {
                    baseEndPoint = "https://www.arcgis.com/sharing/rest/";
                }
                else
                {
                    baseEndPoint = String.Format("{0}://{1}/{2}/sharing/rest/", uri.Scheme, uri.Authority, uri.Segments.ElementAtOrDefault(1));
                }

                Dictionary<string, string> postValues = new Dictionary<string, string>();
                postValues.Add("f", "json");
                string realEndpoint = String.Format(@"{0}{1}", baseEndPoint, "info");
                serverInfo = await TestServerInfoRetrieval(realEndpoint, new FormUrlEncodedContent(postValues));
                result = (bool)serverInfo[@"retrievedInfo"];

                //Authentication was issue, return true for Default Network Credential use
                bool bDefaultNetCredUsage = false;
                // A null status means the request itself failed, hence the guard before the cast;
                // a 401 answer shows the server exists but wants authentication.
                if (!result && serverInfo[@"httpStatusCode"] != null)
                {
                    bDefaultNetCredUsage = ((System.Net.HttpStatusCode)serverInfo[@"httpStatusCode"] == System.Net.HttpStatusCode.Unauthorized);
                }

                if (!result & useNetCred)
                {
                    // System default credentials are adopted only when none is stored and they
                    // name both a user and a domain; they then stay in NetCred.
                    if (NetCred == null && CredentialCache.DefaultNetworkCredentials != null &&
                        !string.IsNullOrEmpty(CredentialCache.DefaultNetworkCredentials.UserName) && !string.IsNullOrEmpty(CredentialCache.DefaultNetworkCredentials.Domain))
                    {
                        NetCred = CredentialCache.DefaultNetworkCredentials;
                    }

                    // Without any credential the endpoint counts as resolvable only when the
                    // server answered 401.
                    if (NetCred == null)
                    {
                        result = bDefaultNetCredUsage;
                    }
                    else
                    {
                        //If there are network credentials, try those too
                        serverInfo = await TestServerInfoRetrieval(realEndpoint, new FormUrlEncodedContent(postValues), NetCred);
                        result = (bool)serverInfo[@"retrievedInfo"];
                    }
                }
            }

            return result;
        }

        private async Task<Dictionary<string, object>> TestServerInfoRetrieval(string endpoint, FormUrlEncodedContent content, NetworkCredential netCred = null)
        {
            nlogLogger.Trace("Entered TestServerInfoRetrieval");
            Dictionary<string, object> serverInfo = new Dictionary<string, object>();
            // Defaults returned when the request throws: no info and no status code.
            serverInfo[@"retrievedInfo"] = false;
            serverInfo[@"httpStatusCode"] = null;

            try
            {
                HttpConfig httpConfigDef = new HttpConfig();
                httpConfigDef.Credentials = netCred;
                httpConfigDef.Uri = endpoint;
                httpConfigDef.Timeout = TimeSpan.FromSeconds(10);

                IHttpClientService httpClientService = Xamarin.Forms.DependencyService.Get<IHttpClientService>();
                var response = await httpClientService.GetHttpClient(httpConfigDef).PostAsync(endpoint, content);

                // Recorded before the body is read, so any response, error statuses included,
                // reports its status code.
                serverInfo[@"httpStatusCode"] = response.StatusCode;
                var responseString = await response.Content.ReadAsStringAsync();

                if (!String.IsNullOrEmpty(responseString))
                {
                    // Success needs only a body that starts with { and ends with } and parses as a
                    // JSON object; the HTTP status is not checked, and a parse failure lands in
                    // the catch, leaving the result false.
                    if (responseString.StartsWith(@"{") && responseString.EndsWith(@"}"))
                    {
                        JObject jsonObj = JObject.Parse(responseString);
                        serverInfo[@"retrievedInfo"] = true;
                    }
                }
            }
            catch (Exception e)
            {
                nlogLogger.Error(e, e.StackTrace);
            }

            nlogLogger.Trace("Exited TestServerInfoRetrieval");
            return serverInfo;
        }
    }

}
