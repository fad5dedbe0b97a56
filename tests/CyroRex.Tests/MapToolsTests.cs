/*
 * End-to-end tests that drive the running app's map page with AppHost text commands ("tap …",
 * "type …", "pick …", "maptap x y", "answer …", "back"), then read the map view, tools and
 * settings back through AppHost.OnMain and assert on them. Tests move the map through Navigate,
 * which waits for NavigationCompleted. After opening a tool panel they call WaitForMapLayout, so
 * that TapFromCentre converts positions against the resized view. Viewpoint, extent history,
 * layers, basemap, bookmarks file, preferences and settings are shared app state, so each test
 * puts back what it changed in a finally block, usually by tapping Pan to leave the active tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CyroRex.Components;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;
using FormsPoint = Xamarin.Forms.Point;

namespace CyroRex.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so the constructor below runs before each one.
    /// </summary>
    public class MapToolsTests
    {
        /// <summary>
        /// Every test therefore starts once the config is loaded and the map view's visible extent
        /// matches its on-screen size.
        /// </summary>
        public MapToolsTests()
        {
            AppHost.LoadConfig();
            WaitForMapLayout();
        }

        /// <summary>Waits until the map view has taken the size its page gives it (a tool panel opening or closing resizes it).</summary>
        internal static void WaitForMapLayout()
        {
            // The fixed pause gives a pending resize time to begin. Without it the check below
            // could pass on the old size, before the view grows or shrinks.
            Thread.Sleep(600);
            AppHost.Until(() =>
            {
                var view = ApplicationManager.MainMapView;
                // VisibleArea can be null before the view has drawn; the null-conditional makes
                // the check return false and keep waiting.
                var shown = view.VisibleArea?.Extent;
                // Layout counts as done when the extent, divided by map units per pixel, matches
                // the view's Width and Height within half a pixel. For example, a 48,000 m wide
                // extent at 100 m per pixel is 480 px, which matches a 480-wide view.
                return shown != null && Math.Abs(shown.Width / view.UnitsPerPixel - view.Width) < 0.5 && Math.Abs(shown.Height / view.UnitsPerPixel - view.Height) < 0.5;
            });
        }

        [Fact]
        public void ViewpointSetByTheAppShowsThatPlaceAndScreenPointsRoundTrip()
        {
            var center = new MapPoint(-10450000, 3550000, SpatialReferences.WebMercator);
            Navigate(() => EFUtils.SetMapViewpoint(center, 24000, 0.5));

            AppHost.OnMain(() =>
            {
                var view = ApplicationManager.MainMapView;
                // At 1:24,000 one device-independent pixel (1/96 inch, or 0.0254/96 m, on screen)
                // covers 24000 × 0.0254 / 96 = 6.35 m of Web Mercator map. That value is both the
                // tolerance and the per-pixel step below.
                double pixel = 24000 * 0.0254 / 96;
                Assert.Equal(24000, view.MapScale, 6);
                // The centre pixel of the view must map back to the requested centre to within one
                // pixel's width on the ground.
                var shown = view.ScreenToLocation(new FormsPoint(view.Width / 2, view.Height / 2));
                Assert.Equal(center.X, shown.X, pixel);
                Assert.Equal(center.Y, shown.Y, pixel);

                // Screen y grows downward while map y grows northward, which is why Y subtracts in
                // the other order. In an 800-high view, a tap 200 px from the top lies (400 − 200)
                // × 6.35 = 1,270 m north of the centre.
                var tapped = view.ScreenToLocation(new FormsPoint(100, 200));
                Assert.Equal(center.X + (100 - view.Width / 2) * pixel, tapped.X, pixel);
                Assert.Equal(center.Y + (view.Height / 2 - 200) * pixel, tapped.Y, pixel);
                // Converting the tapped location back must give the same screen point to six
                // decimals, so the two conversions are exact inverses.
                var back = view.LocationToScreen(tapped);
                Assert.Equal(100, back.X, 6);
                Assert.Equal(200, back.Y, 6);
            });
        }

        [Fact]
        public void ExtentButtonsMoveTheMapThroughItsHistory()
        {
            // The envelope the Full Extent button is expected to show. Only its centre, and that
            // it fits inside the visible extent, are checked, because the view's shape can differ
            // from the envelope's.
            var full = new Envelope(-10500000, 3500000, -10400000, 3600000, SpatialReferences.WebMercator);
            var street = new MapPoint(-10420000, 3520000, SpatialReferences.WebMercator);
            Navigate(() => AppHost.Do("tap Full Extent"));
            AssertShows(full.GetCenter());
            Navigate(() => EFUtils.SetMapViewpoint(street, 5000, 0.5));

            // Going back one step from the street view must return to the full extent, because
            // each navigation is recorded in the extent history.
            Navigate(() => AppHost.Do("tap Previous Extent"));
            AssertShows(full.GetCenter());
            // Beyond sharing a centre, the visible extent must contain the whole envelope.
            Assert.True(AppHost.OnMain(() => GeometryEngine.Contains(ApplicationManager.MainMapView.VisibleArea.Extent, full)));
            // Having stepped back, there is a forward entry, so the Next command must be enabled.
            Assert.True(AppHost.OnMain(() => ApplicationManager.MainMapPage.ZoomNextCommand.IsEnabled));

            Navigate(() => AppHost.Do("tap Next Extent"));
            AssertShows(street);
            // Next has used up the forward history, so it must be disabled again.
            Assert.False(AppHost.OnMain(() => ApplicationManager.MainMapPage.ZoomNextCommand.IsEnabled));
        }

        [Fact]
        public void MeasuringALineAndAnAreaByTappingShowsTheResultInConfiguredUnits()
        {
            // The map is centred on 0,0 with 0.01 degrees to 100 device-independent pixels; a side
            // of the square tapped is then 1,113.19 m along the equator and 1,105.75 m along a meridian.
            double metresPerPixel = 0.01 * Math.PI / 180 * 6378137 / 100;
            // The scale is metres per pixel × 96 px per inch ÷ 0.0254 m per inch: 11.1319 × 96 /
            // 0.0254 ≈ 42,073. At that scale 100 pixels span 0.01 degrees.
            Navigate(() => EFUtils.SetMapViewpoint(new MapPoint(0, 0, SpatialReferences.Wgs84), metresPerPixel * 96 / 0.0254, 0.5));
            // Corners of a 100-pixel square around the centre, given as screen offsets with y down
            // and taken in turn around the square. The first two share a screen row, so the
            // measured line runs along a parallel.
            var corners = new[] { (-50, 50), (50, 50), (50, -50), (-50, -50) };
            AppHost.Do("tap Measure");
            // Opening the Measure panel resizes the map, so taps are placed only after layout
            // settles.
            WaitForMapLayout();
            try
            {
                AppHost.Do("tap Line");
                TapFromCentre(corners[0]);
                TapFromCentre(corners[1]);
                // Feet is the starting unit here: 1,113.19 m × 3.28084 ≈ 3,652.2 ft, compared to
                // one decimal place.
                Assert.Equal(1113.19 * 3.28084, Result("Length: ", "ft"), 1);

                // Switching the unit picker must recompute the same measured line in metres
                // without new taps.
                AppHost.Do("pick Feet Meters");
                Assert.Equal(1113.19, Result("Length: ", "m"), 1);

                AppHost.Do("tap Area");
                // Four corners close the square. The area tool is expected to treat the last tap
                // as joining back to the first.
                foreach (var corner in corners)
                    TapFromCentre(corner);
                // Area is side × side, 1,113.195 m × 1,105.746 m ≈ 1,230,911 m², divided by
                // 4,046.8564224 m² per acre, which is about 304.2 ac.
                Assert.Equal(1113.195 * 1105.746 / 4046.8564224, Result("Area: ", "ac"), 1);
            }
            finally
            {
                // Tapping Pan leaves the Measure tool even when an assertion fails, so later tests
                // do not start inside it.
                AppHost.Do("tap Pan");
            }
        }

        [Fact]
        public void NavigatingAfterGoingBackDropsTheForwardExtents()
        {
            var first = new MapPoint(-10440000, 3540000, SpatialReferences.WebMercator);
            var second = new MapPoint(-10430000, 3530000, SpatialReferences.WebMercator);
            var third = new MapPoint(-10410000, 3570000, SpatialReferences.WebMercator);
            Navigate(() => EFUtils.SetMapViewpoint(first, 9000, 0.5));
            Navigate(() => EFUtils.SetMapViewpoint(second, 9000, 0.5));
            // Going back from second lands on first and leaves second as a forward entry.
            Navigate(() => AppHost.Do("tap Previous Extent"));
            AssertShows(first);

            // Navigating somewhere new after going back is expected to drop second from the
            // forward history. Next is then disabled, and Previous/Next move only between first
            // and third.
            Navigate(() => EFUtils.SetMapViewpoint(third, 9000, 0.5));
            Assert.False(AppHost.OnMain(() => ApplicationManager.MainMapPage.ZoomNextCommand.IsEnabled));
            Navigate(() => AppHost.Do("tap Previous Extent"));
            AssertShows(first);
            Navigate(() => AppHost.Do("tap Next Extent"));
            AssertShows(third);
        }

        [Fact]
        public void AMeasuredPointShowsItsCoordinatesInTheChosenFormatUntilTheToolIsLeft()
        {
            // The point lies in the southern and western hemispheres, so the DMS format must show
            // S and W letters instead of minus signs.
            Navigate(() => EFUtils.SetMapViewpoint(new MapPoint(-94.15, -30.25, SpatialReferences.Wgs84), 5000, 0.5));
            AppHost.Do("tap Measure");
            WaitForMapLayout();
            try
            {
                AppHost.Do("tap Point");
                TapFromCentre((0, 0));
                // The result text stays empty until a point has been measured, so the test polls
                // for any text before comparing it exactly.
                AppHost.Until(() => ApplicationManager.MeasureTool.MeasureResult != string.Empty);
                // Decimal degrees are shown to five places, latitude first, one per line, with
                // minus signs.
                Assert.Equal("Latitude:   -30.25000\nLongitude: -94.15000", AppHost.OnMain(() => ApplicationManager.MeasureTool.MeasureResult));

                AppHost.Do("pick Degrees DMS");
                // 30.25° is exactly 30° 15', and 94.15° is exactly 94° 9' (0.15 × 60 = 9), so both
                // seconds fields are 0.
                Assert.Equal("Latitude:   30° 15' 0\" S\nLongitude: 94° 9' 0\" W", AppHost.OnMain(() => ApplicationManager.MeasureTool.MeasureResult));
            }
            finally
            {
                AppHost.Do("tap Pan");
            }
            // Leaving the tool with Pan is expected to clear the result.
            Assert.Equal(string.Empty, AppHost.OnMain(() => ApplicationManager.MeasureTool.MeasureResult));
        }

        [Fact]
        public void IdentifyingAFeatureTappedOnTheMapListsItWithItsAttributes()
        {
            var pole = new MapPoint(-10450000, 3550000, SpatialReferences.WebMercator);
            // Two poles 500 m apart. At 1:2,000 (about 0.53 m per pixel) the second is about 945
            // pixels from the centre tap, so only P-100 should be identified.
            var layer = AddPolesLayer(("P-100", 40, pole), ("P-101", 35, new MapPoint(pole.X + 500, pole.Y, SpatialReferences.WebMercator)));
            try
            {
                Navigate(() => EFUtils.SetMapViewpoint(pole, 2000, 0.5));
                AppHost.Do("tap Identify");
                // The Identify panel resizes the map, so the tap waits for layout.
                WaitForMapLayout();
                TapFromCentre((0, 0));

                // Identify runs asynchronously; attributes appearing marks the point where the
                // results are complete enough to read.
                AppHost.Until(() => ApplicationManager.IdentifyTool.FeatureAttributes.Count > 0);
                AppHost.OnMain(() =>
                {
                    var identify = ApplicationManager.IdentifyTool;
                    // Exactly one item is listed, labelled by its pole id.
                    Assert.Equal("P-100", Assert.Single(identify.CurrentBindableIdentifyItem).ItemLabel);
                    Assert.Equal("Poles - P-100", identify.SelectedFeatureDescription);
                    // Attributes are keyed by field alias, which AddPolesLayer set to "Pole ID"
                    // and "Height". Values are compared as strings, so the integer 40 reads "40".
                    var attributes = identify.FeatureAttributes.Cast<CyroRex.Models.FeatureAttribute>().ToDictionary(a => a.FieldName, a => a.FieldValue?.ToString());
                    Assert.Equal("P-100", attributes["Pole ID"]);
                    Assert.Equal("40", attributes["Height"]);
                });
                // The description must also appear, quoted, in AppHost.Show's output of what is on
                // screen.
                Assert.Contains("\"Poles - P-100\"", AppHost.Show());
            }
            finally
            {
                AppHost.Do("tap Pan");
                // The layer and its identifiable entries are removed even on failure, so other
                // tests never see the poles.
                RemoveLayer(layer);
            }
        }

        [Fact]
        public void IdentifyFindsNothingWhereNoListedLayerHasAFeature()
        {
            var pole = new MapPoint(-10460000, 3540000, SpatialReferences.WebMercator);
            var layer = AddPolesLayer(("P-200", 30, pole));
            try
            {
                Navigate(() => EFUtils.SetMapViewpoint(pole, 2000, 0.5));
                AppHost.Do("tap Identify");
                WaitForMapLayout();
                // A first tap on the pole fills the attributes, so the later empty counts show
                // that a miss clears what was shown.
                TapFromCentre((0, 0));
                AppHost.Until(() => ApplicationManager.IdentifyTool.FeatureAttributes.Count > 0);

                // Forty pixels right and down is about 30 m from the pole at this scale, where no
                // feature stands.
                TapFromCentre((40, 40));
                AppHost.Until(() => AppHost.Show().Contains("\"No identifiable features at that location ...\""));
                // Both counts are non-negative, so a zero sum means neither items nor attributes
                // remain.
                Assert.Equal(0, AppHost.OnMain(() => ApplicationManager.IdentifyTool.TotalItemCount + ApplicationManager.IdentifyTool.FeatureAttributes.Count));

                // Once "Other Layer" is listed, a tap on the pole itself is expected to find
                // nothing, because the poles layer is not among the listed layers.
                AppHost.OnMain(() => ConfigManager.IdentifyToolSettings.IdentifyLayers.Add("Other Layer"));
                TapFromCentre((0, 0));
                // An empty result gives nothing to wait for, so the test waits for the tool to
                // stop being busy before checking for no items.
                AppHost.Until(() => !ApplicationManager.IdentifyTool.IsBusy);
                Assert.Empty(AppHost.OnMain(() => ApplicationManager.IdentifyTool.IdentifyItems.ToList()));
            }
            finally
            {
                // The extra name is removed first, so the shared identify settings return to how
                // they were.
                AppHost.OnMain(() => ConfigManager.IdentifyToolSettings.IdentifyLayers.Remove("Other Layer"));
                AppHost.Do("tap Pan");
                RemoveLayer(layer);
            }
        }

        [Fact]
        public void ChoosingABasemapPutsItsTilesUnderTheMap()
        {
            // Stub packages are written fresh into the basemap folder before the panel is opened.
            string streets = TilePackage("Streets.tpk"), imagery = TilePackage("Imagery.tpk");
            // The current base layers are copied to a list so the finally block can put the same
            // layer objects back.
            var before = AppHost.OnMain(() => ApplicationManager.MainMap.Basemap.BaseLayers.ToList());
            AppHost.Do("tap Basemaps");
            try
            {
                AppHost.Do("tap Imagery");
                // BaseTiles gives a path only once a single tiled layer from that file is the
                // whole basemap, so the wait skips any in-between state.
                AppHost.Until(() => BaseTiles() == imagery);
                // The chosen row must be marked selected in the on-screen list, matched across
                // whitespace in AppHost.Show's output.
                Assert.Matches("ViewCell selected\\s+StackLayout\\s+Image\\s+Label \"Imagery\"", AppHost.Show());
                AppHost.Do("tap Streets");
                AppHost.Until(() => BaseTiles() == streets);
                // Switching basemaps replaces the base layer rather than stacking a second one.
                Assert.Equal(1, AppHost.OnMain(() => ApplicationManager.MainMap.Basemap.BaseLayers.Count));
            }
            finally
            {
                RestoreBaseLayers(before);
            }
        }

        [Fact]
        public void ABasemapWithoutSourcesOrFilesLeavesTheMapAsItWasAndSaysWhy()
        {
            var before = AppHost.OnMain(() => ApplicationManager.MainMap.Basemap.BaseLayers.ToList());
            AppHost.Do("tap Basemaps");
            try
            {
                AppHost.Do("tap Unsourced");
                // A basemap with no data sources must raise this alert, and answering it clears
                // the way for the next choice.
                Answer("Unsourced basemap does not have data sources set in config file ...");
                AppHost.Do("tap Parcels");
                // A basemap whose files are not on the device raises its own alert.
                Answer("No files for basemap Parcels exist on device ...");
                // After both refusals the base layers are compared item by item with the snapshot,
                // so nothing was added or removed.
                Assert.Equal(before, AppHost.OnMain(() => ApplicationManager.MainMap.Basemap.BaseLayers.ToList()));
            }
            finally
            {
                RestoreBaseLayers(before);
            }
        }

        [Fact]
        public void ChoosingABookmarkMovesTheMapBackToIt()
        {
            var depot = new MapPoint(-10430000, 3560000, SpatialReferences.WebMercator);
            Navigate(() => EFUtils.SetMapViewpoint(depot, 8000, 0.5));
            AppHost.Do("tap Bookmarks");
            // The Bookmarks panel resizes the map, so the extent is read after layout; Add is
            // expected to save the extent shown then.
            WaitForMapLayout();
            var saved = AppHost.OnMain(() => ApplicationManager.MainMapView.VisibleArea.Extent);
            // A random six-character suffix keeps the name distinct from bookmarks already in the
            // file from earlier runs.
            string name = "Depot " + Guid.NewGuid().ToString("N").Substring(0, 6);
            AppHost.Do("type BookmarkText " + name);
            AppHost.Do("tap Add");
            try
            {
                // A distant centre at 1:50,000 makes returning to the bookmark a real move.
                Navigate(() => EFUtils.SetMapViewpoint(new MapPoint(-10480000, 3510000, SpatialReferences.WebMercator), 50000, 0.5));
                Navigate(() => AppHost.Do("tap " + name));
                AssertShows(saved.GetCenter());
                // Matching the width to three decimals shows that the scale is restored too, not
                // only the centre.
                Assert.Equal(saved.Width, AppHost.OnMain(() => ApplicationManager.MainMapView.VisibleArea.Extent.Width), 3);
            }
            finally
            {
                DeleteBookmark(name);
            }
        }

        [Fact]
        public void BookmarkNamesStayUniqueAndDeletedBookmarksLeaveTheFile()
        {
            string first = "Yard " + Guid.NewGuid().ToString("N").Substring(0, 6), second = first + " North";
            AppHost.Do("tap Bookmarks");
            // The third Add repeats the first name and must be refused with an alert.
            foreach (var name in new[] { first, second, first })
            {
                AppHost.Do("type BookmarkText " + name);
                AppHost.Do("tap Add");
            }
            Answer("Unable to Add bookmark because a bookmark with this name already exists ...");
            // The refusal leaves exactly one bookmark with the first name.
            Assert.Single(AppHost.OnMain(() => ApplicationManager.BookmarksTool.Bookmarks.ToList()), b => b.BookmarkName == first);
            // Renaming the second bookmark to the first name must be refused the same way, leaving
            // its old name.
            AppHost.Do("tap " + second + " > Edit");
            AppHost.Do("type NewName " + first);
            AppHost.Do("tap NewName > Save");
            Answer("Unable to Edit bookmark because a bookmark with this name already exists ...");
            Assert.Single(AppHost.OnMain(() => ApplicationManager.BookmarksTool.Bookmarks.ToList()), b => b.BookmarkName == second);

            DeleteBookmark(first);
            DeleteBookmark(second);
            // The bookmarks file is read from the path the IEFCloudFile service gives for it, so
            // the deletes must reach the file as well as the list.
            string file = File.ReadAllText(AppHost.OnMain(() => Xamarin.Forms.DependencyService.Get<CyroRex.Interfaces.IEFCloudFile>().GetFilePathAndName("Bookmarks.txt")));
            Assert.DoesNotContain(first, file);
            // StartsWith(first) matches both the first and the "… North" bookmark, so neither may
            // remain.
            Assert.DoesNotContain(AppHost.OnMain(() => ApplicationManager.BookmarksTool.Bookmarks.ToList()), b => b.BookmarkName.StartsWith(first));
        }

        [Fact]
        public void TheGpsButtonShowsTheSimulatedLocationOnTheMapAndTheSimulatorMovesIt()
        {
            // The GPS is expected to start at 30.25° N, 94.15° W. The point is projected to Web
            // Mercator to compare with map coordinates.
            var start = (MapPoint)GeometryEngine.Project(new MapPoint(-94.15, 30.25, SpatialReferences.Wgs84), SpatialReferences.WebMercator);
            AppHost.Do("tap GPS");
            try
            {
                // The first fix arrives asynchronously, so the test polls until a location exists.
                AppHost.Until(() => ApplicationManager.MainMapView.LocationDisplay.Location != null);
                AppHost.OnMain(() =>
                {
                    var shown = ApplicationManager.MainMapView.LocationDisplay.MapLocation;
                    Assert.Equal(start.X, shown.X, 3);
                    Assert.Equal(start.Y, shown.Y, 3);
                });
                // The first GPS tap is expected to centre the map on that location.
                AssertShows(start);

                AppHost.Do("tap GPS Simulator");
                AppHost.Do("type tbLatitude 30.3");
                AppHost.Do("type tbLongitude -94.2");
                AppHost.Do("tap Set Coordinates");
                AppHost.OnMain(() =>
                {
                    // Location.Position is in degrees, with X as longitude and Y as latitude, so
                    // the typed values come back swapped in order.
                    var moved = ApplicationManager.MainMapView.LocationDisplay.Location.Position;
                    Assert.Equal(-94.2, moved.X, 9);
                    Assert.Equal(30.3, moved.Y, 9);
                });
            }
            finally
            {
                // The GPS is switched off even on failure, so later tests start with it disabled.
                StopGps();
            }
        }

        [Fact]
        public void GpsButtonTapsGoFromRecentreToFollowingToOff()
        {
            // The same LocationDisplay object is read across all taps below.
            var display = AppHost.OnMain(() => ApplicationManager.MainMapView.LocationDisplay);
            try
            {
                AppHost.Do("tap GPS");
                AppHost.Until(() => display.Location != null);
                // The first tap turns the display on in Recenter mode.
                Assert.Equal(Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode.Recenter, AppHost.OnMain(() => display.AutoPanMode));
                Assert.True(AppHost.OnMain(() => ApplicationManager.MainMapPage.GPSIsActive && display.IsEnabled));

                AppHost.Do("tap GPS");
                // The second tap switches to Navigation mode without turning the display off.
                Assert.Equal(Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode.Navigation, AppHost.OnMain(() => display.AutoPanMode));
                Assert.True(AppHost.OnMain(() => display.IsEnabled));

                AppHost.Do("tap GPS");
                // The third tap is expected to disable the display, which happens asynchronously.
                AppHost.Until(() => !display.IsEnabled);
                Assert.False(AppHost.OnMain(() => ApplicationManager.MainMapPage.GPSIsActive));
                // Navigation mode can rotate the map. Turning GPS off must leave it north-up, with
                // rotation 0.
                Assert.Equal(0, AppHost.OnMain(() => ApplicationManager.MainMapView.GetCurrentViewpoint(ViewpointType.CenterAndScale).Rotation));
            }
            finally
            {
                StopGps();
            }
        }

        [Fact]
        public void TappingTheMapWithStreetViewHandsTheDeviceALinkForThatPoint()
        {
            Navigate(() => EFUtils.SetMapViewpoint(new MapPoint(-94.1, 30.2, SpatialReferences.Wgs84), 4000, 0.5));
            AppHost.Do("tap Google Street View");
            WaitForMapLayout();
            // The launch action arms the tool, so the next map tap is expected to send exactly one
            // intent.
            AppHost.Do("tap Launch Google Street View");
            try
            {
                // The link carries the tapped point as latitude,longitude in degrees, the reverse
                // of the map's X,Y order.
                Assert.Equal("http://maps.google.com/maps?q=&layer=c&cbll=30.2,-94.1&cbp=11,0,0,0,0", Assert.Single(LinksSentByTapping((0, 0))));
            }
            finally
            {
                AppHost.Do("tap Pan");
            }
        }

        [Fact]
        public void StreetViewWrapsTapsPastTheDatelineAndStopsWhenAnotherToolIsChosen()
        {
            var pastDateline = (MapPoint)GeometryEngine.Project(new MapPoint(-170, 10, SpatialReferences.Wgs84), SpatialReferences.WebMercator);
            // Adding 2 × 20,037,508.342789244, the full Web Mercator world width, centres the view
            // one world east of -170°. The link must still give the wrapped longitude -170.
            Navigate(() => EFUtils.SetMapViewpoint(new MapPoint(pastDateline.X + 2 * 20037508.342789244, pastDateline.Y, SpatialReferences.WebMercator), 4000, 0.5));
            AppHost.Do("tap Google Street View");
            WaitForMapLayout();
            AppHost.Do("tap Launch Google Street View");
            try
            {
                Assert.Equal("http://maps.google.com/maps?q=&layer=c&cbll=10,-170&cbp=11,0,0,0,0", Assert.Single(LinksSentByTapping((0, 0))));
                AppHost.Do("tap Pan");
                // After Pan, a tap on the same spot must send no intent.
                Assert.Empty(LinksSentByTapping((0, 0)));
            }
            finally
            {
                AppHost.Do("tap Pan");
            }
        }

        [Fact]
        public void ChangingTheThemeSavesTheOtherThemeForTheNextStart()
        {
            // The saved preference, possibly null, is kept so the finally block can write it back.
            var prefs = AppHost.OnMain(() => BrameNexUserPrefs.Instance);
            string saved = AppHost.OnMain(() => prefs.GetNamedUserPreference("theme")?.ToString());
            var current = AppHost.OnMain(() => ThemeUtil.GetCurrentTheme());
            AppHost.Do("tap Administrative Tools");
            try
            {
                AppHost.Do("tap Change Theme");
                // The preference must hold the opposite of the running theme at once. The running
                // theme itself changes only on restart, as the message says.
                Assert.Equal((current == ThemeUtil.Themes.Dark ? ThemeUtil.Themes.Light : ThemeUtil.Themes.Dark).ToString(), AppHost.OnMain(() => prefs.GetNamedUserPreference("theme")?.ToString()));
                AppHost.Until(() => AppHost.Show().Contains("\"The application theme change will take effect upon application restart.\""));
            }
            finally
            {
                // The saved value is restored so the next app start keeps the theme it had before
                // the test.
                AppHost.OnMain(() => prefs.SetNamedUserPreference("theme", saved));
            }
        }

        [Fact]
        public void AThemeSetByTheAdministratorCannotBeChanged()
        {
            var prefs = AppHost.OnMain(() => BrameNexUserPrefs.Instance);
            string saved = AppHost.OnMain(() => prefs.GetNamedUserPreference("theme")?.ToString());
            AppHost.Do("tap Administrative Tools");
            // An administrator theme in the general settings overrides user choice, so Change
            // Theme must refuse.
            AppHost.OnMain(() => ConfigManager.GeneralAppSettings.Theme = "Dark");
            try
            {
                AppHost.Do("tap Change Theme");
                Answer("The theme cannot be changed, as it is set to Dark by your system administrator.");
                // The refusal must leave the stored preference untouched.
                Assert.Equal(saved, AppHost.OnMain(() => prefs.GetNamedUserPreference("theme")?.ToString()));
            }
            finally
            {
                // An empty string clears the administrator override for later tests.
                AppHost.OnMain(() => ConfigManager.GeneralAppSettings.Theme = string.Empty);
            }
        }

        [Fact]
        public void TheLogWindowShowsTheLatestLoggedEntryFirst()
        {
            string marker = "Map tools log check " + Guid.NewGuid().ToString("N");
            // Logging is switched on only around the write, so this entry is kept while later
            // tests run with logging off.
            AppHost.OnMain(() => ConfigManager.LoggingSettings.IsActive = true);
            try
            {
                AppHost.OnMain(() => Xamarin.Forms.DependencyService.Get<CyroRex.Interfaces.INLogManager>().GetLog().Warn(marker));
            }
            finally
            {
                AppHost.OnMain(() => ConfigManager.LoggingSettings.IsActive = false);
            }
            var log = OpenLogWindow();
            try
            {
                // The window shows entries newest first, so the marker appears as soon as entries
                // load.
                AppHost.Until(() => AppHost.Show().Contains("\"Message: " + marker));
                Assert.Contains("Level: WARN", AppHost.OnMain(() => log.CurrentLog));
                // Index 1 is the first, newest, entry, and more entries exist beyond it.
                Assert.Equal(1, AppHost.OnMain(() => log.CurrentLogIndex));
                Assert.True(AppHost.OnMain(() => log.TotalLogCount) > 1);
                // Forward moves to an older entry, which is not the marker's.
                AppHost.Do("tap Forward");
                Assert.Equal(2, AppHost.OnMain(() => log.CurrentLogIndex));
                Assert.DoesNotContain(marker, AppHost.OnMain(() => log.CurrentLog));
                // Two Backs from index 2 end at 1, so Back stops at the first entry and does not
                // go lower.
                AppHost.Do("tap Back");
                AppHost.Do("tap Back");
                Assert.Equal(1, AppHost.OnMain(() => log.CurrentLogIndex));
            }
            finally
            {
                // The log window is closed even on failure, so it does not stay on the modal
                // stack.
                AppHost.Do("tap closeBtn");
            }
        }

        [Fact]
        public void EntriesLoggedWhileLoggingIsOffInTheSettingsAreNotKept()
        {
            string marker = "Map tools unlogged " + Guid.NewGuid().ToString("N");
            // Logging is off in the settings here, so this Error is expected never to reach the
            // log.
            AppHost.OnMain(() => Xamarin.Forms.DependencyService.Get<CyroRex.Interfaces.INLogManager>().GetLog().Error(marker));
            var log = OpenLogWindow();
            try
            {
                // The test waits until entries have loaded, so the check below is not passing on
                // an empty list.
                AppHost.Until(() => log.TotalLogCount > 0);
                Assert.DoesNotContain(AppHost.OnMain(() => log.LogList.ToList()), entry => entry.Contains(marker));
            }
            finally
            {
                AppHost.Do("tap closeBtn");
            }
        }

        [Fact]
        public void BackClosesTheHelpWindowButNotTheLogWindowAndLeavesTheAppRunning()
        {
            OpenLogWindow();
            // Back while the log window is open must leave it as the top modal page.
            AppHost.Do("back");
            Assert.IsType<CyroRex.Views.LogWindow>(AppHost.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault()));
            AppHost.Do("tap closeBtn");
            // Closing it must empty the modal stack before Help is opened.
            AppHost.Until(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count == 0);
            bool connected = AppHost.OnMain(() => ApplicationManager.ConnectedToInternet);
            try
            {
                // The connection flag is forced on for Help and its earlier value is restored
                // afterwards.
                AppHost.OnMain(() => ApplicationManager.ConnectedToInternet = true);
                AppHost.Do("tap Help");
                AppHost.Until(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is CyroRex.Views.HelpWindow);
                // Back must close the Help window, emptying the modal stack.
                AppHost.Do("back");
                AppHost.Until(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count == 0);
            }
            finally
            {
                AppHost.OnMain(() => ApplicationManager.ConnectedToInternet = connected);
            }

            // The activity must still be current and not finishing, so neither back press closed
            // the app.
            Assert.IsType<MainActivity>(global::Android.App.ActivityThread.Current);
            Assert.False(global::Android.App.ActivityThread.Current.IsFinishing);
        }

        /// <summary>
        /// Parses the numeric part of a measure result that starts with prefix and ends with a
        /// space and unit. For "Length: 1,113.2 m", the text is 17 chars and 17 − 8 − 2 − 1 = 6 is
        /// wrong; rather the substring starts at 8 with length 17 − 8 − 1 − 1 = 7, giving
        /// "1,113.2".
        /// </summary>
        static double Result(string prefix, string unit)
        {
            string text = AppHost.OnMain(() => ApplicationManager.MeasureTool.MeasureResult);
            Assert.StartsWith(prefix, text);
            Assert.EndsWith(" " + unit, text);
            // The same text must also appear on screen, not only in the tool's property.
            Assert.Contains(text, AppHost.Show());
            // NumberStyles.Number with the current culture accepts that culture's group separator,
            // as in "1,113.2".
            return double.Parse(text.Substring(prefix.Length, text.Length - prefix.Length - unit.Length - 1), NumberStyles.Number, CultureInfo.CurrentCulture);
        }

        /// <summary>A tap on the map at an offset, in device-independent pixels, from its centre.</summary>
        internal static void TapFromCentre((int X, int Y) offset)
        {
            // The centre is taken from the visible extent and converted to screen coordinates, so
            // offsets are measured from the map's centre.
            var centre = AppHost.OnMain(() => ApplicationManager.MainMapView.LocationToScreen(ApplicationManager.MainMapView.VisibleArea.Extent.GetCenter()));
            // Invariant formatting keeps "." as the decimal separator in the command, whatever the
            // device culture.
            AppHost.Do(FormattableString.Invariant($"maptap {centre.X + offset.X} {centre.Y + offset.Y}"));
        }

        /// <summary>
        /// Checks that the visible extent's centre matches the point to three decimals in map
        /// units.
        /// </summary>
        static void AssertShows(MapPoint center)
        {
            AppHost.OnMain(() =>
            {
                var shown = ApplicationManager.MainMapView.VisibleArea.Extent.GetCenter();
                Assert.Equal(center.X, shown.X, 3);
                Assert.Equal(center.Y, shown.Y, 3);
            });
        }

        /// <summary>Does something that moves the map, and waits until the map view reports the navigation done.</summary>
        internal static void Navigate(Action move)
        {
            // Counts NavigationCompleted events. Only "at least one" matters, since a move may
            // raise more than one.
            int completed = 0;
            // Interlocked here and Volatile.Read below keep the count correct however the event is
            // raised relative to the polling thread.
            EventHandler done = (s, e) => Interlocked.Increment(ref completed);
            // The handler is subscribed before the move runs, so a quick completion cannot be
            // missed.
            AppHost.OnMain(() => ApplicationManager.MainMapView.NavigationCompleted += done);
            try
            {
                AppHost.OnMain(move);
                AppHost.Until(() => Volatile.Read(ref completed) > 0);
            }
            finally
            {
                // Unsubscribing keeps handlers from piling up on the shared view across calls.
                AppHost.OnMain(() => ApplicationManager.MainMapView.NavigationCompleted -= done);
            }
        }

        /// <summary>
        /// A geodatabase of poles (a point table in Web Mercator; each pole's asset id is the number
        /// in its pole id) in the app's data folder, its layer added to the map as the Add Data tool
        /// adds a local operational layer.
        /// </summary>
        internal static FeatureLayer AddPolesLayer(params (string Id, int Height, MapPoint Location)[] poles)
        {
            string prefix = "MapToolsPoles";
            // A GUID in the name makes each call a new file; the prefix plus GUID also becomes the
            // GdbPrefix below.
            string file = prefix + Guid.NewGuid().ToString("N") + ".geodatabase";
            string path = Path.Combine(AppHost.OnMain(() => EFUtils.GetAppDirectory("Data")), file);
            // The runtime creates an empty geodatabase, and the connection below then adds the
            // Poles table to it with plain SQL.
            Esri.ArcGISRuntime.Data.Geodatabase.CreateFile(path);
            // Pooling=False lets disposing the connection close the SQLite file before the runtime
            // opens it again.
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                // Binds the values as $p0, $p1, … in order, and turns null into DBNull so SQLite
                // receives NULL.
                void Run(string sql, params object[] values)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        for (int i = 0; i < values.Length; i++)
                            command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                }
                Run("CREATE TABLE Poles (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, POLE_ID TEXT, ASSET_ID INTEGER, HEIGHT INTEGER, SHAPE BLOB)");
                // Registers Poles in the gdb_tables catalogue as a point table. 3857 is the Web
                // Mercator code that matches the pole locations.
                Run("INSERT INTO gdb_tables VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, NULL, NULL, NULL, $p7, 0)", "Poles", 0, "Poles", "Poles", "Point", 3857, "OBJECTID", "POLE_ID");
                // The aliases given here are the names the identify tests read as attribute keys,
                // such as "Pole ID" and "Height".
                foreach (var (name, alias, type) in new[] { ("OBJECTID", "OBJECTID", "OID"), ("POLE_ID", "Pole ID", "Text"), ("ASSET_ID", "Asset ID", "Int32"), ("HEIGHT", "Height", "Int32"), ("SHAPE", "Shape", "Geometry") })
                    Run("INSERT INTO gdb_fields VALUES ($p0, $p1, $p2, $p3, 0, 1, NULL)", "Poles", name, alias, type);
            }

            AppHost.OnMainAsync(async () =>
            {
                var geodatabase = await Esri.ArcGISRuntime.Data.Geodatabase.OpenAsync(path);
                var table = geodatabase.GeodatabaseFeatureTables.Single();
                await table.LoadAsync();
                foreach (var (id, height, location) in poles)
                {
                    var feature = table.CreateFeature();
                    feature.SetAttributeValue("POLE_ID", id);
                    // The asset id is the pole id after its two-character prefix: "P-100" gives
                    // 100. A pole id not in that form makes int.Parse throw.
                    feature.SetAttributeValue("ASSET_ID", int.Parse(id.Substring(2)));
                    feature.SetAttributeValue("HEIGHT", height);
                    feature.Geometry = location;
                    await table.AddFeatureAsync(feature);
                }
                // The geodatabase is closed before the Add Data tool opens the same file by its
                // prefix.
                geodatabase.Close();

                var service = new CyroRex.Models.MapService
                {
                    Label = "Test Poles",
                    ServiceType = "FeatureLayer",
                    IsLocal = true,
                    Visible = true,
                    Alpha = 1,
                    DataDirectory = "Data",
                    GdbPrefix = Path.GetFileNameWithoutExtension(file),
                    LocalLayerNames = new List<string> { "Poles" },
                    MapServiceDataSources = new List<CyroRex.Models.MapServiceDataSource>()
                };
                // The layer is added through the same Add Data path the app uses for local
                // operational layers.
                await ApplicationManager.AddDataTool.AddLayerToMap(service, EFEnums.LayerLoadType.MapServiceLayer);
            });
            // The new layer is found by its geodatabase path; Single throws if it is missing or
            // present twice.
            return AppHost.OnMain(() => ApplicationManager.MainMap.OperationalLayers.OfType<FeatureLayer>()
                .Single(l => ((Esri.ArcGISRuntime.Data.GeodatabaseFeatureTable)l.FeatureTable).Geodatabase.Path == path));
        }

        static void RemoveLayer(Layer layer)
        {
            AppHost.OnMain(() =>
            {
                ApplicationManager.MainMap.OperationalLayers.Remove(layer);
                // Removes the identify entries derived from this layer along with the layer
                // itself.
                ApplicationManager.IdentifiableLayers.RemoveAll(l => l.ParentLayerName == layer.Name);
            });
        }

        /// <summary>Answers the alert that shows this message (and any alert shown before it) with a button.</summary>
        static void Answer(string message, string button = "Ok")
        {
            // True while any pending alert carries exactly this message.
            bool Shown() => PopupManager.Pending.OfType<AlertArguments>().Any(a => a.Message == message);
            AppHost.Until(Shown);
            // Pending popups are answered from the first onward, so alerts queued before the
            // wanted one are answered too, until it is gone.
            while (AppHost.OnMain(Shown))
            {
                var first = AppHost.OnMain(() => PopupManager.Pending.First());
                AppHost.Do("answer " + button);
                // The loop waits for the answered popup to leave the queue, so the same one is not
                // answered twice.
                AppHost.Until(() => !PopupManager.Pending.Contains(first));
            }
        }

        /// <summary>A tile package (a zip archive of tiles) in the app's basemap folder.</summary>
        static string TilePackage(string name)
        {
            string path = Path.Combine(AppHost.OnMain(() => EFUtils.GetAppDirectory("Basemap")), name);
            // File.Delete does nothing if the file is absent. Clearing an old package is needed
            // because ZipArchiveMode.Create will not open an existing file.
            File.Delete(path);
            using (var package = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(package.CreateEntry("conf.xml").Open()))
                writer.Write("<CacheInfo />");
            return path;
        }

        /// <summary>The file of the tile layer under the map, once it is the only base layer.</summary>
        static string BaseTiles()
        {
            var layers = ApplicationManager.MainMap.Basemap.BaseLayers;
            // Uri.LocalPath turns the layer's source into a file path, comparable with the path
            // TilePackage returned.
            return layers.Count == 1 && layers[0] is ArcGISTiledLayer tiles ? tiles.Source.LocalPath : null;
        }

        static void RestoreBaseLayers(List<Layer> layers)
        {
            AppHost.OnMain(() =>
            {
                // The list is cleared and the saved layer objects re-added in their old order.
                ApplicationManager.MainMap.Basemap.BaseLayers.Clear();
                foreach (var layer in layers)
                    ApplicationManager.MainMap.Basemap.BaseLayers.Add(layer);
            });
        }

        static void DeleteBookmark(string name)
        {
            AppHost.Do("tap Bookmarks");
            // Single requires exactly one bookmark with that name.
            int id = AppHost.OnMain(() => ApplicationManager.BookmarksTool.Bookmarks.Single(b => b.BookmarkName == name).Id);
            // The delete command runs directly with the bookmark's id, and the confirmation alert
            // is answered Yes.
            AppHost.OnMain(() => ApplicationManager.BookmarksTool.BookmarkDeleteCommand.Execute(id));
            Answer("Are you sure you want to delete the bookmark?", "Yes");
            // The wait finishes once no bookmark with that id remains in the tool's list.
            AppHost.Until(() => ApplicationManager.BookmarksTool.Bookmarks.All(b => b.Id != id));
        }

        /// <summary>Taps the map at an offset from its centre, and hands back the links the device was asked to open.</summary>
        static List<string> LinksSentByTapping((int X, int Y) offset)
        {
            var links = new List<string>();
            // The list is locked because intents may be reported from another thread; null intent
            // data is stored as null.
            EventHandler<global::Android.Content.Intent> sent = (s, intent) => { lock (links) links.Add(intent.Data?.ToString()); };
            // Only intents sent before TapFromCentre returns are collected, because the handler is
            // removed right after.
            global::Android.App.ActivityThread.IntentSent += sent;
            try
            {
                TapFromCentre(offset);
            }
            finally
            {
                global::Android.App.ActivityThread.IntentSent -= sent;
            }
            // A copy is returned under the lock, so the caller never shares the list with a late
            // handler.
            lock (links)
                return links.ToList();
        }

        /// <summary>Taps the GPS button until the GPS is off again.</summary>
        internal static void StopGps()
        {
            // GPSToolTaps is non-zero while the GPS is on. At most three taps step through the
            // Recenter, Navigation and off cycle.
            for (int i = 0; i < 3 && AppHost.OnMain(() => ApplicationManager.MainMapPage.GPSToolTaps) != 0; i++)
                AppHost.Do("tap GPS");
            // The display turns off asynchronously, so the method waits for it.
            AppHost.Until(() => !ApplicationManager.MainMapView.LocationDisplay.IsEnabled);
        }

        static CyroRex.ViewModels.LogViewModel OpenLogWindow()
        {
            AppHost.Do("tap Administrative Tools");
            AppHost.Do("tap View Log");
            // The log window is pushed as a modal page, so the method waits for it to be on top
            // before reading its binding context.
            AppHost.Until(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is CyroRex.Views.LogWindow);
            // The view model is cast from the top modal page's BindingContext; the cast throws if
            // that page is bound to anything else.
            return AppHost.OnMain(() => (CyroRex.ViewModels.LogViewModel)Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Last().BindingContext);
        }

        // Identify on Area 1's data

        [Fact]
        public void IdentifyingAnArea1PoleOpensItsDrawingAndListsItsInspections()
        {
            var identify = AppHost.OnMain(() => ApplicationManager.IdentifyTool);
            DataToolsTests.WithArea1Layers("Test Assets", "TestAssetsArea1.geodatabase", () =>
            {
                Navigate(() => EFUtils.SetMapViewpoint(new MapPoint(-10479980, 3520000, SpatialReferences.WebMercator), 2000, 0.5));
                // "Test Assets" is listed for identify only during the test and removed in the
                // finally block.
                AppHost.OnMain(() => ConfigManager.IdentifyToolSettings.IdentifyLayers.Add("Test Assets"));
                AppHost.Do("tap Identify");
                try
                {
                    WaitForMapLayout();
                    TapFromCentre((0, 0));
                    // The test waits for the pole at the tapped point to become the selected item.
                    AppHost.Until(() => identify.SelectedIdentifyItem?.ItemLabel == "P-1002");
                    // Tapping the hyperlink must send exactly one intent, with a PDF type.
                    Assert.Equal("application/pdf", Assert.Single(DataToolsTests.IntentsSent("tap Hyperlink")).Type);

                    // Following related records from the pole, then from its inspections table,
                    // lists the inspection records.
                    AppHost.Do("tap P-1002 > Related");
                    AppHost.Do("tap Pole Inspections > Related");
                    AppHost.Until(() => identify.CurrentBindableIdentifyItem.Count == 2);
                    // The two inspections must be listed in this order.
                    Assert.Equal(new[] { "I-101", "I-102" }, AppHost.OnMain(() => identify.CurrentBindableIdentifyItem.Select(i => i.ItemLabel).ToArray()));
                }
                finally
                {
                    AppHost.OnMain(() => ConfigManager.IdentifyToolSettings.IdentifyLayers.Remove("Test Assets"));
                    AppHost.Do("tap Pan");
                }
            });
        }
    }
}
