/*
 * Drives the app's network tools through their UI and checks what they list, draw and share:
 * electric and gas tracing, the circuit viewer and the circuit filter. It also calls the nodal
 * tracing engine directly. Every UI test runs inside WithNetworkLayers. That helper calls
 * BuildData, which copies the geodatabases into the app's data directory once per run, then adds
 * the electric layers to the main map and removes them afterwards. WithTracing and
 * WithCircuitViewer nest inside it, open their tool and put its state back in finally blocks, so
 * each test starts from the first trace option, an empty trace and the saved search switch. Map
 * taps are given as offsets from one Web Mercator origin, and MapTap turns them into screen
 * positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyroRex.Components;
using CyroRex.Utils;
using CyroRex.Utils.Tracing;
using CyroRex.ViewModels;
using CyroRex.Views;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Xamarin.Forms;
using Xunit;

namespace CyroRex.Tests
{
    public class NetworkToolsTests
    {
        /// <summary>
        /// Origin of the test network in Web Mercator metres. At adds an offset to it, so At(20, 0)
        /// is the point (-10479980, 3520000).
        /// </summary>
        const double X0 = -10480000, Y0 = 3520000;

        /// <summary>
        /// Asset ids built by Id from a letter and a number: the letter is the first hex digit and
        /// the number fills the last twelve. For example, Id('b', 2) gives
        /// b0000000-0000-0000-0000-000000000002, and Braced turns that into the upper-case braced
        /// form compared against the engine's result sets.
        /// </summary>
        static readonly Guid F1 = Id('a', 1), L1 = Id('a', 2), T1 = Id('a', 3), L2 = Id('a', 4), T2 = Id('a', 5), L3 = Id('a', 6), F2 = Id('a', 7),
            L4 = Id('b', 1), T3 = Id('b', 2), L5 = Id('c', 1);

        /// <summary>
        /// Guards dataBuilt. The check and the set happen under the same lock, so tests running in
        /// parallel copy the geodatabases only once.
        /// </summary>
        static readonly object dataGate = new object();
        static bool dataBuilt;

        [Fact]
        public void ElectricDownstreamTraceFromAPickedDeviceListsTheAssetsDownstreamOfIt()
        {
            // The first trace option, which WithTracing restores, traces downstream. Starting at
            // T-1 lists three transformers, two conductors and one fuse, and AssetItemsCount
            // counts those six assets, not the three layer groups.
            WithTracing(tracing =>
            {
                PickTraceStart(At(20, 0), "T-1");

                var results = RunTrace(tracing);
                Assert.Equal(new[] { "T-1", "T-2", "T-3" }, results["TRANSFORMER"]);
                Assert.Equal(new[] { "L-2", "L-3" }, results["PRIMARY_CONDUCTOR"]);
                Assert.Equal(new[] { "F-2" }, results["FUSE"]);
                Assert.Equal(6, AppHost.OnMain(() => tracing.AssetItemsCount));
                // With precision 3 both lengths are rounded to three decimals before comparing, so
                // tiny differences from projected coordinates do not fail the check.
                Assert.Equal(40, TracedLineLength(), 3);
            });
        }

        [Fact]
        public void UpstreamProtectiveTraceListsOnlyTheWhitelistedDevicesAboveTheStart()
        {
            WithTracing(tracing =>
            {
                PickTraceStart(At(20, 0), "T-1");
                // The Options picker switches the trace type. WithTracing sets
                // ElectricTraceOptions[0] back when the test ends.
                AppHost.Do("tap Options");
                AppHost.Do("pick Options > Picker Upstream Protective Devices");

                var results = RunTrace(tracing);
                // FUSE is the only key, so the whitelist keeps transformers and conductors out of
                // the list, while 20 units of line are still drawn for the path up to F-1.
                Assert.Equal(new[] { "FUSE" }, results.Keys);
                Assert.Equal(new[] { "F-1" }, results["FUSE"]);
                Assert.Equal(20, TracedLineLength(), 3);
            });
        }

        [Fact]
        public void StopPointOnALineEndsTheTraceThereAndOneOnTheStartDeviceIsRefused()
        {
            WithTracing(tracing =>
            {
                PickTraceStart(At(20, 0), "T-1");
                AddStopPoint(At(20, -10));
                AppHost.Until(() => tracing.AddedStopPointList.Count == 1);

                var results = RunTrace(tracing);
                // The conductors and the drawn length match the unstopped trace while the fuse is
                // missing, so the stop ends the trace before the fuse.
                Assert.Equal(new[] { "L-2", "L-3" }, results["PRIMARY_CONDUCTOR"]);
                Assert.False(results.ContainsKey("FUSE"));
                Assert.Equal(40, TracedLineLength(), 3);

                // A second stop at T-1's own location opens the Add Stop Point chooser, where T-1
                // itself is taken as the stop.
                AddStopPoint(At(20, 0));
                AppHost.Until(() => AppHost.Show().Contains("[lblTitle] \"Add Stop Point\""));
                AppHost.Do("tap T-1");
                AppHost.Do("tap OK");
                AppHost.Until(() => tracing.AddedStopPointList.Count == 2);
                AppHost.Do("tap Options");
                // RunTrace is not used here because this trace ends in an alert, not in an enabled
                // Zoom To Trace.
                AppHost.Do("tap Start Trace");
                AnswerAlert("The start point is the same asset as at least one stop point");
                AppHost.Until(() => !tracing.IsBusy);
                // The refused trace leaves no traced lines drawn, though the earlier trace had
                // drawn 40 units.
                Assert.Equal(0, TracedLineLength());
            });
        }

        [Fact]
        public void TapOffTheNetworkKeepsWaitingForATracePointAndTheStartCanBeLeftOutOfTheResults()
        {
            // The setting is saved here and put back by the restore action WithTracing runs in its
            // finally, so it returns even when an assertion fails.
            bool excludeStartPoint = ConfigManager.TracingToolSettings.ExcludeStartPoint;
            WithTracing(tracing =>
            {
                AppHost.Do("tap Add Trace Point");
                // A tap at (0, 20) finds no asset. Start Trace stays disabled and the tool keeps
                // waiting, so the later tap at (40, 0) becomes the trace point without another Add
                // Trace Point tap.
                MapTap(At(0, 20));
                AppHost.Until(() => !tracing.IsBusy);
                Assert.False(AppHost.OnMain(() => tracing.StartTraceCommand.IsEnabled));

                // This is set before the start is chosen. With it on, T-2 (the start) is left out
                // and only T-3 below it is listed.
                ConfigManager.TracingToolSettings.ExcludeStartPoint = true;
                MapTap(At(40, 0));
                ChooseTraceStart("T-2");

                var results = RunTrace(tracing);
                Assert.Equal(new[] { "TRANSFORMER" }, results.Keys);
                Assert.Equal(new[] { "T-3" }, results["TRANSFORMER"]);
            }, () => ConfigManager.TracingToolSettings.ExcludeStartPoint = excludeStartPoint);
        }

        [Fact]
        public void NodalTraceRefusesStartsItCannotTraceFrom()
        {
            // These are direct engine calls with no UI. T3 (zone b) is refused as a tie point and
            // L5 (zone c) yields no start. A lower-case stop id still equals the start. The
            // subtype list gates the start: Underground gives no start, while overhead succeeds.
            Assert.Equal(TracingResult.TiePoint, NodalTrace(T3).Result);
            Assert.Equal(TracingResult.NoStartFound, NodalTrace(L5).Result);
            Assert.Equal(TracingResult.StartAndStopAreSame, NodalTrace(T1, stops: Braced(T1).ToLowerInvariant()).Result);
            Assert.Equal(TracingResult.NoStartFound, NodalTrace(T1, subtypes: "Underground").Result);
            Assert.Equal(TracingResult.Success, NodalTrace(T1, subtypes: "overhead").Result);
        }

        [Fact]
        public void FirstUpstreamDeviceTraceStopsAtTheFirstDeviceTheWhitelistHolds()
        {
            // With oneLevel the upstream trace stops at the first device. Without a whitelist that
            // device is T1 under TRANSFORMER, and F2 itself appears under FUSE. With FUSE
            // whitelisted the trace goes on until it reaches F1.
            var anyDevice = NodalTrace(F2, upstream: true, oneLevel: true);
            var firstFuse = NodalTrace(F2, upstream: true, oneLevel: true, whitelist: "FUSE");

            Assert.Equal(new[] { Braced(T1) }, anyDevice.ResultSet["TRANSFORMER"]);
            Assert.Equal(new[] { Braced(F2) }, anyDevice.ResultSet["FUSE"]);
            // The ids are sorted first, so the check does not depend on the order the set returns
            // F1 and F2 in.
            Assert.Equal(new[] { Braced(F1), Braced(F2) }, firstFuse.ResultSet["FUSE"].OrderBy(id => id));
            // L1 never appears among the records the unwhitelisted one-level trace walked.
            Assert.DoesNotContain(anyDevice.TraversedRecords, r => r.AssetGlobalID == Braced(L1));
        }

        [Fact]
        public void CircuitViewerShowsTheConductorsOfTheCircuitFound()
        {
            WithCircuitViewer(viewer =>
            {
                // Field name and value are typed as one command. SearchCircuits waits until A100
                // is selected and its conductors are drawn, 60 units in all.
                SearchCircuits(viewer, "FEEDERID A100", "A100");
                Assert.Equal(new[] { "A100" }, AppHost.OnMain(() => viewer.Feeders.ToArray()));
                Assert.Equal(60, CircuitLineLength("CircuitViewerToolGraphics"), 3);
            });
        }

        [Fact]
        public void CircuitViewerLikeSearchListsEachMatchingCircuitOnceInOrderAndATapShowsThatOne()
        {
            WithCircuitViewer(viewer =>
            {
                // Taps the switch shown as off, which is the like-search switch WithCircuitViewer
                // sets back afterwards.
                AppHost.Do("tap off");
                // The like search with lower-case "a10" lists A100 and A101, each once and in that
                // order, and selects A100 first.
                SearchCircuits(viewer, "FEEDERID a10", "A100");
                Assert.Equal(new[] { "A100", "A101" }, AppHost.OnMain(() => viewer.Feeders.ToArray()));

                // Tapping a listed feeder selects it and draws only its conductors, 40 units for
                // A101.
                AppHost.Do("tap A101");
                WaitForCircuit(viewer, "A101");
                Assert.Equal(40, CircuitLineLength("CircuitViewerToolGraphics"), 3);
            });
        }

        [Fact]
        public void CircuitViewerNumberSearchMatchesTheValueAndRefusesText()
        {
            WithCircuitViewer(viewer =>
            {
                // The number field VOLTAGE takes the text 25.0 and finds B200.
                SearchCircuits(viewer, "VOLTAGE 25.0", "B200");
                Assert.Equal(40, CircuitLineLength("CircuitViewerToolGraphics"), 3);

                // Text that is not a number makes the feeder query fail. After the alert is
                // answered, the list is empty and nothing stays drawn.
                AppHost.Do("type VOLTAGE 25 kV");
                AppHost.Do("tap Search");
                AnswerAlert("Error querying feeder table.");
                AppHost.Until(() => !viewer.IsBusy);
                Assert.Empty(AppHost.OnMain(() => viewer.Feeders.ToArray()));
                Assert.Equal(0, CircuitLineLength("CircuitViewerToolGraphics"));
            });
        }

        [Fact]
        public void CircuitFilterNarrowsTheDeviceLayersToTheCircuitsEntered()
        {
            WithNetworkLayers(() =>
            {
                var filter = OpenCircuitFilter();
                // Typed in lower case yet listed as A100. The wait covers both the list and the
                // end of the busy state.
                AppHost.Do("type Add Circuit > Entry a100");
                AppHost.Do("tap Search");
                AppHost.Until(() => filter.Circuits.Count == 1 && !filter.IsBusy);

                Assert.Equal("A100", AppHost.OnMain(() => filter.Circuits[0].CircuitID));
                // The transformer layer is narrowed to the circuit, so T-3 is hidden, and the
                // circuit's 60 units of conductor are drawn in the filter's own overlay.
                Assert.Equal(new[] { "T-1", "T-2" }, ShownTransformers());
                Assert.Equal(60, CircuitLineLength("CircuitFilterToolGraphics"), 3);

                // Clear lifts the narrowing, so all three transformers show again.
                AppHost.Do("tap Clear");
                Assert.Equal(new[] { "T-1", "T-2", "T-3" }, ShownTransformers());
            });
        }

        [Fact]
        public void AddCircuitStopsAtMaxCircuitsAndEachCircuitFoundTakesTheNextColour()
        {
            WithNetworkLayers(() =>
            {
                var filter = OpenCircuitFilter();
                // A single Add Circuit tap reaches the limit: two entries, with Add Circuit
                // disabled.
                AppHost.Do("tap Add Circuit");
                Assert.Equal(2, EntryCount());
                Assert.False(AppHost.OnMain(() => filter.AddAdditionalEntryCommand.IsEnabled));

                AppHost.Do("type Add Circuit > Entry B200");
                AppHost.Do("type B200 > Entry A100");
                AppHost.Do("tap Search");
                AppHost.Until(() => filter.Circuits.Count == 2 && !filter.IsBusy);
                // Each circuit found gets the next colour in turn, red for the first listed and
                // blue for the second, and the two circuits together show all three transformers.
                Assert.Equal(new[] { "A100 #FF0000", "B200 #0000FF" }, AppHost.OnMain(() => filter.Circuits.Select(c => c.CircuitID + " " + c.ColorHexNoAlpha).ToArray()));
                Assert.Equal(new[] { "T-1", "T-2", "T-3" }, ShownTransformers());

                // After Clear the entries are empty and Search is disabled. Removing the added row
                // brings the count back to one and enables Add Circuit again.
                AppHost.Do("tap Clear");
                Assert.False(AppHost.OnMain(() => filter.SearchCommand.IsEnabled));
                RemoveAddedCircuitRow();
                Assert.Equal(1, EntryCount());
                Assert.True(AppHost.OnMain(() => filter.AddAdditionalEntryCommand.IsEnabled));
            });
        }

        [Fact]
        public void ZoomToTraceFramesTheTracedLines()
        {
            WithTracing(tracing =>
            {
                PickTraceStart(At(20, 0), "T-1");
                RunTrace(tracing);
                // Moves the view far off and out to scale 50000, so Zoom To Trace has to change
                // it.
                AppHost.OnMainAsync(() => ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(At(5000, 5000), 50000)));

                AppHost.Do("tap Zoom To Trace");
                // Zoom To Trace ends below scale 2000, and the visible area holds the box from
                // (20, -20) to (40, 0) around the traced lines.
                AppHost.Until(() => ApplicationManager.MainMapView.MapScale < 2000);
                var visible = AppHost.OnMain(() => ApplicationManager.MainMapView.VisibleArea);
                Assert.True(GeometryEngine.Contains(visible, new Envelope(At(20, -20), At(40, 0))));
            });
        }

        [Fact]
        public void ExportSharesTheTracedAssetsAsACsvFile()
        {
            WithTracing(tracing =>
            {
                PickTraceStart(At(20, 0), "T-1");
                RunTrace(tracing);
                string file = null;
                // The share sends an intent whose data is the exported file. The handler records
                // it and is unhooked in finally, so it cannot fire during later tests.
                EventHandler<global::Android.Content.Intent> shared = (s, intent) => file = intent.Data?.ToString();
                global::Android.App.ActivityThread.IntentSent += shared;
                try
                {
                    AppHost.Do("tap Export");
                    AppHost.Until(() => file != null);
                }
                finally
                {
                    global::Android.App.ActivityThread.IntentSent -= shared;
                }

                // The first line is the quoted header. NAME is the third column, so splitting on
                // commas and trimming quotes gives the six traced assets' names.
                var lines = File.ReadAllLines(file);
                Assert.Equal("\"OBJECTID\",\"GLOBALID\",\"NAME\",\"FEEDERID\"", lines[0]);
                Assert.Equal(new[] { "F-2", "L-2", "L-3", "T-1", "T-2", "T-3" }, lines.Skip(1).Select(l => l.Split(',')[2].Trim('"')).OrderBy(n => n));
            }, layerName: "Electric Network");
        }

        [Fact]
        public void RelatedItemsOfATracedTransformerListItsUnits()
        {
            WithTracing(tracing =>
            {
                PickTraceStart(At(20, 0), "T-1");
                RunTrace(tracing);
                // Labels of whatever list the tool shows at the moment. The first Related Items
                // tap lists T-1's relationships, and the second opens Transformer Units and lists
                // its two units.
                string[] Listed() => tracing.CurrentBindableAssetItems.Select(i => i.ItemLabel).ToArray();

                AppHost.Do("tap T-1");
                AppHost.Do("tap Related Items");
                AppHost.Until(() => Listed().SequenceEqual(new[] { "Transformer Units" }));
                AppHost.Do("tap Related Items");
                AppHost.Until(() => Listed().SequenceEqual(new[] { "T-1 A", "T-1 B" }) && !tracing.IsBusy);
            }, layerName: "Electric Network");
        }

        /// <summary>
        /// Runs the engine on the zone geodatabase. Each optional filter becomes a one-item list,
        /// or an empty list when null. The upstream flag fills two of the flag places, and the
        /// remaining flags are fixed.
        /// </summary>
        static TracingResults NodalTrace(Guid start, bool upstream = false, bool oneLevel = false, string stops = null, string subtypes = null, string whitelist = null)
        {
            BuildData();
            List<string> List(string item) => item == null ? new List<string>() : new List<string> { item };
            return NodalTracingEngine.Instance.PerformTrace(Path.Combine(DataDirectory(), "ElectricZones.geodatabase"), upstream, upstream, false, oneLevel, true,
                Braced(start), List(stops), List(subtypes), List(whitelist));
        }

        /// <summary>Opens the circuit viewer, runs the action, then clears the search and sets the like-search switch back.</summary>
        static void WithCircuitViewer(Action<CircuitViewerToolViewModel> action)
        {
            BuildData();
            var viewer = ToolView<CircuitViewerTool, CircuitViewerToolViewModel>();
            AppHost.Do("tap Circuit Viewer");
            // The FEEDERID entry appears once the tool page is open.
            AppHost.Until(() => AppHost.Show().Contains("Entry [FEEDERID]"));
            // Read before the action runs, so the finally can restore whatever the action
            // switches.
            bool likeSearch = AppHost.OnMain(() => viewer.PerformLikeSearch);
            try
            {
                action(viewer);
            }
            finally
            {
                // Clear empties the feeder list and the drawn circuit, so the next test starts
                // with nothing shown.
                AppHost.Do("tap Clear");
                AppHost.OnMain(() => viewer.PerformLikeSearch = likeSearch);
            }
        }

        static void SearchCircuits(CircuitViewerToolViewModel viewer, string fieldAndValue, string firstFeeder)
        {
            AppHost.Do("type " + fieldAndValue);
            AppHost.Do("tap Search");
            WaitForCircuit(viewer, firstFeeder);
        }

        static void WaitForCircuit(CircuitViewerToolViewModel viewer, string feeder)
        {
            // Also waiting for a drawn length above zero means the length checks that follow read
            // the finished drawing, not only the selection.
            AppHost.Until(() => viewer.SelectedFeeder == feeder && !viewer.IsBusy && CircuitLineLength("CircuitViewerToolGraphics") > 0);
        }

        static CircuitFilterToolViewModel OpenCircuitFilter()
        {
            var filter = ToolView<CircuitFilterTool, CircuitFilterToolViewModel>();
            AppHost.Do("tap Circuit Filter");
            // The filter builds its entries after it opens. An entry count above zero marks that
            // point.
            AppHost.Until(() => !filter.IsBusy && EntryCount() > 0);
            return filter;
        }

        /// <summary>
        /// Finds the one CircuitFilterTool in the tool panel and every Entry under it. Single
        /// throws if the panel holds none or several, and the walk must run on the main thread,
        /// which its callers provide.
        /// </summary>
        static IEnumerable<Entry> Entries() =>
            ((NavigationPage)Xamarin.Forms.Application.Current.MainPage).RootPage.FindByName<Grid>("ToolPanelGrid").Children.OfType<CircuitFilterTool>().Single().Descendants().OfType<Entry>();

        static int EntryCount() => AppHost.OnMain(() => Entries().Count());

        static void RemoveAddedCircuitRow()
        {
            AppHost.OnMain(() =>
            {
                // Among the rows holding entries, only the added row carries a remove button, so
                // Single picks it. Its command runs directly with its own parameter.
                var remove = Entries().Select(e => e.Parent).OfType<StackLayout>().SelectMany(row => row.Children.OfType<Components.ToolButtonControl>()).Single();
                remove.Command.Execute(remove.CommandParameter);
            });
        }

        static string[] ShownTransformers()
        {
            var layer = AppHost.OnMain(() => ApplicationManager.MainMap.OperationalLayers.OfType<FeatureLayer>().Single(l => l.Name == "TRANSFORMER"));
            // Selecting with 1=1 returns only the features the layer lets through, so this counts
            // the transformers the filter leaves visible. The call blocks the test thread until
            // the selection ends.
            var shown = layer.SelectFeaturesAsync(new QueryParameters { WhereClause = "1=1" }, Esri.ArcGISRuntime.Mapping.SelectionMode.New).GetAwaiter().GetResult();
            // Clears the selection so it does not stay on the map for later checks.
            layer.ClearSelection();
            return shown.Select(f => (string)f.Attributes["NAME"]).OrderBy(n => n).ToArray();
        }

        static double CircuitLineLength(string overlay) =>
            AppHost.OnMain(() => LineLength(EFUtils.GetToolGraphicsLayer(overlay).Graphics.Select(g => g.Geometry)));

        /// <summary>
        /// A part's length is the sum of straight distances between neighbouring points, paired by
        /// zipping the points with themselves shifted by one. For example, (0,0), (20,0), (20,-20)
        /// gives 20 + 20 = 40. Other geometry types are skipped, and a one-point part adds 0.
        /// </summary>
        static double LineLength(IEnumerable<Esri.ArcGISRuntime.Geometry.Geometry> lines) =>
            lines.OfType<Polyline>().SelectMany(l => l.Parts).Sum(part => part.Points.Zip(part.Points.Skip(1), (a, b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y))).Sum());

        /// <summary>Opens the tracing tool over the network's layers, runs the action, then clears the trace and restores the first trace option.</summary>
        static void WithTracing(Action<TracingToolViewModel> action, Action restore = null, string layerName = null)
        {
            WithNetworkLayers(() =>
            {
                var tracing = ToolView<TracingTool, TracingToolViewModel>();
                AppHost.Do("tap Tracing");
                // The tool is ready once Add Trace Point is enabled and nothing is loading.
                AppHost.Until(() => tracing.AddTracePointCommand.IsEnabled && !tracing.IsBusy);
                try
                {
                    action(tracing);
                }
                finally
                {
                    // Test-specific settings go back first. Then option and trace are reset on the
                    // main thread, and the wait lets the clear finish before WithNetworkLayers
                    // removes the layers.
                    restore?.Invoke();
                    AppHost.OnMain(() =>
                    {
                        tracing.CurrentElectricTraceOption = tracing.ElectricTraceOptions[0];
                        tracing.ClearTrace(null);
                    });
                    AppHost.Until(() => !tracing.IsBusy);
                }
            }, layerName);
        }

        /// <summary>Adds a trace point by a tap on the map at the location, choosing the named asset among those found there.</summary>
        static void PickTraceStart(MapPoint location, string asset)
        {
            AppHost.Do("tap Add Trace Point");
            MapTap(location);
            ChooseTraceStart(asset);
        }

        static void ChooseTraceStart(string asset)
        {
            // The chooser shows candidates as quoted labels in the screen dump, and this waits for
            // the wanted one.
            AppHost.Until(() => AppHost.Show().Contains("\"" + asset + "\""));
            AppHost.Do("tap " + asset);
            AppHost.Do("tap OK");
            // Start Trace is enabled only once a trace point is set, so this confirms the choice
            // took.
            AppHost.Until(() => ToolView<TracingTool, TracingToolViewModel>().StartTraceCommand.IsEnabled);
        }

        static void AddStopPoint(MapPoint location)
        {
            // Stop points are placed from their own page. Add Stop Point arms the next map tap.
            AppHost.Do("tap Stop Points");
            AppHost.Do("tap Add Stop Point");
            MapTap(location);
        }

        /// <summary>Starts the trace from the options page, waits for it to end and returns its result list: each layer's assets by their display names.</summary>
        static Dictionary<string, string[]> RunTrace(TracingToolViewModel tracing)
        {
            AppHost.Do("tap Options");
            AppHost.Do("tap Start Trace");
            // Zoom To Trace enabled while the tool is idle marks a finished trace with results.
            AppHost.Until(() => tracing.ZoomToTraceCommand.IsEnabled && !tracing.IsBusy);
            // Keys are the layer group labels and values are sorted names, so the asserts do not
            // depend on trace order. ToDictionary would throw on two groups with one label.
            return AppHost.OnMain(() => tracing.AssetItems.ToDictionary(g => g.ItemLabel, g => g.SubItems.Select(i => i.ItemLabel).OrderBy(n => n).ToArray()));
        }

        /// <summary>
        /// Only lines drawn with a SimpleLineSymbol count, which leaves out point markers such as
        /// starts and stops.
        /// </summary>
        static double TracedLineLength() =>
            AppHost.OnMain(() => LineLength(EFUtils.GetToolGraphicsLayer("TracingToolGraphics").Graphics .Where(g => g.Symbol is Esri.ArcGISRuntime.Symbology.SimpleLineSymbol).Select(g => g.Geometry)));

        /// <summary>Waits for the alert whose message holds the text, and answers its accept button.</summary>
        static void AnswerAlert(string text)
        {
            // Looks the alert up among the pending alerts by part of its message. SetResult(true)
            // answers with the accept button.
            Xamarin.Forms.Internals.AlertArguments Alert() => Xamarin.Forms.Platform.Android.PopupManager.Pending.OfType<Xamarin.Forms.Internals.AlertArguments>().FirstOrDefault(a => a.Message.Contains(text));
            AppHost.Until(() => Alert() != null);
            AppHost.OnMain(() => Alert().SetResult(true));
        }

        /// <summary>A tap on the map at the location, a moment after the last one so that the two are not taken for a double tap.</summary>
        static void MapTap(MapPoint location)
        {
            // Waits the platform's double-tap timeout plus 200 ms.
            System.Threading.Thread.Sleep(global::Android.Views.ViewConfiguration.DoubleTapTimeout + 200);
            var screen = AppHost.OnMain(() =>
            {
                var view = ApplicationManager.MainMapView;
                // Two screen points 100 apart give map units per screen unit. For example, with
                // origin.X = X0 - 100 and unit.X = X0, the point At(20, 0) lands at (120 / 100) *
                // 100 = 120 on screen. The result is rounded to one decimal.
                var origin = view.ScreenToLocation(new Point(0, 0));
                var unit = view.ScreenToLocation(new Point(100, 100));
                // The location is projected into the view's spatial reference before the ratio is
                // applied.
                var p = (MapPoint)GeometryEngine.Project(location, view.SpatialReference);
                return new Point(Math.Round((p.X - origin.X) / (unit.X - origin.X) * 100, 1), Math.Round((p.Y - origin.Y) / (unit.Y - origin.Y) * 100, 1));
            });
            // Invariant formatting keeps a dot as the decimal separator whatever the device
            // culture.
            AppHost.Do(FormattableString.Invariant($"maptap {screen.X} {screen.Y}"));
        }

        /// <summary>
        /// Returns the view model bound to the one TView in the tool panel, read on the main
        /// thread. Single throws if the panel holds none or several.
        /// </summary>
        static TViewModel ToolView<TView, TViewModel>() where TView : View =>
            AppHost.OnMain(() => (TViewModel)((NavigationPage)Xamarin.Forms.Application.Current.MainPage).RootPage.FindByName<Grid>("ToolPanelGrid").Children.OfType<TView>().Single().BindingContext);

        /// <summary>
        /// Runs the action with the network's feature layers in the map, as the downloaded data would put them (each named
        /// by its table, or all by the layer name given, as the add data tool names them by their service), and takes them out after.
        /// </summary>
        static void WithNetworkLayers(Action action, string layerName = null)
        {
            BuildData();
            // Opened from the copied data and closed in finally, after its layers have left the
            // map.
            var network = Geodatabase.OpenAsync(Path.Combine(DataDirectory(), "ElectricNetwork.geodatabase")).GetAwaiter().GetResult();
            // One layer per table, named after the table, or all named layerName when given.
            var added = new[] { "PRIMARY_CONDUCTOR", "TRANSFORMER", "FUSE" }.Select(name => new FeatureLayer(network.GeodatabaseFeatureTable(name)) { Name = layerName ?? name }).ToList();
            // Each layer is loaded before it is added to the map.
            added.ForEach(l => l.LoadAsync().GetAwaiter().GetResult());
            AppHost.OnMain(() => added.ForEach(l => ApplicationManager.MainMap.OperationalLayers.Add(l)));
            // Centres the view near (20, 20) of the network at scale 2000, so the test's map taps
            // land on screen.
            AppHost.OnMainAsync(() => ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(new MapPoint(X0 + 20, Y0 + 20, SpatialReferences.WebMercator), 2000)));
            try
            {
                action();
            }
            finally
            {
                // Cancels modal pages one by one until none remains, so a page left open by a
                // failed test does not block the next one.
                while (AppHost.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count) > 0)
                    AppHost.Do("tap Cancel");
                AppHost.OnMain(() => added.ForEach(l => ApplicationManager.MainMap.OperationalLayers.Remove(l)));
                network.Close();
            }
        }

        /// <summary>
        /// Read on the main thread. BuildData, the engine calls and the layer loads all use this
        /// same directory.
        /// </summary>
        static string DataDirectory() =>
            AppHost.OnMain(() => EFUtils.GetAppDirectory("Data"));

        static MapPoint At(double dx, double dy) => new MapPoint(X0 + dx, Y0 + dy, SpatialReferences.WebMercator);

        static Guid Id(char zone, int n) => new Guid($"{zone}0000000-0000-0000-0000-{n:D12}");

        static string Braced(Guid id) => id.ToString("B").ToUpperInvariant();

        /// <summary>The network (feeders A100, A101, B200) with its circuit table, and the zone geodatabase
        /// the tracing tool reads, as the download tool puts the launcher's Area 1 data on the device.</summary>
        static void BuildData()
        {
            // Config is loaded on every call, outside the lock, before DataDirectory is read.
            AppHost.LoadConfig();
            lock (dataGate)
            {
                if (dataBuilt)
                    return;
                string dir = DataDirectory();
                Directory.CreateDirectory(dir);
                // Copies with overwrite, so files from an earlier run are replaced. dataBuilt is
                // set only after all four copies, so a failed copy is tried again by the next
                // caller.
                foreach (string name in new[] { "ElectricNetwork.geodatabase", "ElectricZones.geodatabase", "GasNetwork.geodatabase", "GasZones.geodatabase" })
                    File.Copy(Path.Combine(AppContext.BaseDirectory, "portal", name), Path.Combine(dir, name), true);
                dataBuilt = true;
            }
        }

        [Fact]
        public void GasTraceFromAMainEndsAtItsValveAndTheSqueezeAndAnOpenValveLetsItIntoTheNextZone()
        {
            WithTracing(tracing =>
            {
                // The gas network's tables join the map as layers named by table, beside the
                // electric ones, and are removed in finally.
                var gas = Geodatabase.OpenAsync(Path.Combine(DataDirectory(), "GasNetwork.geodatabase")).GetAwaiter().GetResult();
                var layers = gas.GeodatabaseFeatureTables.Select(table => new FeatureLayer(table) { Name = table.TableName }).ToList();
                layers.ForEach(l => l.LoadAsync().GetAwaiter().GetResult());
                AppHost.OnMain(() => layers.ForEach(l => ApplicationManager.MainMap.OperationalLayers.Add(l)));
                try
                {
                    // Switches the tool to gas tracing.
                    AppHost.Do("tap Gas");
                    AppHost.Do("pick Electric > Picker Gas");
                    AppHost.Do("tap Add Trace Point");
                    // The trace point goes on a main at (20, -105) and the squeeze at (20, -135).
                    // Each wait needs the related command enabled with the tool idle.
                    MapTap(At(20, -105));
                    AppHost.Until(() => tracing.StartTraceCommand.IsEnabled && !tracing.IsBusy);
                    AppHost.Do("tap Add Squeeze");
                    MapTap(At(20, -135));
                    AppHost.Until(() => tracing.RemoveSqueezePointCommand.IsEnabled && !tracing.IsBusy);

                    // The trace ends at valve GV-1 and at the squeeze, listing two mains, one
                    // service pipe and one customer.
                    var results = RunGasTrace(tracing);
                    Assert.Equal(new[] { "GV-1" }, results["GAS_VALVE"]);
                    Assert.Equal(new[] { "GC-1" }, results["GAS_CUSTOMER"]);
                    Assert.Equal(new[] { "GM-2", "GM-3" }, results["MAIN_PIPE"]);
                    Assert.Equal(new[] { "GS-1" }, results["SERVICE_PIPE"]);

                    // An open valve at (20, -90), together with the Pipes Only squeeze option,
                    // lets the trace into the next zone and adds GM-1.
                    AppHost.Do("tap Open Valves");
                    AppHost.Do("tap Add Open Valve");
                    MapTap(At(20, -90));
                    AppHost.Until(() => tracing.RemoveOpenValvePointCommand.IsEnabled && !tracing.IsBusy);
                    AppHost.Do("pick Squeezes > Picker Pipes Only");
                    Assert.Equal(new[] { "GM-1", "GM-2", "GM-3" }, RunGasTrace(tracing)["MAIN_PIPE"]);
                }
                finally
                {
                    // Switches back to electric, so later tests find the tool as WithTracing
                    // expects it.
                    AppHost.Do("tap Electric");
                    AppHost.Do("pick Electric > Picker Electric");
                    AppHost.OnMain(() => layers.ForEach(l => ApplicationManager.MainMap.OperationalLayers.Remove(l)));
                    gas.Close();
                }
            });
        }

        /// <summary>Starts the gas trace, waits for its results and returns them as RunTrace does.</summary>
        static Dictionary<string, string[]> RunGasTrace(TracingToolViewModel tracing)
        {
            // The gas trace starts from the page in view, without Options. GasTraceAssetsVisible
            // with the tool idle marks the results as ready.
            AppHost.Do("tap Start Trace");
            AppHost.Until(() => tracing.GasTraceAssetsVisible && !tracing.IsBusy);
            return AppHost.OnMain(() => tracing.AssetItems.ToDictionary(g => g.ItemLabel, g => g.SubItems.Select(i => i.ItemLabel).OrderBy(n => n).ToArray()));
        }
    }
}
