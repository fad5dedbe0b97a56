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
        static readonly MapPoint Centre = new MapPoint(-10380000, 3460000, SpatialReferences.WebMercator);
        static readonly MapPoint Lone = Centre, Pair = Offset(150), Empty = Offset(-150);
        FeatureLayer layer;

        public ClickIntegrationTests()
        {
            AppHost.LoadConfig();
            layer = MapToolsTests.AddPolesLayer(("P-1", 10, Lone), ("P-2", 10, Pair), ("P-3", 10, Offset(151)));
            AppHost.Do("tap Click Integration");
            MapToolsTests.WaitForMapLayout();
            MapToolsTests.Navigate(() => EFUtils.SetMapViewpoint(Centre, 4000, 0.5));
            AppHost.OnMain(() => ApplicationManager.Parent.FindByName<Label>("lblToastMessage").Text = null);
        }

        public void Dispose()
        {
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
            string link = Assert.Single(LinksSentWhile(() => Tap(Lone), links => links.Count > 0));

            var wgs84 = (MapPoint)GeometryEngine.Project(Lone, SpatialReferences.Wgs84);
            Assert.Equal(wgs84.Y, Number(link, "lat"), 4);
            Assert.Equal(wgs84.X, Number(link, "lon"), 4);
            Assert.Equal(Lone.X, Number(link, "x"), 0);
            Assert.Equal(Lone.Y, Number(link, "y"), 0);
            Assert.StartsWith("clickmobile://initiatework/?", link);
            Assert.Contains("asset=<MVObject><AssetID>P-1</AssetID><AssetType>Poles</AssetType>", link);
            Assert.Contains("<Attribute><Name>HEIGHT</Name><Value>10</Value></Attribute>", link);
        }

        [Fact]
        public void InitiatingATaskSendsNothingUntilASingleAssetIsChosen()
        {
            var tool = Tool();
            AppHost.Do("tap Initiate Task By Asset");

            Assert.Empty(LinksSentWhile(() => Tap(Empty), _ => Toast() == "No assets found at that location ..."));

            Assert.Empty(LinksSentWhile(() => Tap(Pair), _ => Toast()?.StartsWith("Multiple assets selected.") == true));
            Assert.Equal(new[] { "P-2", "P-3" }, AppHost.OnMain(() => tool.AssetList.Select(a => a.ClickId).OrderBy(id => id).ToArray()));

            var chosen = AppHost.OnMain(() => tool.AssetList.Single(a => a.ClickId == "P-3").InternalIdentifier);
            string link = Assert.Single(LinksSentWhile(() => AppHost.OnMain(() => tool.CheckBoxCheckedCommand.Execute(chosen)), links => links.Count > 0));
            Assert.Contains("<AssetID>P-3</AssetID>", link);
        }

        [Fact]
        public void AddAssetListsAtMostMaxAssetsAndSavesOnlyTheCheckedOnes()
        {
            var tool = Tool();
            int max = AppHost.OnMain(() => ConfigManager.ClickIntegrationToolSettings.MaxAssets);
            AppHost.OnMain(() => ConfigManager.ClickIntegrationToolSettings.MaxAssets = 2);
            try
            {
                AppHost.Do("tap Add Asset");
                Tap(Offset(-50, -50));
                Tap(Offset(200, 50));
                AppHost.Until(() => Toast()?.EndsWith("assets selected, showing the first 2") == true && !tool.IsBusy);
                var listed = AppHost.OnMain(() => tool.AssetList.ToList());
                Assert.Equal(2, listed.Count);
                Assert.All(listed, a => Assert.False(a.IsChecked));

                var second = listed[1];
                AppHost.OnMain(() => tool.CheckBoxCheckedCommand.Execute(second.InternalIdentifier));
                string link = Assert.Single(LinksSentWhile(() => AppHost.Do("tap Save"), links => links.Count > 0));
                Assert.StartsWith("clickmobile://addasset/?assets=<Data><Assets>", link);
                var sent = Assert.Single(Regex.Matches(link, "<Asset><lat>(.*?)</lat><lng>(.*?)</lng><AssetId>(.*?)</AssetId><AssetType>Poles</AssetType>"));
                var place = (MapPoint)GeometryEngine.Project(AppHost.OnMain(() => second.AssetGeometry), SpatialReferences.Wgs84);
                Assert.Equal(AppHost.OnMain(() => second.ClickId), sent.Groups[3].Value);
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
            string TaskJson(string callId) => FormattableString.Invariant($"{{\"callID\":\"{callId}\",\"number\":\"1\",\"lat\":{place.Y},\"lng\":{place.X},\"type\":\"Outage\"}}");
            CoreTests.OpenLink("bramenex://selfassigntasks?json=" + Uri.EscapeDataString("{\"Tasks\":[" + TaskJson("C-7") + "," + TaskJson("C-8") + "]}"));
            AppHost.Until(() => Tool().AssignWorkOrderCommand.IsEnabled && !Tool().IsBusy);
            MapToolsTests.Navigate(() => EFUtils.SetMapViewpoint(Centre, 4000, 0.5));
            AppHost.Do("tap Assign Work Order");

            Tap(Pair);
            AppHost.Until(() => Toast() == "Multiple tasks selected. Please select a task from the list ...");
            var links = LinksSentWhile(() =>
            {
                AppHost.Do("tap C-8 > Select");
                AppHost.Until(() => PopupManager.Pending.OfType<AlertArguments>().Any(a => a.Message.Contains("CallId: C-8")));
                AppHost.Do("answer Yes");
            }, sent => sent.Count == 1);
            Assert.EndsWith("selfassign/?callid=C-8&number=1", Assert.Single(links));
        }

        static MapPoint Offset(double dx, double dy = 0) => new MapPoint(Centre.X + dx, Centre.Y + dy, SpatialReferences.WebMercator);

        static ClickIntegrationToolViewModel Tool() => AppHost.OnMain(() => ApplicationManager.ClickIntegrationTool);

        static string Toast() => ApplicationManager.Parent.FindByName<Label>("lblToastMessage").Text;

        static double Number(string link, string name) =>
            double.Parse(Regex.Match(link, "[?&]" + name + "=([^&]*)").Groups[1].Value, CultureInfo.CurrentCulture);

        static void Tap(MapPoint location)
        {
            var screen = AppHost.OnMain(() => ApplicationManager.MainMapView.LocationToScreen(location));
            AppHost.Do(FormattableString.Invariant($"maptap {screen.X} {screen.Y}"));
        }

        /// <summary>Does something, waits until the condition holds on what the device was asked to open, and hands back those links.</summary>
        static List<string> LinksSentWhile(Action act, Func<List<string>, bool> done)
        {
            var links = new List<string>();
            EventHandler<global::Android.Content.Intent> sent = (s, intent) => { lock (links) links.Add(Uri.UnescapeDataString(intent.Data?.ToString() ?? "")); };
            global::Android.App.ActivityThread.IntentSent += sent;
            try
            {
                act();
                AppHost.Until(() => { lock (links) return done(links); });
                Thread.Sleep(700);
            }
            finally
            {
                global::Android.App.ActivityThread.IntentSent -= sent;
            }
            lock (links)
                return links.ToList();
        }
    }
}
