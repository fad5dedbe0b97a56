/*
 * In-process tests of the Click integration tool. Each test adds a temporary poles layer around a
 * fixed centre, opens the Click Integration panel at a fixed viewpoint, and drives the tool by map
 * taps, UI commands or incoming bramenex links opened through CoreTests.OpenLink. LinksSentWhile
 * listens on ActivityThread.IntentSent for the clickmobile links the app sends out, and the
 * asserts check their paths and query contents. Dispose resets the tool, panel and layer so each
 * test starts from the constructor's state. One test goes through the launcher process instead, to
 * check a link given at startup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Utils;
using CyroRex.ViewModels;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace CyroRex.Tests
{
    public class ClickIntegrationTests : IDisposable
    {
        /// <summary>
        /// Web Mercator metres. Every test centres the map here at 1:4000, so Offset distances are
        /// fixed ground distances.
        /// </summary>
        static readonly MapPoint Centre = new MapPoint(-10380000, 3460000, SpatialReferences.WebMercator);
        /// <summary>
        /// Static initializers run in textual order, so Centre must stay above these lines. Lone
        /// holds P-1 alone. Pair, 150 m east, holds P-2 with P-3 only 1 m further, so one tap there
        /// finds two poles. Empty, 150 m west, holds none.
        /// </summary>
        static readonly MapPoint Lone = Centre, Pair = Offset(150), Empty = Offset(-150);
        /// <summary>
        /// Kept so Dispose can remove exactly this layer.
        /// </summary>
        FeatureLayer layer;

        public ClickIntegrationTests()
        {
            AppHost.LoadConfig();
            layer = MapToolsTests.AddPolesLayer(("P-1", 10, Lone), ("P-2", 10, Pair), ("P-3", 10, Offset(151)));
            AppHost.Do("tap Click Integration");
            MapToolsTests.WaitForMapLayout();
            MapToolsTests.Navigate(() => EFUtils.SetMapViewpoint(Centre, 4000, 0.5));
            // Clears the toast, so waits on Toast() react only to messages raised by the test.
            AppHost.OnMain(() => ApplicationManager.Parent.FindByName<Label>("lblToastMessage").Text = null);
        }

        public void Dispose()
        {
            // Empties the tool, closes the panel and removes the layer with its identifiable
            // entries. Without this the next test's constructor would add a second set of poles.
            AppHost.OnMain(() =>
            {
                EFEventManager.EFToolChanged(null, EFEnums.EFTools.EmptyTool);
                ApplicationManager.Parent.SetToolPanelState(EFEnums.ToolPanelState.Close);
                ApplicationManager.MainMap.OperationalLayers.Remove(layer);
                ApplicationManager.IdentifiableLayers.RemoveAll(l => l.ParentLayerName == layer.Name);
            });
        }

        [Fact]
        public void InitiatingATaskByAssetHandsClickTheTappedPoleWithItsPlace()
        {
            AppHost.Do("tap Initiate Task By Asset");
            // The wait ends at the first link. Assert.Single then fails if another arrived during
            // the extra settle time.
            string link = Assert.Single(LinksSentWhile(() => Tap(Lone), links => links.Count > 0));

            var wgs84 = (MapPoint)GeometryEngine.Project(Lone, SpatialReferences.Wgs84);
            // Precision is in decimal places: lat/lon must match the WGS84 projection to 4 places,
            // and x/y the Web Mercator point to whole metres.
            Assert.Equal(wgs84.Y, Number(link, "lat"), 4);
            Assert.Equal(wgs84.X, Number(link, "lon"), 4);
            Assert.Equal(Lone.X, Number(link, "x"), 0);
            Assert.Equal(Lone.Y, Number(link, "y"), 0);
            Assert.StartsWith("clickmobile://initiatework/?", link);
            Assert.Contains("asset=<MVObject><AssetID>1</AssetID><AssetType>Poles</AssetType>", link);
            Assert.Contains("<Attribute><Name>HEIGHT</Name><Value>10</Value></Attribute>", link);
        }

        [Fact]
        public void InitiatingATaskSendsNothingUntilASingleAssetIsChosen()
        {
            // Fetched once, so the asset list read below belongs to the same view model that
            // handled the taps.
            var tool = Tool();
            AppHost.Do("tap Initiate Task By Asset");

            // An empty spot must raise the "no assets" toast and send no link.
            Assert.Empty(LinksSentWhile(() => Tap(Empty), _ => Toast() == "No assets found at that location ..."));

            // ?. and == true keep the wait false while the toast is still null.
            Assert.Empty(LinksSentWhile(() => Tap(Pair), _ => Toast()?.StartsWith("Multiple assets selected.") == true));
            Assert.Equal(new[] { "2", "3" }, AppHost.OnMain(() => tool.AssetList.Select(a => a.ClickId).OrderBy(id => id).ToArray()));

            // Checking one asset's box is enough to send the link, here for click id 3.
            var chosen = AppHost.OnMain(() => tool.AssetList.Single(a => a.ClickId == "3").InternalIdentifier);
            string link = Assert.Single(LinksSentWhile(() => AppHost.OnMain(() => tool.CheckBoxCheckedCommand.Execute(chosen)), links => links.Count > 0));
            Assert.Contains("<AssetID>3</AssetID>", link);
        }

        [Fact]
        public void AddAssetListsAtMostMaxAssetsAndSavesOnlyTheCheckedOnes()
        {
            var tool = Tool();
            // The shared setting is saved first and restored in finally, because other tests read
            // it.
            int max = AppHost.OnMain(() => ConfigManager.ClickIntegrationToolSettings.MaxAssets);
            AppHost.OnMain(() => ConfigManager.ClickIntegrationToolSettings.MaxAssets = 2);
            try
            {
                AppHost.Do("tap Add Asset");
                // These two taps set opposite corners, 50 m west and south to 200 m east and 50 m
                // north. That box holds all three poles, so with MaxAssets 2 the toast reports the
                // first 2 and only two are listed.
                Tap(Offset(-50, -50));
                Tap(Offset(200, 50));
                AppHost.Until(() => Toast()?.EndsWith("assets selected, showing the first 2") == true && !tool.IsBusy);
                var listed = AppHost.OnMain(() => tool.AssetList.ToList());
                Assert.Equal(2, listed.Count);
                // Nothing is checked until the user checks it, so Save at this point would send no
                // asset.
                Assert.All(listed, a => Assert.False(a.IsChecked));

                var second = listed[1];
                AppHost.OnMain(() => tool.CheckBoxCheckedCommand.Execute(second.InternalIdentifier));
                string link = Assert.Single(LinksSentWhile(() => AppHost.Do("tap Save"), links => links.Count > 0));
                Assert.StartsWith("clickmobile://addasset/?assets=<Data><Assets>", link);
                // Exactly one Asset element may appear, the checked second one. Its groups are
                // lat, lng and id.
                var sent = Assert.Single(Regex.Matches(link, "<Asset><lat>(.*?)</lat><lng>(.*?)</lng><AssetId>(.*?)</AssetId><AssetType>Poles</AssetType>"));
                var place = (MapPoint)GeometryEngine.Project(AppHost.OnMain(() => second.AssetGeometry), SpatialReferences.Wgs84);
                Assert.Equal(AppHost.OnMain(() => second.ClickId), sent.Groups[3].Value);
                // Parsed with the invariant culture and compared to 6 decimal places against the
                // asset's projected geometry.
                Assert.Equal(place.Y, double.Parse(sent.Groups[1].Value, CultureInfo.InvariantCulture), 6);
                Assert.Equal(place.X, double.Parse(sent.Groups[2].Value, CultureInfo.InvariantCulture), 6);
            }
            finally
            {
                AppHost.OnMain(() => ConfigManager.ClickIntegrationToolSettings.MaxAssets = max);
            }
        }

        [Fact]
        public void AssignWorkOrderListsTheTasksAtATappedPlaceAndAssignsTheOnePicked()
        {
            var place = (MapPoint)GeometryEngine.Project(Pair, SpatialReferences.Wgs84);
            // Formats invariantly so the coordinates use '.' whatever the current culture. Both
            // tasks sit at Pair's position, so one tap there lists both.
            string TaskJson(string callId) => FormattableString.Invariant($"{{\"callID\":\"{callId}\",\"number\":\"1\",\"lat\":{place.Y},\"lng\":{place.X},\"type\":\"Outage\"}}");
            CoreTests.OpenLink("bramenex://selfassigntasks?json=" + Uri.EscapeDataString("{\"Tasks\":[" + TaskJson("C-7") + "," + TaskJson("C-8") + "]}"));
            // Waits until the incoming tasks have enabled the command and the tool is idle.
            AppHost.Until(() => Tool().AssignWorkOrderCommand.IsEnabled && !Tool().IsBusy);
            // Puts the map back on Centre at 1:4000 whatever the link did to the view, so
            // Tap(Pair) lands on the tasks.
            MapToolsTests.Navigate(() => EFUtils.SetMapViewpoint(Centre, 4000, 0.5));
            AppHost.Do("tap Assign Work Order");

            Tap(Pair);
            AppHost.Until(() => Toast() == "Multiple tasks selected. Please select a task from the list ...");
            var links = LinksSentWhile(() =>
            {
                AppHost.Do("tap C-8 > Select");
                // The confirmation alert for C-8 must be pending before "answer Yes", or the
                // answer could go to nothing.
                AppHost.Until(() => PopupManager.Pending.OfType<AlertArguments>().Any(a => a.Message.Contains("CallId: C-8")));
                AppHost.Do("answer Yes");
            }, sent => sent.Count == 1);
            Assert.EndsWith("selfassign/?callid=C-8&number=1", Assert.Single(links));
        }

        [Fact]
        public void LinkAtTheStartIsActedOnOnceTheDownloadedLayersAreOnTheMap()
        {
            // Runs through the launcher. The first launch downloads Area 1, and the second starts
            // with the link, so it is handled only after the downloaded layers load.
            string device = AppStartTests.NewDevice();
            AppStartTests.Launch(device, null, AppStartTests.SignInCrew1.Concat(new[] { "answer Ok", "answer Ok", "answer Ok", "tap Download", "answer Ok", "tap Area 1 > Download", "answer Ok" }).ToArray());

            string screen = AppStartTests.Launch(device, "bramenex://zoomtoassets?json=" + Uri.EscapeDataString("{\"objects\":[{\"name\":\"Poles\",\"ids\":[1001,1003]}]}"), "answer Ok", "answer Ok", "answer Ok", "show");
            Assert.DoesNotContain("Cannot find Poles layer", screen);
            Assert.DoesNotContain("No files for operational layer", screen);
            // The scale label is parsed with thousands separators, e.g. "1:1,500" gives 1500, and
            // must be at most 2000 to show the map zoomed onto the poles.
            Assert.InRange(int.Parse(Regex.Match(AppStartTests.LastScreen(screen), "Label \"1:([0-9,]+)\"").Groups[1].Value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture), 1, 2000);
        }

        [Fact]
        public void ZoomToAssetsLinkHighlightsThePolesOfTheClickIdsItNames()
        {
            try
            {
                // The ids are click ids, so the pins must land on P-1 at Lone and P-3 at
                // Offset(151).
                CoreTests.OpenLink("bramenex://zoomtoassets?json=" + Uri.EscapeDataString("{\"objects\":[{\"name\":\"Poles\",\"ids\":[1,3]}]}"));

                AppHost.Until(() => CoreTests.LinkPins().Count == 2);
                // Sorting by X makes the order fixed: Lone.X is 151 m less than the other pin's.
                Assert.Equal(new[] { Lone.X, Offset(151).X }, CoreTests.LinkPins().Select(g => ((MapPoint)g.Geometry).X).OrderBy(x => x));
                var visible = AppHost.OnMain(() => ApplicationManager.MainMapView.VisibleArea);
                // Both pins must be inside the area the map zoomed to.
                Assert.All(CoreTests.LinkPins(), g => Assert.True(GeometryEngine.Contains(visible, g.Geometry)));
            }
            finally
            {
                // Pins are cleared even on failure, since later tests count them.
                CoreTests.ClearLinkPins();
            }
        }

        [Fact]
        public void SetAssetStatusSendsClickTheStatusChosenForTheHighlightedPolesInTheBox()
        {
            var tool = Tool();
            // Only poles 1 and 2 are highlighted, so although the box tapped below also covers
            // P-3, the list stays at two.
            CoreTests.OpenLink("bramenex://highlightassets?json=" + Uri.EscapeDataString("{\"objects\":{\"Poles\":[{\"id\":\"1\",\"status\":\"NotVisited\"},{\"id\":\"2\",\"status\":\"NotVisited\"}]}}"));
            AppHost.Until(() => tool.SetAssetStatusCommand.IsEnabled && !tool.IsBusy && tool.AssetList.Count == 2);
            MapToolsTests.Navigate(() => EFUtils.SetMapViewpoint(Centre, 4000, 0.5));
            try
            {
                AppHost.Do("tap Set Asset Status");
                Tap(Offset(-50, -50));
                // Waiting past the double-tap timeout keeps the two corner taps from being taken
                // as one double tap.
                Thread.Sleep(global::Android.Views.ViewConfiguration.DoubleTapTimeout + 200);
                Tap(Offset(200, 50));
                AppHost.Until(() => tool.IsSelectedAssetsButtonVisible && !tool.IsBusy && tool.AssetList.Count == 2);
                AppHost.Do("pick VisitedStatuses Visited");

                string link = Assert.Single(LinksSentWhile(() => AppHost.Do("tap Save"), links => links.Count > 0));
                Assert.StartsWith("clickmobile://survey/?assets=<Data><Assets>", link);
                Assert.Contains("<Asset><AssetID>1</AssetID><Status>Visited</Status></Asset>", link);
                Assert.Contains("<Asset><AssetID>2</AssetID><Status>Visited</Status></Asset>", link);
            }
            finally
            {
                // Leaves the status mode even when an assert fails.
                AppHost.OnMain(() => tool.BackCommand.Execute(null));
            }
        }

        [Fact]
        public void ShowTaskInfoOpensTheTaskOfATappedLinkPinInClick()
        {
            var place = (MapPoint)GeometryEngine.Project(Pair, SpatialReferences.Wgs84);
            try
            {
                // A single pin at Pair, carrying call id C-9 and number 2.
                CoreTests.OpenLink("bramenex://zoomtocoords?json=" + Uri.EscapeDataString(FormattableString.Invariant($"{{\"coords\":[{{\"lat\":{place.Y},\"lng\":{place.X},\"callid\":\"C-9\",\"number\":\"2\",\"type\":\"Outage\"}}]}}")));
                AppHost.Until(() => CoreTests.LinkPins().Count == 1);
                MapToolsTests.Navigate(() => EFUtils.SetMapViewpoint(Centre, 4000, 0.5));
                AppHost.Do("tap Show Task Info");

                Assert.EndsWith("jumptotask/?callid=C-9&number=2", Assert.Single(LinksSentWhile(() => Tap(Pair), links => links.Count > 0)));
            }
            finally
            {
                CoreTests.ClearLinkPins();
            }
        }

        [Fact]
        public void LaunchClickOpensClick()
        {
            Assert.Equal("clickmobile://jumptoapp/", Assert.Single(LinksSentWhile(() => AppHost.Do("tap Launch Click"), links => links.Count > 0)));
        }

        [Fact]
        public void MapScreenshotAttachesTheMapToTheObjectALinkNamesOnce()
        {
            // The tool stays disabled until a link names an object to attach to.
            Assert.Contains("ToolButtonControl \"Map Screenshot\" disabled", AppHost.Show());
            CoreTests.OpenLink("bramenex://attachtoobject?json=" + Uri.EscapeDataString("{\"object\":\"Task\",\"identifier\":\"C-7\",\"attachmentUdp\":\"MapImage\"}"));
            AppHost.Until(() => Tool().MapScreenShotCommand.IsEnabled);

            string link = Assert.Single(LinksSentWhile(() => AppHost.Do("tap Map Screenshot"), links => links.Count > 0));
            // ^ and $ anchor the whole link, so nothing may follow udp, and image must be only
            // base64 characters.
            Assert.Matches("^clickmobile://addattachment/\\?image=iVBORw0KGgo[A-Za-z0-9+/=]+&object=Task&identifier=C-7&udp=MapImage$", link);
            // The command disables itself after one screenshot, which is the "once" in the test
            // name.
            Assert.False(AppHost.OnMain(() => Tool().MapScreenShotCommand.IsEnabled));
        }

        [Fact]
        public void ReturnFormDataSendsClickTheConfiguredFieldsOfTheTappedPole()
        {
            var task = (MapPoint)GeometryEngine.Project(Lone, SpatialReferences.Wgs84);
            // The task coordinates are Lone's, so tapping Lone hits the pole the form is about.
            CoreTests.OpenLink("bramenex://retrieveformdata?json=" + Uri.EscapeDataString(FormattableString.Invariant(
                $"{{\"FormExternalRefId\":\"F-77\",\"FormType\":\"Inspection\",\"Status\":\"Open\",\"AssetCategory\":\"Pole\",\"TaskLatitude\":{task.Y},\"TaskLongitude\":{task.X}}}")));
            AppHost.Until(() => Tool().ReturnFormDataCommand.IsEnabled);

            string link = Assert.Single(LinksSentWhile(() => Tap(Lone), links => links.Count > 0));
            // StartsWith, so attributes after HEIGHT may follow.
            Assert.StartsWith("clickmobile://returnformdata/?formdata=<Data><FormExternalRefId>F-77</FormExternalRefId><FormType>Inspection</FormType><Status>Open</Status><AssetCategory>Pole</AssetCategory>" +
                "<AssetData><AssetAttribute><Name>ASSET_ID</Name><Value>1</Value></AssetAttribute><AssetAttribute><Name>POLE_ID</Name><Value>P-1</Value></AssetAttribute><AssetAttribute><Name>HEIGHT</Name><Value>10</Value></AssetAttribute>", link);
        }

        /// <summary>
        /// Metres east (dx) and north (dy) of Centre in Web Mercator. dy defaults to 0.
        /// </summary>
        static MapPoint Offset(double dx, double dy = 0) => new MapPoint(Centre.X + dx, Centre.Y + dy, SpatialReferences.WebMercator);

        static ClickIntegrationToolViewModel Tool() => AppHost.OnMain(() => ApplicationManager.ClickIntegrationTool);

        static string Toast() => ApplicationManager.Parent.FindByName<Label>("lblToastMessage").Text;

        /// <summary>
        /// Parsed with the current culture and taking the value up to the next '&amp;'. A missing
        /// name gives an empty string and a FormatException.
        /// </summary>
        static double Number(string link, string name) =>
            double.Parse(Regex.Match(link, "[?&]" + name + "=([^&]*)").Groups[1].Value, CultureInfo.CurrentCulture);

        static void Tap(MapPoint location)
        {
            // The map view is asked on the main thread, and the coordinates are then written
            // invariantly into a maptap command.
            var screen = AppHost.OnMain(() => ApplicationManager.MainMapView.LocationToScreen(location));
            AppHost.Do(FormattableString.Invariant($"maptap {screen.X} {screen.Y}"));
        }

        /// <summary>Does something, waits until the condition holds on what the device was asked to open, and hands back those links.</summary>
        static List<string> LinksSentWhile(Action act, Func<List<string>, bool> done)
        {
            var links = new List<string>();
            // Links are unescaped before storing, so asserts can match raw XML. An intent without
            // data is stored as an empty string.
            EventHandler<global::Android.Content.Intent> sent = (s, intent) => { lock (links) links.Add(Uri.UnescapeDataString(intent.Data?.ToString() ?? "")); };
            // Subscribed before act() runs, so a link sent at once is not missed. The finally
            // block always unsubscribes.
            global::Android.App.ActivityThread.IntentSent += sent;
            try
            {
                act();
                AppHost.Until(() => { lock (links) return done(links); });
                // Extra 700 ms so a duplicate or late link is still caught before the handler is
                // removed.
                Thread.Sleep(700);
            }
            finally
            {
                global::Android.App.ActivityThread.IntentSent -= sent;
            }
            // Returns a copy taken under the lock, so callers never share the list the handler
            // wrote to.
            lock (links)
                return links.ToList();
        }
    }
}
