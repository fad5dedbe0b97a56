/*
 * Drives the map markup tool end to end through the running app, and reads the markup geodatabase
 * file back to check what each action saved. Each test calls OpenTool and makes a markup with a
 * unique title. It then taps, drags or types through AppHost commands and checks the saved rows
 * with Rows. OpenTool sets up state the tests share: it creates the geodatabase if the file is
 * missing and adds the markup layers to the map once. UI objects are touched only inside
 * AppHost.OnMain, and asynchronous effects are awaited by polling with AppHost.Until.
 * FromTheMarkupService builds a separate tool in a throwaway portal group to test creating the
 * geodatabase from the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Models;
using CyroRex.Utils;
using CyroRex.ViewModels;
using CyroRex.Views;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Microsoft.Data.Sqlite;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;
using ZXing.Net.Mobile.Forms;
using static CyroRex.Components.EFEnums;

namespace CyroRex.Tests
{
    /// <summary>
    /// Dispose runs after every test, so each test starts with no tool active and no alert pending.
    /// </summary>
    public class MapMarkupTests : IDisposable
    {
        /// <summary>
        /// The markup service label, and the layer name that Identify and OpenTool use to find the
        /// markup layers on the map.
        /// </summary>
        const string Prefix = "Map Markup";
        /// <summary>
        /// Header holds one row per markup, keyed by GLOBALID. The area, line, point and text
        /// tables point back to it through MAPMARKUP_GLOBALID, which is how Rows matches them.
        /// </summary>
        const string Header = "EFMapMarkup", Area = "EFMapMarkup_Area", Line = "EFMapMarkup_Line", Point = "EFMapMarkup_Point", Text = "EFMapMarkup_Text", Sharing = "EFMapMarkup_Sharing";
        /// <summary>
        /// Guards the check-then-create in OpenTool, so two callers cannot both find the file or
        /// layer missing and both create it.
        /// </summary>
        static readonly object gate = new object();

        public void Dispose()
        {
            // Switching to the empty tool closes the markup panel, so the next OpenTool tap opens
            // it afresh.
            AppHost.OnMain(() => EFEventManager.EFToolChanged(null, EFTools.EmptyTool));
            DismissAlerts();
        }

        [Fact]
        public void NewMarkupTitledByUserIsStoredWithFullExtentFootprint()
        {
            var tool = OpenTool();
            // The random suffix keeps titles apart from markups earlier tests left in the shared
            // geodatabase, since titles must differ even ignoring case.
            string title = Unique("Pole survey");

            var markup = NewMarkup(tool, title);

            var row = Rows(Header, markup).Single();
            Assert.Equal(title, row.Attributes["TITLE"]);
            Assert.Equal("crew1", row.Attributes["CREATED_BY"]);
            Assert.Equal(markup.GlobalId, row.Attributes["GLOBALID"]);
            var extent = row.Geometry.Extent;
            // A markup with nothing drawn yet takes the whole extent that FullExtent also returns
            // as its footprint.
            Assert.Equal((-10500000d, 3500000d, -10400000d, 3600000d), (extent.XMin, extent.YMin, extent.XMax, extent.YMax));
            Assert.Same(markup, AppHost.OnMain(() => tool.SelectedMapMarkup));
        }


        [Fact]
        public void PointTappedOnMapIsSavedInPointTableAndShownInMarkupLayer()
        {
            var tool = OpenTool();
            var markup = NewMarkup(tool, Unique("Point"));

            Choose(tool, "Red Dot");
            // MapTap returns the map location under the tap, so the saved point is compared with
            // that location to three decimals.
            var location = MapTap(200, 150);

            var point = (MapPoint)Drawn(Point, markup).Single().Geometry;
            Assert.Equal("Red Dot", Drawn(Point, markup).Single().Attributes["SYMBOL"]);
            Assert.Equal(location.X, point.X, 3);
            Assert.Equal(location.Y, point.Y, 3);
            // Identify at the same screen point shows the feature is drawn in the markup layer,
            // not only stored in the file.
            Assert.Contains(Identify(200, 150), f => f.FeatureTable.TableName == Point && (Guid)f.Attributes["MAPMARKUP_GLOBALID"] == markup.GlobalId);
        }

        [Fact]
        public void PolylineOfTwoTappedVerticesIsSavedInLineTable()
        {
            var tool = OpenTool();
            var markup = NewMarkup(tool, Unique("Line"));

            Choose(tool, "Red Line");
            var start = MapTap(100, 100);
            var end = MapTap(300, 200);

            var line = (Polyline)Drawn(Line, markup).Single().Geometry;
            // Two taps end with exactly two vertices, start and end in tap order.
            Assert.Equal(2, line.Parts[0].PointCount);
            Assert.Equal((start.X, start.Y, end.X, end.Y), (line.Parts[0].StartPoint.X, line.Parts[0].StartPoint.Y, line.Parts[0].EndPoint.X, line.Parts[0].EndPoint.Y));
        }

        [Fact]
        public void FreehandLineDraggedOnMapIsSavedInLineTable()
        {
            var tool = OpenTool();
            var markup = NewMarkup(tool, Unique("Freehand"));

            Choose(tool, "Freehand");
            // Four drag points; at least three saved vertices shows the points between start and
            // end are kept.
            MapDrag((100, 100), (150, 120), (200, 160), (250, 150));

            var line = Drawn(Line, markup).Single();
            Assert.Equal("Freehand", line.Attributes["SYMBOL"]);
            Assert.True(((Polyline)line.Geometry).Parts[0].PointCount >= 3);
        }

        [Fact]
        public void AreaDraggedOnMapIsSavedInAreaTableAndBecomesTheMarkupFootprint()
        {
            var tool = OpenTool();
            var markup = NewMarkup(tool, Unique("Area"));

            Choose(tool, "Red Area");
            MapDrag((100, 100), (250, 100), (250, 200), (100, 200));

            var area = (Polygon)Drawn(Area, markup).Single().Geometry;
            // The header footprint is rewritten asynchronously after the area is saved, so the
            // test waits until it no longer equals the full extent.
            AppHost.Until(() => Rows(Header, markup).Single().Geometry?.Extent.IsEqual(FullExtent()) == false);
            var footprint = Rows(Header, markup).Single().Geometry.Extent;
            // The footprint is the area's extent grown by 100 map units on each side; for example,
            // an area XMin of -10450000 gives a footprint XMin of -10450100.
            Assert.Equal(area.Extent.XMin - 100, footprint.XMin, 3);
            Assert.Equal(area.Extent.YMax + 100, footprint.YMax, 3);
        }

        [Fact]
        public void TextTypedAndTappedOnMapIsSavedInTextTable()
        {
            var tool = OpenTool();
            var markup = NewMarkup(tool, Unique("Text"));

            Choose(tool, "Black Text");
            // The carriage return typed here is stored as a newline, as the LABEL_TEXT assertion
            // below shows.
            AppHost.Do("type Text Gas valve\rclosed");
            MapTap(180, 120);

            var text = Drawn(Text, markup).Single();
            Assert.Equal("Gas valve\nclosed", text.Attributes["LABEL_TEXT"]);
            Assert.Equal("Black Text", text.Attributes["SYMBOL"]);
        }


        [Fact]
        public void MarkupTappedInListIsSelectedAndMapZoomsToIt()
        {
            var tool = OpenTool();
            // The second markup is made afterwards, so the selection has moved away from the first
            // when it is tapped in the list.
            var (first, point) = MarkupWithPoint(tool, "First");
            NewMarkup(tool, Unique("Second"));

            AppHost.Do("tap Map Markups");
            AppHost.Do("tap " + first.Title);

            AppHost.Until(() => tool.SelectedMapMarkup?.GlobalId == first.GlobalId);
            var visible = AppHost.OnMain(() => ApplicationManager.MainMapView.VisibleArea.Extent);
            // The view is centred on the point to whole map units. A width under 1000 shows the
            // map zoomed to the point, since the full extent is 100000 units wide.
            Assert.Equal(point.X, visible.GetCenter().X, 0);
            Assert.Equal(point.Y, visible.GetCenter().Y, 0);
            Assert.True(visible.Width < 1000);
        }

        [Fact]
        public void OtherMarkupsAreHiddenWhileOnlyTheSelectedOneIsToBeShown()
        {
            var tool = OpenTool();
            var (first, point) = MarkupWithPoint(tool, "Shown");
            NewMarkup(tool, Unique("Selected"));

            AppHost.Do("tap Map Markups");
            // While only the current markup (the second one) is shown, the first markup's point
            // must not be found. Tapping again turns the filter off and brings the point back.
            AppHost.Do("tap DisplayCurrentMapMarkupOnly");
            // ScreenOf recomputes the point's screen position, because the view may have moved
            // since the point was drawn.
            var hidden = Identify(ScreenOf(point));
            AppHost.Do("tap DisplayCurrentMapMarkupOnly");
            var shown = Identify(ScreenOf(point));

            Assert.DoesNotContain(hidden, f => Equals(f.Attributes["MAPMARKUP_GLOBALID"], first.GlobalId));
            Assert.Contains(shown, f => Equals(f.Attributes["MAPMARKUP_GLOBALID"], first.GlobalId));
        }

        [Fact]
        public void CopiedMarkupTakesSuggestedTitleAndCopiesOfItsFeatures()
        {
            var tool = OpenTool();
            var (source, point) = MarkupWithPoint(tool, "Copy source");

            AppHost.Do("tap Map Markups");
            AppHost.Do("tap " + source.Title + " > Copy");
            AppHost.Until(() => AppHost.Show().Contains("Copy Map Markup"));
            // AppHost.Show lists the name entry with its text, which is prefilled with the source
            // title plus " (copy)".
            Assert.Contains("[tbNewName] \"" + source.Title + " (copy)\"", AppHost.Show());
            AppHost.Do("tap Save");

            AppHost.Until(() => tool.SelectedMapMarkup?.Title == source.Title + " (copy)" && !tool.IsBusy);
            var copy = AppHost.OnMain(() => tool.SelectedMapMarkup);
            var copied = (MapPoint)Drawn(Point, copy).Single().Geometry;
            Assert.Equal(point.X, copied.X, 3);
            Assert.Equal(point.Y, copied.Y, 3);
            // The source keeps its single point; copying adds rows only for the copy.
            Assert.Single(Rows(Point, source));
        }

        [Fact]
        public void DeletedMarkupLosesItsFeaturesAfterConfirmation()
        {
            var tool = OpenTool();
            var markup = MarkupWithPoint(tool, "Delete").Markup;

            AppHost.Do("tap Map Markups");
            AppHost.Do("tap " + markup.Title + " > Delete");
            // The first question is answered No and the delete is asked for again, so the cancel
            // path runs before the confirmed delete.
            Answer("Are you sure you want to delete " + markup.Title + "?", "No");
            AppHost.Do("tap " + markup.Title + " > Delete");
            Answer("Are you sure you want to delete " + markup.Title + "?", "Yes");

            // Waits until the markup leaves the list and the tool is idle before reading the file,
            // so the deletes are written.
            AppHost.Until(() => !tool.MapMarkups.Any(m => m.GlobalId == markup.GlobalId) && !tool.IsBusy);
            Assert.Empty(Rows(Header, markup));
            Assert.Empty(Rows(Point, markup));
        }

        [Fact]
        public void BarcodeScannedForSelectedPointIsStoredWithIt()
        {
            var tool = OpenTool();
            // The point is placed at 330, 60, away from the 200, 150 used by other tests' points.
            var (markup, point) = MarkupWithPoint(tool, "Barcode", 330, 60);

            // Close in on the point, so the select tool's tolerance (map scale times its factor) takes
            // no other test's markup, and tap the map's centre, which stays on it as the panel is laid out.
            AppHost.OnMainAsync(() => ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(point, 2000)));
            AppHost.Do("tap Select");
            // Waits for the viewpoint change to finish, so the centre tap lands on the point.
            AppHost.Until(() => !ApplicationManager.MainMapView.IsNavigating);
            // The map size is read on the main thread; half its width and height is the centre in
            // device-independent units.
            AppHost.OnMain(() => AppHost.Do(FormattableString.Invariant($"maptap {ApplicationManager.MainMapView.Width / 2} {ApplicationManager.MainMapView.Height / 2}")));
            AppHost.Until(() => AppHost.Show().Contains("\"Scan Barcode\""));
            AppHost.Do("tap Scan Barcode");
            // Either the scanner starts or a camera alert appears first. If the alert appears, the
            // next line answers it with false, and the test then waits for scanning to start.
            AppHost.Until(() => Scanner()?.IsScanning == true || PopupManager.Pending.OfType<AlertArguments>().Any(a => a.Message.Contains("camera")));
            AppHost.OnMain(() => PopupManager.Pending.OfType<AlertArguments>().FirstOrDefault(a => a.Message.Contains("camera"))?.SetResult(false));
            AppHost.Until(() => Scanner()?.IsScanning == true);
            // Puts the barcode picture into the camera folder, where the scanner page picks it up.
            ShowToCamera("P-1002");

            AppHost.Until(() => Equals(Rows(Point, markup).Single().Attributes["BARCODE"], "P-1002"));
            // Scanner returns null once the scanner page has left the navigation stack.
            AppHost.Until(() => Scanner() == null);
        }

        [Fact]
        public void NewMarkupTitleMustDifferFromExistingOnesIgnoringCase()
        {
            var tool = OpenTool();
            var markup = NewMarkup(tool, Unique("Valve"));

            AppHost.Do("tap Map Markups");
            // The upper-case copy of an existing title must be refused, which tests the
            // case-insensitive check.
            Add(markup.Title.ToUpperInvariant());

            AppHost.Until(() => AppHost.Show().Contains("a map markup with this name already exists"));
            // Exactly one row matches ignoring case, so the refused duplicate was never stored.
            Assert.Single(Rows(Header, f => string.Equals((string)f.Attributes["TITLE"], markup.Title, StringComparison.OrdinalIgnoreCase)));
        }

        [Fact]
        public void WithoutMarkupGeodatabaseOpeningToolCreatesItFromTheMarkupServiceWithTheMarkupsSharedWithTheCrew()
        {
            FromTheMarkupService(fresh =>
            {
                // GeodatabasePath now resolves under the throwaway group, so the file there was
                // made by the fresh tool.
                Assert.True(File.Exists(GeodatabasePath()));
                AppHost.OnMain(() => fresh.SelectedMapMarkupOwner = "Shared With Me");
                AppHost.Until(() => fresh.MapMarkups.Any(m => m.Title == "Leaning pole P-1002"));
            });
        }

        /// <summary>
        /// Opens a fresh markup tool in a portal group of its own, whose first opening makes the
        /// markup geodatabase from the markup service, checks it and takes its layers off the map.
        /// </summary>
        static void FromTheMarkupService(Action<MapMarkupToolViewModel> check)
        {
            AppHost.LoadConfig();
            // These four app-wide values are saved here and restored in the finally block, so
            // other tests keep the app's own group, login state and tool.
            var (group, authenticated, connected, registered) = AppHost.OnMain(() => (ApplicationManager.SelectedPortalGroupId, ApplicationManager.LoginAuthenticated, ApplicationManager.ConnectedToInternet, ApplicationManager.MapMarkupTool));
            MapMarkupToolViewModel fresh = null;
            try
            {
                AppHost.OnMain(() =>
                {
                    // A new group id points GeodatabasePath at a subdirectory with no geodatabase,
                    // so opening the tool has to create one.
                    ApplicationManager.SelectedPortalGroupId = "group-" + Guid.NewGuid().ToString("N");
                    ApplicationManager.LoginAuthenticated = true;
                    ApplicationManager.ConnectedToInternet = true;
                    fresh = new MapMarkupToolViewModel();
                    // The tool is built after configuration has loaded, so its config-loaded
                    // handler is called here directly.
                    fresh.EFEventManager_evConfigLoaded(null, EventArgs.Empty);
                });
                // The non-public OfflineGeodatabaseSettings property is read by reflection;
                // SetTool waits until it has been filled.
                AppHost.Until(() => typeof(OfflineToolViewModel).GetProperty("OfflineGeodatabaseSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(fresh) != null);
                AppHost.OnMain(() => fresh.SetTool());

                // Making the geodatabase from the service can take a while, so this wait allows 60
                // seconds.
                AppHost.Until(() => fresh.AddNewMapMarkupCommand.IsEnabled && !fresh.IsBusy, 60000);
                check(fresh);
            }
            finally
            {
                AppHost.OnMain(() =>
                {
                    fresh?.UnsetTool();
                    fresh?.Dispose();
                    // Removes the layers whose geodatabase path contains the throwaway group id.
                    // ToList copies them first, so removing does not change the collection being
                    // walked.
                    foreach (var created in ApplicationManager.MainMap.OperationalLayers.OfType<FeatureLayer>().Where(l => (l.FeatureTable as GeodatabaseFeatureTable)?.Geodatabase.Path.Contains(ApplicationManager.SelectedPortalGroupId) == true).ToList())
                        ApplicationManager.MainMap.OperationalLayers.Remove(created);
                    ApplicationManager.SelectedPortalGroupId = group;
                    ApplicationManager.LoginAuthenticated = authenticated;
                    ApplicationManager.ConnectedToInternet = connected;
                    // Put back with the others, so later tests reach the app's own markup tool.
                    ApplicationManager.MapMarkupTool = registered;
                });
            }
        }

        [Fact]
        public void SymbolNamesOfSettingsDecideShapeOfEachDrawTool()
        {
            var tool = OpenTool();
            NewMarkup(tool, Unique("Tools"));

            // Leak is a parent tool; its Leak Point sub-tool is not in the top-level palette.
            Assert.Equal(new[] { "Red Area", "Red Dot", "Leak", "Red Line", "Freehand", "Dimension Line", "Zero Leak Pattern", "Black Text" }, AppHost.OnMain(() => tool.MapMarkupDrawTools.Select(t => t.ToolLabel).ToArray()));
            // Chooses each label in turn and reads the shape type it sets, in the order of the
            // expected array below.
            var shapes = new[] { "Red Area", "Zero Leak Pattern", "Red Line", "Freehand", "Dimension Line", "Red Dot", "Black Text" }
                .Select(label => { Choose(tool, label); return tool.CurrentMapMarkupShape; }).ToList();
            Choose(tool, "Leak");
            // After Leak, the palette holds only a Back entry and its sub-tool.
            var subTools = AppHost.OnMain(() => tool.MapMarkupDrawTools.Select(t => t.ToolLabel).ToArray());
            Choose(tool, "Leak Point");
            var leak = tool.CurrentMapMarkupShape;
            // Back returns to the top-level palette before StopDrawing ends the drawing.
            Choose(tool, "<--  Back");
            StopDrawing(tool);

            Assert.Equal(new[] { MapMarkupToolViewModel.MapMarkupShapeType.Polygon, MapMarkupToolViewModel.MapMarkupShapeType.ZeroLeakPattern, MapMarkupToolViewModel.MapMarkupShapeType.Polyline, MapMarkupToolViewModel.MapMarkupShapeType.Freehand, MapMarkupToolViewModel.MapMarkupShapeType.DimensionLine, MapMarkupToolViewModel.MapMarkupShapeType.Point, MapMarkupToolViewModel.MapMarkupShapeType.Text }, shapes);
            Assert.Equal(new[] { "<--  Back", "Leak Point" }, subTools);
            Assert.Equal(MapMarkupToolViewModel.MapMarkupShapeType.NonZeroLeakPoint, leak);
        }

        [Fact]
        public void LeakAndDimensionMarkupsAreLabelledByTheirRules()
        {
            var tool = OpenTool();
            var markup = NewMarkup(tool, Unique("Leak survey"));

            // The dimension line gets its label from its own rule; the final assertions expect
            // "0".
            Choose(tool, "Dimension Line");
            MapTap(100, 100);
            MapTap(300, 200);
            Drawn(Line, markup);
            Choose(tool, "Zero Leak Pattern");
            MapDrag((100, 300), (250, 300), (250, 400), (100, 400));
            Drawn(Area, markup);
            Choose(tool, "Leak", "Leak Point");
            // Shows the A-to-Z checkbox so it can be tapped.
            AppHost.OnMain(() => tool.AToZVisible = true);
            AppHost.Do("tap AToZChecked");
            MapTap(150, 250);
            // Each leak point is awaited before the next tap, so lettering follows tap order: A,
            // then B.
            AppHost.Until(() => Rows(Point, markup).Count == 1);
            MapTap(250, 350);
            AppHost.Until(() => Rows(Point, markup).Count == 2);
            // With the LEL percentage turned on and 25 typed, the third point is labelled "25%
            // LEL".
            AppHost.Do("tap PctLELChecked");
            AppHost.Do("type LeakPercentage 25");
            MapTap(200, 450);
            AppHost.Until(() => Rows(Point, markup).Count == 3);
            StopDrawing(tool);
            Choose(tool, "<--  Back");

            Assert.Equal("0", Rows(Line, markup).Single().Attributes["LABEL_TEXT"]);
            Assert.Equal("0%", Rows(Area, markup).Single().Attributes["LABEL_TEXT"]);
            // Labels are sorted because the row order read from the file is not fixed.
            Assert.Equal(new[] { "25% LEL", "A", "B" }, Rows(Point, markup).Select(f => (string)f.Attributes["LABEL_TEXT"]).OrderBy(l => l).ToArray());
        }

        [Fact]
        public void TextToolSavesNothingUntilTextIsTyped()
        {
            var tool = OpenTool();
            var markup = NewMarkup(tool, Unique("Empty text"));

            Choose(tool, "Black Text");
            // This tap comes before any text is typed, so the Single assertion proves it stored no
            // row.
            MapTap(150, 150);
            AppHost.Do("type Text Meter");
            MapTap(250, 250);

            Assert.Equal("Meter", Drawn(Text, markup).Single().Attributes["LABEL_TEXT"]);
        }

        // --- helpers ---


        static Envelope FullExtent() => new Envelope(-10500000, 3500000, -10400000, 3600000, SpatialReferences.WebMercator);

        /// <summary>The features of a markup in one of its tables, once the tool has saved one.</summary>
        static List<Feature> Drawn(string table, Models.MapMarkup.MapMarkup markup)
        {
            // Polls until at least one row exists, then reads the file once more to return them.
            AppHost.Until(() => Rows(table, markup).Count > 0);
            return Rows(table, markup);
        }

        /// <summary>Taps a draw tool in the tool's palette (a parent tool first opens its sub-tools), back from a drawn shape's properties.</summary>
        static void Choose(MapMarkupToolViewModel tool, params string[] labels)
        {
            // A label's tool may be out of view, for example behind a drawn shape's properties, so
            // the palette is reopened first.
            foreach (var label in labels)
            {
                if (!AppHost.OnMain(() => tool.MapMarkupDrawToolsVisible))
                    AppHost.Do("tap Draw Tools");
                AppHost.Do("tap " + label);
            }
            // An empty call on the main thread waits until the work queued by the taps has run.
            AppHost.OnMain(() => { });
        }

        /// <summary>Taps the map and returns the map location under the finger.</summary>
        internal static MapPoint MapTap(double x, double y)
        {
            // Spaces successive taps 400 ms apart before waiting for any navigation to end.
            Thread.Sleep(400);
            AppHost.Until(() => !ApplicationManager.MainMapView.IsNavigating);
            // The location is taken on the main thread, for the same view the tap will hit.
            var location = AppHost.OnMain(() => ApplicationManager.MainMapView.ScreenToLocation(new Xamarin.Forms.Point(x, y)));
            AppHost.Do(FormattableString.Invariant($"maptap {x} {y}"));
            return location;
        }

        /// <summary>A finger drawn across the map through the points, in device-independent units.</summary>
        static void MapDrag(params (double X, double Y)[] points)
        {
            AppHost.Until(() => !ApplicationManager.MainMapView.IsNavigating);
            // Sends x y pairs to efMapView; invariant formatting keeps the decimal separator a
            // point.
            AppHost.Do("drag efMapView " + string.Join(" ", points.Select(p => FormattableString.Invariant($"{p.X} {p.Y}"))));
        }

        /// <summary>Where the map shows a location on the screen, in device-independent units.</summary>
        internal static (double X, double Y) ScreenOf(MapPoint location)
        {
            AppHost.Until(() => !ApplicationManager.MainMapView.IsNavigating);
            // Samples the screen-to-map mapping at screen (0,0) and (1,1) to get the origin and
            // the map units per device-independent unit.
            var (origin, unit) = AppHost.OnMain(() => (ApplicationManager.MainMapView.ScreenToLocation(new Xamarin.Forms.Point(0, 0)), ApplicationManager.MainMapView.ScreenToLocation(new Xamarin.Forms.Point(1, 1))));
            // Inverts that linear mapping. With origin X 1000 and unit X 1010 (10 map units per
            // unit), location X 1500 gives screen X 50. Map Y grows upward while screen Y grows
            // downward, so the Y divisor is negative and the sign carries through. This holds
            // while the map is not rotated.
            return ((location.X - origin.X) / (unit.X - origin.X), (location.Y - origin.Y) / (unit.Y - origin.Y));
        }

        static List<Feature> Identify((double X, double Y) screen) => Identify(screen.X, screen.Y);

        /// <summary>The markup features the map shows at a screen point.</summary>
        static List<Feature> Identify(double x, double y)
        {
            IReadOnlyList<IdentifyLayerResult> results = null;
            // Tolerance 5, no popups only, and at most 10 results per layer.
            AppHost.OnMainAsync(async () => results = await ApplicationManager.MainMapView.IdentifyLayersAsync(new Xamarin.Forms.Point(x, y), 5, false, 10));
            // Keeps only results from the layer named Prefix and flattens their elements into
            // features.
            return results.Where(r => ((Layer)r.LayerContent).Name == Prefix).SelectMany(r => r.GeoElements).OfType<Feature>().ToList();
        }


        /// <summary>Ends the drawing a chosen tool keeps going with the tool's Complete Edits button.</summary>
        static void StopDrawing(MapMarkupToolViewModel tool)
        {
            // Ends the drawing the chosen tool keeps going; the empty call below waits for the tap
            // to be handled.
            AppHost.Do("tap Complete Edits");
            AppHost.OnMain(() => { });
        }

        /// <summary>The barcode scanner's page, while it is shown.</summary>
        static ZXingScannerPage Scanner() => AppHost.OnMain(() => Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault() as ZXingScannerPage);

        /// <summary>Holds a barcode of the text before the device's camera: its picture comes into the camera folder.</summary>
        static void ShowToCamera(string text)
        {
            // Renders the text as a 300 by 100 CODE_128 barcode with a 10-pixel margin, as 32-bit
            // pixel data.
            var barcode = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.CODE_128, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 100, Margin = 10 } }.Write(text);
            // The PNG is written in the temp folder first and then moved, so the camera folder
            // never holds a partly written file.
            string frame = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // The bitmap uses the Bgra8888 layout, so the raw pixel bytes can be copied in
            // unchanged.
            using (var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(barcode.Width, barcode.Height, SkiaSharp.SKColorType.Bgra8888)))
            {
                System.Runtime.InteropServices.Marshal.Copy(barcode.Pixels, 0, bitmap.GetPixels(), barcode.Pixels.Length);
                File.WriteAllBytes(frame, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
            }
            File.Move(frame, Path.Combine(global::Android.App.ActivityThread.Folder("camera"), Path.GetFileName(frame)));
        }

        /// <summary>Waits for the yes/no question and answers it.</summary>
        static void Answer(string question, string button)
        {
            AppHost.Until(() => PopupManager.Pending.OfType<AlertArguments>().Any(a => a.Message == question));
            AppHost.OnMain(() =>
            {
                var alert = PopupManager.Pending.OfType<AlertArguments>().First(a => a.Message == question);
                // Passes true when the button named is the alert's accept button, and false
                // otherwise.
                alert.SetResult(button == alert.Accept);
            });
        }

        /// <summary>
        /// Six hex characters from a new Guid.
        /// </summary>
        static string Unique(string title) => title + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// Finds the single markup tool view in the tool panel; Single throws if the panel does not
        /// hold exactly one.
        /// </summary>
        static MapMarkupToolViewModel Tool() => AppHost.OnMain(() =>
            (MapMarkupToolViewModel)ApplicationManager.Parent.FindByName<Grid>("ToolPanelGrid").Children.OfType<MapMarkupTool>().Single().BindingContext);

        /// <summary>
        /// Builds the path from the configured data directory, the current portal group's
        /// subdirectory and the geodatabase name, so changing the group id moves it.
        /// </summary>
        static string GeodatabasePath() => AppHost.OnMain(() => Path.Combine(
            EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory(ConfigManager.MapMarkupToolSettings.DataDirectory)), ConfigManager.MapMarkupToolSettings.GdbName));

        /// <summary>Opens the tool as a user does, on a device that holds the markup geodatabase and shows its layers.</summary>
        static MapMarkupToolViewModel OpenTool()
        {
            AppHost.LoadConfig();
            lock (gate)
            {
                // Both the file check and the layer check run under the lock, so concurrent
                // callers create each one at most once.
                string path = GeodatabasePath();
                if (!File.Exists(path))
                    CreateMarkupGeodatabase(path);
                if (AppHost.OnMain(() => EFUtils.GetMapLayersByName(Prefix).Count) == 0)
                    AppHost.OnMainAsync(() => ApplicationManager.AddDataTool.AddLayerToMap(MarkupService(), LayerLoadType.MapServiceLayer));
            }
            AppHost.Until(() => AppHost.Show().Contains("ToolButtonControl \"Map Markup\""));
            AppHost.Do("tap Map Markup");
            var tool = Tool();
            // The tool is ready once an owner is selected, adding a markup is enabled and it is
            // idle. Alerts raised while it opened are then dismissed.
            AppHost.Until(() => tool.SelectedMapMarkupOwner != null && tool.AddNewMapMarkupCommand.IsEnabled && !tool.IsBusy);
            DismissAlerts();
            return tool;
        }

        /// <summary>The map service the markup layers come from, as the portal's configuration names it.</summary>
        static MapService MarkupService() => new MapService
        {
            Label = Prefix,
            ServiceType = "FeatureLayer",
            IsLocal = true,
            IsFromSyncableFeatureService = true,
            DataDirectory = "Data",
            GdbPrefix = "MapMarkup",
            MapLayerPrefix = "MM_",
            LocalLayerNames = new List<string> { Area, Line, Point, Text },
            MapServiceDataSources = new List<MapServiceDataSource>(),
            Visible = true,
            Alpha = 1
        };

        /// <summary>A new markup holding a red dot placed with a map tap, its drawing ended.</summary>
        static (Models.MapMarkup.MapMarkup Markup, MapPoint Point) MarkupWithPoint(MapMarkupToolViewModel tool, string title, double x = 200, double y = 150)
        {
            var markup = NewMarkup(tool, Unique(title));
            Choose(tool, "Red Dot");
            var point = MapTap(x, y);
            Drawn(Point, markup);
            StopDrawing(tool);
            return (markup, point);
        }

        /// <summary>Makes a markup with the panel's New Map Markup button and opens it for drawing with its Edit button.</summary>
        static Models.MapMarkup.MapMarkup NewMarkup(MapMarkupToolViewModel tool, string title)
        {
            // When the edit view is showing, the test returns to the list, where the New Map
            // Markup button is.
            if (AppHost.OnMain(() => tool.ShowMapMarkupEdit))
                AppHost.Do("tap Map Markups");
            Add(title);
            // The new markup becomes the selected one once the save has finished.
            AppHost.Until(() => tool.SelectedMapMarkup?.Title == title && !tool.IsBusy);
            AppHost.Until(() => !ApplicationManager.MainMapView.IsNavigating);
            AppHost.Do("tap " + title + " > Edit");
            // The draw tools become visible once the markup is open for editing.
            AppHost.Until(() => tool.MapMarkupDrawToolsVisible);
            return AppHost.OnMain(() => tool.SelectedMapMarkup);
        }

        /// <summary>Asks for a new markup with the title.</summary>
        static void Add(string title)
        {
            AppHost.Until(() => AppHost.Show().Contains("\"New Map Markup\""));
            AppHost.Do("tap New Map Markup");
            // Waits for the name entry to appear before typing into it.
            AppHost.Until(() => AppHost.Show().Contains("[tbNewName]"));
            AppHost.Do("type tbNewName " + title);
            AppHost.Do("tap Save");
        }

        /// <summary>Answers every alert that offers only "Ok", and returns their messages.</summary>
        static List<string> DismissAlerts()
        {
            var messages = new List<string>();
            // An empty main-thread call lets queued work raise its alerts before the pending list
            // is read.
            AppHost.OnMain(() => { });
            // A null Accept marks an alert with only one button; it is answered with false.
            foreach (var alert in AppHost.OnMain(() => PopupManager.Pending.OfType<AlertArguments>().Where(a => a.Accept == null).ToList()))
            {
                messages.Add(alert.Message);
                AppHost.OnMain(() => alert.SetResult(false));
            }
            return messages;
        }

        /// <summary>The rows of a table of the markup geodatabase that match, read from the file.</summary>
        static List<Feature> Rows(string table, Func<Feature, bool> match)
        {
            // The file is opened afresh on each call, so the rows show what was written to disk
            // rather than what the map holds in memory.
            var geodatabase = Geodatabase.OpenAsync(GeodatabasePath()).Result;
            try
            {
                var featureTable = geodatabase.GeodatabaseFeatureTable(table);
                featureTable.LoadAsync().Wait();
                return featureTable.QueryFeaturesAsync(new QueryParameters { ReturnGeometry = true }).Result.Where(match).ToList();
            }
            finally
            {
                // Closed in finally, so the file is not held open when the tool or the next call
                // opens it.
                geodatabase.Close();
            }
        }

        /// <summary>
        /// Header rows match on their own GLOBALID; the other tables match on MAPMARKUP_GLOBALID.
        /// </summary>
        static List<Feature> Rows(string table, Models.MapMarkup.MapMarkup markup) =>
            Rows(table, f => Equals(f.Attributes[table == Header ? "GLOBALID" : "MAPMARKUP_GLOBALID"], markup.GlobalId));

        /// <summary>
        /// The markup geodatabase the sync service would generate: the markup table (service layer
        /// 4), its area, line, point and text tables (3, 2, 1, 0) drawn by unique SYMBOL values, and
        /// the sharing table (5), all in Web Mercator.
        /// </summary>
        static void CreateMarkupGeodatabase(string path)
        {
            // Fields common to every shape table, as name:type pairs.
            string child = "SYMBOL:Text,MAPMARKUP_GLOBALID:Guid,CREATED_BY:Text,CREATION_DATE:Date,COMMENTS:Text,LABEL_TEXT:Text";
            var tables = new[]
            {
                (Name: Text, Id: 0L, Type: "Point", Fields: child + ",ROTATION:Float64", Renderer: Renderer(("Black Text", "Black Text", "esriTS"))),
                (Name: Point, Id: 1L, Type: "Point", Fields: child + ",ROTATION:Float64,BARCODE:Text", Renderer: Renderer(("Red Dot", "Red Dot", "esriSMS"), ("Leak Point", "Leak|Leak Point", "esriSMS"))),
                (Name: Line, Id: 2L, Type: "Polyline", Fields: child + ",BARCODE:Text", Renderer: Renderer(("Red Line", "Red Line", "esriSLS"), ("Freehand", "Freehand", "esriSLS"), ("Dimension Line", "Dimension Line", "esriSLS"))),
                (Name: Area, Id: 3L, Type: "Polygon", Fields: child, Renderer: Renderer(("Red Area", "Red Area", "esriSFS"), ("Zero Leak Pattern", "Zero Leak Pattern", "esriSFS"), ("Hidden Area", "Hidden Area", "esriSFS"))),
                (Name: Header, Id: 4L, Type: "Polygon", Fields: "TITLE:Text,CREATION_DATE:Date,CREATED_BY:Text,SHARED_WITH:Text,WORK_ORDER_GLOBALID:Guid,WORK_ORDER_DISPLAY_VALUE:Text", Renderer: (string)null),
                (Name: Sharing, Id: 5L, Type: (string)null, Fields: "MAPMARKUP_GLOBALID:Guid,PORTAL_USERNAME:Text", Renderer: (string)null)
            };
            // CreateFile makes an empty geodatabase, and SQLite then writes the tables and their
            // entries in its system tables.
            Geodatabase.CreateFile(path);
            // Pooling is off, so disposing the connection really closes the file before the
            // runtime opens it.
            using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                // Binds the values as $p0, $p1 and so on; a null value is sent as DBNull.
                void Run(string sql, params object[] values)
                {
                    var command = connection.CreateCommand();
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
                // Adds a column to gdb_tables to hold each table's renderer JSON.
                Run("ALTER TABLE gdb_tables ADD COLUMN drawing_info TEXT");
                foreach (var table in tables)
                {
                    // Every table gets OBJECTID and GLOBALID; SHAPE is added only to tables with a
                    // geometry type, so the sharing table has none.
                    var fields = new List<(string Name, string Type)> { ("OBJECTID", "OID"), ("GLOBALID", "GlobalID") };
                    fields.AddRange(table.Fields.Split(',').Select(f => (f.Split(':')[0], f.Split(':')[1])));
                    if (table.Type != null)
                        fields.Add(("SHAPE", "Geometry"));
                    // Skip(1) leaves out OBJECTID, which is already declared as the INTEGER
                    // primary key. SHAPE becomes a BLOB and every other column TEXT.
                    Run("CREATE TABLE \"" + table.Name + "\" (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, " + string.Join(", ", fields.Skip(1).Select(f => f.Name + (f.Type == "Geometry" ? " BLOB" : " TEXT"))) + ")");
                    // Spatial tables get wkid 3857 and the sharing table null; only the header
                    // table has attachments.
                    Run("INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, has_attachments, drawing_info) VALUES ($p0, $p1, $p0, $p0, $p2, $p3, 'OBJECTID', 'GLOBALID', $p4, $p5)",
                        table.Name, table.Id, table.Type, table.Type == null ? null : (object)3857, table.Name == Header ? 1 : 0, table.Renderer);
                    // Text fields are 255 long; the OID and GlobalID fields are not editable.
                    foreach (var field in fields)
                        Run("INSERT INTO gdb_fields (table_name, field_name, alias, field_type, length, editable) VALUES ($p0, $p1, $p1, $p2, $p3, $p4)",
                            table.Name, field.Name, field.Type, field.Type == "Text" ? 255 : 0, field.Type == "OID" || field.Type == "GlobalID" ? 0 : 1);
                }
            }
        }

        /// <summary>The drawing info of a table drawn by unique SYMBOL values, as the service gives it.</summary>
        static string Renderer(params (string Value, string Label, string SymbolType)[] values)
        {
            // Every symbol gets the same RGBA colour and an empty description.
            var infos = values.Select(v => new { value = v.Value, label = v.Label, description = "", symbol = new { type = v.SymbolType, color = new[] { 255, 0, 0, 255 } } });
            // A unique-value renderer keyed on SYMBOL, in the shape the service's drawing info
            // takes.
            return System.Text.Json.JsonSerializer.Serialize(new { renderer = new { type = "uniqueValue", field1 = "SYMBOL", uniqueValueInfos = infos } });
        }

        [Fact]
        public void MarkupSharedWithAllReachesTheOtherCrewsOfTheGroupFromTheMarkupService()
        {
            // The markup id is an upper-case Guid in braces, the form written to the service rows.
            string title = Unique("Shared with all"), group = "Line Crews", markup = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            // The service geodatabase lives under portal/services in the test output folder.
            string service = Path.Combine(AppContext.BaseDirectory, "portal", "services", "MapMarkup.geodatabase");
            // What gisadmin's Share With All leaves on the service: the group in the markup's list and a sharing row.
            AppStartTests.Sql(service, "INSERT INTO EFMapMarkup (GLOBALID, TITLE, CREATION_DATE, CREATED_BY, SHARED_WITH) VALUES ($p0, $p1, '2026-11-05 10:00:00.000', 'gisadmin', $p2)", markup, title, group + "|");
            // The sharing row names the group in PORTAL_USERNAME, matching the group name with a
            // trailing bar in SHARED_WITH.
            AppStartTests.Sql(service, "INSERT INTO EFMapMarkup_Sharing (GLOBALID, MAPMARKUP_GLOBALID, PORTAL_USERNAME) VALUES ($p0, $p1, $p2)", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", markup, group);
            var named = AppHost.OnMain(() => ApplicationManager.SelectedPortalGroupName);
            try
            {
                // With the app's group name set to the shared group, the fresh tool built in
                // FromTheMarkupService should list the markup under Shared With Me.
                AppHost.OnMain(() => ApplicationManager.SelectedPortalGroupName = group);
                FromTheMarkupService(fresh =>
                {
                    AppHost.OnMain(() => fresh.SelectedMapMarkupOwner = "Shared With Me");
                    AppHost.Until(() => fresh.MapMarkups.Any(m => m.Title == title));
                });
            }
            finally
            {
                // Restores the app's group name even if the check failed.
                AppHost.OnMain(() => ApplicationManager.SelectedPortalGroupName = named);
            }
        }
    }
}
