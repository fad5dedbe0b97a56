/*
 * Drives the running app through AppHost to check deep links, HTTP downloads and listings,
 * logging, saved credentials, configuration and environment lookup, form input rules, value
 * converters and GPS sources. Most tests first call AppHost.LoadConfig so that a session and a
 * loaded configuration exist. Anything that touches app objects goes through AppHost.OnMain, and
 * anything asynchronous is awaited by polling with AppHost.Until. One app instance serves the
 * whole run, so each test puts back what it changes: settings through Changed, and pins, layers,
 * credentials and files in finally blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using CyroRex.Behaviors;
using CyroRex.Components;
using CyroRex.Components.GPS;
using CyroRex.Converters;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Security.Handlers;
using CyroRex.Security.Managers;
using CyroRex.Utils;
using CyroRex.ViewModels;
using CyroRex.Views;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Security;
using RALROVO.Crypto;
using AuthenticationManager = Esri.ArcGISRuntime.Security.AuthenticationManager;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Microsoft.Data.Sqlite;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace CyroRex.Tests
{
    /// <summary>
    /// The tests share the UrlSchemeRequest graphics layer, ConfigManager's settings objects and
    /// the credential store, so the order in which they run must not matter; each one leaves these
    /// as it found them.
    /// </summary>
    public class CoreTests
    {
        [Fact]
        public void LinkToCoordinateDropsPinThereAndZoomsIn()
        {
            // LoadConfig does its work only on the first call of the run, so every test can call
            // it cheaply to be sure a session and a configuration exist.
            AppHost.LoadConfig();
            try
            {
                // The link gives latitude 35.2 and longitude -80.8; LngLat reads projected points
                // back as (X, Y), so the pin must land with longitude as X.
                OpenLink("bramenex://zoomtocoord?lat=35.2&lng=-80.8");

                // The pin appears only after the link activity has handed the request over, so the
                // test polls until the layer holds exactly one graphic instead of reading it at
                // once.
                AppHost.Until(() => LinkPins().Count == 1);
                var view = AppHost.OnMain(() => ApplicationManager.MainMapView.GetCurrentViewpoint(ViewpointType.CenterAndScale));
                Assert.Equal((-80.8, 35.2), LngLat(LinkPins()[0].Geometry));
                // The viewpoint's centre must coincide with the pin; rounding the scale to three
                // decimals lets 1500 compare equal despite floating error from projection.
                Assert.Equal((-80.8, 35.2, 1500.0), (LngLat(view.TargetGeometry).Item1, LngLat(view.TargetGeometry).Item2, Math.Round(view.TargetScale, 3)));
            }
            finally
            {
                // Clearing the layer and the UrlScheme fields here keeps the next link test from
                // finding this pin or a stale request.
                ClearLinkPins();
            }
        }

        [Fact]
        public void LinkWithSeveralCoordinatesPinsEachWithItsTaskAndFramesThemAll()
        {
            AppHost.LoadConfig();
            try
            {
                // The first coordinate carries callid, number and type, the second only callid;
                // escaping the JSON keeps it as one query value.
                OpenLink("bramenex://zoomtocoords?json=" + Uri.EscapeDataString(
                    "{\"coords\":[{\"lat\":35.20,\"lng\":-80.80,\"callid\":\"C-1\",\"number\":\"7\",\"type\":\"Outage\"},{\"lat\":35.25,\"lng\":-80.70,\"callid\":\"C-2\"}]}"));

                // Both pins appear asynchronously, so the test polls for a count of two before
                // reading them.
                AppHost.Until(() => LinkPins().Count == 2);
                var pins = LinkPins();
                // The attribute names come out as Type, CallID and Number, not as the JSON keys in
                // lower case.
                Assert.Equal(new object[] { "Outage", "C-1", "7" }, new[] { "Type", "CallID", "Number" }.Select(k => pins[0].Attributes[k]));
                // The second pin has CallID only, so fields missing from the JSON are not added as
                // empty attributes.
                Assert.Equal(new[] { "CallID" }, pins[1].Attributes.Keys);
                var visible = AppHost.OnMain(() => ApplicationManager.MainMapView.VisibleArea);
                // Each pin must lie inside the visible area, which shows the map was framed around
                // all of them and not just the first.
                Assert.All(pins, p => Assert.True(GeometryEngine.Contains(visible, p.Geometry)));
                // FindGraphic matches the task type regardless of case, since "OUTAGE" gives the
                // outage image; a null type falls back to the default stickpin.
                Assert.Equal("RouteStart.png", AppHost.OnMain(() => UrlScheme.FindGraphic("OUTAGE")));
                Assert.Equal("RedStickpin.png", AppHost.OnMain(() => UrlScheme.FindGraphic(null)));
            }
            finally
            {
                ClearLinkPins();
            }
        }

        [Fact]
        public void LinkQueryOpensTheFeatureItNames()
        {
            AppHost.LoadConfig();
            // The layer is added before the link is opened, so the query finds it among the map's
            // operational layers.
            var layer = PolesLayer();
            try
            {
                // The first query names a layer the map lacks; the second searches the poles layer
                // with field and layer names in lower case and exactSearch false, so "-42" matches
                // P-42 (which contains it) but not P-41.
                OpenLink("bramenex://zoomtoquery?json=" + Uri.EscapeDataString(
                    "{\"queryObjects\":[{\"type\":\"pole\",\"exactSearch\":true,\"layerName\":\"Hydrants\",\"fieldName\":\"FACILITYID\",\"value\":\"H-1\"}," +
                    "{\"type\":\"pole\",\"exactSearch\":false,\"layerName\":\"poles\",\"fieldName\":\"facilityid\",\"value\":\"-42\"}]}"));

                // The missing layer is reported in an alert that has to be dismissed; the second
                // query still runs after it.
                Answer("Cannot find Hydrants layer in the map");
                AppHost.Until(() => LinkPins().Count == 1);
                // Only one graphic is expected: the highlight for P-42, placed where PolesLayer
                // put that pole.
                var highlight = LinkPins()[0];
                Assert.Equal((-80.8, 35.2), LngLat(highlight.Geometry));
                // The highlight is a simple marker with alpha 255, red 255, green 0 and blue 255.
                Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 0, 255), ((Esri.ArcGISRuntime.Symbology.SimpleMarkerSymbol)highlight.Symbol).Color);
                // The map must also be centred on the found pole.
                Assert.Equal((-80.8, 35.2), AppHost.OnMain(() => LngLat(ApplicationManager.MainMapView.GetCurrentViewpoint(ViewpointType.CenterAndScale).TargetGeometry)));
            }
            finally
            {
                ClearLinkPins();
                // The layer is removed on the main thread so later tests see the map without it.
                AppHost.OnMain(() => ApplicationManager.MainMap.OperationalLayers.Remove(layer));
            }
        }

        [Fact]
        public void BadLinksTellTheUserWhatIsMissing()
        {
            AppHost.LoadConfig();

            // Each bad link raises an alert, and Answer waits for its text and dismisses it before
            // the next link is opened.
            OpenLink("bramenex://zoomtoplace?lat=1&lng=2");
            Answer("Invalid request zoomtoplace");
            // A latitude without a longitude fails the coordinate check.
            OpenLink("bramenex://zoomtocoord?lat=35.2");
            Answer("Longitude and/or Latitude fields are invalid");
            // A request with no query data at all gets its own message.
            OpenLink("bramenex://zoomtocoord");
            Answer("hasn't been sent any data");
            // A zoomtocoords request without a json parameter is rejected as invalid.
            OpenLink("bramenex://zoomtocoords?coords=1");
            Answer("Invalid request");
            // jumptoapp only brings the app forward, so it must leave no alert pending and add no
            // pin.
            OpenLink("bramenex://jumptoapp");

            AppHost.Until(() => PopupManager.Pending.Count == 0);
            Assert.Empty(LinkPins());
        }

        /// <summary>Hands a link to the app as the launcher's --intent does, then shows the running app again.</summary>
        internal static void OpenLink(string link)
        {
            // Opening a link starts a new activity, whose app replaces Application.Current; the
            // running app is captured first so it can be put back.
            var app = AppHost.OnMain(() => Xamarin.Forms.Application.Current);
            var current = ActivityThread.Current;
            // View starts an activity for the app's assembly with the link as its data, as the
            // launcher does for an intent.
            ActivityThread.View(typeof(App).Assembly, global::Android.Net.Uri.Parse(link));
            // Polling until the current activity changes confirms the link activity is on top
            // before it is touched.
            AppHost.Until(() => ActivityThread.Current != current);
            AppHost.OnMain(() =>
            {
                var linkActivity = ActivityThread.Current;
                // The link activity's subscriptions to the page alert, action sheet and prompt
                // signals are dropped, so after it finishes it no longer answers popups raised by
                // the running app's pages.
                Xamarin.Forms.MessagingCenter.Unsubscribe<Xamarin.Forms.Page, AlertArguments>(linkActivity, Xamarin.Forms.Page.AlertSignalName);
                Xamarin.Forms.MessagingCenter.Unsubscribe<Xamarin.Forms.Page, ActionSheetArguments>(linkActivity, Xamarin.Forms.Page.ActionSheetSignalName);
                Xamarin.Forms.MessagingCenter.Unsubscribe<Xamarin.Forms.Page, PromptArguments>(linkActivity, Xamarin.Forms.Page.PromptSignalName);
                // Restoring the captured app before finishing makes later code see the original
                // app as current.
                Xamarin.Forms.Application.Current = app;
                // Finishing the link activity takes it off the stack, so the running app's
                // activity is current again.
                linkActivity.Finish();
            });
        }

        /// <summary>
        /// The graphics are copied into a list on the main thread so the caller can read them from
        /// the test thread.
        /// </summary>
        internal static System.Collections.Generic.List<Graphic> LinkPins() => AppHost.OnMain(() => EFUtils.GetToolGraphicsLayer("UrlSchemeRequest").Graphics.ToList());

        internal static void ClearLinkPins()
        {
            AppHost.OnMain(() =>
            {
                EFUtils.GetToolGraphicsLayer("UrlSchemeRequest").Graphics.Clear();
                // The chained assignment sets all three UrlScheme fields to null at once.
                ApplicationManager.UrlScheme = ApplicationManager.UrlSchemeHost = ApplicationManager.UrlSchemeQuery = null;
            });
        }

        /// <summary>A layer of a new geodatabase with poles P-41 at (-80.7, 35.3) and P-42 at (-80.8, 35.2), added to the map.</summary>
        static FeatureLayer PolesLayer()
        {
            // Each call gets a fresh file name in the run's device folder.
            var path = Path.Combine(AppHost.DeviceFolder, "Poles-" + Guid.NewGuid().ToString("N") + ".geodatabase");
            Geodatabase.CreateFile(path);
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // Besides the table itself, the rows in gdb_tables and gdb_fields register it as a
                // point table keyed by OBJECTID with a FACILITYID text field and a SHAPE geometry,
                // so that the runtime can open it as a feature table.
                command.CommandText =
                    "CREATE TABLE Poles(OBJECTID INTEGER PRIMARY KEY, FACILITYID TEXT, SHAPE BLOB);" +
                    "INSERT INTO gdb_tables VALUES($table, 0, $table, $table, 'Point', 3857, 'OBJECTID', NULL, NULL, NULL, 'FACILITYID', 0);" +
                    "INSERT INTO gdb_fields VALUES($table, 'OBJECTID', NULL, 'OID', 0, 0, NULL), ($table, 'FACILITYID', NULL, 'Text', 20, 1, NULL), ($table, 'SHAPE', NULL, 'Geometry', 0, 1, NULL);";
                // One parameter, bound once, fills $table in every statement of the batch.
                command.Parameters.AddWithValue("$table", "Poles");
                command.ExecuteNonQuery();
            }
            // Releasing pooled SQLite connections lets the runtime open the file without a
            // connection of this test still holding it.
            SqliteConnection.ClearAllPools();
            // This blocking setup runs on the test thread; only adding the layer to the map goes
            // through OnMain.
            var table = Geodatabase.OpenAsync(path).Result.GeodatabaseFeatureTable("Poles");
            table.LoadAsync().Wait();
            // P-42 sits where the query test expects the highlight, and P-41 somewhere else so a
            // wrong match would show.
            foreach (var (id, x, y) in new[] { ("P-41", -80.7, 35.3), ("P-42", -80.8, 35.2) })
            {
                var feature = table.CreateFeature();
                feature.SetAttributeValue("FACILITYID", id);
                feature.Geometry = new MapPoint(x, y, SpatialReferences.Wgs84);
                table.AddFeatureAsync(feature).Wait();
            }
            var layer = new FeatureLayer(table);
            layer.LoadAsync().Wait();
            // The map's operational layers belong to the main thread.
            AppHost.OnMain(() => ApplicationManager.MainMap.OperationalLayers.Add(layer));
            return layer;
        }

        [Fact]
        public void DownloadResumesWithTheRangeAndDecryptedCredentialsTheServerExpects()
        {
            AppHost.LoadConfig();
            // Each byte is its index times seven, cut to a byte (index 37 gives 259, stored as 3),
            // so bytes differ from their neighbours and a resume at a wrong offset, other than a
            // multiple of 256, changes the file.
            var content = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
            // The server expects Basic authentication built from the decrypted username and
            // password, so the app must decrypt the stored values before sending them.
            var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("crew7:pole42"));
            using (var server = new WebServer(context =>
            {
                // Any request without exactly this header, or for another path, gets 401; the path
                // must keep the space escaped as %20.
                if (context.Request.Headers["Authorization"] != expected || context.Request.Url.AbsolutePath != "/data/Area%201.zip")
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                var range = context.Request.Headers["Range"];
                // A header "bytes=20000-" leaves "20000-" after the prefix, whose part before the
                // dash gives from = 20000, so the answer is 206 with a length of 30000.
                int from = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).Split('-')[0]);
                context.Response.StatusCode = range == null ? 200 : 206;
                context.Response.ContentLength64 = content.Length - from;
                // Only GET gets a body, so a size request by HEAD sees the full length of 50000
                // without data.
                if (context.Request.HttpMethod == "GET")
                    context.Response.OutputStream.Write(content, from, content.Length - from);
            }))
            using (Changed(ConfigManager.DownloadToolSettings, s => (s.AuthorizeRequest, s.AuthenticationType, s.EncryptedCredentials, s.Username, s.Password) =
                (true, "Basic", true, EpochCrypto.GetEncryptedString("crew7"), EpochCrypto.GetEncryptedString("pole42"))))
            {
                // The partial file holds the first 20000 bytes, as if an earlier download stopped
                // there.
                var path = Path.Combine(AppHost.DeviceFolder, "Area 1.zip.partial");
                File.WriteAllBytes(path, content.Take(20000).ToArray());
                var uri = new Uri(server.Address + "data/Area%201.zip");
                int percentage = 0;

                // The size is asked without a Range header, so the server reports all 50000 bytes.
                long size = EFHttp.GetHttpFileSize(uri).Result;
                // The download starts at offset 20000, so it must ask for the rest by range and
                // append it; the callback records the last percentage.
                Assert.True(EFHttp.DownloadHttpFile(uri, size, path, 20000, (file, p) => percentage = p).Wait(60000));

                // A finished download must have reported 100 percent.
                Assert.Equal((content.Length, 100), (size, percentage));
                // Equality with the whole content shows the appended part began at exactly byte
                // 20000.
                Assert.Equal(content, File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void MirrorListingGivesTheFilesItsLinksNameWithTheirDates()
        {
            AppHost.LoadConfig();
            using (var server = new WebServer(context =>
            {
                // Each link is followed by a date cell and a time cell, which the listing parser
                // must pair with it.
                var listing = "<html><body>" +
                    "<a href=\"/data/Area%201.zip\">Area 1.zip</a><td>2024-01-05</td><td>15:15</td>" +
                    "<a href=\"/data/P_Area2.zip\">P_Area2.zip</a><td>2024-01-06</td><td>09:00</td>" +
                    "<a href=\"/data/readme.txt\">readme.txt</a><td>2024-01-07</td><td>10:00</td>" +
                    "</body></html>";
                // Only the /data/ path gets the listing; any other request gets an empty body.
                var bytes = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/data/" ? listing : "");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }))
            using (Changed(ConfigManager.DownloadToolSettings, s => s.WildCard = "*.zip"))
            {
                // The base address is given without its trailing slash and the folder with both
                // slashes.
                var files = EFHttp.DirHttp(server.Address.TrimEnd('/'), "/data/").Result;

                // Only Area 1.zip is expected: readme.txt fails the wildcard, and P_Area2.zip must
                // be left out as well although it ends in .zip. The name comes from the link text
                // with its space, and the two cells that follow make one DateTime.
                Assert.Equal(new[] { new System.Collections.Generic.KeyValuePair<string, DateTime>("Area 1.zip", new DateTime(2024, 1, 5, 15, 15, 0)) }, files);
            }
        }

        [Fact]
        public void UnreachableServerGivesNoDateAndFailsTheChecks()
        {
            AppHost.LoadConfig();
            // FreePort's port was released on return, so no server answers there.
            var uri = new Uri("http://127.0.0.1:" + FreePort() + "/data/Area.zip");

            // The last-modified lookup answers DateTime.MinValue on failure, while the size lookup
            // throws an HttpRequestException and the existence check throws.
            Assert.Equal(DateTime.MinValue, EFHttp.GetHttpLastModifiedDate(uri).Result);
            Assert.ThrowsAny<System.Net.Http.HttpRequestException>(() => EFHttp.GetHttpFileSize(uri).GetAwaiter().GetResult());
            Assert.ThrowsAny<Exception>(() => EFHttp.FileExists(uri).GetAwaiter().GetResult());
        }

        [Fact]
        public void PortalCheckOfAnAddressWithoutAPathAnswersInsteadOfThrowing()
        {
            AppHost.LoadConfig();
            // The address has a scheme and a port but no path; the check must come back with an
            // answer instead of throwing.
            Assert.True(PortalEndpointValidator.Instance.IsEndpointResolvable("http://127.0.0.1:8380", false).GetAwaiter().GetResult());
        }

        /// <summary>Changes the settings until disposed, when the undo runs and their properties are put back.</summary>
        static IDisposable Changed<T>(T settings, Action<T> change, Action undo = null)
        {
            // Only writable, non-indexed properties are saved, since GetValue without index
            // arguments fails on an indexer; the values are read before the change runs.
            var saved = typeof(T).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).Select(p => (p, p.GetValue(settings))).ToList();
            change(settings);
            return new Restore(() =>
            {
                // The undo runs while the changed values are still set, as StopGps needs, and only
                // then are the saved values written back.
                undo?.Invoke();
                saved.ForEach(s => s.p.SetValue(settings, s.Item2));
            });
        }

        static int FreePort()
        {
            // Port 0 lets the operating system choose a free port, which is read back and released
            // for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A web server on this machine that answers each request with the handler.</summary>
        sealed class WebServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();

            public WebServer(Action<HttpListenerContext> handler)
            {
                // The prefix ends in a slash, as HttpListener requires, and callers append paths
                // without a leading one.
                Address = "http://127.0.0.1:" + FreePort() + "/";
                listener.Prefixes.Add(Address);
                listener.Start();
                // Requests are served one at a time on a pool thread until the listener stops
                // listening.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        // Disposing the response sends it, so a handler that only sets a status,
                        // as the 401 branch does, still answers.
                        using (context.Response)
                            handler(context);
                    }
                });
            }

            public string Address { get; }

            /// <summary>
            /// Closing the listener stops the serving loop.
            /// </summary>
            public void Dispose() => listener.Close();
        }

        sealed class Restore : IDisposable
        {
            readonly Action restore;

            public Restore(Action restore) => this.restore = restore;

            /// <summary>
            /// Each Dispose runs the action again, so callers dispose once, through using.
            /// </summary>
            public void Dispose() => restore();
        }

        [Fact]
        public void ErrorTheAppLogsLandsInTheLogDatabaseOnTheDevice()
        {
            AppHost.LoadConfig();
            using (Changed(ConfigManager.LoggingSettings, s => s.IsActive = true))
            {
                // With showMessageToUser false the exception is logged without an alert, so
                // nothing is left for the test to dismiss.
                AppHost.OnMain(() => new InvalidOperationException("pole 42 has no feeder").ShowAndLogExceptions("Tracing failed at pole 42", showMessageToUser: false));

                // LogViewModel fills LogList asynchronously, so the test polls until it is set.
                var logWindow = AppHost.OnMain(() => new LogViewModel());
                AppHost.Until(() => logWindow.LogList != null);
                // The first entry of the list must be the error just logged.
                var entry = logWindow.LogList.First();
                // Each entry is text of labelled lines; the user name is the id LoadConfig set as
                // the signed-in user.
                Assert.All(new[] { "Message: Tracing failed at pole 42", "Level: ERROR", "UserName: crew1", "Type: System.InvalidOperationException", "Exception Message: pole 42 has no feeder" },
                    line => Assert.Contains(line, entry));
                // Exactly one log database must exist anywhere under the device folder.
                Assert.Single(Directory.GetFiles(AppHost.DeviceFolder, "Log.sqlite", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void LogSettingsKeepOnlyTheLevelsBetweenTheirBounds()
        {
            AppHost.LoadConfig();
            var settings = ConfigManager.LoggingSettings;
            var manager = Xamarin.Forms.DependencyService.Get<INLogManager>();
            // The current level is read before the change so the undo can put the manager back.
            var level = Logging.LogManager.GetLogLevelFromString(settings.MinLogLevel);
            string tag = Guid.NewGuid().ToString("N");
            // The lower bound is given in lower case and the upper in upper case, so level names
            // are matched in any case.
            using (Changed(settings, s => (s.IsActive, s.MinLogLevel, s.MaxLogLevel) = (true, "warn", "ERROR"), () => manager.SetLogLevel(level)))
            {
                // Changing the settings does not reset the manager by itself, so the level is set
                // from the new minimum here.
                manager.SetLogLevel(Logging.LogManager.GetLogLevelFromString(settings.MinLogLevel));
                var log = manager.GetLog();
                log.Info(tag + " info");
                log.Warn(tag + " warn");
                log.Error(tag + " error");
                log.Fatal(tag + " fatal");

                // The tag keeps out entries from other tests, and the first line of each entry is
                // its Message line.
                var logged = Logging.LogManager.GetLogs().Result.Where(l => l.Contains(tag)).Select(l => l.Split('\n')[0].Trim());
                // Info falls below the warn minimum and Fatal above the ERROR maximum, so only
                // error and warn remain, newest first.
                Assert.Equal(new[] { "Message: " + tag + " error", "Message: " + tag + " warn" }, logged);
            }
        }

        [Fact]
        public void SavedSignInIsRestoredAfterRestartUntilRemoved()
        {
            AppHost.LoadConfig();
            var service = new Uri("http://127.0.0.1:8380/portal/sharing/rest");
            try
            {
                // Asking the handler for a network credential opens the sign-in page; the task
                // completes once the user logs in.
                var challenge = AppHost.OnMain(() => new IwaChallengeHandler { AllowSaveCredentials = true }
                    .CreateCredentialAsync(new CredentialRequestInfo { ServiceUri = service, AuthenticationType = AuthenticationType.NetworkCredential }));
                // The printed screen lists the Username entry once the sign-in page shows.
                AppHost.Until(() => AppHost.Show().Contains("Entry [Username]"));
                AppHost.Do("type Username crew7");
                AppHost.Do("type Password pole42");
                AppHost.Do("tap Log In");
                // The credential task must complete within 30 seconds and yield a credential.
                Assert.True(challenge.Wait(30000));
                Assert.NotNull(challenge.Result);

                // Emptying the in-memory credentials stands for a restart, leaving only what was
                // saved on the device.
                AppHost.OnMain(() => AuthenticationManager.Current.RemoveAllCredentials());
                // A new handler with saving allowed must restore the saved credential by itself;
                // the restore is asynchronous, hence the polling.
                var restarted = AppHost.OnMain(() => new IwaChallengeHandler { AllowSaveCredentials = true });
                AppHost.Until(() => AuthenticationManager.Current.FindCredential(service, AuthenticationType.NetworkCredential) != null);
                var restored = (NetworkCredential)AppHost.OnMain(() => ((ArcGISNetworkCredential)AuthenticationManager.Current.FindCredential(service, AuthenticationType.NetworkCredential)).Credentials);
                // The restored credential must carry the username and password typed at sign-in.
                Assert.Equal(("crew7", "pole42"), (restored.UserName, restored.Password));

                // Clearing the cache must also delete the saved credentials, which the polling on
                // RetrieveAll checks.
                AppHost.OnMain(() => restarted.ClearCredentialsCache());
                AppHost.Until(() => !CredentialManager.RetrieveAll().Result.Any());
            }
            finally
            {
                // The in-memory credentials are removed so no later test authenticates with them.
                AppHost.OnMain(() => AuthenticationManager.Current.RemoveAllCredentials());
            }
        }

        [Fact]
        public void CredentialStoreKeepsTheLatestOfEachKindPerService()
        {
            AppHost.LoadConfig();
            var service = new Uri("http://127.0.0.1:8380/portal/sharing/rest");
            var expiry = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
            try
            {
                // The store is checked to hold this first token before the next additions.
                CredentialManager.AddCredential(new ArcGISTokenCredential { ServiceUri = service, Token = "first", ExpirationDate = expiry });
                AppHost.Until(() => CredentialManager.RetrieveAll().Result.Count() == 1);
                // A second token for the same service replaces the first, and the network
                // credential is a second kind, so the count goes from 1 to 2, not 3.
                CredentialManager.AddCredential(new ArcGISTokenCredential { ServiceUri = service, Token = "second", ExpirationDate = expiry });
                CredentialManager.AddCredential(new ArcGISNetworkCredential { ServiceUri = service, Credentials = new NetworkCredential("crew7", "pole42") });
                AppHost.Until(() => CredentialManager.RetrieveAll().Result.Count() == 2);

                var token = CredentialManager.GetArcGISTokenCredential().Result;
                // The token read back must be the later one, with its expiry and service intact.
                Assert.Equal(("second", expiry, service), (token.Token, token.ExpirationDate, token.ServiceUri));
            }
            finally
            {
                CredentialManager.RemoveAllCredentials();
            }
        }

        [Fact]
        public void HelpOpensThePageOfTheConfiguredEnvironment()
        {
            AppHost.LoadConfig();

            // The help page name is appended directly to the environment's help address, with no
            // separator added.
            var help = AppHost.OnMain(() => ((Xamarin.Forms.UrlWebViewSource)((Xamarin.Forms.WebView)new HelpWindow("measure.htm").FindByName("helpWebView")).Source).Url);

            Assert.Equal("http://127.0.0.1:8380/helpmeasure.htm", help);
        }

        [Fact]
        public void EnvironmentNameIsMatchedInAnyCaseAndAnUnknownOneIsReported()
        {
            AppHost.LoadConfig();
            var environment = ConfigManager.AppEnvironment;
            // The environment is set and HelpUrl read on the main thread, so each value belongs to
            // the environment just set.
            string HelpUrlIn(string name) => AppHost.OnMain(() => { ConfigManager.AppEnvironment = name; return ConfigManager.GeneralAppSettings.HelpUrl; });
            try
            {
                // "TEST" finds the configured Test environment despite its case.
                Assert.Equal("http://127.0.0.1:8380/help", HelpUrlIn("TEST"));
                // An environment missing from the configuration gives an empty HelpUrl and raises
                // an alert, dismissed by the next line.
                Assert.Equal("", HelpUrlIn("Staging"));
                Answer("Unable to find current environment path for class:  property HelpUrl");
            }
            finally
            {
                // The original environment is put back for the tests after this one.
                ConfigManager.AppEnvironment = environment;
            }
        }

        [Fact]
        public void DebugConfigFileTakesPrecedenceOverTheConfiguredOne()
        {
            AppHost.LoadConfig();
            // LoadConfig wrote the debug file, while the configured file, named in the app
            // settings, may not exist yet.
            var debug = Path.Combine(ApplicationManager.DocumentsDirectory, "ApplicationConfig.debug.xml");
            var configured = Path.Combine(ApplicationManager.DocumentsDirectory, ApplicationManager.AppSetts.ConfigFileName);
            var debugText = File.ReadAllText(debug);
            var configuredText = File.Exists(configured) ? File.ReadAllText(configured) : null;
            try
            {
                // The configured copy differs from the debug file only in company and environment,
                // so those two values show which file was loaded.
                File.WriteAllText(configured, debugText.Replace("<OperatingCompany>Test Utility<", "<OperatingCompany>Field Utility<").Replace("<AppEnvironment>Test<", "<AppEnvironment>Prod<"));

                AppHost.OnMain(() => new ConfigManager(ApplicationManager.AppSetts));
                // With both files present, the debug file's values win.
                Assert.Equal(("Test Utility", "Test"), (ConfigManager.OperatingCompany, ConfigManager.AppEnvironment));

                File.Delete(debug);
                AppHost.OnMain(() => new ConfigManager(ApplicationManager.AppSetts));
                // Once the debug file is gone, the configured file's values are loaded.
                Assert.Equal(("Field Utility", "Prod"), (ConfigManager.OperatingCompany, ConfigManager.AppEnvironment));
            }
            finally
            {
                File.WriteAllText(debug, debugText);
                if (configuredText == null)
                    File.Delete(configured);
                else
                    File.WriteAllText(configured, configuredText);
                // Reloading after both files are put back leaves later tests with the debug
                // configuration.
                AppHost.OnMain(() => new ConfigManager(ApplicationManager.AppSetts));
            }
        }

        [Fact]
        public void FormEntriesRejectWhatTheFieldCannotHold()
        {
            // Bindings and behaviours work on Forms controls, so the whole test runs on the main
            // thread; it needs no configuration.
            AppHost.OnMain(() =>
            {
                var form = new FormValues();
                // Each entry is bound two-way to a FormValues property through its converter, with
                // the behaviour that restricts typing to the data type.
                Xamarin.Forms.Entry Field(string dataType, string property, Xamarin.Forms.IValueConverter converter)
                {
                    var entry = new Xamarin.Forms.Entry { BindingContext = form };
                    entry.Behaviors.Add(new TextInputDataTypeBahaviour { DataType = dataType });
                    entry.SetBinding(Xamarin.Forms.Entry.TextProperty, new Xamarin.Forms.Binding(property, Xamarin.Forms.BindingMode.TwoWay, converter));
                    return entry;
                }
                var reading = Field("Double", nameof(FormValues.Reading), new NullableDoubleConverter());
                var count = Field("Integer", nameof(FormValues.Count), new NullableIntegerConverter());
                var note = new Xamarin.Forms.Editor();
                note.Behaviors.Add(new EditorLengthValidatorBehavior { MaxLength = 5 });

                // A lone minus sign is kept as the start of a negative number but converts to
                // null.
                reading.Text = "-";
                Assert.Null(form.Reading);
                // "-12.5x" and "-12.5-" are refused, so the text stays "-12.5" and the form holds
                // -12.5.
                foreach (var typed in new[] { "-12.5", "-12.5x", "-12.5-" })
                    reading.Text = typed;
                Assert.Equal(("-12.5", -12.5), (reading.Text, form.Reading));
                // Clearing the text sets the property back to null.
                reading.Text = "";
                Assert.Null(form.Reading);
                // "12.5" is no integer and 3000000000 is above the Int32 maximum of 2147483647, so
                // both are refused and 12 stays.
                foreach (var typed in new[] { "12", "12.5", "3000000000" })
                    count.Text = typed;
                Assert.Equal(("12", 12), (count.Text, form.Count));
                // With MaxLength 5, "Poles!" has six characters and is refused, leaving "Poles".
                foreach (var typed in new[] { "Pole", "Poles", "Poles!" })
                    note.Text = typed;
                Assert.Equal("Poles", note.Text);
            });
        }

        [Fact]
        public void TimePickedKeepsTheDateItWasPickedFor()
        {
            // The converter is used without the app, so no main thread is needed.
            var converter = new DateTimeNullableToTimeNullableConverter();

            Assert.Equal(new TimeSpan(8, 30, 0), converter.Convert(new DateTime(2024, 3, 5, 8, 30, 0), typeof(TimeSpan?), null, CultureInfo.InvariantCulture));
            // ConvertBack keeps the date of the value last converted and sets only the time to
            // 14:45.
            Assert.Equal(new DateTime(2024, 3, 5, 14, 45, 0), converter.ConvertBack(new TimeSpan(14, 45, 0), typeof(DateTime?), null, CultureInfo.InvariantCulture));
            // Converting null makes the converter forget that date.
            Assert.Null(converter.Convert(null, typeof(TimeSpan?), null, CultureInfo.InvariantCulture));
            // With no date kept, ConvertBack puts the time on today's date.
            Assert.Equal(DateTime.Today.AddHours(7), converter.ConvertBack(TimeSpan.FromHours(7), typeof(DateTime?), null, CultureInfo.InvariantCulture));
            Assert.Null(converter.ConvertBack(null, typeof(DateTime?), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void StatusesGetTheirThemeColours()
        {
            AppHost.OnMain(() =>
            {
                // Asks the converter for a Color for the given status.
                object Colour(Xamarin.Forms.IValueConverter converter, object status) => converter.Convert(status, typeof(Xamarin.Forms.Color), null, CultureInfo.InvariantCulture);
                var download = new DownloadStatusToColorConverter();
                var workPoint = new WorkpointColorConvertor();
                // The six download status constants each expect their theme colour; "installed" in
                // lower case expects the label text colour.
                var expected = new[]
                {
                    (EFDownloadManager.DownloadStatusDownloading, ThemeUtil.EFColors.DownloadStatusDownloading), (EFDownloadManager.DownloadStatusWaitingForInternet, ThemeUtil.EFColors.DownloadStatusWaitingForInternet),
                    (EFDownloadManager.DownloadStatusDeleting, ThemeUtil.EFColors.DownloadStatusDeleting), (EFDownloadManager.DownloadStatusPendingInstallation, ThemeUtil.EFColors.DownloadStatusPendingInstallation),
                    (EFDownloadManager.DownloadStatusInstalled, ThemeUtil.EFColors.DownloadStatusInstalled), (EFDownloadManager.DownloadStatusNotDownloaded, ThemeUtil.EFColors.DownloadStatusNotDownloaded),
                    ("installed", ThemeUtil.EFColors.LabelTextColor)
                };

                // Each status maps to its own theme colour; "installed" does not match the
                // installed status, so the status match is case-sensitive.
                Assert.All(expected, e => Assert.Equal(ThemeUtil.GetEFColor(e.Item2), Colour(download, e.Item1)));
                // The six download statuses must give six different colours.
                Assert.Equal(6, expected.Take(6).Select(e => Colour(download, e.Item1)).Distinct().Count());
                // Statuses are passed as short; NotActive gives the completed colour and 1 the
                // not-completed one.
                Assert.Equal(ThemeUtil.GetEFColor(ThemeUtil.EFColors.WorkOrderStatusCompletedColor), Colour(workPoint, (short)WorkFeatureStatus.NotActive));
                Assert.Equal(ThemeUtil.GetEFColor(ThemeUtil.EFColors.WorkOrderStatusNotCompletedColor), Colour(workPoint, (short)1));
            });
        }

        [Fact]
        public void ShowRulesHideWhatIsEmpty()
        {
            // Converts the value to bool and reads it as whether the element shows.
            bool Shows(Xamarin.Forms.IValueConverter converter, object value) => (bool)converter.Convert(value, typeof(bool), null, CultureInfo.InvariantCulture);

            // Only a non-empty string shows; empty and null both hide.
            Assert.Equal(new[] { true, false, false }, new object[] { "Replace cross-arm", "", null }.Select(v => Shows(new StringIsNullOrEmptyToBooleanConverter(), v)));
            // An empty array is still an object, so only null hides.
            Assert.Equal(new[] { true, false }, new object[] { new object[0], null }.Select(v => Shows(new ObjectIsNullToBooleanConverter(), v)));
            // 3 and "2" show, while 0, "2.5", which is no whole count, and null hide.
            Assert.Equal(new[] { true, true, false, false, false }, new object[] { 3, "2", 0, "2.5", null }.Select(v => Shows(new IntCountToVisibilityConverter(), v)));
            // Null is negated to true, as false is.
            Assert.Equal(new[] { false, true, true }, new object[] { true, false, null }.Select(v => Shows(new NegateBooleanConverter(), v)));
        }

        class FormValues
        {
            /// <summary>
            /// Nullable so that empty or unparsable text leaves null in the form.
            /// </summary>
            public double? Reading { get; set; }
            public int? Count { get; set; }
        }

        [Fact]
        public void GpsButtonWithSerialReceiverShowsItsFix()
        {
            AppHost.LoadConfig();
            // A plain file in the device folder serves as the serial port; it holds a satellites
            // sentence with no position and a position sentence with a course.
            var receiver = Path.Combine(AppHost.DeviceFolder, "ttyGPS0");
            File.WriteAllLines(receiver, new[]
            {
                "$GPGSV,3,1,11,03,03,111,00,04,15,270,00,06,01,010,00,13,06,292,00*74",
                "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A"
            });
            // The undo stops GPS before the port settings are restored.
            using (Changed(ConfigManager.GPSSettings, s => (s.UseGPSDevice, s.GPSComPort) = ((int)GPSSettings.DeviceType.SERIAL_PORT_GPS_DEVICE, receiver), StopGps))
            {
                AppHost.Do("tap GPS");

                // The course field 084.4 of the position sentence becomes a course of 84.4.
                AppHost.Until(() => Fix()?.Course == 84.4);
                // NMEA gives degrees and minutes: 4807.038 N is 48 + 7.038/60 = 48.1173, and
                // 01131.000 E is 11 + 31/60 = 11.516667.
                Assert.Equal((11.516667, 48.1173), (Math.Round(Fix().Position.X, 6), Math.Round(Fix().Position.Y, 4)));
            }
        }

        [Fact]
        public void NmeaPositionSentencesGiveFixesAndOthersNone()
        {
            var nmea = new Nmea();
            Location fix = null;

            // South and west make both coordinates negative, and an HDOP of 2.5 gives a horizontal
            // accuracy of 75.
            Assert.True(nmea.ProcessNmeaSentence(ref fix, "$GPGGA,123519,4807.038,S,01131.000,W,1,08,2.5,545.4,M,46.9,M,,*47"));
            Assert.Equal((-11.516667, -48.1173, 75.0), (Math.Round(fix.Position.X, 6), Math.Round(fix.Position.Y, 4), fix.HorizontalAccuracy));
            // A fix parsed from a live sentence is not marked as last known.
            Assert.False(fix.IsLastKnown);
            // With an HDOP of 0.9 the accuracy comes out as 0.
            Assert.True(nmea.ProcessNmeaSentence(ref fix, "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47"));
            Assert.Equal(0, fix.HorizontalAccuracy);
            // A position sentence with status V has no valid position, so no fix is made.
            Assert.False(nmea.ProcessNmeaSentence(ref fix, "$GPRMC,123519,V,,,,,,,230394,,*6A"));
            // A satellites sentence carries no position and gives no fix.
            Assert.False(nmea.ProcessNmeaSentence(ref fix, "$GPGSV,3,1,11,03,03,111,00*74"));
        }

        [Fact]
        public void GpsSimulatorEmitsItsLocationThenMovesAlongItsCourse()
        {
            AppHost.LoadConfig();
            // The simulator provider replaces a device, and StopGps ends it before the settings
            // return.
            using (Changed(ConfigManager.GPSSettings, s => s.UseGPSDevice = (int)GPSSettings.DeviceType.GPSD_SIM_PROVIDER, StopGps))
            {
                AppHost.Do("tap GPS");
                AppHost.Until(() => Fix() != null);
                // The simulator is read from the map's location display, which the GPS tap set up.
                var simulator = AppHost.OnMain(() => (GpsSimulatorLocationDataSource)ApplicationManager.MainMapView.LocationDisplay.DataSource);
                // The starting position is kept so the simulator can be put back in the finally
                // block.
                var start = Fix().Position;
                try
                {
                    AppHost.OnMain(() => simulator.SetCoordinates(-80.8, 35.2));
                    // Coordinates set on the simulator reach the fix unchanged, so exact
                    // comparison works.
                    AppHost.Until(() => Fix().Position.X == -80.8 && Fix().Position.Y == 35.2);
                    AppHost.OnMain(() => simulator.Start(10));
                    // Polling waits for the first move after Start(10).
                    AppHost.Until(() => Fix().Position.Y > 35.2);

                    var moved = Fix();
                    Assert.Equal(-80.8, moved.Position.X, 9);
                    // The move keeps the longitude to nine decimals and covers 10 metres
                    // geodesically, so the course runs due north.
                    Assert.Equal(10, GeometryEngine.DistanceGeodetic(new MapPoint(-80.8, 35.2, SpatialReferences.Wgs84), moved.Position, LinearUnits.Meters, AngularUnits.Degrees, GeodeticCurveType.Geodesic).Distance, 3);
                }
                finally
                {
                    AppHost.OnMain(() =>
                    {
                        // Stopping first keeps the reset position from being moved again.
                        simulator.Stop();
                        simulator.SetCoordinates(start.X, start.Y);
                    });
                }
            }
        }

        /// <summary>
        /// The location is read on the main thread; it is null until a source has sent a fix.
        /// </summary>
        static Location Fix() => AppHost.OnMain(() => ApplicationManager.MainMapView.LocationDisplay.Location);

        /// <summary>
        /// StopGPS returns a task, which OnMainAsync waits for.
        /// </summary>
        static void StopGps() => AppHost.OnMainAsync(() => ApplicationManager.MainMapPage.StopGPS());

        static (double, double) LngLat(Geometry geometry)
        {
            // Projecting to WGS84 and rounding to six decimals lets map points compare equal with
            // the plain degrees the tests write.
            var point = (MapPoint)GeometryEngine.Project(geometry, SpatialReferences.Wgs84);
            return (Math.Round(point.X, 6), Math.Round(point.Y, 6));
        }

        /// <summary>Waits for the alert that says the text, and dismisses it with those in front of it.</summary>
        static void Answer(string text)
        {
            // Only alerts whose message contains the text count; action sheets and prompts are
            // ignored.
            bool Shown() => AppHost.OnMain(() => PopupManager.Pending.OfType<AlertArguments>().Any(a => a.Message.Contains(text)));
            AppHost.Until(Shown);
            while (Shown())
            {
                // Each Ok answers the alert in front, so alerts ahead of the awaited one are
                // dismissed too.
                AppHost.Do("answer Ok");
                // An answered alert leaves the pending list, so polling until no pending alert has
                // a completed result avoids answering the same alert twice.
                AppHost.Until(() => PopupManager.Pending.OfType<AlertArguments>().All(a => !a.Result.Task.IsCompleted));
            }
        }
    }
}
