/*
 * Drives the map's point, line and area measuring tool. A command picks the mode, loads the
 * matching unit choices from configuration and starts an ArcGIS sketch on the main map view. A
 * point tap is projected and shown as coordinates or a reverse-geocoded address. Line and polygon
 * edits update a geodetic length or area on each geometry change. A double tap adds the current
 * sketch as a graphic, and after each point result or double tap, sketching restarts from a short
 * timer. The last geometry and chosen unit per mode are kept in fields, so a unit change
 * recalculates without redrawing. Configuration loading must run first, because it builds the
 * symbols and the overlay the other methods draw with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Geometry;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Data;
using CyroRex.Commanding;
using CyroRex.Components;
using static CyroRex.Components.EFEnums;
using static CyroRex.Components.EFLocationStallion;
using CyroRex.Utils;
using CyroRex.Events;
using CyroRex.Models;

namespace CyroRex.ViewModels
{
    /// <summary>
    /// Registers itself with ApplicationManager in the constructor and listens to map events only
    /// between SetTool and UnsetTool.
    /// </summary>
    public class MeasureToolViewModel : ViewModelBase
    {
        #region "Member Variables"
        /// <summary>
        /// Marker drawn at a measured point; null until the config-loaded handler resolves it.
        /// </summary>
        private PictureMarkerSymbol m_PictureMarkerSymbol;
        /// <summary>
        /// Description of the unit last chosen for each mode, kept across mode switches so
        /// PopulateMeasureValues can reselect it by matching Description.
        /// </summary>
        private string m_SavedPointMeasureCode;
        private string m_SavedLineMeasureCode;
        private string m_SavedAreaMeasureCode;
        /// <summary>
        /// Holds placed point markers and finished shapes. It is assigned by the config-loaded
        /// handler, so ClearGraphicsLayer checks it for null.
        /// </summary>
        private GraphicsOverlay m_GraphicsOverlay;
        /// <summary>
        /// Line and fill symbols copied onto the sketch editor's style before line and polygon
        /// sketches.
        /// </summary>
        private SketchStyle m_SketchStyle = new SketchStyle();
        /// <summary>
        /// Latest geometry per mode, kept so a unit change in SelectedMeasureCode can redo the
        /// result; ClearResults resets all three to null.
        /// </summary>
        private Geometry m_PointGeometry;
        private Geometry m_LineGeometry;
        private Geometry m_AreaGeometry;
        private MeasureObject _selectedMeasureCode = null;
        /// <summary>
        /// Setting a different unit records its Description for its mode. If that mode already has
        /// a geometry, MeasureResult is recomputed in the new unit. The check compares references,
        /// so assigning the same object again does nothing, which is why PopulateMeasureValues sets
        /// null first.
        /// </summary>
        public MeasureObject SelectedMeasureCode
        {
            get
            {
                return _selectedMeasureCode;

            }
            set
            {
                if (value != SelectedMeasureCode)
                {
                    _selectedMeasureCode = value;
                    OnPropertyChanged(nameof(SelectedMeasureCode));
                    if (value != null)
                    {
                        switch (SelectedMeasureCode.MeasureType)
                        {
                            case MeasureTools.Point:
                                m_SavedPointMeasureCode = value.Description;
                                if (m_PointGeometry != null)
                                {
                                    // Re-places the marker and schedules a new point sketch, since
                                    // SetPointCoordinate restarts sketching in its finally block.
                                    SetPointCoordinate(m_PointGeometry);
                                }
                                break;
                            case MeasureTools.Line:
                                m_SavedLineMeasureCode = value.Description;
                                if (m_LineGeometry != null)
                                {
                                    
                                    SetLineMeasurement(m_LineGeometry);
                                }
                                break;
                            case MeasureTools.Area:
                                m_SavedAreaMeasureCode = value.Description;
                                if (m_AreaGeometry != null)
                                {
                                    SetPolyMeasurement(m_AreaGeometry);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                
                }
            }
        }
        /// <summary>
        /// Sketch mode of the active measuring tool; DrawMeasureShape, the geometry-changed and
        /// double-tap handlers and Clear all branch on it.
        /// </summary>
        private SketchCreationMode _currentCreationMode;
        public SketchCreationMode CurrentCreationMode
        {
            get
            {
                return _currentCreationMode;

            }
            set
            {
                _currentCreationMode = value;
                OnPropertyChanged(nameof(CurrentCreationMode));
            }
        }
        /// <summary>
        /// Text shown to the user; empty when nothing has been measured.
        /// </summary>
        private string _measureResult = string.Empty;
        public string MeasureResult
        {
            get
            {
                return _measureResult;

            }
            set
            {
                _measureResult = value;
                OnPropertyChanged(nameof(MeasureResult));
            }
        }
        /// <summary>
        /// Set true when a measuring mode is picked, and false on config load and in UnsetTool.
        /// </summary>
        private bool _isEnabled = false;
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;

            }
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Units offered for the current mode, rebuilt from configuration by PopulateMeasureValues
        /// on each mode change.
        /// </summary>
        private List<MeasureObject> _measureValues = new List<MeasureObject>();
        public List<MeasureObject> MeasureValues
        {
            get
            {
                return _measureValues;

            }
            set
            {
                _measureValues = value;
                OnPropertyChanged(nameof(MeasureValues));
            }
        }
        #endregion


        #region "constructors and destructors"
        /// <summary>
        /// Registers this instance with ApplicationManager so other code can reach it, then creates
        /// the commands.
        /// </summary>
        public MeasureToolViewModel() : base("")
        {
            ApplicationManager.MeasureTool = this;
            WireCommands();
            
        }
        #endregion

        #region "Commands"

        public RelayCommand SetMeasureToolCommand { get; private set; }
        public RelayCommand ClearCommand { get; private set; }

        /// <summary>
        /// Both commands start enabled, and neither ties its enabled state to IsEnabled.
        /// </summary>
        private void WireCommands()
        {
            SetMeasureToolCommand = new RelayCommand(SetMeasureTool) { IsEnabled = true };
            ClearCommand = new RelayCommand(Clear) { IsEnabled = true };
        }

        /// <summary>
        /// Expects a MeasureTools value; any other parameter type fails the cast, and the catch
        /// shows the error. Each call first clears earlier results and cancels any running sketch.
        /// It then sets the sketch mode, reloads unit choices, announces the map tool change and
        /// starts sketching. DrawMeasureShape is started without being awaited, so this returns
        /// while the sketch still waits for input.
        /// </summary>
        public async void SetMeasureTool(object parameter)
        {
            try
            {
                MeasureTools measureTool = (MeasureTools)parameter;
                if (!IsEnabled)
                {
                    IsEnabled = true;
                }

                ClearResults();
                switch (measureTool)
                {
                    case MeasureTools.Point:
                        CurrentCreationMode = SketchCreationMode.Point;
                        PopulateMeasureValues(MeasureTools.Point);
                        EFEventManager.MapToolChanged(this, MapToolType.GetPointCoordinates,"");
                        break;
                    case MeasureTools.Line:
                        CurrentCreationMode = SketchCreationMode.Polyline;
                        PopulateMeasureValues(MeasureTools.Line);
                        EFEventManager.MapToolChanged(this, MapToolType.MeasureLine,"");
                        break;
                    case MeasureTools.Area:
                        CurrentCreationMode = SketchCreationMode.Polygon;
                        PopulateMeasureValues(MeasureTools.Area);
                        EFEventManager.MapToolChanged(this, MapToolType.MeasureArea,"");
                        break;
                    default:
                        // An unlisted value only warns. CurrentCreationMode keeps its earlier
                        // value, and the DrawMeasureShape call below then uses that value.
                        await EFMessenger.warningMsg("Only allowable parameters to this method are POINT, LINE, or AREA ...");
                        break;
                }

                DrawMeasureShape();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }

        }

        /// <summary>
        /// Starts one sketch session for the current mode. A point session ends after one tap and
        /// its geometry goes straight to SetPointCoordinate. Line and polygon results are read
        /// through GeometryChanged and the double-tap handler, so their awaited result is not used.
        /// A sketch cancelled through the editor's cancel command, as ClearResults does, ends with
        /// TaskCanceledException, which is ignored.
        /// </summary>
        private async Task DrawMeasureShape()
        {
            try
            {
                switch (CurrentCreationMode)
                {
                    case (SketchCreationMode.Point):
                        m_PointGeometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(CurrentCreationMode, false);
                        SetPointCoordinate(m_PointGeometry);
                        break;
                    case (SketchCreationMode.Polyline):
                        // The style is set before each start so the sketch uses the highlight
                        // symbols loaded with the configuration.
                        ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_SketchStyle.FillSymbol;
                        ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_SketchStyle.LineSymbol;
                        await ApplicationManager.MainMapView.SketchEditor.StartAsync(CurrentCreationMode, false);
                        break;
                    case (SketchCreationMode.Polygon):
                        ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_SketchStyle.FillSymbol;
                        ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_SketchStyle.LineSymbol;
                        await ApplicationManager.MainMapView.SketchEditor.StartAsync(CurrentCreationMode, false);
                        break;
                    default:
                        break;
                }

            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Runs on every sketch edit while SetTool's subscription is in place, so the shown length
        /// or area follows each added or moved vertex. Point sketches are handled by
        /// DrawMeasureShape instead.
        /// </summary>
        private void SketchEditor_GeometryChanged(object sender, GeometryChangedEventArgs e)
        {
            try
            {

                switch (CurrentCreationMode)
                {
                    case SketchCreationMode.Polyline:
                        m_LineGeometry = e.NewGeometry;
                        SetLineMeasurement(e.NewGeometry);
                        break;
                    case SketchCreationMode.Polygon:
                        m_AreaGeometry = e.NewGeometry;
                        SetPolyMeasurement(e.NewGeometry);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Draws the marker, projects the point into the selected unit's spatial reference and
        /// formats it by the unit's abbreviation, compared in upper case. The finally block
        /// schedules the next point sketch even when the geometry is null, the lookup finds nothing
        /// or an exception is caught, so point mode keeps accepting taps.
        /// </summary>
        private async Task SetPointCoordinate(Geometry geom)
        {

            try
            {
                if (geom != null)
                {
                    // Only one point marker shows at a time: the previous marker is removed before
                    // the new one is added.
                    ClearGraphicsLayer();
                    MeasureResult = string.Empty;
                    Graphic pntGraficLocation = new Graphic()
                    {
                        Geometry = geom,
                        Symbol = m_PictureMarkerSymbol
                    };
                    m_GraphicsOverlay.Graphics.Add(pntGraficLocation);
                    // SpatialReferenceCode is used as the well-known ID of the target reference,
                    // so coordinates come out in that system's units.
                    var spRef = new SpatialReference(SelectedMeasureCode.SpatialReferenceCode);
                    var adjMapPnt = GeometryEngine.Project(geom, spRef) as MapPoint;

                    var coordDisplay = string.Empty;
                    // Example for DEC: latitude 40.712776 and longitude -74.005974 show as
                    // 'Latitude:   40.71278' and 'Longitude: -74.00597'. Latitude comes first
                    // here, while the numeric cases list X before Y.
                    switch (SelectedMeasureCode.Abbreviation.ToUpper())
                    {
                        case "3857":
                            coordDisplay = $"X: {adjMapPnt.X:0}\nY: {adjMapPnt.Y:0}";
                            break;
                        case "DEC":
                            coordDisplay = $"Latitude:   {adjMapPnt.Y:0.00000}\nLongitude: {adjMapPnt.X:0.00000}";
                            break;
                        case "DEG":
                            coordDisplay = $"Latitude:   {FormatDegsMinsSecs(adjMapPnt.Y, "lat")}" + "\n" + $"Longitude: {FormatDegsMinsSecs(adjMapPnt.X, "lon")}";
                            break;
                        case "102688":
                        case "NAD83":
                            // Thousands separators with five decimals, e.g. 1234567.891 prints as
                            // 1,234,567.89100.
                            coordDisplay = $"X: {adjMapPnt.X:0,0.00000}\nY: {adjMapPnt.Y:0,0.00000}";
                            break;
                        case "ADDR":
                            // Uses the configured tolerance, and only the first candidate is
                            // shown. With no candidates the marker is removed and the method
                            // returns, leaving MeasureResult empty as set above.
                            var results = await ReverseGeocode(adjMapPnt, ConfigManager.MeasureToolSettings.ReverseGeocodeTolerance);
                            if (results == null || results.Count == 0)
                            {
                                EFMessenger.toastMsg("Unable to find address for location ...");
                                ClearGraphicsLayer();
                                return;
                            }

                            coordDisplay = FormatReverseGeocodeAddressString(results[0], AddressFormatType.TwoLines);
                            break;
                        // An unmatched abbreviation leaves the result empty while the marker stays
                        // on the map.
                        default:
                            break;
                    }

                    MeasureResult = coordDisplay;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);

            }
            finally
            {
                // Restarts sketching from a one-shot 10 ms timer on the UI thread rather than
                // inline; returning false stops the timer after one run.
                Device.StartTimer(TimeSpan.FromMilliseconds(10), () =>
                {
                    DrawMeasureShape(); ;

                    return false;
                });
            }
        }
        /// <summary>
        /// Computes the geodetic length along the geodesic and multiplies it by the unit's
        /// ConversionFactor. For example, a raw length of 1500 with factor 0.001 and abbreviation
        /// km shows 'Length: 1.50 km'.
        /// </summary>
        private void SetLineMeasurement(Geometry geom)
        {
            try
            {
                var measValue = GeometryEngine.LengthGeodetic(geom, null, GeodeticCurveType.Geodesic) * SelectedMeasureCode.ConversionFactor;
                MeasureResult = $"Length: {measValue:#,##0.00} {SelectedMeasureCode.Abbreviation}";
                var poly = geom as Polyline;
                // The azimuth line needs at least two vertices in the first part. It uses only the
                // last segment, so it reports the bearing of the segment being drawn.
                if (ConfigManager.MeasureToolSettings.ShowAzimuth && poly.Parts[0].PointCount > 1)
                {
                    GeodeticDistanceResult results = null;
                    results = GeometryEngine.DistanceGeodetic(poly.Parts[0].Points[poly.Parts[0].PointCount - 2],
                        poly.Parts[0].Points[(poly.Parts[0].PointCount - 1)],
                        LinearUnits.Meters,
                        AngularUnits.Degrees,
                        GeodeticCurveType.Geodesic);
                    // Azimuth1 is the forward bearing in degrees from the second-to-last vertex
                    // toward the last, shown with four decimals.
                    MeasureResult = $"{MeasureResult}\nSegment Angle: {results.Azimuth1:###0.0000}°";
                }

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }

        }
        /// <summary>
        /// Math.Abs keeps the area non-negative whatever the sign of the geodetic result, and the
        /// conversion factor is applied after that. For example, a raw area of -2500 with factor
        /// 0.0001 shows 'Area: 0.25' followed by the abbreviation.
        /// </summary>
        private void SetPolyMeasurement(Geometry geom)
        {
            try
            {
                var measValue = GeometryEngine.AreaGeodetic(geom, null, GeodeticCurveType.Geodesic);
                MeasureResult = $"Area: {Math.Abs(measValue) * SelectedMeasureCode.ConversionFactor:#,##0.00} {SelectedMeasureCode.Abbreviation}";
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }

        }
        #endregion

        #region "private functions"
        /// <summary>
        /// Bound to ClearCommand. Wipes results, then restarts the tool for the current mode so the
        /// user can measure again. Before any mode has been picked, only the clearing happens.
        /// SetMeasureTool clears once more on its own.
        /// </summary>
        public void Clear(object parameter)
        {
            try
            {
                ClearResults();
                switch (CurrentCreationMode)
                {
                    case SketchCreationMode.Polyline:
                        SetMeasureTool(MeasureTools.Line);
                        break;
                    case SketchCreationMode.Polygon:
                        SetMeasureTool(MeasureTools.Area);
                        break;
                    case SketchCreationMode.Point:
                        SetMeasureTool(MeasureTools.Point);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Resets the overlay, stored geometries and text, then cancels the active sketch if the
        /// editor allows it. Used on mode change, Clear and UnsetTool, so a later unit change has
        /// no geometry to recompute.
        /// </summary>
        private void ClearResults()
        {
            try
            {
                ClearGraphicsLayer();
                m_PointGeometry = null;
                m_LineGeometry = null;
                m_AreaGeometry = null;
                MeasureResult = string.Empty;
                if (ApplicationManager.MainMapView.SketchEditor.CancelCommand.CanExecute(null))
                {
                    ApplicationManager.MainMapView.SketchEditor.CancelCommand.Execute(null);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        private void ClearGraphicsLayer()
        {
            if (m_GraphicsOverlay != null)
            {
                m_GraphicsOverlay.Graphics.Clear();
            }
        }
        /// <summary>
        /// Filters the configured MeasureObjects to the given mode, then reselects that mode's
        /// saved unit by Description. It falls back to the first entry when nothing was saved or
        /// nothing matches. Selecting through the property runs its setter, which saves the choice
        /// again and recomputes any stored geometry.
        /// </summary>
        private void PopulateMeasureValues(MeasureTools selTool)
        {
            try
            {
                // Nulling first lets the later assignment pass the setter's reference check even
                // when the same configured object is chosen again.
                SelectedMeasureCode = null;
                MeasureValues.Clear();
                MeasureValues = (from m in ConfigManager.MeasureToolSettings.MeasureObjects where m.MeasureType == selTool select m).ToList();
                switch (selTool)
                {
                    case MeasureTools.Point:
                        if (!string.IsNullOrEmpty(m_SavedPointMeasureCode))
                        {
                            SelectedMeasureCode = (from mv in MeasureValues where mv.Description == m_SavedPointMeasureCode select mv).FirstOrDefault();
                        }
                        break;
                    case MeasureTools.Line:
                        if (!string.IsNullOrEmpty(m_SavedLineMeasureCode))
                        {
                            SelectedMeasureCode = (from mv in MeasureValues where mv.Description == m_SavedLineMeasureCode select mv).FirstOrDefault();
                        }
                        break;
                    case MeasureTools.Area:
                        if (!string.IsNullOrEmpty(m_SavedAreaMeasureCode))
                        {
                            SelectedMeasureCode = (from mv in MeasureValues where mv.Description == m_SavedAreaMeasureCode select mv).FirstOrDefault();
                        }
                        break;
                    default:
                        break;
                }

                if (SelectedMeasureCode == null)
                {
                    // With no configured values for the mode this index throws, and the catch
                    // shows and logs it.
                    SelectedMeasureCode = MeasureValues[0];
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Marks the double tap handled and copies the sketch's current geometry into a graphic
        /// with the mode's symbol. The geometry is stored for later unit changes, and sketching
        /// restarts after 10 ms, so a new shape can begin while the finished one stays drawn.
        /// </summary>
        private void MainMapView_GeoViewDoubleTapped(object sender, Esri.ArcGISRuntime.Xamarin.Forms.GeoViewInputEventArgs e)
        {
            e.Handled = true;
            var graphic = new Graphic()
            {
                Geometry = ApplicationManager.MainMapView.SketchEditor.Geometry
            };

            switch (CurrentCreationMode)
            {
                case SketchCreationMode.Polyline:
                    graphic.Symbol = m_SketchStyle.LineSymbol;
                    m_LineGeometry = graphic.Geometry;
                    break;
                case SketchCreationMode.Polygon:
                    graphic.Symbol = m_SketchStyle.FillSymbol;
                    m_AreaGeometry = graphic.Geometry;
                    break;
                default:
                    break;
            }
            m_GraphicsOverlay.Graphics.Add(graphic);
            Device.StartTimer(TimeSpan.FromMilliseconds(10), () =>
            {
                DrawMeasureShape(); ;

                return false;
            });
        }
        /// <summary>
        /// Converts decimal degrees to whole degrees, whole minutes and seconds rounded to a whole
        /// number. It appends N/S for type 'lat' and E/W for anything else, and zero counts as N or
        /// E. Example: for -73.9857, 0.9857 × 60 = 59.142 gives 59 minutes, and 0.142 × 60 = 8.52
        /// prints as 9, so the result is 73° 59' 9" W.
        /// </summary>
        private string FormatDegsMinsSecs(double value, string type)
        {
            var absoluteValue = Math.Abs(value);
            var dec_deg = (int)absoluteValue;
            var min = (absoluteValue - dec_deg) * 60;
            var dec_min = (int)min;
            var dec_sec = (min - dec_min) * 60;
            string strValue = string.Format("{0}° {1}\' {2:0}\"", dec_deg, dec_min, dec_sec);
            string dir = string.Empty;
            if (value < 0)
            {
                if (type == "lat")
                {
                    dir = "S";
                }
                else
                {
                    dir = "W";
                }
            }
            else
            {
                if (type == "lat")
                {
                    dir = "N";
                }
                else
                {
                    dir = "E";
                }
            }
            return strValue + " " + dir;
        }
        #endregion

        #region "Events"
        /// <summary>
        /// Runs once configuration has loaded. Disables the tool and prepares the marker, highlight
        /// symbols, locator services and the named overlay that the drawing methods use.
        /// </summary>
        public override async void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            try
            {
                IsEnabled = false;
                m_PictureMarkerSymbol = await EFUtils.GetPointLocationPictureMarkerSymbol();
                m_SketchStyle.FillSymbol = EFUtils.GetPolygonHighlightSymbol();
                m_SketchStyle.LineSymbol = EFUtils.GetLineHighlightSymbol();
                EFLocationStallion.InitializeLocatorServices();
                m_GraphicsOverlay = EFUtils.GetToolGraphicsLayer("MeasureToolGraphicsLayer");
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Hooks the map events when the measure tool becomes current, and unhooks them and clears
        /// results otherwise.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == EFTools.MeasureTool)
            {
                SetTool();

            }
            else
            {
                UnsetTool();
            }
        }
        /// <summary>
        /// The three measuring map tools attach this tool's handlers; any other map tool detaches
        /// them and clears results.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
            switch (e.ToolType)
            {
                case MapToolType.GetPointCoordinates:
                case MapToolType.MeasureLine:
                case MapToolType.MeasureArea:
                    SetTool();
                    break;
                default:
                    UnsetTool();
                    break;
            }

        }
        #endregion

        #region "GeoViewModel Interface Implementation"
        /// <summary>
        /// Removing each handler before adding it keeps a single subscription however many times
        /// SetTool runs.
        /// </summary>
        public override void SetTool()
        {

            ApplicationManager.MainMapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;
            ApplicationManager.MainMapView.GeoViewDoubleTapped -= MainMapView_GeoViewDoubleTapped;

            ApplicationManager.MainMapView.SketchEditor.GeometryChanged += SketchEditor_GeometryChanged;
            ApplicationManager.MainMapView.GeoViewDoubleTapped += MainMapView_GeoViewDoubleTapped;

        }
        /// <summary>
        /// Disables the tool, stops listening to sketch and double-tap events and cancels any
        /// sketch through ClearResults.
        /// </summary>
        public override void UnsetTool()
        {
            IsEnabled = false;
            ApplicationManager.MainMapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;
            ApplicationManager.MainMapView.GeoViewDoubleTapped -= MainMapView_GeoViewDoubleTapped;
            ClearResults();
        }



        #endregion
    }
}
