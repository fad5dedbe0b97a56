/*
 * Drives a map tool that searches feeders (circuits) in a local geodatabase and draws the chosen
 * feeder's conductors on the main map. When the tool is activated through the tool-changed event,
 * it opens the configured geodatabase once and gets the feeder table, the conductor table and a
 * graphics overlay. It then builds a search form from the configured search fields inside one
 * shared StackLayout. That form's entries and pickers decide whether the search command is
 * enabled, and they are later read back by StyleId into a where clause for the feeder table.
 * Setting SelectedFeeder, from the search result or from a tapped item, clears the overlay and
 * queries the conductors, whose merged polylines become one graphic that the map zooms to.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Models;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Symbology;
using Xamarin.Forms;
using CyroRex.Utils;

#endregion

using Toolkit = CyroRex.Components.EFEnums.EFTools;


namespace CyroRex.ViewModels
{
    public class CircuitViewerToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the single merged circuit graphic. It stays null until SetTool opens the
        /// geodatabase, which is why ClearGraphics checks it first.
        /// </summary>
        GraphicsOverlay m_CircuitViewerToolGraphicsLayer;
        /// <summary>
        /// Symbol used by the overlay's renderer. A graphic that carries its own symbol overrides
        /// it.
        /// </summary>
        SimpleLineSymbol m_HighlightSymbol;
        EFLocalGDBStallion m_LocalGDBStallion = new EFLocalGDBStallion();
        /// <summary>
        /// Both tables must be non-null before the search button can be enabled. SetTool tries to
        /// load them again on each activation while either one is still null.
        /// </summary>
        GeodatabaseFeatureTable m_FeederServiceFeatureTable;
        GeodatabaseFeatureTable m_ConductorServiceFeatureTable;
        /// <summary>
        /// Shared form container. CreateUI fills it with a label and input pair per configured
        /// field, in config order. EnableSearchButton, CreateFeederWhereClause and
        /// FeederSearchClear walk its children and find each input's column through StyleId.
        /// </summary>
        StackLayout m_SearchContentsSL = new StackLayout();

        /// <summary>
        /// Holds the sorted, de-duplicated feeder values from the most recent feeder search.
        /// </summary>
        ObservableCollection<string> _Feeders = new ObservableCollection<string>();
        DataTemplate _SearchUI;
        string _SelectedFeeder;
        bool _PerformLikeSearch;

        public DataTemplate SearchUI
        {
            get
            {
                return _SearchUI;
            }
            set
            {
                if (_SearchUI != value)
                {
                    _SearchUI = value;
                    OnPropertyChanged("SearchUI");
                }
            }
        }
        public ObservableCollection<string> Feeders
        {
            get
            {
                return _Feeders;
            }
            set
            {
                if (_Feeders != value)
                {
                    _Feeders = value;
                    OnPropertyChanged("Feeders");
                }
            }
        }
        public string SelectedFeeder
        {
            get
            {
                return _SelectedFeeder;
            }
            // A new non-null value clears the overlay and starts the conductor query. Null, which
            // FeederSearch sets, only clears the selection. Setting the same value again does
            // nothing, so tapping the feeder that is already selected does not redraw it.
            set
            {
                if (_SelectedFeeder != value)
                {
                    _SelectedFeeder = value;
                    OnPropertyChanged("SelectedFeeder");
                    if (value != null)
                    {
                        ClearGraphics();
                        QueryConductors();
                    }
                }
            }
        }
        /// <summary>
        /// When true, STRING conditions use like '%text%' instead of equality. SetTool reloads this
        /// value from config on every activation.
        /// </summary>
        public bool PerformLikeSearch
        {
            get
            {
                return _PerformLikeSearch;
            }
            set
            {
                if (_PerformLikeSearch != value)
                {
                    _PerformLikeSearch = value;
                    OnPropertyChanged("PerformLikeSearch");
                }
            }
        }

        /// <summary>
        /// Registers this instance on ApplicationManager so it can be reached there, then creates
        /// the commands.
        /// </summary>
        public CircuitViewerToolViewModel() : base("")
        {
            CyroRex.Components.ApplicationManager.CircuitViewerTool = this;

            WireCommands();
        }
        public RelayCommand FeederSearchCommand { get; private set; }
        public RelayCommand FeederSearchClearCommand { get; private set; }
        public RelayCommand ItemTappedCommand { get; private set; }

        void WireCommands()
        {
            // Search starts disabled. EnableSearchButton turns it on once both tables are loaded
            // and at least one input holds a value.
            FeederSearchCommand = new RelayCommand(FeederSearch) { IsEnabled = false };
            FeederSearchClearCommand = new RelayCommand(FeederSearchClear) { IsEnabled = true };
            ItemTappedCommand = new RelayCommand(ItemTapped) { IsEnabled = true };
        }
        /// <summary>
        /// Clears the selection, the list and the overlay first, so results from an earlier search
        /// never mix with new ones. QueryFeederTable is async void and is not awaited, so this
        /// method returns straight away. Query errors are reported inside QueryFeederTable, not by
        /// this catch.
        /// </summary>
        public void FeederSearch(object parameter)
        {

            try
            {
                IsBusy = true;
                BusyContent = "Finding feeders ...";

                SelectedFeeder = null;
                Feeders.Clear();
                ClearGraphics();

                QueryFeederTable();
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e, "Error finding feeders in Circuit Viewer tool.");
            }
        }

        /// <summary>
        /// Builds views, so the work is posted to the main thread. The DataTemplate factory returns
        /// the same StackLayout instance, filled with one label plus one input per configured
        /// search field.
        /// </summary>
        void CreateUI()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {

                    // Removes the previous children so a rebuild does not stack duplicate inputs
                    // in the shared container.
                    m_SearchContentsSL.Children.Clear();
                    SearchUI = new DataTemplate(() =>
                    {
                        try
                        {
                            m_SearchContentsSL.Orientation = StackOrientation.Vertical;

                            foreach (var circuitViewerSearchItem in ConfigManager.CircuitViewerToolSettings.SearchFields)
                            {
                                // Add the label and set properties
                                var label = new Label();
                                label.HorizontalOptions = LayoutOptions.StartAndExpand;
                                label.Margin = new Thickness(10, 5, 0, 2);
                                label.Text = circuitViewerSearchItem.Label;
                                m_SearchContentsSL.Children.Add(label);

                                // UIElement is compared case-insensitively through ToUpper. Any
                                // value other than TEXT or LIST adds only the label.
                                switch (circuitViewerSearchItem.UIElement.ToUpper())
                                {
                                    case "TEXT":
                                        // Add the data input field and set properties
                                        var entry = new Entry();
                                        entry.HorizontalOptions = LayoutOptions.FillAndExpand;
                                        entry.Margin = new Thickness(10, 0, 10, 0);
                                        entry.VerticalOptions = LayoutOptions.Center;

                                        // StyleId carries the configured field name.
                                        // CreateFeederWhereClause uses it both as the SQL column
                                        // name and as the key passed to GetSearchField.
                                        entry.StyleId = circuitViewerSearchItem.Name;
                                        // The handler is attached before the default text is
                                        // assigned, so that assignment also runs
                                        // EnableSearchButton.
                                        entry.TextChanged += Entry_TextChanged;
                                        m_SearchContentsSL.Children.Add(entry);
                                        if (!string.IsNullOrEmpty(circuitViewerSearchItem.DefaultFieldValue))
                                        {
                                            entry.Text = circuitViewerSearchItem.DefaultFieldValue;
                                        }
                                        break;

                                    case "LIST":
                                        // Add the data input field and set properties
                                        var picker = new CyroRex.Components.BindablePicker();
                                        picker.Margin = new Thickness(10, 0, 10, 0);

                                        picker.StyleId = circuitViewerSearchItem.Name;
                                        // The picker shows Description, but the where clause uses
                                        // Code. Both hold the same configured string, except for
                                        // the blank item.
                                        picker.DisplayMemberPath = "Description";
                                        picker.SelectedIndexChanged += BindablePicker_SelectedIndexChanged;
                                        m_SearchContentsSL.Children.Add(picker);

                                        // Populate the picker
                                        List<LookupItem> lookups = new List<LookupItem>();

                                        foreach (string s in circuitViewerSearchItem.Values)
                                        {
                                            LookupItem l = new LookupItem() { Code = s, Description = s };
                                            lookups.Add(l);
                                        }

                                        if (lookups.Count > 0)
                                        {
                                            picker.IsEnabled = true;

                                            // The empty Description sorts before any non-empty
                                            // one, so after ordering the blank item sits at index
                                            // 0, which FeederSearchClear relies on. For example,
                                            // Values {"B","A"} give "", "A", "B".
                                            lookups.Insert(0, new LookupItem() { Code = "", Description = "" });

                                            lookups = new List<LookupItem>(lookups.OrderBy(c => c.Description));
                                            picker.ItemsSource = lookups;
                                        }

                                        // Set the default value if there is one
                                        if (!string.IsNullOrEmpty(circuitViewerSearchItem.DefaultFieldValue))
                                        {
                                            // The default is matched on Description. If no item
                                            // matches, the blank item is selected, so the picker
                                            // adds no condition.
                                            int defaultIndex = lookups.IndexOf(lookups.FirstOrDefault(l => l.Description == circuitViewerSearchItem.DefaultFieldValue));

                                            if (defaultIndex != -1)
                                            {
                                                picker.SelectedItem = lookups[defaultIndex];
                                            }
                                            else
                                            {
                                                picker.SelectedItem = lookups[0];
                                            }
                                        }
                                        break;
                                }
                            }

                            return m_SearchContentsSL;

                        }
                        catch (Exception e)
                        {
                            EFMessenger.ShowAndLogExceptions(e, "Error creating the UI data template in the Circuit Viewer tool.");
                            return null;
                        }
                        finally
                        {
                            // Runs each time the template is instantiated, so the search button is
                            // re-evaluated once the inputs exist and their defaults are set.
                            IsBusy = false;
                            EnableSearchButton();
                        }
                    });
                }
                catch (Exception e)
                {
                    EFMessenger.ShowAndLogExceptions(e, "Error creating the UI in the Circuit Viewer tool.");
                }
                finally
                {
                    // Clears the busy state right after SearchUI is assigned. It does not wait for
                    // the template factory to run.
                    IsBusy = false;
                }
            });
        }

        void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableSearchButton();
        }

        void BindablePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableSearchButton();
        }

        /// <summary>
        /// Enables search only when both tables are loaded and at least one Entry has text or one
        /// picker has an item with a non-empty Code selected. The blank picker item counts as no
        /// value, and labels are ignored.
        /// </summary>
        void EnableSearchButton()
        {
            if (m_FeederServiceFeatureTable == null || m_ConductorServiceFeatureTable == null)
            {
                FeederSearchCommand.IsEnabled = false;
                return;
            }

            bool enableFeederSearchButton = false;

            foreach (View view in m_SearchContentsSL.Children)
            {
                if (view is Entry)
                {
                    if (string.IsNullOrEmpty(((Entry)view).Text))
                    {
                        continue;
                    }

                    enableFeederSearchButton = true;
                    break;
                }
                if (view is BindablePicker)
                {
                    BindablePicker picker = (BindablePicker)view;

                    if (picker.SelectedItem != null && !string.IsNullOrEmpty(((LookupItem)picker.SelectedItem).Code))
                    {
                        enableFeederSearchButton = true;
                        break;
                    }
                }
            }

            if (FeederSearchCommand != null)
            {
                FeederSearchCommand.IsEnabled = enableFeederSearchButton;
            }
        }

        /// <summary>
        /// Linear scan that returns the first configured field with a matching Name, or null if
        /// none matches.
        /// </summary>
        CircuitViewerSearchField GetSearchField(string name)
        {
            foreach (var searchField in ConfigManager.CircuitViewerToolSettings.SearchFields)
            {
                if (searchField.Name == name)
                {
                    return searchField;
                }
            }

            return null;
        }

        async void QueryFeederTable()
        {
            try
            {
                // Checks the config before any query is built. The thrown exception is caught
                // below and reported.
                if (string.IsNullOrEmpty(ConfigManager.CircuitViewerToolSettings.FeederTable))
                {
                    throw new Exception("Feeder layer not specified in config file ...");
                }

                string whereClause = CreateFeederWhereClause();

                // Geometry is not needed to list feeder values. MaxFeatures caps the rows
                // returned, so a broad search fills the list from at most MaxRecords rows.
                QueryParameters queryParams = new QueryParameters
                {
                    MaxFeatures = ConfigManager.CircuitViewerToolSettings.MaxRecords,
                    ReturnGeometry = false,
                    WhereClause = whereClause
                };

                List<Feature> features = (await m_FeederServiceFeatureTable.QueryFeaturesAsync(queryParams)).ToList();
                List<string> feederList = new List<string>();

                if (features.Any())
                {
                    foreach (Feature feature in features)
                    {
                        // Reads the configured feeder column from each row and converts it to text
                        // with ToString.
                        feederList.Add(feature.Attributes[ConfigManager.CircuitViewerToolSettings.FeederColumn].ToString());
                    }

                    // Sorts, then removes duplicates. For example, rows F2, F1, F2 become F1, F2,
                    // F2 and then F1, F2, so many rows for one feeder collapse into one list
                    // entry.
                    feederList.Sort();
                    feederList = feederList.Distinct().ToList();

                    foreach (string feeder in feederList)
                    {
                        Feeders.Add(feeder);
                    }

                    // FeederSearch set SelectedFeeder to null, so this assignment is always a
                    // change. It triggers the setter, which draws the first feeder's conductors at
                    // once.
                    SelectedFeeder = Feeders[0];
                }
                else
                {
                    IsBusy = false;
                    EFMessenger.toastMsg("No circuits found...");
                }
            }
            catch (Exception e)
            {
                IsBusy = false;

                EFMessenger.ShowAndLogExceptions(e, "Error querying feeder table.");
            }
            finally
            {
                // Reached on every path, so the busy indicator set by FeederSearch is always
                // cleared here.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Each input with a value adds one condition, joined with AND in child order. For example,
        /// a STRING field FEEDERID with ForceUppercaseSearch and text "ab12" under like search,
        /// plus a NUMBER field KV with "13.8", give "Upper(FEEDERID) like '%AB12%' AND KV = 13.8".
        /// </summary>
        string CreateFeederWhereClause()
        {
            string whereClause = string.Empty;

            foreach (var view in m_SearchContentsSL.Children)
            {
                if (view is Entry)
                {
                    Entry entry = (Entry)view;

                    if (!string.IsNullOrEmpty(entry.Text))
                    {
                        // The separator is added only once the clause already holds a condition,
                        // so the result never begins or ends with AND.
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            whereClause += " AND ";
                        }

                        var searchField = GetSearchField(entry.StyleId);

                        // DataType must be exactly "STRING" or "NUMBER". Any other value throws,
                        // and QueryFeederTable catches and reports it.
                        switch (searchField.DataType)
                        {
                            case "STRING":

                                // Applying Upper() to the column and ToUpper to the text makes the
                                // match case-insensitive. Without the flag, the comparison follows
                                // the database's own rules.
                                if (searchField.ForceUppercaseSearch)
                                {
                                    if (!PerformLikeSearch)
                                    {
                                        // Text goes through EFUtils.SanitizeTickInString before it
                                        // is wrapped in quotes.
                                        whereClause += "Upper(" + entry.StyleId + ") = '" + EFUtils.SanitizeTickInString(entry.Text.ToUpper()) + "'";
                                    }
                                    else
                                    {
                                        whereClause += "Upper(" + entry.StyleId + ") like '%" + EFUtils.SanitizeTickInString(entry.Text.ToUpper()) + "%'";
                                    }
                                }
                                else
                                {
                                    if (!PerformLikeSearch)
                                    {
                                        whereClause += entry.StyleId + " = '" + EFUtils.SanitizeTickInString(entry.Text) + "'";
                                    }
                                    else
                                    {
                                        whereClause += entry.StyleId + " like '%" + EFUtils.SanitizeTickInString(entry.Text) + "%'";
                                    }
                                }

                                break;

                            case "NUMBER":

                                // Numbers are emitted unquoted, in the form FormatNumberValue
                                // produces. A value that cannot be parsed throws from there.
                                whereClause += entry.StyleId + " = " + FormatNumberValue(entry.Text);
                                break;

                            default:

                                throw new Exception("Invalid field data type of " + searchField.DataType.ToUpper() + " found in config file ...");

                        }
                    }
                }

                else if (view is BindablePicker)
                {
                    BindablePicker picker = (BindablePicker)view;

                    // A picker that has the blank item, or nothing, selected adds no condition.
                    if (picker.SelectedItem != null)
                    {
                        LookupItem l = (LookupItem)picker.SelectedItem;

                        if (!string.IsNullOrEmpty(l.Code))
                        {
                            var searchField = GetSearchField(picker.StyleId);

                            if (!string.IsNullOrEmpty(whereClause))
                            {
                                whereClause += " AND ";
                            }

                            string fieldValue = l.Code;

                            switch (searchField.DataType)
                            {
                                case "STRING":

                                    if (searchField.ForceUppercaseSearch)
                                    {
                                        if (!PerformLikeSearch)
                                        {
                                            whereClause += "Upper(" + picker.StyleId + ") = '" + EFUtils.SanitizeTickInString(fieldValue.ToUpper()) + "'";
                                        }
                                        else
                                        {
                                            whereClause += "Upper(" + picker.StyleId + ") like '%" + EFUtils.SanitizeTickInString(fieldValue.ToUpper()) + "%'";
                                        }
                                    }
                                    else
                                    {
                                        if (!PerformLikeSearch)
                                        {
                                            whereClause += picker.StyleId + " = '" + EFUtils.SanitizeTickInString(fieldValue) + "'";
                                        }
                                        else
                                        {
                                            whereClause += picker.StyleId + " like '%" + EFUtils.SanitizeTickInString(fieldValue) + "%'";
                                        }
                                    }
                                    break;

                                case "NUMBER":

                                    whereClause += picker.StyleId + " = " + FormatNumberValue(fieldValue);
                                    break;

                                default:

                                    throw new Exception("Invalid field data type of " + searchField.DataType.ToUpper() + " found in config file ...");

                            }
                        }
                    }
                }
            }

            // With no conditions, "1 = 1" matches every row, so the query returns up to MaxRecords
            // feeders.
            if (whereClause == string.Empty)
            {
                return "1 = 1";
            }
            else
            {
                return whereClause;
            }
        }

        /// <summary>
        /// Parses with invariant culture and NumberStyles.Float, which allows surrounding
        /// whitespace, a sign, a decimal point and an exponent but not thousands separators. For
        /// example, "1e3" becomes "1000", "2.50" stays "2.50" because decimal keeps its scale, and
        /// "1,000" throws. The output always uses '.' whatever the device culture.
        /// </summary>
        string FormatNumberValue(string text)
        {
            decimal number;

            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw new Exception("Invalid number " + text + " entered for search ...");
            }

            return number.ToString(CultureInfo.InvariantCulture);
        }

        async void QueryConductors()
        {
            try
            {
                IsBusy = true;
                BusyContent = "Displaying conductors on map ...";

                // The selected feeder is always quoted as a string, whatever the type of the
                // conductor column.
                string whereClause = ConfigManager.CircuitViewerToolSettings.ConductorFeederColumn + " = '" + EFUtils.SanitizeTickInString(SelectedFeeder) + "'";

                QueryParameters queryParams = new QueryParameters
                {
                    MaxFeatures = ConfigManager.CircuitViewerToolSettings.MaxRecords,
                    ReturnGeometry = true,
                    WhereClause = whereClause
                };

                List<Feature> features = (await m_ConductorServiceFeatureTable.QueryFeaturesAsync(queryParams)).ToList();

                if (features.Count > 0)
                {
                    // Uses the map's spatial reference. Every part of every returned conductor
                    // goes into one multipart polyline, so the circuit is one graphic with one
                    // extent.
                    PolylineBuilder pb = new PolylineBuilder(ApplicationManager.MainMapView.Map.SpatialReference);

                    foreach (Feature feature in features)
                    {
                        Polyline polyline = (Polyline)feature.Geometry;

                        // Features with no geometry are skipped, so they add nothing to the
                        // drawing or the zoom extent.
                        if (polyline != null)
                        {
                            pb.AddParts(polyline.Parts);
                        }
                    }
                    
                    var geometry = pb.ToGeometry();
                    // Zooms to the combined extent after EFUtils.ExpandWebMercatorEnvelope widens
                    // it; both numeric arguments are passed as given.
                    EFUtils.SetMapViewpoint(EFUtils.ExpandWebMercatorEnvelope(geometry.Extent, 0.00005), 0.5);

                    // Clearing before adding keeps exactly one circuit graphic on the overlay.
                    m_CircuitViewerToolGraphicsLayer.Graphics.Clear();
                    Graphic graphic = new Graphic();
                    graphic.Geometry = geometry;
                    // This symbol, in the config colour and width 8, takes precedence over the
                    // overlay renderer's highlight symbol.
                    graphic.Symbol = GetLineSymbolForFeeder();
                    m_CircuitViewerToolGraphicsLayer.Graphics.Add(graphic);

                    // Adds the overlay to the map view only if it is not already there, so later
                    // queries reuse it.
                    if (ApplicationManager.MainMapView.GraphicsOverlays.Count(o => o == m_CircuitViewerToolGraphicsLayer) == 0)
                    {
                        ApplicationManager.MainMapView.GraphicsOverlays.Add(m_CircuitViewerToolGraphicsLayer);
                    }
                }
                else
                {
                    EFMessenger.toastMsg("No circuits found ...");
                }

            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e, "Error querying conductors.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The tapped item's ToString value becomes the selected feeder. A null parameter throws
        /// and is reported by the catch.
        /// </summary>
        public void ItemTapped(object parameter)
        {
            try
            {
                SelectedFeeder = parameter.ToString();

            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e, "Error processing Item Tapped in the Circuit Viewer tool.");
            }
        }

        void ClearGraphics()
        {
            if (m_CircuitViewerToolGraphicsLayer != null)
            {
                m_CircuitViewerToolGraphicsLayer.Graphics.Clear();
            }
        }

        /// <summary>
        /// Empties the entries and sets the pickers to index 0, the blank item. Each change raises
        /// its handler, so the search button ends up disabled. SelectedFeeder is left unchanged.
        /// </summary>
        public void FeederSearchClear(object parameter)
        {

            foreach (var view in m_SearchContentsSL.Children)
            {
                if (view is Entry)
                {
                    ((Entry)view).Text = string.Empty;
                }
                else if (view is BindablePicker)
                {
                    ((BindablePicker)view).SelectedIndex = 0;
                }
            }

            ClearGraphics();
            Feeders.Clear();
        }

        /// <summary>
        /// Uses width 8 unless a positive width is passed. The only call here passes no argument.
        /// The colour comes from the configured hex value.
        /// </summary>
        SimpleLineSymbol GetLineSymbolForFeeder(int brushWidth = 0)
        {
            string colorString = ConfigManager.CircuitViewerToolSettings.CircuitColorHexValue;

            SimpleLineSymbol graphicsOverlaySymbol = new SimpleLineSymbol();
            graphicsOverlaySymbol.Color = EFUtils.GetColorFromHex(colorString);
            graphicsOverlaySymbol.Width = (brushWidth > 0) ? brushWidth : 8;

            return graphicsOverlaySymbol;

        }

        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Activating this tool runs SetTool. Any other tool runs UnsetTool, whose body is empty,
        /// so the overlay and its graphic stay on the map.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == Toolkit.CircuitViewerTool)
            {
                SetTool();
            }
            else
            {
                UnsetTool();
            }
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
        }

        /// <summary>
        /// Tables are opened only while either is null, so later activations skip the geodatabase
        /// work. The form is built only while SearchUI is null.
        /// </summary>
        public override async void SetTool()
        {
            try
            {
                PerformLikeSearch = ConfigManager.CircuitViewerToolSettings.LikeSearch;

                if (m_FeederServiceFeatureTable == null || m_ConductorServiceFeatureTable == null)
                {
                    // The geodatabase path joins the app directory for the configured data
                    // directory with the configured file name.
                    string gdbPath = Path.Combine(EFUtils.GetAppDirectory(ConfigManager.CircuitViewerToolSettings.DataDirectory), ConfigManager.CircuitViewerToolSettings.CircuitViewerGeodatabase);

                    if (File.Exists(gdbPath))
                    {
                        var gdb = await m_LocalGDBStallion.OpenGeodatabase(gdbPath);

                        // The busy state is set only after the open call has completed.
                        IsBusy = true;
                        BusyContent = "Waiting for local map service to start ...";

                        if (gdb == null)
                        {
                            await EFMessenger.warningMsg("Cannot open " + ConfigManager.CircuitViewerToolSettings.CircuitViewerGeodatabase + " ...");
                        }
                        else
                        {
                            m_CircuitViewerToolGraphicsLayer = EFUtils.GetToolGraphicsLayer("CircuitViewerToolGraphics");
                            m_CircuitViewerToolGraphicsLayer.IsVisible = true;

                            m_HighlightSymbol = EFUtils.GetLineHighlightSymbol();
                            var renderer = new SimpleRenderer(m_HighlightSymbol);
                            m_CircuitViewerToolGraphicsLayer.Renderer = renderer;

                            // Both tables come from the same opened geodatabase, using the
                            // configured feeder table and conductor layer names.
                            m_FeederServiceFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(gdb, ConfigManager.CircuitViewerToolSettings.FeederTable);
                            m_ConductorServiceFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(gdb, ConfigManager.CircuitViewerToolSettings.ConductorLayer);
                        }
                    }
                    else
                    {
                        await EFMessenger.warningMsg("Cannot find " + gdbPath + " ...");
                    }
                }

                // CreateUI only posts its work to the main thread, so the finally below may clear
                // the busy state before the form exists.
                if (SearchUI == null)
                {
                    CreateUI();
                }
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e, "Error setting the Circuit Viewer tool.");
            }
            finally
            {
                IsBusy = false;
            }
        }
        public override void UnsetTool()
        {
        }
    }
}
