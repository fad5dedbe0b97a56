using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Events;
using System.IO;
using CyroRex.Models;
using static CyroRex.Components.EFEnums;
using CyroRex.Utils;
using CyroRex.Components;
using CyroRex.Commanding;
using CyroRex.Constants;
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.ViewModels
{
    public class CircuitFilterToolViewModel : ViewModelWithStackLayoutBase
    {
        #region "Members"

        /// <summary>
        /// Result list of the last search, in sorted circuit ID order. The constructor subscribes
        /// to this initial instance's CollectionChanged, so each Add, Remove or Clear refreshes the
        /// zoom command and, in simple mode, the layer filters. This class does not subscribe to a
        /// collection assigned through the setter.
        /// </summary>
        private ObservableCollection<Circuit> _Circuits = new ObservableCollection<Circuit>();
        public ObservableCollection<Circuit> Circuits
        {
            get
            {
                return _Circuits;
            }

            set
            {
                if (_Circuits != value)
                {
                    _Circuits = value;
                    OnPropertyChanged(nameof(Circuits));
                }
            }
        }

        /// <summary>
        /// Overlay holding one polyline graphic per circuit whose conductors were found. SetTool
        /// fetches it only while it is loading the feature tables, and it stays null until then,
        /// which ClearGraphics checks for.
        /// </summary>
        private GraphicsOverlay m_CircuitFilterToolGraphicsLayer = null;

        private EFLocalGDBStallion m_LocalGDBStallion = new EFLocalGDBStallion();
        /// <summary>
        /// Static, so these are shared by every instance: once one instance has opened the
        /// geodatabase, SetTool skips reopening it.
        /// </summary>
        private static GeodatabaseFeatureTable m_FeederServiceFeatureTable = null;
        private static GeodatabaseFeatureTable m_ConductorServiceFeatureTable = null;
        /// <summary>
        /// Complex-mode snapshot taken in SetTool, mapping each configured electric map service
        /// label to whether it was visible. UnsetTool replays it and then clears it.
        /// </summary>
        private Dictionary<string, bool> m_LayerVisibilities = new Dictionary<string, bool>();

        /// <summary>
        /// Positional snapshot of operational layer visibility, matched by index to
        /// Map.OperationalLayers in ResetLayerVisibilitiesToOriginal. While it is empty, the reset
        /// steps that depend on it are skipped.
        /// </summary>
        private List<OperationalLayersVisibility> m_OperationalLayersVisibilities = new List<OperationalLayersVisibility>();

        /// <summary>
        /// Simple-mode record of each feature layer whose definition expression was replaced,
        /// together with the expression it had before the first replacement. ResetDefinitionQueries
        /// restores these and then empties the list.
        /// </summary>
        private List<CachedDefinitionExpression> CachedDefinitionExpressions = new List<CachedDefinitionExpression>();

        /// <summary>
        /// Tool most recently reported by EFEventManager_evEFToolChanged. SetTool returns early
        /// when this already equals CircuitFilterTool.
        /// </summary>
        private EFTools m_CurrentToolType = EFTools.EmptyTool;

        /// <summary>
        /// Item chosen in the circuit list; ItemTapped zooms to its stored geometry.
        /// </summary>
        private CyroRex.Models.Circuit _SelectedCircuit = null;
        public CyroRex.Models.Circuit SelectedCircuit
        {
            get
            {
                return _SelectedCircuit;
            }

            set
            {
                if (_SelectedCircuit != value)
                {
                    _SelectedCircuit = value;
                    OnPropertyChanged(nameof(SelectedCircuit));
                }
            }
        }

        /// <summary>
        /// SetTool sets this to false when the color list and MaxCircuits disagree; nothing in this
        /// class sets it back to true.
        /// </summary>
        private bool _toolVisible = true;
        public bool ToolVisible
        {
            get
            {
                return _toolVisible;
            }

            set
            {
                if (_toolVisible != value)
                {
                    _toolVisible = value;
                    OnPropertyChanged(nameof(ToolVisible));
                }
            }
        }

        #endregion

        #region "Constructor"

        public CircuitFilterToolViewModel()
        {
            try
            {
                // WireCommands runs before the CollectionChanged subscription so that
                // ZoomToAllCircuitsCommand exists before the handler can touch it.
                WireCommands();
                // Registers this instance as the application's circuit filter tool; constructing
                // another instance replaces the reference.
                ApplicationManager.CircuitFilterTool = this;
                Circuits.CollectionChanged += EntriesCollection_CollectionChanged;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error constructing Circuit Filter Tool View Model.");
            }
        }

        /// <summary>
        /// Entries collection changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void EntriesCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // ZoomToAll is enabled when there are circuits present in the search box.
            ZoomToAllCircuitsCommand.IsEnabled = (Circuits.Count > 0);

            // While any circuits are listed, tells the add-data tool that another tool owns
            // dynamic layer handling. SetTool sets the same flag, and UnsetTool clears it in
            // complex mode.
            ApplicationManager.AddDataTool.IsAnotherToolHandlingDynamicLayers = Circuits.Count > 0;

            // Only simple mode refilters on every change. Because QueryFeederTable adds circuits
            // one at a time, this runs once per added circuit, each time with a longer OR clause.
            // On Clear the list is empty, and SetLayerVisibilityAndDefQueries then leaves every
            // expression unchanged.
            if (UsingSimpleCircuitFiltering())
            {
                SetLayerVisibilityAndDefQueries();
            }
        }
        #endregion

        #region "Commands"

        /// <summary>
        /// Gets or sets the feeder search clear command.
        /// </summary>
        /// <value>The feeder search clear command.</value>
        public RelayCommand FeederSearchClearCommand { get; private set; }

        /// <summary>
        /// Gets or sets the zoom to all circuits command.
        /// </summary>
        /// <value>The zoom to all circuits command.</value>
        public RelayCommand ZoomToAllCircuitsCommand { get; private set; }

        /// <summary>
        /// Gets or sets the item tapped command.
        /// </summary>
        /// <value>The item tapped command.</value>
        public RelayCommand ItemTappedCommand { get; private set; }

        /// <summary>
        /// Wire up commands.
        /// </summary>
        protected override void WireCommands()
        {
            // Commands for buttons.
            SearchCommand = new RelayCommand(FeederSearch) { IsEnabled = false };
            FeederSearchClearCommand = new RelayCommand(FeederSearchClear) { IsEnabled = true };
            // The add command passes MaxCircuits as the entry limit, the same value SetTool
            // requires to equal the number of configured colors.
            AddAdditionalEntryCommand = new RelayCommand((param) => AddAdditionalEntry(ConfigManager.CircuitFilterToolSettings.MaxCircuits)) { IsEnabled = true };
            RemoveEntryCommand = new RelayCommand(RemoveEntry) { IsEnabled = true };
            // Stays disabled until the CollectionChanged handler sees at least one circuit.
            ZoomToAllCircuitsCommand = new RelayCommand(ZoomToAllCircuits) { IsEnabled = false };
            ItemTappedCommand = new RelayCommand(ItemTapped) { IsEnabled = true };
        }
        #endregion

        #region "Filtering Methods"

        private bool UsingSimpleCircuitFiltering()
        {
            // Missing settings select the complex path. Otherwise simple mode is used exactly when
            // AccountForHybridPackages is false, and every mode check in this class goes through
            // here.
            if (ConfigManager.CircuitFilterToolSettings == null)
            {
                return false;
            }
            return !ConfigManager.CircuitFilterToolSettings.AccountForHybridPackages;
        }

        //
        // Method to start the circuit query.
        //
        private async void FeederSearch(object parameter)
        {
            try
            {
                // IsBusy blocks a second search while one is running; QueryFeederTable resets it
                // in its finally block.
                if (!IsBusy)
                {
                    IsBusy = true;
                    BusyContent = "Finding circuits ...";
                    // Clearing before the query means the color lookup in QueryFeederTable only
                    // sees circuits from this search, so colors are handed out from the start of
                    // the list each time.
                    Circuits.Clear();
                    ClearGraphics();
                    await QueryFeederTable();
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error processing the feeder search.");
            }
        }

        protected override bool IsSearchEnabled
        {
            get
            {
                // Search is possible only after SetTool has loaded both feature tables from the
                // geodatabase.
                return m_FeederServiceFeatureTable != null && m_ConductorServiceFeatureTable != null;
            }
        }

        //
        // Method to query the feeder table
        //
        private async Task QueryFeederTable()
        {
            try
            {
                // A missing FeederTable setting throws into the catch below, and the finally block
                // still clears IsBusy.
                if (string.IsNullOrEmpty(ConfigManager.CircuitFilterToolSettings.FeederTable))
                {
                    throw new Exception("Feeder layer not specified in config file ...");
                }

                string whereClause = CreateFeederWhereClause();

                // Geometry is not requested because only the feeder ID column is read here;
                // conductor shapes come from QueryConductors.
                QueryParameters queryParams = new QueryParameters
                {
                    MaxFeatures = ConfigManager.CircuitFilterToolSettings.MaxRecords,
                    ReturnGeometry = false,
                    WhereClause = whereClause,
                };

                var resultSet = await m_FeederServiceFeatureTable.QueryFeaturesAsync(queryParams);
                List<Feature> features = resultSet.ToList();

                List<string> circuits = new List<string>();
                if (features.Any())
                {
					//
					// Sort features before assigning colors
					//
					foreach (Feature feat in features)
					{
						// The feeder ID is read with ToString, so a missing FeederColumn key or a
						// null value throws and is reported by the catch.
						circuits.Add(feat.Attributes[ConfigManager.CircuitFilterToolSettings.FeederColumn].ToString());
					}
					// Sorting uses the default string comparer, so colors follow ID order:
					// features returned as F2, F10, F1 sort to F1, F10, F2 and get colors 0, 1 and
					// 2.
					circuits.Sort();

					// Counts the distinct circuit IDs seen so far and indexes CircuitColors with
					// that count.
					int curNumCircuits = 0;
                    foreach (string circuit in circuits)
                    {
                        CyroRex.Models.Circuit cir = new CyroRex.Models.Circuit();
                        cir.CircuitID = circuit;
                        cir.TypedInFeederID = FindTypedInFeeder(circuit);
                        // Each new circuit is added at the end of this loop, so an ID returned
                        // twice becomes two list entries sharing one color. For example, sorted A,
                        // B, B gets colors 0, 1, 1, and the count only advances twice.
                        var temp = Circuits.FirstOrDefault(c => c.CircuitID == circuit);
                        if (temp == null)
                        {
                            // Once there are more distinct IDs than configured colors, this index
                            // is out of range and the exception goes to the catch below.
                            cir.ColorHex = ConfigManager.CircuitFilterToolSettings.CircuitColors[curNumCircuits];
                            curNumCircuits++;
                        }
                        else
                        {
                            cir.ColorHex = temp.ColorHex;
                        }

                        // A nine-character value is treated as #AARRGGBB with the alpha pair
                        // dropped: #80FF0000 becomes # plus FF0000, giving #FF0000. Values of any
                        // other length are copied unchanged.
                        if (cir.ColorHex.Length == 9)
                        {
                            cir.ColorHexNoAlpha = cir.ColorHex.Substring(0, 1) + cir.ColorHex.Substring(3, 6);
                        }
                        else
                        {
                            cir.ColorHexNoAlpha = cir.ColorHex;
                        }
                        Circuits.Add(cir);
                    }

                    // Runs after the list is complete because it iterates Circuits and stores each
                    // merged polyline on its circuit.
                    await QueryConductors();

                    // Zoom to the conductor(s) of the circuit(s).
                    ZoomToAllCircuits(null);

                    // This explicit call covers complex mode, where the CollectionChanged handler
                    // does not filter. In simple mode it repeats the filter already built on the
                    // last Add.
                    SetLayerVisibilityAndDefQueries();
                }
                else
                {
                    // With no match, this undoes filtering and restores layer visibility the way
                    // FeederSearchClear does, except that the typed entry text is kept.
                    EFMessenger.toastMsg("No circuits found ...");
                    ClearGraphics();
                    Circuits.Clear();
                    ResetDefinitionQueries();
                    ResetLayerVisibilitiesToOriginal();
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error querying the feeder table.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        //
        // Method to query the conductors.
        //
        private async Task QueryConductors()
        {
            try
            {
                // Cleared again because this method rebuilds one graphic per circuit from scratch.
                m_CircuitFilterToolGraphicsLayer.Graphics.Clear();
                // Runs one conductor query per listed circuit. The query compares
                // ConductorFeederColumn with the sanitized ID as a quoted string, whatever
                // DataType is configured, and duplicate IDs in Circuits are queried and drawn
                // again.
                foreach (CyroRex.Models.Circuit circuit in Circuits)
                {
                    // Query parameters - using where clause: conductorFeederId = 'FEEDER ID'.
                    string conductorWhereClause = ConfigManager.CircuitFilterToolSettings.ConductorFeederColumn + " = '" + EFUtils.SanitizeTickInString(circuit.CircuitID) + "'";
                    QueryParameters conductorQueryParams = new QueryParameters
                    {
                        MaxFeatures = ConfigManager.CircuitFilterToolSettings.MaxRecords,
                        ReturnGeometry = true,
                        WhereClause = conductorWhereClause
                    };

                    // Query the conductor features.
                    var conductorResultSet = await m_ConductorServiceFeatureTable.QueryFeaturesAsync(conductorQueryParams);
                    List<Feature> conductorFeatures = conductorResultSet.ToList();
                    if (conductorFeatures.Count > 0)
                    {
                        // Build a polyline of the conductors.
                        PolylineBuilder line = new PolylineBuilder(ApplicationManager.MainMapView.Map.SpatialReference);
                        // Every part of every returned conductor is merged into one multipart
                        // polyline in the map's spatial reference, so a single graphic and a
                        // single extent stand for the whole circuit.
                        foreach (Feature feature in conductorFeatures)
                        {
                            // A null geometry casts to null and is skipped; a non-polyline
                            // geometry throws on the cast and ends the loop in the catch.
                            Polyline part = (Polyline)feature.Geometry;
                            if (part != null)
                            {
                                line.AddParts(part.Parts);
                            }
                        }
                        // The builder is empty when none of the returned features had geometry.
                        if (!line.IsEmpty)
                        {
                            Polyline circuitLine = line.ToGeometry();
                            // Stored for ZoomToCircuit. Circuits without conductors keep a null
                            // geometry, and ZoomToCircuit shows a toast for them instead.
                            circuit.CircuitGeometry = circuitLine;

                            // Create graphic to show the conductors as a polyline.
                            Graphic circuitGraphic = new Graphic();
                            circuitGraphic.Geometry = circuitLine;

                            // Set symbology for graphic.
                            circuitGraphic.Symbol = GetLineSymbolForCircuit(circuit);
                            m_CircuitFilterToolGraphicsLayer.Graphics.Add(circuitGraphic);
                        }
                        else
                        {
                            // Was not able to retrieve the geometry of the circuit.
                            await EFMessenger.warningMsg("Cannot retrieve circuit features for circuit " + circuit.CircuitID + " ...");
                        }
                    }
                    else
                    {
                        EFMessenger.toastMsg("No circuits found for circuit " + circuit.CircuitID + " ...");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported and swallowed here, so QueryFeederTable still goes on to
                // zoom and filter with whatever graphics were added before the failure.
                IsBusy = false;
                EFMessenger.ShowAndLogExceptions(ex, "Error querying conductors.");
            }
        }

        //
        // Method to create a where clause for the feeders.
        //
        private string CreateFeederWhereClause()
        {
            // Built from Entry controls directly in UIStackLayout and from those one level down in
            // child StackLayouts, in child order, joined with OR; blank entries add nothing. For
            // example, with STRING and uppercasing on, entries ab1 and Cd2 give Upper(col) = 'AB1'
            // OR Upper(col) = 'CD2'.
            string whereClause = string.Empty;
            foreach (var childUI in UIStackLayout.Children)
            {
                if (childUI is Entry)
                {
                    Entry componentEntry = (Entry)childUI;
                    if (!string.IsNullOrEmpty(componentEntry.Text))
                    {
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            whereClause += " OR ";
                        }

                        whereClause += SetWhereClauseByDataType(ConfigManager.CircuitFilterToolSettings.FeederColumn, componentEntry.Text);
                    }
                }
                else if (childUI is StackLayout)
                {
                    StackLayout childLayout = (StackLayout)childUI;
                    foreach (var child2UI in childLayout.Children)
                    {
                        if (child2UI is Entry)
                        {
                            Entry componentEntry = (Entry)child2UI;
                            if (!string.IsNullOrEmpty(componentEntry.Text))
                            {
                                if (!string.IsNullOrEmpty(whereClause))
                                {
                                    whereClause += " OR ";
                                }

                                whereClause += SetWhereClauseByDataType(ConfigManager.CircuitFilterToolSettings.FeederColumn, componentEntry.Text);
                            }
                        }
                    }
                }
            }
            return whereClause;
        }

        private String FindTypedInFeeder(String feeder)
        {
            // Maps a circuit ID back to the raw text the user typed by comparing the sanitized,
            // uppercased entry with the ID: typed ab12 matches AB12 and returns ab12. Only Entry
            // controls placed directly in UIStackLayout are checked, a mixed-case ID never
            // matches, and the empty string means no entry matched.
            foreach (var childUI in UIStackLayout.Children)
            {
                if (childUI is Entry)
                {
                    Entry componentEntry = (Entry)childUI;
                    if (!string.IsNullOrEmpty(componentEntry.Text))
                    {
                        if (EFUtils.SanitizeTickInString(componentEntry.Text).ToUpper().Equals(feeder))
                        {
                            return componentEntry.Text;
                        }
                    }
                }
            }
            return string.Empty;
        }

        //
        // Returns the value as a numeric literal, or as a quoted string when it is not a number.
        //
        private static string ToNumberLiteral(string value)
        {
            // Parsing uses the invariant culture with NumberStyles.Float, so 12, -3.5 and 1e3 are
            // emitted bare, while 12A or 3,5 come back quoted. The sanitized text is returned
            // rather than the parsed number, so its original formatting is kept.
            string sanitized = EFUtils.SanitizeTickInString(value);
            decimal number;
            return decimal.TryParse(sanitized, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? sanitized : "'" + sanitized + "'";
        }

        //
        // Set the where clause using the proper data type found in the configuration file.
        //
        private string SetWhereClauseByDataType(string queryField, string queryVal)
        {
            string strWhereClause = string.Empty;
            // DataType must be exactly STRING or NUMBER, case-sensitive. Any other value throws,
            // which ends the search through the catch in QueryFeederTable.
            switch (ConfigManager.CircuitFilterToolSettings.DataType)
            {
                case "STRING":
                    // With ForceUppercaseSearch, both the column and the value are uppercased, so
                    // typed ab1 matches stored AB1, ab1 or Ab1. Without it, the match is an exact
                    // comparison against the quoted value.
                    strWhereClause += (!ConfigManager.CircuitFilterToolSettings.ForceUppercaseSearch) ?
                        queryField + " = '" + EFUtils.SanitizeTickInString(queryVal) + "'" :
                        "Upper(" + queryField + ") = '" + EFUtils.SanitizeTickInString(queryVal.ToUpper()) + "'";
                    break;
                case "NUMBER":
                    strWhereClause += queryField + " = " + ToNumberLiteral(queryVal);
                    break;
                default:
                    throw new Exception("Invalid field data type of " + ConfigManager.CircuitFilterToolSettings.DataType.ToUpper() + " found in config file ...");
            }

            return strWhereClause;
        }

        private string SetDefinitionExpressionByDataType(string queryField, string queryVal, string typedInFeederID)
        {
            // Builds the layer filter for one field and one circuit. Unlike the search clause, it
            // never wraps the column in Upper(), because these expressions are applied to map
            // layers rather than to the feeder table.
            string strWhereClause = string.Empty;
            string sanitizedInput = EFUtils.SanitizeTickInString(queryVal);
            switch (ConfigManager.CircuitFilterToolSettings.DataType)
            {
                case "STRING":
                    // Tests the upper- and lowercase forms of the ID, plus the raw typed text when
                    // that differs from both. For example, ID Ab12 typed as aB12 gives col =
                    // 'AB12' OR col = 'ab12' OR col = 'aB12'.
                    if (ConfigManager.CircuitFilterToolSettings.ForceUppercaseSearch)
                    {
                        strWhereClause += queryField + " = '" + sanitizedInput.ToUpper() + "' OR " + queryField + " = '" + sanitizedInput.ToLower() + "'";
                        // The typed text is compared here without sanitizing, and the extra test
                        // is skipped when it is empty, which is what FindTypedInFeeder returns
                        // when no entry matched.
                        if (sanitizedInput != typedInFeederID.ToLower() && sanitizedInput != typedInFeederID.ToUpper() && typedInFeederID != string.Empty)
                        {
                            // We fell back to querying the back-end database, and there was at least a partial match.
                            strWhereClause += " OR " + queryField + " = '" + EFUtils.SanitizeTickInString(typedInFeederID) + "'";
                        }
                    }
                    else
                    {
                        strWhereClause += queryField + " = '" + sanitizedInput + "'";
                    }
                    break;
                case "NUMBER":
                    strWhereClause += queryField + " = " + ToNumberLiteral(queryVal);
                    break;
                default:
                    throw new Exception("Invalid field data type of " + ConfigManager.CircuitFilterToolSettings.DataType.ToUpper() + " found in config file ...");
            }

            return strWhereClause;
        }

        //
        // Method to clear existing graphics.
        //
        private void ClearGraphics()
        {
            // The null check covers calls made before SetTool has fetched the overlay.
            if (m_CircuitFilterToolGraphicsLayer != null)
            {
                m_CircuitFilterToolGraphicsLayer.Graphics.Clear();
            }
        }

        //
        // Method to clear the feeder search.
        //
        public void FeederSearchClear(object parameter)
        {
            try
            {
                // Blanks every Entry, including those nested one level down in child StackLayouts,
                // then drops the results and undoes filtering.
                foreach (var childUI in UIStackLayout.Children)
                {
                    if (childUI is Entry)
                    {
                        Entry componentEntry = (Entry)childUI;
                        componentEntry.Text = string.Empty;
                    }
                    else if (childUI is StackLayout)
                    {
                        StackLayout childLayout = (StackLayout)childUI;
                        foreach (var child2UI in childLayout.Children)
                        {
                            if (child2UI is Entry)
                            {
                                Entry componentEntry = (Entry)child2UI;
                                componentEntry.Text = string.Empty;
                            }
                        }
                    }
                }

                ClearGraphics();
                // Clearing Circuits fires CollectionChanged, which disables the zoom command and
                // clears the dynamic-layers flag before the resets below run.
                Circuits.Clear();
                ResetDefinitionQueries();
                ResetLayerVisibilitiesToOriginal();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error clearing the Feeder Search.");
            }
        }
        #endregion

        #region "Layer Filtering Methods..."

        private SimpleLineSymbol GetLineSymbolForCircuit(Circuit circuit, int brushWidth = 0)
        {
            SimpleLineSymbol lineSymbol = new SimpleLineSymbol();
            lineSymbol.Color = EFUtils.GetColorFromHex(circuit.ColorHex);
            // Uses width 8 unless a positive brushWidth is passed; no caller in this class passes
            // one.
            lineSymbol.Width = (brushWidth > 0) ? brushWidth : 2 * 4;
            return lineSymbol;
        }

        bool FeatureLayerMatchesCircuitDeviceLayer(FeatureLayer featLayer, CircuitDeviceLayer circDevLayer)
        {
            bool ret = false;
            try
            {
                // Compares the configured name, case-insensitively, against the layer name, then
                // the table's display name, then the table name. Any exception, such as a null
                // name or a missing FeatureTable, counts as no match.
                string circDevLayerName = circDevLayer.Name.ToLower();
                if (circDevLayerName.Equals(featLayer.Name.ToLower()))
                {
                    ret = true;
                }
                else
                {
                    var tbl = featLayer.FeatureTable;
                    if (circDevLayerName.Equals(tbl.DisplayName.ToLower()) || circDevLayerName.Equals(tbl.TableName.ToLower()))
                    {
                        ret = true;
                    }
                }
            }
            catch {
            }
            return ret;
        }

        CachedDefinitionExpression FindOriginalDefinitionExpression(FeatureLayer featureLayer)
        {
            CachedDefinitionExpression ret = null;
            // Matches by layer reference and returns the last matching entry, or null if none
            // matches. SetLayerVisibilityAndDefQueries adds an entry only when this returns null,
            // so each layer has at most one.
            foreach (CachedDefinitionExpression cachedDefExp in CachedDefinitionExpressions)
            {
                if (cachedDefExp.ModifiedFeatureLayer == featureLayer)
                {
                    ret = cachedDefExp;
                }
            }
            return ret;
        }

        void SetLayerVisibilityAndDefQueries()
        {
            if (UsingSimpleCircuitFiltering())
            {
                // Simple mode: every feature layer known to LayerObserver that matches a
                // configured device layer has its definition expression replaced outright, not
                // combined, by an OR over all search fields and circuits.
                IReadOnlyList<FeatureLayer> currentFeatureLayers = LayerObserver.Instance.GetFeatureLayers();
                foreach (FeatureLayer featureLayer in currentFeatureLayers)
                {
                    // A layer that matches several device layers ends up with the expression built
                    // for the last of them in configuration order.
                    foreach (CircuitDeviceLayer circDevLayer in ConfigManager.CircuitFilterToolSettings.CircuitDeviceLayers)
                    {
                        if (FeatureLayerMatchesCircuitDeviceLayer(featureLayer,circDevLayer))
                        {
                            CachedDefinitionExpression cachedDefExp = FindOriginalDefinitionExpression(featureLayer);
                            string newDefExp = null;
                            bool newDefinitionExpressionRequired = false;
                            // On the first touch of a layer, its current expression is remembered
                            // so ResetDefinitionQueries restores that original rather than a
                            // filter written by a later call.
                            if (cachedDefExp == null)
                            {
                                cachedDefExp = new CachedDefinitionExpression();
                                cachedDefExp.ModifiedFeatureLayer = featureLayer;
                                cachedDefExp.OriginalDefinitionExpression = featureLayer.DefinitionExpression;
                                newDefinitionExpressionRequired = true;
                            }
                            // Clauses are built field by field: fields SUB and FDR with circuits A
                            // and B (STRING, no uppercasing) give SUB = 'A' OR SUB = 'B' OR FDR =
                            // 'A' OR FDR = 'B'.
                            foreach (string field in circDevLayer.SearchFields)
                            {
                                foreach (Circuit circuit in Circuits)
                                {
                                    if (!string.IsNullOrEmpty(newDefExp))
                                    {
                                        newDefExp += " OR ";
                                    }
                                    // Give me the where clause based on the field data type
                                    // for example: SUBSTATION = '2010' or SUBNUMBER = 2010
                                    newDefExp += SetDefinitionExpressionByDataType(field, circuit.CircuitID, circuit.TypedInFeederID);

                                }
                            }
                            // Nothing is written when there are no circuits or no search fields,
                            // so the layer keeps its current filter.
                            if (!string.IsNullOrEmpty(newDefExp))
                            {
                                try
                                {
                                    featureLayer.DefinitionExpression = newDefExp;
                                    if (newDefinitionExpressionRequired)
                                    {
                                        // The layer is cached only after the assignment succeeds,
                                        // so a layer whose expression could not be set is not
                                        // restored later; assignment failures are swallowed.
                                        CachedDefinitionExpressions.Add(cachedDefExp);
                                    }
                                    // Recall that we don't really hide the map layers per se, instead she reduce down the data to nothingness
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Complex mode. The ids here are labels of visible map services, and later checks
                // compare both map service labels and map layer Ids against them.
                List<string> visibleLayersIds = GetVisibleLayerIds();

                /*
                  We want to have Electric form the back ground and have edit data come up on top of that.  The following will do just that
             */

                foreach (string electricLayer in ConfigManager.CircuitFilterToolSettings.ElectricMapServiceLayers)
                {
                    // For each configured electric layer, LayerVisibilityChanged is raised with
                    // false once per visible map service, because every visible label is in
                    // visibleLayersIds.
                    foreach (MapService m in ApplicationManager.AddDataTool.OperationalLayers)
                    {
                        // Only turn off the visibility of Electric Layers that are visible to begin with.
                        if (m.Visible)
                        {
                            if (visibleLayersIds.Contains(m.Label))
                            {
                                EFEventManager.LayerVisibilityChanged(this, electricLayer, false, false);
                            }
                        }
                    }
                }

                /*
                    We want to be able to look at whatever has been configured to be searched and make it visible if it is not existent and 
                    adjust what is displayed if so.  The below will do just that
                */
                foreach (CircuitDeviceLayer circuitDevLyr in ConfigManager.CircuitFilterToolSettings.CircuitDeviceLayers)
                {
                    // Device layers are looked up by configured name and handled only when their
                    // Id is among the visible service labels; such layers are forced visible.
                    foreach (Layer lyr in EFUtils.GetMapLayersByName(circuitDevLyr.Name))
                    {
                        if (visibleLayersIds.Contains(lyr.Id))
                        {
                            if (!lyr.IsVisible)
                            {
                                lyr.IsVisible = true;
                            }
                            if (lyr is FeatureLayer)
                            {
                                FeatureLayer featLyr = (FeatureLayer)lyr;
                                bool queryRequiredOnVisibleLayer = false;
                                foreach (CyroRex.Models.Circuit circuit in Circuits)
                                {
                                    // A substring test on the current expression text: once every
                                    // circuit ID appears somewhere in it, no clause is added,
                                    // which keeps repeated calls from stacking ANDs. An ID of 12
                                    // also counts as present inside 112.
                                    if (!featLyr.DefinitionExpression.Contains(circuit.CircuitID) & (circuitDevLyr.SearchFields.Count > 0))
                                    {
                                        queryRequiredOnVisibleLayer = true;
                                        break;
                                    }
                                }
                                if (queryRequiredOnVisibleLayer)
                                {
                                    // Built field by field just like the simple-mode clause. With
                                    // an existing STATUS = 1 filter it ends up as (STATUS = 1) AND
                                    // (SUB = 'A' OR SUB = 'B').
                                    string whereClause = string.Empty;
                                    foreach (string field in circuitDevLyr.SearchFields)
                                    {
                                        foreach (CyroRex.Models.Circuit circuit in Circuits)
                                        {
                                            if (!string.IsNullOrEmpty(whereClause))
                                            {
                                                whereClause += " OR ";
                                            }
                                            // Give me the where clause based on the field data type
                                            // for example: SUBSTATION = '2010' or SUBNUMBER = 2010
                                            whereClause += SetDefinitionExpressionByDataType(field, circuit.CircuitID, circuit.TypedInFeederID);
                                        }
                                    }

                                    //We need to add to the current WHERE clause or create a new one.

                                    if (string.IsNullOrEmpty(featLyr.DefinitionExpression))
                                    {
                                        // An empty expression is replaced by the circuit clause
                                        // alone.
                                        featLyr.DefinitionExpression = whereClause;
                                    }
                                    else
                                    {
                                        // The existing expression and the circuit clause are each
                                        // wrapped in parentheses before being ANDed, so neither's
                                        // ORs can combine with the other and widen it.
                                        featLyr.DefinitionExpression = $"({featLyr.DefinitionExpression}) AND ({whereClause})";
                                    }

                                    // Labels are switched on only for layers that received a new
                                    // clause; ResetDefinitionQueries later turns them on or off
                                    // again.
                                    featLyr.LabelsEnabled = true;
                                }

                            }
                        }
                    }
                }
            }
        }

        List<string> GetVisibleLayerIds()
        {
            // Returns each visible MapService label once. The outer loop repeats the same scan for
            // each configured electric layer, so the result is the same for one such layer or
            // many, and empty when none is configured.
            List<String> ids = new List<string>();
            foreach (string electricLayer in ConfigManager.CircuitFilterToolSettings.ElectricMapServiceLayers)
            {
                foreach (MapService m in ApplicationManager.AddDataTool.OperationalLayers)
                {
                    if (m.Visible)
                    {
                        if (!ids.Contains(m.Label))
                        {
                            ids.Add(m.Label);
                        }
                    }
                }
            }
            return ids;
        }
        #endregion

        #region "Zooming"

        //
        // Method to zoom to a circuit.
        //
        private void ZoomToCircuit(Circuit circuit)
        {
            try
            {
                // QueryConductors sets the geometry only for circuits whose conductors were found;
                // otherwise a toast reports the missing circuit. The zoom uses the same expansion
                // and viewpoint arguments as ZoomToAllCircuits.
                if (circuit.CircuitGeometry != null)
                {
                    // Zoom to the theoretical ConductorCircuit selected by the user when clicking on the ListView.
                    EFUtils.SetMapViewpoint(EFUtils.ExpandWebMercatorEnvelope(circuit.CircuitGeometry.Extent, 5E-05), 0.5);
                }
                else
                {
                    EFMessenger.toastMsg("No circuits found for circuit " + circuit.CircuitID + " ...");
                }

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error zooming to ciruit.");
            }
        }
        #endregion

        #region "Event Handlers"

        /// <summary>
        /// Zooms to all circuits.
        /// </summary>
        /// <param name="parameter">Parameter.</param>
        private void ZoomToAllCircuits(object parameter)
        {
            // The overlay extent covers every circuit graphic, so one viewpoint frames all
            // results. Exceptions are not caught here; when this is called from QueryFeederTable,
            // its catch reports them.
            EFUtils.SetMapViewpoint(EFUtils.ExpandWebMercatorEnvelope(m_CircuitFilterToolGraphicsLayer.Extent, 5E-05), 0.5);
        }

        /// <summary>
        /// Method to handle if an item was tapped.
        /// </summary>
        /// <param name="parameter">Parameter.</param>
        public void ItemTapped(object parameter)
        {
            // Taps that leave nothing selected are ignored.
            if (SelectedCircuit != null)
            { 
                ZoomToCircuit(SelectedCircuit);
            }
        }

        void ResetDefinitionQueries()
        {
            if (UsingSimpleCircuitFiltering())
            {
                // Simple mode puts back each cached original expression and ignores layers that
                // refuse the assignment. It then empties the cache so the next filter caches fresh
                // originals.
                foreach (CachedDefinitionExpression cachedDefExp in CachedDefinitionExpressions)
                {
                    try
                    {
                        cachedDefExp.ModifiedFeatureLayer.DefinitionExpression = cachedDefExp.OriginalDefinitionExpression;
                    }
                    catch
                    {
                    }
                }
                CachedDefinitionExpressions.Clear();
            }
            else
            {
                // Complex mode looks up stored queries per device layer in
                // ApplicationManager.LayerDefinitionQueries, keyed by Id, Name and MinScale joined
                // with a vertical bar.
                foreach (CircuitDeviceLayer circuitDevLyr in ConfigManager.CircuitFilterToolSettings.CircuitDeviceLayers)
                {
                    List<Layer> layers = EFUtils.GetMapLayersByName(circuitDevLyr.Name);
                    // Recomputed for every device layer, although the result does not change
                    // within this loop.
                    List<string> visibleLayerIds = GetVisibleLayerIds();
                    foreach (Layer lyr in layers)
                    {
                        if (lyr is FeatureLayer)
                        {
                            FeatureLayer featLyr = (FeatureLayer)lyr;
                            string temp = $"{lyr.Id}|{lyr.Name}|{lyr.MinScale}";

                            // Restore the stored definition queries.

                            if (ApplicationManager.LayerDefinitionQueries.Keys.Contains(temp))
                            {
                                featLyr.DefinitionExpression = ApplicationManager.LayerDefinitionQueries[temp];
                                // Restored layers are shown, with labels, only when their Id is a
                                // visible map service label.
                                if (visibleLayerIds.Contains(lyr.Id))
                                {
                                    lyr.IsVisible = true;
                                    featLyr.LabelsEnabled = true;
                                }
                            }
                            else if (m_OperationalLayersVisibilities.Any())
                            {
                                // With no stored query but a snapshot from SetTool present, the
                                // filter is opened to all rows with 1=1, and the layer is hidden
                                // with labels off.
                                featLyr.DefinitionExpression = "1=1";
                                featLyr.LabelsEnabled = false;
                                lyr.IsVisible = false;
                            }
                        }
                    }
                }
            }

        }

        #region "Tool Handling"

        //
        // Method to set the query tool - called when the map layers control has its "Ok" button pressed.
        //
        public async override void SetTool()
        {
            try
            {
                // The flag is refreshed even when the tool is already active, before the early
                // return below.
                ApplicationManager.AddDataTool.IsAnotherToolHandlingDynamicLayers = Circuits.Count > 0;

                // EFEventManager_evEFToolChanged calls this before updating m_CurrentToolType, and
                // the check runs before any await, so it sees the previous tool there.
                if (m_CurrentToolType == EFTools.CircuitFilterTool)
                {
                    return;
                }

                //
                // Check to see if the number of colors equals the number of max circuits specified.
                //
                if (ConfigManager.CircuitFilterToolSettings.MaxCircuits != ConfigManager.CircuitFilterToolSettings.CircuitColors.Count)
                {
                    // MaxCircuits must equal the number of CircuitColors because QueryFeederTable
                    // indexes the color list by distinct circuit count. On a mismatch the tool is
                    // hidden and no UI or geodatabase setup happens.
                    ToolVisible = false;
                    await EFMessenger.warningMsg("Configuration file is not defined with the same number of colors as maximum searchable circuits." + Environment.NewLine + Environment.NewLine +
                           "Please contact a system administrator to address this issue ...");
                }
                else
                {
                    // The UI is built only once. Later activations reuse it and also skip the
                    // geodatabase check below, which is nested inside this block.
                    if (StackLayoutUI == null)
                    {
                        // The template starts with a single entry field; further fields come from
                        // the add command.
                        CreateUI(new DataTemplate(() =>
                        {
                            try
                            {
                                // Create a stack layout.
                                UIStackLayout.Orientation = StackOrientation.Vertical;
                                UIStackLayout.Padding = 5;

                                // Create an entry field.
                                UIStackLayout.Children.Add(CreateEntry(true));
                                return UIStackLayout;
                            }
                            catch (Exception ex)
                            {
                                EFMessenger.ShowAndLogExceptions(ex, "Error creating the UI while setting the circuit filter tool.");
                                return null;
                            }
                        }));

                        // Check the geodatabase once
                        if (m_FeederServiceFeatureTable == null || m_ConductorServiceFeatureTable == null)
                        {
                            // The geodatabase path is the DataDirectory resolved by
                            // EFUtils.GetAppDirectory, combined with the geodatabase file name
                            // from the settings.
                            string gdbPath = Path.Combine(EFUtils.GetAppDirectory(ConfigManager.CircuitFilterToolSettings.DataDirectory), ConfigManager.CircuitFilterToolSettings.CircuitFilterGeodatabase);
                            if (File.Exists(gdbPath))
                            {
                                // IsBusy stays raised across the awaited open and is cleared in
                                // the finally block.
                                IsBusy = true;
                                BusyContent = "Initializing circuit geodatabase ...";
                                Geodatabase geodatabase = await m_LocalGDBStallion.OpenGeodatabase(gdbPath);
                                // The overlay is fetched alongside the tables, so it stays null
                                // whenever the geodatabase file was not found.
                                m_CircuitFilterToolGraphicsLayer = EFUtils.GetToolGraphicsLayer("CircuitFilterToolGraphics");
                                m_FeederServiceFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(geodatabase, ConfigManager.CircuitFilterToolSettings.FeederTable);
                                m_ConductorServiceFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(geodatabase, ConfigManager.CircuitFilterToolSettings.ConductorLayer);
                            }
                            else
                            {
                                await EFMessenger.warningMsg("Cannot find " + gdbPath + " ...");
                            }
                        }
                    }

                    // Set layer visibility.
                    if (m_CircuitFilterToolGraphicsLayer != null)
                    {
                        // Make the layer visible for the tool.
                        m_CircuitFilterToolGraphicsLayer.IsVisible = true;
                    }

                    //Need to switch layer groups and run a query.
                    if (!UsingSimpleCircuitFiltering())
                    {
                        // Complex mode snapshots visibility on every activation: the full
                        // operational layer tree for ResetLayerVisibilitiesToOriginal, and each
                        // configured electric map service for UnsetTool.
                        m_LayerVisibilities.Clear();
                        m_OperationalLayersVisibilities = EFUtils.SaveOperationalLayerVisiblity();

                        // 
                        // Currently, the service layers are not dynamically based for non electric.
                        //
                        // Go through list of groups and turn them on/off.
                        //
                        foreach (string lyr in ConfigManager.CircuitFilterToolSettings.ElectricMapServiceLayers)
                        {
                            MapService ms = ApplicationManager.AddDataTool.OperationalLayers.FirstOrDefault(m => m.Label == lyr);
                            if (ms != null)
                            {
                                // Dictionary.Add throws on a label listed twice in
                                // ElectricMapServiceLayers; the catch reports it and the rest of
                                // setup is skipped.
                                m_LayerVisibilities.Add(lyr, ms.Visible);
                            }
                        }
                    }

                    // Reapplies filtering for circuits still listed from an earlier activation.
                    if (Circuits.Count > 0)
                    {
                        SetLayerVisibilityAndDefQueries();
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error setting the circuit filter tool.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        //
        // Method to unset the query tool.
        // Called when something else (other than the map layers control happens)
        public override void UnsetTool()
        {
            try
            {
                // Reset the definition expressions if there are no groups visible present in
                // the CircuitFilterToolSettings group. 

                if (UsingSimpleCircuitFiltering())
                {
                    // Simple mode always restores the cached expressions when the tool is left.
                    ResetDefinitionQueries();
                }
                else
                {
                   
                    // Complex mode hands dynamic layer handling back to the add-data tool before
                    // anything else.
                    ApplicationManager.AddDataTool.IsAnotherToolHandlingDynamicLayers = false;
                    if (ConfigManager.CircuitFilterToolSettings != null)
                    {
                        foreach (string lyr in ConfigManager.CircuitFilterToolSettings.ElectricMapServiceLayers)
                        {
                            MapService ms = ApplicationManager.AddDataTool.OperationalLayers.FirstOrDefault(m => m.Label == lyr);
                            if (ms != null)
                            {
                                if (! ms.Visible)
                                {

                                    // Resets queries only if some configured electric map service
                                    // is currently hidden. One reset covers every device layer,
                                    // hence the break.
                                    ResetDefinitionQueries();
                                    break;
                                }
                            }
                        }
                    }
                }
                // Hide the circuit graphics.
                if (m_CircuitFilterToolGraphicsLayer != null)
                {
                    // Make the layer not visible for the tool.
                    m_CircuitFilterToolGraphicsLayer.IsVisible = false;
                }

                // For complex circuit filtering, go back to the prior electric map server configuration.
                if (!UsingSimpleCircuitFiltering())
                {
                    // Replays the visibility snapshot taken in SetTool, raising an event only for
                    // services whose visibility now differs from it.
                    foreach (var kvp in m_LayerVisibilities)
                    {
                        MapService ms = ApplicationManager.AddDataTool.OperationalLayers.FirstOrDefault(m => m.Label == kvp.Key);
                        if (ms != null)
                            if (ms.Visible != kvp.Value)
                                EFEventManager.LayerVisibilityChanged(this, kvp.Key, kvp.Value, false);
                    }
                    ResetLayerVisibilitiesToOriginal();
                }

                // Cleared in both modes so the next SetTool starts from a fresh snapshot.
                m_LayerVisibilities.Clear();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error unsetting the circuit filter tool.");
            }
        }

        private void ResetLayerVisibilitiesToOriginal()
        {
            // Pairs Map.OperationalLayers with the snapshot by index. Layers beyond the snapshot's
            // length keep their current visibility, so the layer order must still match the one
            // saved in SetTool.
            if (!UsingSimpleCircuitFiltering() && m_OperationalLayersVisibilities.Any())
            {
                //
                // Reset the visibility to previous defaults
                //
                for (int i = 0; i < ApplicationManager.MainMapView.Map.OperationalLayers.Count; i++)
                {
                    if (i < m_OperationalLayersVisibilities.Count)
                    {
                        SetLayerVisibility(ApplicationManager.MainMapView.Map.OperationalLayers[i], m_OperationalLayersVisibilities[i]);

                        //
                        // Set the Map Server Group visibility.
                        //
                        MapService ms = ApplicationManager.AddDataTool.OperationalLayers.FirstOrDefault(m => m.Label == m_OperationalLayersVisibilities[i].LayerName);

                        // Only reset the layer visiblity that was changed.
                        if (ms != null && ms.Visible != m_OperationalLayersVisibilities[i].IsVisible)
                        {
                            EFEventManager.LayerVisibilityChanged(this, m_OperationalLayersVisibilities[i].LayerName, m_OperationalLayersVisibilities[i].IsVisible, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Method to recursively set the visibility of the operational layers.
        /// </summary>
        /// <param name="layer">Layer.</param>
        /// <param name="operationalLayersVisibility">Operatoinal layers visibility.</param>
        private void SetLayerVisibility(Layer layer, OperationalLayersVisibility operationalLayersVisibility)
        {
            // Feature and group layers take the saved flag; other layer types are left as they
            // are. Group children are paired with SubLayers by index, so SubLayers needs at least
            // as many items as the group has layers, or the indexing throws.
            if (layer is FeatureLayer)
            {
                layer.IsVisible = operationalLayersVisibility.IsVisible;
            }
            else if (layer is GroupLayer)
            {
                GroupLayer groupLayer = (GroupLayer)layer;
                layer.IsVisible = operationalLayersVisibility.IsVisible;
                for (int i = 0; i < groupLayer.Layers.Count; i++)
                {
                    SetLayerVisibility(groupLayer.Layers[i], operationalLayersVisibility.SubLayers[i]);
                }
            }
        }
        #endregion

        //
        // Override of the remove entry from the base class.
        //
        protected override void RemoveEntry(object parameter)
        {
            // The finally block re-evaluates the add command against MaxCircuits even if the base
            // removal throws; that exception still propagates to the caller.
            try
            {
                // Call the base class method to do the heavy lifting of removing the entry.
                base.RemoveEntry(parameter);
            }
            finally
            {
                // Here we care about only enabling additional entries if we have not reached our max.
                EnableAddAdditionalEntries(ConfigManager.CircuitFilterToolSettings.MaxCircuits);
            }
        }

        /// <summary>
        /// Raises the EF config loaded event.
        /// </summary>
        /// <param name="e">The event object. Unused in this class.</param>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Raises the EF map tool changed event.
        /// </summary>
        /// <param name="e">The event object. Unused in this class.</param>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
        }

        /// <summary>
        /// Raises the EF tool changed event.
        /// </summary>
        /// <param name="e">The event object.</param>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            // This part is key.
            // Depending on the tool type passed in, we may need to set or unset this tool.
            if (e.CurrentTool == EFTools.CircuitFilterTool)
            {
                // SetTool runs only on a switch into this tool; every change to any other tool,
                // including changes between two other tools, calls UnsetTool.
                if (m_CurrentToolType != EFTools.CircuitFilterTool)
                {
                    SetTool();
                }
            }
            else
            {
                UnsetTool();
            }

            // Update the local tool type reference.
            m_CurrentToolType = e.CurrentTool;
        }
        #endregion
    }
}
