/*
 * xUnit tests that drive the running app's data tools through AppHost text commands and then check
 * view models, map layers, graphics overlays, alerts, the toast label and files on disk. The tools
 * covered are portal selection, add data, asset search, address search with routing, download,
 * offline sync and geodatabase admin. Shared helpers build fixture geodatabases with SQLite and
 * the ArcGIS Runtime feature table (BuildPoles), put package, locator and routing files into the
 * app's folders, and answer pending alerts through PopupManager. Most tests open a tool, act
 * inside try, and in finally close it and undo their file and map changes, so later tests in the
 * same running app start from the configured state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Interfaces;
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

namespace CyroRex.Tests
{
    public class DataToolsTests
    {
        /// <summary>
        /// Label of the configured local geodatabase service. It is matched against
        /// MapService.Label in the add data tool, against Layer.Name on the map (ServiceLayers),
        /// and is also the text tapped in the add data list.
        /// </summary>
        const string AssetService = "Test Assets";
        /// <summary>
        /// Label of the configured mobile map package service. Its map layers are found by Layer.Id
        /// rather than Name (PackageLayers), and its IdentifiableLayers entries by ParentLayerName
        /// (RemovePackage).
        /// </summary>
        const string PackageService = "Lighting";

        // Portal selection and sign-in

        [Fact]
        public void PortalSelectionRejectsMissingEmptyAndMalformedSettingsUrls()
        {
            // Kept so the later Assert.Same can prove that none of the three rejected URLs
            // replaced the loaded settings object.
            var settings = AppHost.OnMain(() => ApplicationManager.AppSetts);
            try
            {
                // Takes the Log In button when it is shown, otherwise runs the page's login
                // command, then waits until the portal selection is the top modal.
                OpenPortalSelection();

                // Each bad URL is typed, submitted, and its alert answered before the next one is
                // typed. Answer blocks until a pending alert holds the given text, so the three
                // cases run strictly in turn.
                AppHost.Do("type PortalUrl " + "http://127.0.0.1:8380/NoSuchPortalSettings.xml");
                AppHost.Do("tap Continue");
                Answer("the server is not responding", "Ok");

                // Typing with nothing after the field name leaves the entry empty, which gives the
                // empty-URL alert rather than the unreachable-server one.
                AppHost.Do("type PortalUrl ");
                AppHost.Do("tap Continue");
                Answer("Please enter a URL.", "Ok");

                AppHost.Do("type PortalUrl not a url");
                AppHost.Do("tap Continue");
                Answer("Check that the spelling is correct", "Ok");

                // After all three rejections, the portal selection is still the top modal, the
                // settings object is unchanged, and no portal settings file has been written.
                AppHost.OnMain(() =>
                {
                    Assert.True(TopModalShowsPortalSelection());
                    Assert.Same(settings, ApplicationManager.AppSetts);
                    Assert.False(File.Exists(PortalSettingsFile()));
                });
            }
            finally
            {
                // Cancels from finally, so a failed assertion does not leave the modal open for
                // the next test.
                ClosePortalSelection();
            }
        }

        // Add data tool

        [Fact]
        public async Task ConfiguredLocalGeodatabaseLayerIsOnTheMapAndItsVisibilityToggles()
        {
            // Makes sure the three-pole geodatabase exists and that its layer is on the map before
            // the tool opens.
            await AssetLayer();

            AppHost.Do("tap Add Data");
            try
            {
                // Single throws when the label is missing or configured twice, so this also pins
                // that exactly one such service exists.
                var service = AppHost.OnMain(() => ApplicationManager.AddDataTool.OperationalLayers.Single(ms => ms.Label == AssetService));
                var layer = (FeatureLayer)AppHost.OnMain(() => ServiceLayers().Single());
                Assert.Equal("TA_PolesPoles", layer.Id);
                // The three features are the P-101, P-102 and Q-201 poles that AssetLayer writes.
                Assert.Equal(3, layer.FeatureTable.NumberOfFeatures);
                Assert.True(layer.IsVisible);

                // The list fills after the tool opens, so the test polls the screen dump for the
                // quoted label before tapping it.
                AppHost.Until(() => AppHost.Show().Contains("\"" + AssetService + "\""));
                // One tap turns off both the model's Visible flag and the map layer's IsVisible.
                // The second tap turns both back on, leaving the layer visible for later tests.
                AppHost.Do("tap " + AssetService);
                Assert.False(service.Visible);
                Assert.False(layer.IsVisible);

                AppHost.Do("tap " + AssetService);
                Assert.True(service.Visible);
                Assert.True(layer.IsVisible);
            }
            finally
            {
                // Empties the current tool and closes the tool panel. This runs whether or not the
                // assertions passed.
                CloseTool();
            }
        }

        [Fact]
        public void TurningOnAServiceWithoutDataOnTheDeviceWarnsAndLeavesItOff()
        {
            // A service of the same shape as the asset service, except that no geodatabase named
            // with its prefix is on the device.
            AppHost.LoadConfig();
            // A service of the Test Assets kind whose geodatabase no package supplies.
            var service = new MapService { Label = "Missing Assets", ServiceType = "LocalFeature", GdbPrefix = "MissingAssets", MapLayerPrefix = "MA_", Alpha = 1, DataDirectory = "Data", IsLocal = true,
                LocalLayerNames = new List<string> { "Poles" }, MapServiceDataSources = new List<MapServiceDataSource>() };
            AppHost.OnMain(() =>
            {
                // Subscribed as the tool subscribes the configuration's services when they load.
                var changed = typeof(AddDataToolViewModel).GetMethod("MapService_PropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // Calls the tool's private handler by reflection, with the tool as the instance.
                // Setting Visible on this service then runs the same code path as on a configured
                // one.
                service.PropertyChanged += (sender, e) => changed.Invoke(ApplicationManager.AddDataTool, new[] { sender, e });
                // Adding the service to OperationalLayers is what makes it appear as a row in the
                // add data list.
                ApplicationManager.AddDataTool.OperationalLayers.Add(service);
            });

            AppHost.Do("tap Add Data");
            try
            {
                AppHost.Until(() => AppHost.Show().Contains("\"Missing Assets\""));
                AppHost.Do("tap Missing Assets");

                // When the service is turned on, its data files are looked up. Because none exist,
                // the warning alert appears, and it must be answered before Visible goes back to
                // false.
                Answer("No files for operational layer Missing Assets exist on device ...", "Ok");
                // Polled rather than asserted, because Visible is reset only after the alert has
                // been dismissed.
                AppHost.Until(() => !service.Visible);
                // No map layer carries the service's name, so nothing was added for it.
                Assert.Empty(AppHost.OnMain(() => ApplicationManager.MainMap.OperationalLayers.Where(l => l.Name == "Missing Assets").ToList()));
            }
            finally
            {
                // Removes the extra service so that later tests see only the configured services
                // in the add data list.
                AppHost.OnMain(() => ApplicationManager.AddDataTool.OperationalLayers.Remove(service));
                CloseTool();
            }
        }

        [Fact]
        public void MobileMapPackageLayersAreOnTheMapAndInTheAddDataListTurnOffAndOnAndIdentifyFindsThem()
        {
            // Copies the real package from the test portal folder onto the device's package path,
            // overwriting any earlier copy, then loads the service's layers.
            var service = AddPackageLayers(path => File.Copy(Path.Combine(AppContext.BaseDirectory, "portal", "Lighting.mmpk"), path, true));

            AppHost.Do("tap Add Data");
            try
            {
                // AddLayerToMap runs without being awaited, so the test polls until both package
                // layers are on the map.
                AppHost.Until(() => PackageLayers().Count == 2);
                var layers = AppHost.OnMain(PackageLayers);
                // On the map the layers are ordered Streetlights, then ServicePoints.
                Assert.Equal(new[] { "Streetlights", "ServicePoints" }, layers.Select(l => l.Name));

                AppHost.Until(() => AppHost.Show().Contains("\"" + PackageService + "\""));
                // Taps the '>' inside the Lighting row, after which the screen shows one check box
                // per sublayer.
                AppHost.Do("tap " + PackageService + " > >");
                // The pattern requires both check boxes to be checked and the ServicePoints row to
                // come before the Streetlights row, with no '=' anywhere between them. The list
                // therefore runs in the reverse of the map order.
                Assert.Matches("CheckBox \"checked\"\\s+Label \"ServicePoints\"[^=]*CheckBox \"checked\"\\s+Label \"Streetlights\"", AppHost.Show());
                // Unchecking Streetlights hides only layers[0], the Streetlights layer;
                // ServicePoints stays visible until the service itself is toggled.
                AppHost.Do("tap Streetlights > checked");
                Assert.False(layers[0].IsVisible);
                Assert.True(layers[1].IsVisible);
                AppHost.Do("tap Streetlights > unchecked");
                Assert.True(layers[0].IsVisible);

                // Back on the Maps list, tapping the service row hides every package layer at
                // once, and a second tap shows them all again.
                AppHost.Do("tap Maps");
                AppHost.Do("tap " + PackageService);
                Assert.All(layers, l => Assert.False(l.IsVisible));
                AppHost.Do("tap " + PackageService);
                Assert.All(layers, l => Assert.True(l.IsVisible));

                // Centres the map on a Web Mercator point at scale 2000. The centre tap from
                // Identify should then hit the package's SL-1 streetlight.
                MapToolsTests.Navigate(() => EFUtils.SetMapViewpoint(new MapPoint(-10479980, 3520000, SpatialReferences.WebMercator), 2000, 0.5));
                AppHost.Do("tap Identify");
                MapToolsTests.WaitForMapLayout();
                MapToolsTests.TapFromCentre((0, 0));
                // Identify fills FeatureAttributes when it finds something, so the test waits on
                // that count before reading the description.
                AppHost.Until(() => ApplicationManager.IdentifyTool.FeatureAttributes.Count > 0);
                Assert.Equal("Streetlights - SL-1", AppHost.OnMain(() => ApplicationManager.IdentifyTool.SelectedFeatureDescription));
            }
            finally
            {
                // Switches back to Pan before closing, so Identify is not left as the active map
                // tool.
                AppHost.Do("tap Pan");
                CloseTool();
                // Removes the package layers, their identifiable entries, the opened package and
                // its files, so the next package test starts with none of them.
                RemovePackage(service);
            }
        }

        [Fact]
        public void AnUnreadablePackageGivesItsServiceNoLayersAndIsOpenedAgainOnceReadable()
        {
            // The package path holds plain text that is not a zip archive, so opening the package
            // fails.
            var service = AddPackageLayers(path => File.WriteAllText(path, "not a zip"));

            AppHost.Do("tap Add Data");
            try
            {
                // A failed open leaves OpenedMMPK null.
                Assert.Null(AppHost.OnMain(() => service.OpenedMMPK));
                AppHost.Until(() => AppHost.Show().Contains("\"" + PackageService + "\""));
                AppHost.Do("tap " + PackageService + " > >");
                // With no opened package, the service's sublayer list and the map both have no
                // layers.
                Assert.Empty(AppHost.OnMain(() => ApplicationManager.AddDataTool.Layers));
                Assert.Empty(AppHost.OnMain(PackageLayers));
                AppHost.Do("tap Maps");

                // Once a readable package replaces the bad file, calling AddLayerToMap again opens
                // it and adds both layers. The earlier failure is therefore not remembered as a
                // permanent state.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "portal", "Lighting.mmpk"), PackagePath(), true);
                AppHost.OnMainAsync(() => ApplicationManager.AddDataTool.AddLayerToMap(service, EFEnums.LayerLoadType.MapServiceLayer));
                AppHost.Until(() => PackageLayers().Count == 2);
            }
            finally
            {
                CloseTool();
                RemovePackage(service);
            }
        }

        // Asset search tool

        [Fact]
        public async Task AssetSearchFindsThePoleOnTheMapLayer()
        {
            await AssetLayer();
            // The view model comes from the single AssetSearchTool view in the tool panel grid.
            // Later polls read its state directly instead of parsing the screen.
            var tool = AppHost.OnMain(() => (AssetSearchToolViewModel)ToolView<AssetSearchTool>().BindingContext);

            AppHost.Do("tap Asset Search");
            try
            {
                // The POLE_ID entry belongs to the default Poles search, which CloseAssetSearch
                // restores after every asset search test.
                AppHost.Until(() => AppHost.Show().Contains("Entry [POLE_ID]"));
                AppHost.Do("type POLE_ID P-102");
                AppHost.Do("tap Search");

                AppHost.Until(() => tool.ShowAssetList);
                AppHost.OnMain(() =>
                {
                    // A single result is both listed and preselected, so its marker is drawn
                    // without a further tap.
                    var found = Assert.Single(tool.CurrentBindableSearchResultItem);
                    Assert.Equal("P-102", found.ItemLabel);
                    Assert.Equal("P-102", found.RealFeature.Attributes["POLE_ID"]);
                    Assert.Same(found, tool.SelectedSearchResultItem);
                });
                // The marker is at P-102's point (-10300100, 3700100), as BuildPoles wrote it,
                // compared to three decimal places.
                AppHost.Until(() => Overlay("AssetSearchToolGraphicsLayer").Graphics.Count == 1);
                var marked = AppHost.OnMain(() => (MapPoint)Overlay("AssetSearchToolGraphicsLayer").Graphics.Single().Geometry);
                Assert.Equal(-10300100, marked.X, 3);
                Assert.Equal(3700100, marked.Y, 3);
            }
            finally
            {
                CloseAssetSearch(tool);
            }
        }

        [Fact]
        public async Task AssetSearchJoinsUppercasePrefixAndSanitizedNumberConditions()
        {
            await AssetLayer();
            var tool = AppHost.OnMain(() => (AssetSearchToolViewModel)ToolView<AssetSearchTool>().BindingContext);

            AppHost.Do("tap Asset Search");
            try
            {
                AppHost.Until(() => AppHost.Show().Contains("Picker \"Poles\""));
                // Switches the picker, currently showing Poles, to the PolesByPrefix search. That
                // search adds a HEIGHT entry next to POLE_ID.
                AppHost.Do("pick Poles PolesByPrefix");
                AppHost.Until(() => AppHost.Show().Contains("Entry [HEIGHT]"));

                // Lowercase "p-1" still matches P-101 and P-102 but not Q-201, so the prefix
                // condition does not depend on letter case. Result order is not fixed, so the
                // labels are sorted before comparing.
                AppHost.Do("type POLE_ID p-1");
                AppHost.Do("tap Search");
                AppHost.Until(() => tool.ShowAssetList);
                Assert.Equal(new[] { "P-101", "P-102" }, AppHost.OnMain(() => tool.CurrentBindableSearchResultItem.Select(r => r.ItemLabel).OrderBy(l => l).ToArray()));

                AppHost.Do("tap Search");
                // With POLE_ID still "p-1" and HEIGHT "40 ft", only P-102 matches, because it has
                // height 40 and P-101 has 35. The number condition therefore keeps just the digits
                // of "40 ft", and it is joined with the prefix condition.
                AppHost.Do("type HEIGHT 40 ft");
                AppHost.Do("tap Search");
                AppHost.Until(() => tool.ShowAssetList && tool.CurrentBindableSearchResultItem.Count == 1);
                Assert.Equal("P-102", AppHost.OnMain(() => tool.CurrentBindableSearchResultItem.Single().ItemLabel));
            }
            finally
            {
                CloseAssetSearch(tool);
            }
        }

        [Fact]
        public async Task AssetSearchReportsNoMatchAndALayerMissingFromTheMap()
        {
            await AssetLayer();
            var tool = AppHost.OnMain(() => (AssetSearchToolViewModel)ToolView<AssetSearchTool>().BindingContext);

            AppHost.Do("tap Asset Search");
            try
            {
                AppHost.Until(() => AppHost.Show().Contains("Entry [POLE_ID]"));
                AppHost.Do("type POLE_ID P-999");
                AppHost.Do("tap Search");
                // A search with no match only shows the toast; the result list stays hidden.
                AppHost.Until(() => Toast() == "No features returned from asset search ...");
                Assert.False(AppHost.OnMain(() => tool.ShowAssetList));

                // The Transformers search names a TRANSFORMER layer. No such layer is on the map
                // in this test, so the search shows an alert instead of querying.
                AppHost.Do("pick Poles Transformers");
                AppHost.Until(() => AppHost.Show().Contains("Entry [NAME]"));
                AppHost.Do("type NAME T-1");
                AppHost.Do("tap Search");
                Answer("Cannot find TRANSFORMER layer in the map", "Ok");
                Assert.False(AppHost.OnMain(() => tool.ShowAssetList));
            }
            finally
            {
                CloseAssetSearch(tool);
            }
        }

        [Fact]
        public async Task DirectionsToAFoundAssetListTheirStopsWithTheLegsLength()
        {
            await AssetLayer();
            // Writes the locator and street network files the route needs. The locator lists
            // addresses near the poles.
            AddressesAndStreets();
            var assets = AppHost.OnMain(() => (AssetSearchToolViewModel)ToolView<AssetSearchTool>().BindingContext);
            var addresses = AppHost.OnMain(() => (AddressSearchToolViewModel)ToolView<AddressSearchTool>().BindingContext);

            AppHost.Do("tap Asset Search");
            try
            {
                AppHost.Until(() => AppHost.Show().Contains("Entry [POLE_ID]"));
                AppHost.Do("type POLE_ID P-101");
                AppHost.Do("tap Search");
                AppHost.Until(() => assets.ShowAssetList);
                // Route takes the found pole as a stop, and answering "To" makes it the end of the
                // route.
                AppHost.Do("tap Route");
                Answer("Would you like to route to or from this location?", "To");

                AppHost.Until(() => addresses.PerformRouteSearch && ApplicationManager.MainMapPage.AddressSearchToolVisible);
                AppHost.OnMain(() =>
                {
                    // In route mode there are two stop items. The end stop is labelled with the
                    // layer name in brackets and lies at P-101's point (-10300000, 3700000) once
                    // projected to Web Mercator.
                    Assert.Equal(new[] { "Start:", "End:" }, addresses.AddressItems.Select(i => i.AddressLabel));
                    var end = addresses.AddressItems[1];
                    Assert.Equal("[Poles]", end.AddressText);
                    var stop = (MapPoint)GeometryEngine.Project(end.LocationPoint, SpatialReferences.WebMercator);
                    Assert.Equal(-10300000, stop.X, 3);
                    Assert.Equal(3700000, stop.Y, 3);
                });
                // The start address is typed only after the routing service and the location
                // service report ready; otherwise the search has nothing to solve with.
                AppHost.Until(() => EFLocationStallion.ELS_RoutingServiceStarted && EFLocationStallion.LocationInitialized());
                AppHost.Do("type AddressText 100 Main St");
                AppHost.Do("tap Search");

                // DirectionInfo may still be null while solving, hence the ?. in the wait.
                AppHost.Until(() => addresses.DirectionInfo?.Count > 0 && !addresses.IsBusy);
                AppHost.OnMain(() =>
                {
                    // The single leg's text shows 3.49 mi, while TotalRouteDistance holds 3.5, in
                    // the imperial units of the network file.
                    Assert.Equal(new[] { "Depart from 100 Main St, Alexandria, LA 71301", "Go straight 3.49 mi to stop 2", "Arrive at [Poles]" }, addresses.DirectionInfo.Select(d => d.ManeuverType));
                    Assert.Equal(3.5, addresses.TotalRouteDistance);
                    Assert.Equal("mi", addresses.DistanceUnits);
                });
                Assert.Contains("Label \"Go straight 3.49 mi to stop 2\"", AppHost.Show());
            }
            finally
            {
                // Route mode is switched off, so the next address search test opens on the plain
                // address tab.
                CloseAssetSearch(assets);
                AppHost.OnMain(() => addresses.PerformRouteSearch = false);
            }
        }

        // Address search tool

        [Fact]
        public void LatLongSearchMarksTheEnteredCoordinatesOnTheMap()
        {
            AppHost.LoadConfig();
            var tool = AppHost.OnMain(() => (AddressSearchToolViewModel)ToolView<AddressSearchTool>().BindingContext);

            AppHost.Do("tap Address Search");
            // On a device whose locale writes a decimal comma, the entries still keep the period.
            var culture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
            // de-DE writes decimals with a comma, so this checks that "29.95" typed with a period
            // is still read as 29.95. The previous culture is put back in finally.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                AppHost.Do("tap Lat/Long");
                AppHost.Do("type LatitudeText 29.95");
                AppHost.Do("type LongitudeText -90.07");
                AppHost.Do("tap Search");

                // The graphic marks the entered point in WGS84 (wkid 4326), with longitude as X
                // and latitude as Y. The candidate's address echoes both values.
                AppHost.Until(() => AddressOverlay().Graphics.Count == 1);
                AppHost.OnMain(() =>
                {
                    var candidate = Assert.Single(tool.LocatorCandidates);
                    Assert.Equal("Lat: 29.95, Long: -90.07", candidate.Address);
                    var marked = (MapPoint)AddressOverlay().Graphics.Single().Geometry;
                    Assert.Equal(-90.07, marked.X, 6);
                    Assert.Equal(29.95, marked.Y, 6);
                    Assert.Equal(4326, marked.SpatialReference.Wkid);
                });
            }
            finally
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
                CloseAddressSearch(tool);
            }
        }

        [Fact]
        public void LatLongEntryKeepsOnlyNumberCharactersAndRejectsOutOfRangeValues()
        {
            AppHost.LoadConfig();
            var tool = AppHost.OnMain(() => (AddressSearchToolViewModel)ToolView<AddressSearchTool>().BindingContext);

            AppHost.Do("tap Address Search");
            try
            {
                AppHost.Do("tap Lat/Long");
                AppHost.OnMain(() =>
                {
                    // Traced example: from " 1-2.3.4x " the spaces, the inner minus and the 'x'
                    // are dropped, and only the first period survives, giving "12.34".
                    tool.LatitudeText = " 1-2.3.4x ";
                    Assert.Equal("12.34", tool.LatitudeText);
                    // An empty longitude keeps the lat/long search command disabled.
                    tool.LongitudeText = "";
                    Assert.False(tool.LatLongSearchCommand.IsEnabled);

                    // Latitude -95 is outside ±90 but still enables the command. The range check
                    // happens only when the search runs, which shows the invalid-values toast and
                    // adds no candidate or graphic.
                    tool.LatitudeText = "-95";
                    tool.LongitudeText = "10";
                    Assert.True(tool.LatLongSearchCommand.IsEnabled);
                });
                AppHost.Do("tap Search");

                AppHost.Until(() => Toast() != null && Toast().StartsWith("Invalid lat/long values."));
                AppHost.OnMain(() =>
                {
                    Assert.Empty(tool.LocatorCandidates);
                    Assert.Empty(AddressOverlay().Graphics);
                });
            }
            finally
            {
                CloseAddressSearch(tool);
            }
        }

        [Fact]
        public void AddressSearchListsTheMatchingAddressesBestFirstAndMarksTheBest()
        {
            AppHost.LoadConfig();
            AddressesAndStreets();
            var tool = AppHost.OnMain(() => (AddressSearchToolViewModel)ToolView<AddressSearchTool>().BindingContext);

            AppHost.Do("tap Address Search");
            try
            {
                // Waits for the locator to be ready before searching, since a search typed earlier
                // has nothing to match against.
                AppHost.Until(EFLocationStallion.LocationInitialized);
                AppHost.Do("type AddressText 100 Main St");
                AppHost.Do("tap Search");

                AppHost.Until(() => AddressOverlay().Graphics.Count == 1);
                AppHost.OnMain(() =>
                {
                    // Candidates come best first: 100 Main St with score 50, then 200 Main St with
                    // 29. Only the best is marked, at the -92.55, 31.47 from its locator line.
                    Assert.Equal(new[] { ("100 Main St, Alexandria, LA 71301", 50), ("200 Main St, Alexandria, LA 71301", 29) }, tool.LocatorCandidates.Take(2).Select(c => (c.Address, c.Score)));
                    var marked = (MapPoint)GeometryEngine.Project(AddressOverlay().Graphics.Single().Geometry, SpatialReferences.Wgs84);
                    Assert.Equal(-92.55, marked.X, 6);
                    Assert.Equal(31.47, marked.Y, 6);
                });
                Assert.Contains("Label \"100 Main St, Alexandria, LA 71301\"", AppHost.Show());
            }
            finally
            {
                CloseAddressSearch(tool);
            }
        }

        [Fact]
        public void AddressSearchForATextMatchingNoAddressSaysSo()
        {
            AppHost.LoadConfig();
            AddressesAndStreets();
            var tool = AppHost.OnMain(() => (AddressSearchToolViewModel)ToolView<AddressSearchTool>().BindingContext);
            // Clears any earlier toast so the wait below can only match the message from this
            // search.
            ClearToast();

            AppHost.Do("tap Address Search");
            try
            {
                AppHost.Until(EFLocationStallion.LocationInitialized);
                AppHost.Do("type AddressText 9 Zebra Crossing");
                AppHost.Do("tap Search");

                // An address that matches nothing only raises the toast; it leaves no candidates
                // and no graphic.
                AppHost.Until(() => Toast() == "Unable to find location ...");
                AppHost.OnMain(() =>
                {
                    Assert.Empty(tool.LocatorCandidates);
                    Assert.Empty(AddressOverlay().Graphics);
                });
            }
            finally
            {
                CloseAddressSearch(tool);
            }
        }

        [Fact]
        public void AnUnreadableLocatorFileEndsInTheAppsErrorAndTheAddressSearchStaysOff()
        {
            AppHost.LoadConfig();
            // A fresh device folder; the Data folder is placed under it at the same relative path
            // it has under AppHost.DeviceFolder.
            string device = AppStartTests.NewDevice();
            string data = Path.Combine(device, Path.GetRelativePath(AppHost.DeviceFolder, DataDirectory()));
            Directory.CreateDirectory(data);
            // This locator file holds a single two-field line, not the six comma-separated fields
            // AddressesAndStreets writes, and the app fails to initialize it.
            File.WriteAllText(Path.Combine(data, "Addresses.loc"), "100 Main St, Alexandria\n");

            // Launches the app on the new device with a script: sign in as the first crew, answer
            // the start-up alerts, open Address Search, answer its alert, search, then dump the
            // screen.
            string screen = AppStartTests.Launch(device, null, AppStartTests.SignInCrew1.Concat(new[] { "answer Ok", "answer Ok", "answer Ok", "answer Ok", "answer Ok",
                "tap Address Search", "answer Ok", "type AddressText 100 Main St", "tap Search", "show" }).ToArray());
            // The error alert appears somewhere in the run's output.
            Assert.Contains("alert \"BrameNex Mobile: Error\": \"Error initializing locator service.", screen);
            // The final screen still shows the typed text, with no alert left open and no
            // Alexandria candidate listed.
            string searched = AppStartTests.LastScreen(screen);
            Assert.Contains("Entry [AddressText] \"100 Main St\"", searched);
            Assert.DoesNotContain("alert", searched);
            Assert.DoesNotContain("Alexandria", searched);
        }

        // Download tool

        [Fact]
        public void DownloadToolSkipsAPackageTheServerDoesNotHold()
        {
            AppHost.LoadConfig();
            var tool = AppHost.OnMain(() => (DownloadToolViewModel)ToolView<DownloadTool>().BindingContext);
            // Files already in Download are recorded, so the assertion below looks only at files
            // this attempt might add.
            string download = AppHost.OnMain(() => EFUtils.GetAppDirectory("Download"));
            var downloadFilesBefore = Directory.GetFiles(download);
            // Resolves every file that Area 1 lists to its copy in the test portal folder, which
            // is where the app downloads from.
            var served = AppHost.OnMain(() => ConfigManager.DownloadToolSettings.DataDownloadPackages.Single(p => p.PackageName == "Area 1").DataDownloadFiles)
                .Select(f => Path.Combine(AppContext.BaseDirectory, "portal", f.FileToDownload)).ToList();
            // Renaming the files hides them from the server for this test; finally renames them
            // back.
            served.ForEach(f => File.Move(f, f + ".withheld"));

            AppHost.Do("tap Download");
            try
            {
                // The first-use message holds back the tool's status updates, so it is answered
                // before anything is downloaded.
                AnswerFirstUseMessage();
                ClearToast();
                AppHost.OnMain(() => tool.DownloadPackageCommand.Execute("Area 1"));

                AppHost.Until(() => Toast() == "No new files to download for Area 1 ...");
                // Nothing new lands in Download, and the package stays enabled, idle and "Not
                // downloaded".
                Assert.Empty(Directory.GetFiles(download).Except(downloadFilesBefore));
                AppHost.OnMain(() =>
                {
                    Assert.False(Package(tool).Downloading);
                    Assert.True(Package(tool).DownloadEnabled);
                    Assert.Equal("Not downloaded", Package(tool).Status);
                });
            }
            finally
            {
                CloseTool();
                served.ForEach(f => File.Move(f + ".withheld", f));
            }
        }

        /// <summary>
        /// The download tool's message on its first use, which holds back its status updates until
        /// answered; it shows once, after the configuration loads.
        /// </summary>
        static void AnswerFirstUseMessage()
        {
            // Finds the pending first-use alert, answers it with true, and reports whether one was
            // found.
            bool Answered() => AppHost.OnMain(() =>
            {
                var alert = PopupManager.Pending.OfType<AlertArguments>().FirstOrDefault(a => a.Message.StartsWith("This appears to be your first time using BrameNex."));
                alert?.SetResult(true);
                return alert != null;
            });
            // Polls every 100 ms for up to three seconds. Because the message shows only once,
            // later calls find none and simply return when the time runs out.
            for (var deadline = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < deadline && !Answered();)
                System.Threading.Thread.Sleep(100);
        }

        static void ClearToast()
        {
            // Nulls the toast label's text so that a later Toast() comparison sees only messages
            // shown after this point.
            AppHost.OnMain(() => ApplicationManager.Parent.FindByName<Label>("lblToastMessage").Text = null);
        }

        // Offline sync and geodatabase admin

        [Fact]
        public async Task SyncOfAGeodatabaseTheServiceDidNotMakeEndsInTheAppsErrorMessagesAndKeepsItsData()
        {
            AppHost.LoadConfig();
            // Offline settings borrowing the markup tool's environment paths, pointing at a new
            // geodatabase in the Data folder.
            var settings = AppHost.OnMain(() => new Models.Base.OfflineGeodatabaseSettings
            {
                EnvironmentPaths = ConfigManager.MapMarkupToolSettings.EnvironmentPaths,
                DataDirectory = "Data",
                GdbName = "SyncedPoles.geodatabase"
            });
            string path = Path.Combine(AppHost.OnMain(() => EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory("Data"))), settings.GdbName);
            // The geodatabase is built locally with one pole, S-1, so the service holds no replica
            // for it to sync against.
            await BuildPoles(path, ("S-1", 30, -10450000, 3550000));
            var tool = AppHost.OnMain(() => new SyncedTool());
            try
            {
                // Starts the sync on the tool and keeps its task. The two failure alerts must be
                // answered in this order before the task can finish.
                var sync = AppHost.OnMain(() => tool.SyncOrCreateDatabaseIfNotExistsAsync(settings));

                Answer("Error syncing offline database.  Please ensure your internet connection is active.", "Ok");
                Answer("Unable to sync offline database.  Please ensure your internet connection is active.", "Ok");
                // The task ends within 30 seconds, the tool is no longer busy, and the local file
                // still holds its single feature.
                Assert.True(sync.Wait(30000));
                Assert.False(tool.IsBusy);
                var geodatabase = await Geodatabase.OpenAsync(path);
                Assert.Equal(1, geodatabase.GeodatabaseFeatureTable("Poles").NumberOfFeatures);
                geodatabase.Close();
            }
            finally
            {
                // Disposes the tool and deletes the test geodatabase, even if an assertion failed.
                AppHost.OnMain(() => tool.Dispose());
                File.Delete(path);
            }
        }

        /// <summary>A tool keeping an offline geodatabase, as the map markup and work management tools do.</summary>
        sealed class SyncedTool : OfflineToolViewModel
        {
            /// <summary>
            /// Passes "Test Poles" to the base constructor; every override below does nothing or
            /// returns a completed task.
            /// </summary>
            public SyncedTool() : base("Test Poles") { }

            /// <summary>
            /// Returns false without touching the geodatabase, so only the base class's sync path
            /// does any work.
            /// </summary>
            protected override Task<bool> ProcessRetrievedGeodatabaseAsync(Geodatabase geodatabase, EFGenerateGeodatabaseJob generateGeodatabaseJob) => Task.FromResult(false);

            protected override Task SyncOfflineDB() => Task.CompletedTask;

            /// <summary>
            /// Empty handlers keep configuration and tool-change events from changing this instance
            /// while the test runs.
            /// </summary>
            public override void EFEventManager_evConfigLoaded(object sender, EventArgs e) { }

            public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e) { }

            public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e) { }

            public override void SetTool() { }

            public override void UnsetTool() { }
        }

        [Fact]
        public async Task GeodatabaseAdminListsTheMarkupGeodatabaseAndMarksItForDeletion()
        {
            using (var markup = await AdminGeodatabase())
            {
                var admin = OpenGeodatabaseAdmin();
                try
                {
                    var listed = Assert.Single(admin.Geodatabases);
                    Assert.Equal("Map Markup", listed.Name);
                    Assert.Equal(markup.Path, listed.Filepath);

                    // Delete writes a ".delete" marker beside the file, sets the status to Delete,
                    // and offers Undo, while the file itself stays in place.
                    AppHost.Do("tap Delete");
                    Assert.True(File.Exists(markup.Path + ".delete"));
                    Assert.Equal(Models.GeodatabaseStatus.Delete, listed.Status);
                    Assert.Contains("Button \"Undo\"", AppHost.Show());
                }
                finally
                {
                    CloseGeodatabaseAdmin(admin);
                }
            }
        }

        [Fact]
        public async Task GeodatabaseAdminUndoAndADeclinedConfirmationKeepTheGeodatabase()
        {
            using (var markup = await AdminGeodatabase())
            {
                var admin = OpenGeodatabaseAdmin();
                try
                {
                    AppHost.Do("tap Delete");
                    // Undo removes the marker and sets the status back to OK.
                    AppHost.Do("tap Undo");
                    Assert.False(File.Exists(markup.Path + ".delete"));
                    Assert.Equal(Models.GeodatabaseStatus.OK, admin.Geodatabases.Single().Status);

                    AppHost.Do("tap Delete");
                    // Closing with a pending deletion asks for confirmation. Answering No keeps
                    // the file, clears the mark, and leaves the admin window on top.
                    AppHost.Do("tap Close");
                    Answer("Are you sure you want to delete the geodatabases?", "No");
                    AppHost.Until(() => admin.Geodatabases.Count == 1 && admin.Geodatabases[0].Status == Models.GeodatabaseStatus.OK);
                    Assert.False(File.Exists(markup.Path + ".delete"));
                    Assert.True(File.Exists(markup.Path));
                    Assert.IsType<GeodatabaseAdminWindow>(AppHost.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Last()));
                }
                finally
                {
                    CloseGeodatabaseAdmin(admin);
                }
            }
        }

        /// <summary>
        /// The map markup tool's geodatabase on the device, under a name of its own while the test
        /// runs; the configured name comes back and the file goes when it is disposed.
        /// </summary>
        sealed class MarkupGeodatabase : IDisposable
        {
            /// <summary>
            /// The GdbName the configuration had before the test renamed it; Dispose writes it
            /// back.
            /// </summary>
            readonly string configuredName;

            public MarkupGeodatabase(string path, string configuredName)
            {
                Path = path;
                this.configuredName = configuredName;
            }

            public string Path { get; }

            /// <summary>
            /// Puts back the configured name, then deletes the deletion marker and the file.
            /// File.Delete does not throw when a file is absent, so this works whether or not the
            /// test marked the file.
            /// </summary>
            public void Dispose()
            {
                AppHost.OnMain(() => ConfigManager.MapMarkupToolSettings.GdbName = configuredName);
                File.Delete(Path + ".delete");
                File.Delete(Path);
            }
        }

        static async Task<MarkupGeodatabase> AdminGeodatabase()
        {
            // The configured name is read before it is overwritten, so MarkupGeodatabase can
            // restore it.
            AppHost.LoadConfig();
            string configured = AppHost.OnMain(() => ConfigManager.MapMarkupToolSettings.GdbName);
            string path = AppHost.OnMain(() =>
            {
                // Renames the markup geodatabase so that the admin list shows this test file
                // rather than any real markup data.
                ConfigManager.MapMarkupToolSettings.GdbName = "AdminMarkup.geodatabase";
                return Path.Combine(EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory(ConfigManager.MapMarkupToolSettings.DataDirectory)), "AdminMarkup.geodatabase");
            });
            var markup = new MarkupGeodatabase(path, configured);
            // The file is built only after the markup tool's name points at it; the admin view
            // then finds it under that name.
            await BuildPoles(path, ("M-1", 30, -10450000, 3550000));
            return markup;
        }

        static GeodatabaseAdminViewModel OpenGeodatabaseAdmin()
        {
            // Opens the admin window from the administrative tools menu and waits until it is the
            // top modal.
            AppHost.Do("tap Administrative Tools");
            AppHost.Do("tap Geodatabase Admin");
            AppHost.Until(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is GeodatabaseAdminWindow);
            var admin = AppHost.OnMain(() => (GeodatabaseAdminViewModel)Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Last().BindingContext);
            // Selecting the Map Markup tool fills Geodatabases; the wait requires exactly the one
            // test file.
            AppHost.OnMain(() => admin.SelectedGeodatabaseAdminTool = admin.GeodatabaseAdminTools.Single(t => t.Label == "Map Markup"));
            AppHost.Until(() => admin.Geodatabases.Count == 1);
            return admin;
        }

        static void CloseGeodatabaseAdmin(GeodatabaseAdminViewModel admin)
        {
            AppHost.OnMain(() =>
            {
                // Undoes every listed mark first, so closing does not raise the deletion
                // confirmation. The list is copied with ToList before the commands run.
                foreach (var listed in admin.Geodatabases.ToList())
                    admin.UndoCommand.Execute(listed);
            });
            // Waits until the admin window is no longer the top modal before resetting the tool
            // panel.
            AppHost.Do("tap Close");
            AppHost.Until(() => !(Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is GeodatabaseAdminWindow));
            CloseTool();
        }

        static Models.DownloadPackageSettings Package(DownloadToolViewModel tool)
        {
            // Single throws unless the tool lists exactly one package named "Area 1".
            return tool.DownloadPackages.Single(p => p.PackageName == "Area 1");
        }

        static Esri.ArcGISRuntime.UI.GraphicsOverlay AddressOverlay()
        {
            return Overlay("AddressSearchToolGraphicsLayer");
        }

        static Esri.ArcGISRuntime.UI.GraphicsOverlay Overlay(string id)
        {
            // Single requires exactly one overlay with the id; a missing or duplicated overlay
            // fails the test at the lookup.
            return ApplicationManager.MainMapView.GraphicsOverlays.Single(o => o.Id == id);
        }

        static void CloseAddressSearch(AddressSearchToolViewModel tool)
        {
            AppHost.OnMain(() =>
            {
                // Clears the lat/long entries, returns to the address tab, and clears the address
                // search, which empties the candidates and the marker overlay for the next test.
                tool.ClearLatLongSearchCommand.Execute(null);
                tool.AddressTabTappedCommand.Execute(null);
                tool.ClearAddressSearchCommand.Execute(null);
            });
            CloseTool();
        }

        static string Toast()
        {
            // Null after ClearToast until the app shows a new message.
            return ApplicationManager.Parent.FindByName<Label>("lblToastMessage").Text;
        }

        static void CloseAssetSearch(AssetSearchToolViewModel tool)
        {
            AppHost.OnMain(() =>
            {
                // Returns to the search form, clears results and markers, then resets the picker
                // to the first search. Later tests rely on this, since they expect the Poles
                // search with its POLE_ID entry.
                tool.ViewSearchUICommand.Execute(null);
                tool.AssetSearchClearCommand.Execute(null);
                if (tool.AssetSearches?.Count > 0)
                    tool.CurrentAssetSearch = tool.AssetSearches[0];
            });
            CloseTool();
        }

        // Helpers

        internal static void OpenPortalSelection()
        {
            AppHost.OnMain(() =>
            {
                // The Log In button is tapped only when it is visible; otherwise the same action
                // runs through the page's command.
                if (ApplicationManager.MainMapPage.LogInToolButtonVisible)
                    AppHost.Do("tap Log In");
                else
                    ApplicationManager.MainMapPage.LogInCommand.Execute(null);
            });
            AppHost.Until(TopModalShowsPortalSelection);
        }

        internal static void ClosePortalSelection()
        {
            // Waits for the portal selection first, so Cancel is tapped on it and not on an alert
            // or other modal.
            AppHost.Until(TopModalShowsPortalSelection);
            AppHost.Do("tap Cancel");
            AppHost.Until(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count == 0);
        }

        internal static bool TopModalShowsPortalSelection()
        {
            var modals = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack;
            // True only when the top modal is a ContentPage whose content is the PortalSelection
            // view; any other modal, or none, gives false.
            return modals.Count > 0 && modals[modals.Count - 1] is ContentPage page && page.Content is PortalSelection;
        }

        internal static string PortalSettingsFile()
        {
            // The path comes from the IEFCloudFile dependency service, the same place the app
            // would save the portal settings.
            return DependencyService.Get<IEFCloudFile>().GetFilePathAndName("PortalSettingsFile.txt");
        }

        /// <summary>Waits for the alert whose message holds the text and answers it with the button.</summary>
        static void Answer(string messagePart, string button)
        {
            // Matches on a substring of the message and skips alerts without one, so callers can
            // pass only part of a long message.
            AlertArguments Shown() => PopupManager.Pending.OfType<AlertArguments>().FirstOrDefault(a => a.Message != null && a.Message.Contains(messagePart));
            AppHost.Until(() => Shown() != null);
            AppHost.OnMain(() =>
            {
                var alert = Shown();
                // The result is true when the given button is the alert's accept button and false
                // otherwise. So "Ok" or "To" accepts when that is the accept text, and "No"
                // declines.
                alert.SetResult(button == alert.Accept);
            });
        }

        static T ToolView<T>() where T : View
        {
            // The tool views live in ToolPanelGrid; Single requires exactly one view of the type.
            return ApplicationManager.Parent.FindByName<Grid>("ToolPanelGrid").Children.OfType<T>().Single();
        }

        static void CloseTool()
        {
            AppHost.OnMain(() =>
            {
                // Switches to the empty tool and closes the panel, so no tool stays active into
                // the next test.
                EFEventManager.EFToolChanged(null, EFEnums.EFTools.EmptyTool);
                ApplicationManager.Parent.SetToolPanelState(EFEnums.ToolPanelState.Close);
            });
        }

        static string DataDirectory()
        {
            return AppHost.OnMain(() => EFUtils.GetAppDirectory("Data"));
        }

        /// <summary>
        /// The configured locator (Data/Addresses.loc, addresses near the poles) and routing file
        /// (Data/Streets.network with its Streets network in imperial units) are on the device.
        /// </summary>
        static void AddressesAndStreets()
        {
            // Each line holds address, city, state, ZIP, longitude and latitude. For example, 100
            // Main St sits at X -92.55, Y 31.47, where the address test expects the marker.
            File.WriteAllLines(Path.Combine(DataDirectory(), "Addresses.loc"), new[] { "100 Main St,Alexandria,LA,71301,-92.55,31.47", "200 Main St,Alexandria,LA,71301,-92.56,31.47", "5 Oak Ave,Pineville,LA,71360,-92.43,31.32" });
            // The network is written with imperial units, which is why route lengths appear in
            // miles.
            File.WriteAllText(Path.Combine(DataDirectory(), "Streets.network"), "Streets,Imperial\n");
        }

        static string PackagePath()
        {
            // Creates the package folder if needed, so File.Copy and File.WriteAllText have
            // somewhere to write.
            string folder = AppHost.OnMain(EFUtils.GetMMPKDirectory);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "Lighting.mmpk");
        }

        /// <summary>
        /// Puts the package file of the configured Lighting service on the device (where the
        /// download tool installs it) and adds the service's layers as the add data tool adds them.
        /// </summary>
        static CyroRex.Models.MapService AddPackageLayers(Action<string> writePackage)
        {
            AppHost.LoadConfig();
            // Waits for the initial load to finish, so the configured Lighting service exists when
            // it is looked up below.
            AppHost.Until(() => !ApplicationManager.AddDataTool.m_InitialLoad);
            writePackage(PackagePath());
            var service = AppHost.OnMain(() => ApplicationManager.AddDataTool.OperationalLayers.Single(ms => ms.Label == PackageService));
            // Started and not awaited; callers poll the map or the tool state afterwards.
            AppHost.OnMainAsync(() => ApplicationManager.AddDataTool.AddLayerToMap(service, EFEnums.LayerLoadType.MapServiceLayer));
            return service;
        }

        /// <summary>Takes the package's layers off the map, forgets the opened package and removes its files from the device.</summary>
        static void RemovePackage(CyroRex.Models.MapService service)
        {
            AppHost.OnMain(() =>
            {
                // Takes off the map every layer whose Id is the package label, and drops the
                // identifiable layers whose ParentLayerName matches it.
                PackageLayers().ForEach(l => ApplicationManager.MainMap.OperationalLayers.Remove(l));
                ApplicationManager.IdentifiableLayers.RemoveAll(l => l.ParentLayerName == PackageService);
                service.OpenedMMPK = null;
            });
            File.Delete(PackagePath());
            // A ".d" folder beside the package is removed with its contents when present.
            if (Directory.Exists(PackagePath() + ".d"))
                Directory.Delete(PackagePath() + ".d", true);
        }

        static System.Collections.Generic.List<Layer> PackageLayers()
        {
            // Package layers are matched by Id, whereas ServiceLayers matches Name; the two
            // helpers are not interchangeable.
            return ApplicationManager.MainMap.OperationalLayers.Where(l => l.Id == PackageService).ToList();
        }

        static System.Collections.Generic.List<Layer> ServiceLayers()
        {
            return ApplicationManager.MainMap.OperationalLayers.Where(l => l.Name == AssetService).ToList();
        }

        /// <summary>
        /// The configured local geodatabase (Data/TestAssetsPoles.geodatabase with its Poles
        /// table) is on the device before the configuration loads; when the configuration had
        /// loaded before, its layer is added as the add data tool adds a service's layers.
        /// </summary>
        static async Task AssetLayer()
        {
            // The geodatabase is created only when absent, so tests share one file. It is written
            // before LoadConfig, so a first configuration load finds it.
            string data = Path.Combine(AppHost.OnMain(() => ApplicationManager.DocumentsDirectory), "Data");
            string path = Path.Combine(data, "TestAssetsPoles.geodatabase");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(data);
                // Poles P-101 (height 35), P-102 (40) and Q-201 (40), spaced 100 m apart
                // diagonally in Web Mercator.
                await BuildPoles(path, ("P-101", 35, -10300000, 3700000), ("P-102", 40, -10300100, 3700100), ("Q-201", 40, -10300200, 3700200));
            }
            AppHost.LoadConfig();
            AppHost.Until(() => !ApplicationManager.AddDataTool.m_InitialLoad);
            // The layer is added only when no map layer already has the service's name, so
            // repeated calls do not stack duplicates.
            if (AppHost.OnMain(() => ServiceLayers().Count) == 0)
                AppHost.OnMainAsync(() => ApplicationManager.AddDataTool.AddLayerToMap(ApplicationManager.AddDataTool.OperationalLayers.Single(ms => ms.Label == AssetService), EFEnums.LayerLoadType.MapServiceLayer));
        }

        /// <summary>
        /// A geodatabase as the runtime keeps it: its metadata tables and a Poles point table in Web
        /// Mercator, with the poles added through the runtime's feature table.
        /// </summary>
        static async Task BuildPoles(string path, params (string Id, int Height, double X, double Y)[] poles)
        {
            // Creates the file with Geodatabase.CreateFile, then writes the Poles table and its
            // gdb_tables and gdb_fields rows directly through SQLite.
            Geodatabase.CreateFile(path);
            // Pooling is off, so disposing the connection really closes the file before the
            // runtime opens it below.
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
            {
                connection.Open();
                Execute(connection,
                    "CREATE TABLE Poles (OBJECTID INTEGER PRIMARY KEY, GLOBALID TEXT, POLE_ID TEXT, ASSET_ID INTEGER, HEIGHT INTEGER, SHAPE BLOB);");
                // $p0 fills several columns with "Poles"; the spatial reference 3857 matches the
                // Web Mercator points added later.
                Execute(connection, "INSERT INTO gdb_tables VALUES ($p0, 0, $p0, $p0, 'Point', 3857, 'OBJECTID', 'GLOBALID', NULL, NULL, 'POLE_ID', 0)", "Poles");
                // One gdb_fields row for each of the six columns created above, with alias and
                // field type.
                foreach (var (name, alias, type) in new[] { ("OBJECTID", "Object ID", "OID"), ("GLOBALID", "Global ID", "GlobalID"), ("POLE_ID", "Pole ID", "Text"), ("ASSET_ID", "Asset ID", "Int32"), ("HEIGHT", "Height", "Int32"), ("SHAPE", "Shape", "Geometry") })
                    Execute(connection, "INSERT INTO gdb_fields VALUES ($p0, $p1, $p2, $p3, NULL, 1, NULL)", "Poles", name, alias, type);
            }
            var geodatabase = await Geodatabase.OpenAsync(path);
            try
            {
                var table = geodatabase.GeodatabaseFeatureTable("Poles");
                await table.LoadAsync();
                foreach (var pole in poles)
                {
                    var feature = table.CreateFeature();
                    feature.Attributes["POLE_ID"] = pole.Id;
                    // ASSET_ID is the digits after the two-character prefix: "P-101" gives 101 and
                    // "S-1" gives 1. An Id whose tail is not a number makes int.Parse throw.
                    feature.Attributes["ASSET_ID"] = int.Parse(pole.Id.Substring(2));
                    feature.Attributes["HEIGHT"] = pole.Height;
                    feature.Geometry = new MapPoint(pole.X, pole.Y, SpatialReferences.WebMercator);
                    await table.AddFeatureAsync(feature);
                }
            }
            finally
            {
                // Closing in finally releases the file even when adding a feature fails, so tests
                // can reopen or delete it.
                geodatabase.Close();
            }
        }

        /// <summary>
        /// Binds each value as $p0, $p1 and so on, in order. The text may hold several statements,
        /// as the Area 3 test passes in one call.
        /// </summary>
        static void Execute(SqliteConnection connection, string sql, params object[] values)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("$p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        // Area 1's drawings, inspections and network in the asset search; stops and the GPS location in the address search

        [Fact]
        public void AFoundPoleOpensItsDrawingWhileAPoleWithoutOneHasNoLink()
        {
            var tool = AppHost.OnMain(() => (AssetSearchToolViewModel)ToolView<AssetSearchTool>().BindingContext);
            // Swaps the asset service's layers for the Area 1 geodatabase copy, and restores them
            // after the body runs.
            WithArea1Layers(AssetService, "TestAssetsArea1.geodatabase", () =>
            {
                AppHost.Do("tap Asset Search");
                try
                {
                    FindAsset(tool, "POLE_ID", "P-1001");
                    // P-1001 has no drawing, so its Hyperlinks button is disabled; a new search
                    // then finds P-1002.
                    Assert.Contains("Button \"Hyperlinks\" disabled", AppHost.Show());
                    AppHost.Do("tap Search");
                    FindAsset(tool, "POLE_ID", "P-1002");

                    // Exactly one intent is sent when Hyperlinks is tapped. Its data is the
                    // drawing file, whose bytes match the portal's P-1002.pdf that WithArea1Layers
                    // copied into Drawings.
                    var opened = Assert.Single(IntentsSent("tap Hyperlinks"));
                    Assert.Equal("application/pdf", opened.Type);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "portal", "P-1002.pdf")), File.ReadAllBytes(opened.Data.ToString()));
                }
                finally
                {
                    CloseAssetSearch(tool);
                }
            });
        }

        [Fact]
        public void AFoundPoleGoesUpToItsServiceAndDownToItsInspections()
        {
            var tool = AppHost.OnMain(() => (AssetSearchToolViewModel)ToolView<AssetSearchTool>().BindingContext);
            // Reads the labels currently listed, in display order.
            string[] Listed() => AppHost.OnMain(() => tool.CurrentBindableSearchResultItem.Select(r => r.ItemLabel).ToArray());
            WithArea1Layers(AssetService, "TestAssetsArea1.geodatabase", () =>
            {
                AppHost.Do("tap Asset Search");
                try
                {
                    FindAsset(tool, "POLE_ID", "P-1002");
                    // "<" goes up from the pole to its service, and ">" goes down: from the
                    // service to the pole, then to its related Pole Inspections table.
                    AppHost.Do("tap P-1002 > <");
                    Assert.Equal(new[] { AssetService }, Listed());
                    AppHost.Do("tap Test Assets > >");
                    AppHost.Do("tap P-1002 > >");
                    Assert.Equal(new[] { "Pole Inspections" }, Listed());
                    AppHost.Do("tap Pole Inspections > >");

                    // Related rows load after the tap, so the test waits for both inspections. It
                    // then checks that one attribute is Condition "Good" and that the loading text
                    // has gone.
                    AppHost.Until(() => tool.CurrentBindableSearchResultItem.Count == 2);
                    Assert.Equal(new[] { "I-101", "I-102" }, Listed());
                    Assert.Contains(AppHost.OnMain(() => tool.FeatureAttributes.Cast<CyroRex.Models.FeatureAttribute>().ToList()), a => a.FieldName == "Condition" && (string)a.FieldValue == "Good");
                    Assert.DoesNotContain("Loading related items", AppHost.Show());
                }
                finally
                {
                    CloseAssetSearch(tool);
                }
            });
        }

        [Fact]
        public void TheTransformerSearchFindsATransformerOfTheElectricNetwork()
        {
            var tool = AppHost.OnMain(() => (AssetSearchToolViewModel)ToolView<AssetSearchTool>().BindingContext);
            WithArea1Layers("Electric Network", "ElectricNetwork.geodatabase", () =>
            {
                AppHost.Do("tap Asset Search");
                try
                {
                    AppHost.Until(() => AppHost.Show().Contains("Picker \"Poles\""));
                    AppHost.Do("pick Poles Transformers");
                    // The Transformers search finds T-1, whose sublabel names its layer,
                    // TRANSFORMER. Going up leads to the single Electric Network service.
                    FindAsset(tool, "NAME", "T-1");
                    Assert.Equal("TRANSFORMER", AppHost.OnMain(() => tool.SelectedSearchResultItem.ItemSublabel));
                    AppHost.Do("tap T-1 > <");
                    Assert.Equal("Electric Network", AppHost.OnMain(() => Assert.Single(tool.CurrentBindableSearchResultItem).ItemLabel));
                }
                finally
                {
                    CloseAssetSearch(tool);
                }
            });
        }

        [Fact]
        public void ARouteThroughAnAddedStopGoesToEachStopInTurn()
        {
            AppHost.LoadConfig();
            AddressesAndStreets();
            var tool = AppHost.OnMain(() => (AddressSearchToolViewModel)ToolView<AddressSearchTool>().BindingContext);

            AppHost.Do("tap Address Search");
            try
            {
                // Switches the address tool to route mode, then waits for routing and location to
                // be ready before typing.
                AppHost.Do("tap Route > Switch");
                AppHost.Until(() => EFLocationStallion.ELS_RoutingServiceStarted && EFLocationStallion.LocationInitialized());
                AppHost.Do("type Start: > AddressText 100 Main St");
                AppHost.Do("type End: > AddressText 5 Oak Ave");
                // Add Stop inserts a third item labelled "Stop 1:" between start and end; the wait
                // ensures it exists before text is typed into it.
                AppHost.Do("tap Add Stop");
                AppHost.Until(() => tool.AddressItems.Count == 3);
                AppHost.Do("type Stop 1: > AddressText 200 Main St");
                AppHost.Do("tap Search");

                AppHost.Until(() => tool.DirectionInfo?.Count > 0 && !tool.IsBusy);
                // The route visits the added stop first: 0.59 mi to 200 Main St, then 12.88 mi on
                // to 5 Oak Ave.
                Assert.Equal(new[] { "Depart from 100 Main St, Alexandria, LA 71301", "Go straight 0.59 mi to stop 2", "Stop (1) at 200 Main St, Alexandria, LA 71301",
                    "Go straight 12.88 mi to stop 3", "Arrive at 5 Oak Ave, Pineville, LA 71360" }, AppHost.OnMain(() => tool.DirectionInfo.Select(d => d.ManeuverType).ToArray()));
            }
            finally
            {
                CloseAddressSearch(tool);
                // Route mode is switched off, so the next address search test starts on the
                // address tab.
                AppHost.OnMain(() => tool.PerformRouteSearch = false);
            }
        }

        [Fact]
        public void UseGpsLocationFindsTheAddressWhereTheSimulatorIs()
        {
            AppHost.LoadConfig();
            AddressesAndStreets();
            var tool = AppHost.OnMain(() => (AddressSearchToolViewModel)ToolView<AddressSearchTool>().BindingContext);

            AppHost.Do("tap GPS");
            try
            {
                // Waits for the GPS to report a location before its simulator coordinates are
                // changed.
                AppHost.Until(() => ApplicationManager.MainMapView.LocationDisplay.Location != null);
                AppHost.Do("tap GPS Simulator");
                // 31.32, -92.43 is exactly the 5 Oak Ave point in the locator file, so searching
                // from the GPS location should return that address first.
                AppHost.Do("type tbLatitude 31.32");
                AppHost.Do("type tbLongitude -92.43");
                AppHost.Do("tap Set Coordinates");
                AppHost.Do("tap Address Search");
                AppHost.Until(EFLocationStallion.LocationInitialized);
                AppHost.Do("tap Use GPS Location");
                // Use GPS Location puts the placeholder text into the first item, and Search then
                // looks up the simulator's point.
                AppHost.Until(() => tool.AddressItems[0].AddressText == "[Your Current Location]");
                AppHost.Do("tap Search");

                AppHost.Until(() => tool.LocatorCandidates?.Count > 0);
                Assert.Equal("5 Oak Ave, Pineville, LA 71360", AppHost.OnMain(() => tool.LocatorCandidates[0].Address));
            }
            finally
            {
                CloseAddressSearch(tool);
                // Puts the simulator back at the configured start point. Note that SetCoordinates
                // takes longitude before latitude.
                AppHost.OnMain(() => ((CyroRex.Components.GPS.GpsSimulatorLocationDataSource)ApplicationManager.MainMapView.LocationDisplay.DataSource).SetCoordinates(ConfigManager.GPSSettings.SimulatorStartLongitude, ConfigManager.GPSSettings.SimulatorStartLatitude));
                MapToolsTests.StopGps();
            }
        }

        static void FindAsset(AssetSearchToolViewModel tool, string field, string value)
        {
            AppHost.Until(() => AppHost.Show().Contains("Entry [" + field + "]"));
            AppHost.Do("type " + field + " " + value);
            AppHost.Do("tap Search");
            // Done only when the list is shown and the preselected result carries the searched
            // value, not just any earlier result.
            AppHost.Until(() => tool.ShowAssetList && tool.SelectedSearchResultItem?.ItemLabel == value);
        }

        /// <summary>Carries out the commands and hands back the intents the app sent to the device's other apps meanwhile.</summary>
        internal static System.Collections.Generic.List<global::Android.Content.Intent> IntentsSent(params string[] commands)
        {
            var sent = new System.Collections.Generic.List<global::Android.Content.Intent>();
            // The handler and the final copy both lock the list, so intents added from whichever
            // thread raises IntentSent do not race the copy.
            EventHandler<global::Android.Content.Intent> handler = (s, intent) => { lock (sent) sent.Add(intent); };
            global::Android.App.ActivityThread.IntentSent += handler;
            try
            {
                foreach (string command in commands)
                    AppHost.Do(command);
            }
            finally
            {
                // Unsubscribes in finally, so a failing command does not leave the handler
                // collecting intents in later tests.
                global::Android.App.ActivityThread.IntentSent -= handler;
            }
            lock (sent)
                return sent.ToList();
        }

        /// <summary>
        /// Runs the action with the service's layers made from the launcher's Area 1 geodatabase in
        /// place of the service's other layers, and Area 1's pole drawing on the device, as the
        /// download tool puts them; the geodatabase is kept in the Temp folder, so the service's
        /// test geodatabase in the data folder stays the only one the service loads there.
        /// </summary>
        internal static void WithArea1Layers(string service, string file, Action action)
        {
            AppHost.LoadConfig();
            AppHost.Until(() => !ApplicationManager.AddDataTool.m_InitialLoad);
            string portal = Path.Combine(AppContext.BaseDirectory, "portal");
            string copy = Path.Combine(AppHost.OnMain(() => EFUtils.GetAppDirectory("Temp")), file);
            // The Temp copy is made once and reused; the drawing is overwritten every time.
            if (!File.Exists(copy))
                File.Copy(Path.Combine(portal, file), copy);
            File.Copy(Path.Combine(portal, "P-1002.pdf"), Path.Combine(AppHost.OnMain(() => EFUtils.GetAppDirectory("Drawings")), "P-1002.pdf"), true);
            var configured = AppHost.OnMain(() => ApplicationManager.AddDataTool.OperationalLayers.Single(ms => ms.Label == service));
            // The service's current map layers, and the count of identifiable layers, are recorded
            // before they are replaced.
            var others = AppHost.OnMain(() => ApplicationManager.MainMap.OperationalLayers.Where(l => l.Name == service).ToList());
            int identifiable = AppHost.OnMain(() => ApplicationManager.IdentifiableLayers.Count);
            AppHost.OnMain(() => others.ForEach(l => ApplicationManager.MainMap.OperationalLayers.Remove(l)));
            AppHost.OnMainAsync(() => ApplicationManager.AddDataTool.AddLayerToMap(new CyroRex.Models.MapService
            {
                Label = service,
                ServiceType = configured.ServiceType,
                IsLocal = true,
                Visible = true,
                Alpha = 1,
                DataDirectory = "Temp",
                GdbPrefix = Path.GetFileNameWithoutExtension(file),
                MapLayerPrefix = configured.MapLayerPrefix,
                LocalLayerNames = configured.LocalLayerNames,
                MapServiceDataSources = new System.Collections.Generic.List<CyroRex.Models.MapServiceDataSource>()
            }, EFEnums.LayerLoadType.MapServiceLayer));
            try
            {
                action();
            }
            finally
            {
                AppHost.OnMain(() =>
                {
                    // Removes every layer with the service's name, which includes the Area 1 ones.
                    foreach (var layer in ApplicationManager.MainMap.OperationalLayers.Where(l => l.Name == service).ToList())
                        ApplicationManager.MainMap.OperationalLayers.Remove(layer);
                    // Trims IdentifiableLayers back to the recorded count, which drops only the
                    // entries appended since. The original layers then go back onto the map.
                    ApplicationManager.IdentifiableLayers.RemoveRange(identifiable, ApplicationManager.IdentifiableLayers.Count - identifiable);
                    others.ForEach(l => ApplicationManager.MainMap.OperationalLayers.Add(l));
                });
            }
        }

        // Stitched and incremental downloads

        [Fact]
        public async Task DownloadingAStitchedPackageJoinsItsRegionsIntoOneMasterHoldingEachFeatureOnce()
        {
            var tool = OpenDownloadTool();
            try
            {
                // Downloading stitches the package's regions into master geodatabases and ends at
                // the restart alert.
                DownloadToInstall(tool, "Area 2");

                string master = Path.Combine(AppHost.OnMain(() => EFUtils.GetAppDirectory("Download")), "Area2Poles.geodatabase");
                // The master holds five distinct poles, each once; Values sorts them, so query
                // order does not matter.
                Assert.Equal(new[] { "P-3001", "P-3002", "P-3003", "P-3004", "P-3005" }, await Values(master, "RegionPoles", "POLE_ID"));
                // The lighting geodatabase is searched anywhere under Temp; Single requires
                // exactly one copy.
                string lights = Directory.GetFiles(AppHost.OnMain(() => EFUtils.GetAppDirectory("Temp")), "Area2Lighting.geodatabase", SearchOption.AllDirectories).Single();
                Assert.Equal(new[] { "SL-31", "SL-32", "SL-33" }, await Values(lights, "RegionLights", "LIGHT_ID"));
            }
            finally
            {
                CloseDownloadTool();
            }
        }

        [Fact]
        public async Task ADeviceWhoseRegionPredatesTheChangeFilesFetchesAndAppliesThemAtItsNextDownload()
        {
            var tool = OpenDownloadTool();
            try
            {
                DownloadToInstall(tool, "Area 3");
                // Reads the tool's private IncrementalTrackingData by reflection, to get the list
                // of change files applied to the "Area 3 poles" region.
                var applied = ((System.Collections.Generic.Dictionary<string, CyroRex.Components.IncrementalData.PackageTrackingData>)typeof(DownloadToolViewModel)
                    .GetProperty("IncrementalTrackingData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(tool))["Area 3"].ClientTrackingData["Area 3 poles"].AppliedIncrementalFiles;
                // The first download applies both change files; the list is then cleared to stand
                // for a device that has applied none.
                AppHost.Until(() => applied.Count == 2);
                // Area 3 as a device that downloaded it before the change files were published holds it: the
                // region without their changes, and its client tracking data listing none of them as applied.
                AppHost.OnMain(() => applied.Clear());
                string region = Path.Combine(AppHost.OnMain(() => EFUtils.GetAppDirectory("Incremental/Area3/Area3poles")), "Area3Poles.geodatabase");
                using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = region, Pooling = false }.ToString()))
                {
                    connection.Open();
                    // Rewinds the region to its state before the changes: it re-adds P-4001 as row
                    // 1 using row 2's shape, sets row 2's height to 35, and deletes row 4.
                    Execute(connection, "INSERT INTO TrackedPoles (OBJECTID, GLOBALID, POLE_ID, HEIGHT, SHAPE) SELECT 1, '{D3000000-0000-0000-0000-000000000001}', 'P-4001', 40, SHAPE FROM TrackedPoles WHERE OBJECTID = 2;" +
                        "UPDATE TrackedPoles SET HEIGHT = 35 WHERE OBJECTID = 2; DELETE FROM TrackedPoles WHERE OBJECTID = 4");
                }

                // The next download fetches and applies both change files again, so the table ends
                // as P-4002:45, P-4003:30 and P-4004:40.
                DownloadToInstall(tool, "Area 3");
                Assert.Equal(new[] { "P-4002:45", "P-4003:30", "P-4004:40" }, await Values(region, "TrackedPoles", "POLE_ID", "HEIGHT"));

                ClearToast();
                // A third attempt finds nothing left to fetch and only shows the no-new-files
                // toast.
                AppHost.OnMain(() => tool.DownloadPackageCommand.Execute("Area 3"));
                AppHost.Until(() => Toast() == "No new files to download for Area 3 ...");
            }
            finally
            {
                CloseDownloadTool();
            }
        }

        /// <summary>The download tool, open behind sign-in and past its first-use message.</summary>
        static DownloadToolViewModel OpenDownloadTool()
        {
            AppHost.LoadConfig();
            // The view model is read before tapping Download, so it is available while the
            // first-use message is being answered.
            var tool = AppHost.OnMain(() => (DownloadToolViewModel)ToolView<DownloadTool>().BindingContext);
            AppHost.Do("tap Download");
            AnswerFirstUseMessage();
            return tool;
        }

        /// <summary>Installs what was downloaded, as the app's next start does, and closes the tool.</summary>
        static void CloseDownloadTool()
        {
            // Starts the install the app would run on its next start, then closes the tool panel.
            AppHost.OnMainAsync(() => new EFDownloadManager().InstallDownloadedData());
            CloseTool();
        }

        /// <summary>Downloads a package until the tool asks for a restart to install it.</summary>
        static void DownloadToInstall(DownloadToolViewModel tool, string package)
        {
            AppHost.OnMain(() => tool.DownloadPackageCommand.Execute(package));
            // Waits for the restart request that ends a successful download, and answers Ok.
            Answer("Please close BrameNex and restart to install downloaded data files", "Ok");
        }

        /// <summary>The values of the fields of each feature of a table of a geodatabase file, joined by colons, in order.</summary>
        static async Task<string[]> Values(string path, string tableName, params string[] fields)
        {
            var geodatabase = await Geodatabase.OpenAsync(path);
            try
            {
                var table = geodatabase.GeodatabaseFeatureTable(tableName);
                await table.LoadAsync();
                var features = await table.QueryFeaturesAsync(new QueryParameters());
                // Each feature becomes its field values joined by ':', for example "P-4002:45",
                // and the strings are sorted before returning.
                return features.Select(f => string.Join(":", fields.Select(f.GetAttributeValue))).OrderBy(v => v).ToArray();
            }
            finally
            {
                // The geodatabase is closed in finally, so its file can be reopened, edited
                // through SQLite or deleted afterwards.
                geodatabase.Close();
            }
        }
    }
}
