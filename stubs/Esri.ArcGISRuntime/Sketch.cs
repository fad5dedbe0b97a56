// Stand-in for ArcGIS Runtime's sketch editor: it builds a geometry from the points tapped on its
// map view (and from the path of a drag for freehand shapes), moves an edited geometry with a drag,
// keeps undo and redo steps, shows the sketch in the view's sketch overlay and completes or cancels
// the sketch on command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Symbology;

namespace Esri.ArcGISRuntime.UI
{
    using Geometry = Esri.ArcGISRuntime.Geometry.Geometry;

    public enum SketchCreationMode
    {
        Point,
        Multipoint,
        Polyline,
        Polygon,
        FreehandPolygon,
        FreehandLine,
        Rectangle
    }

    public enum SketchResizeMode
    {
        Uniform
    }

    /// <summary>
    /// Only AllowMove and AllowVertexEditing are read by this stub's editor. AllowRotate,
    /// RequireSelectionBeforeDrag and ResizeMode change nothing here, whereas ArcGIS Runtime uses
    /// them to rotate the geometry, to require a selection before a drag, and to resize.
    /// </summary>
    public class SketchEditConfiguration
    {
        public bool AllowMove { get; set; } = true;

        public bool AllowRotate { get; set; } = true;

        public bool AllowVertexEditing { get; set; } = true;

        public bool RequireSelectionBeforeDrag { get; set; }

        public SketchResizeMode ResizeMode { get; set; }
    }

    public class SketchStyle
    {
        public Symbol FillSymbol { get; set; } = new SimpleFillSymbol { Color = System.Drawing.Color.FromArgb(64, 0, 0, 0), Outline = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, System.Drawing.Color.Black, 1) };

        public Symbol LineSymbol { get; set; } = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, System.Drawing.Color.Black, 1);

        public Symbol VertexSymbol { get; set; } = new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, System.Drawing.Color.White, 8);

        /// <summary>
        /// This stub never draws this symbol because it selects no vertex, whereas ArcGIS Runtime
        /// draws the selected vertex with it.
        /// </summary>
        public Symbol SelectedVertexSymbol { get; set; } = new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, System.Drawing.Color.Cyan, 10);
    }

    public sealed class GeometryChangedEventArgs : EventArgs
    {
        internal GeometryChangedEventArgs(Geometry newGeometry)
        {
            NewGeometry = newGeometry;
        }

        public Geometry NewGeometry { get; }
    }

    public class SketchEditor
    {
        /// <summary>How near a drag has to start to the sketch to move it, in device-independent pixels.</summary>
        const double DragTolerance = 22;

        readonly Stack<Geometry> undo = new Stack<Geometry>();
        readonly Stack<Geometry> redo = new Stack<Geometry>();
        readonly List<MapPoint> freehand = new List<MapPoint>();
        readonly SketchCommand complete;
        readonly SketchCommand cancel;
        readonly SketchCommand undoCommand;
        readonly SketchCommand redoCommand;
        IMapView mapView;
        TaskCompletionSource<Geometry> sketch;
        SketchCreationMode creationMode;
        bool drawAndEdit;
        bool editing;
        MapPoint corner;
        MapPoint dragFrom;
        Geometry beforeDrag;

        public SketchEditor()
        {
            complete = new SketchCommand(() => IsEnabled && IsComplete(Geometry), Complete);
            cancel = new SketchCommand(() => IsEnabled, Cancel);
            undoCommand = new SketchCommand(() => IsEnabled && undo.Count > 0, Undo);
            redoCommand = new SketchCommand(() => IsEnabled && redo.Count > 0, Redo);
        }

        public event EventHandler<GeometryChangedEventArgs> GeometryChanged;

        /// <summary>While true, pointer moves edit the sketch and do not pan the map.</summary>
        public bool DisableNavigationOnPointerMove { get; private set; }

        public SketchStyle Style { get; set; } = new SketchStyle();

        /// <summary>The configuration of the current or last sketch; none before the first.</summary>
        public SketchEditConfiguration EditConfiguration { get; private set; }

        public bool IsEnabled { get; private set; }

        public Geometry Geometry { get; private set; }

        public ICommand CompleteCommand => complete;

        public ICommand CancelCommand => cancel;

        public ICommand UndoCommand => undoCommand;

        public ICommand RedoCommand => redoCommand;

        /// <summary>The view whose taps and drags the editor takes.</summary>
        internal IMapView MapView
        {
            get => mapView;
            set
            {
                if (mapView != null)
                {
                    mapView.GeoViewTapped -= OnTapped;
                    mapView.MapViewPointerMoving -= OnPointerMoving;
                    mapView.MapViewPointerReleased -= OnPointerReleased;
                }
                mapView = value;
                if (mapView != null)
                {
                    mapView.GeoViewTapped += OnTapped;
                    mapView.MapViewPointerMoving += OnPointerMoving;
                    mapView.MapViewPointerReleased += OnPointerReleased;
                }
            }
        }

        /// <summary>
        /// Sketches a new geometry; without drawAndEdit, a point, a rectangle or a freehand shape is
        /// complete as soon as it is drawn. The task ends with the geometry when the sketch is
        /// completed, and is cancelled when the sketch is.
        /// </summary>
        public Task<Geometry> StartAsync(SketchCreationMode creationMode, bool drawAndEdit)
        {
            return Start(null, creationMode, drawAndEdit, new SketchEditConfiguration());
        }

        /// <summary>Edits a geometry: taps add vertices or move a point, a drag from the geometry moves it.</summary>
        public Task<Geometry> StartAsync(Geometry geometry, SketchCreationMode creationMode, SketchEditConfiguration editConfiguration)
        {
            return Start(geometry, creationMode, true, editConfiguration ?? new SketchEditConfiguration());
        }

        /// <summary>Puts another geometry in place of the sketch's, as a step that can be undone.</summary>
        public void ReplaceGeometry(Geometry geometry)
        {
            Change(geometry);
        }

        Task<Geometry> Start(Geometry geometry, SketchCreationMode mode, bool drawAndEdit, SketchEditConfiguration configuration)
        {
            if (mapView == null)
                throw new InvalidOperationException("The sketch editor is not in a map view.");
            if (IsEnabled)
                Cancel();
            creationMode = mode;
            this.drawAndEdit = drawAndEdit;
            editing = geometry != null;
            EditConfiguration = configuration;
            Geometry = geometry == null || Equals(geometry.SpatialReference, mapView.SpatialReference) ? geometry : GeometryEngine.Project(geometry, mapView.SpatialReference);
            corner = null;
            freehand.Clear();
            DisableNavigationOnPointerMove = Freehand(mode);
            IsEnabled = true;
            sketch = new TaskCompletionSource<Geometry>(TaskCreationOptions.RunContinuationsAsynchronously);
            Refresh();
            return sketch.Task;
        }

        void Complete()
        {
            if (!IsEnabled || !IsComplete(Geometry))
                return;
            var result = Geometry;
            var task = sketch;
            Stop();
            task.TrySetResult(result);
        }

        void Cancel()
        {
            if (!IsEnabled)
                return;
            var task = sketch;
            Stop();
            task.TrySetCanceled();
        }

        void Stop()
        {
            IsEnabled = false;
            Geometry = null;
            undo.Clear();
            redo.Clear();
            freehand.Clear();
            corner = null;
            dragFrom = null;
            DisableNavigationOnPointerMove = false;
            Refresh();
        }

        void Undo()
        {
            if (!IsEnabled || undo.Count == 0)
                return;
            redo.Push(Geometry);
            Show(undo.Pop());
        }

        void Redo()
        {
            if (!IsEnabled || redo.Count == 0)
                return;
            undo.Push(Geometry);
            Show(redo.Pop());
        }

        /// <summary>A new geometry for the sketch, as a step that can be undone.</summary>
        void Change(Geometry geometry)
        {
            undo.Push(Geometry);
            redo.Clear();
            Show(geometry);
        }

        void Show(Geometry geometry)
        {
            Geometry = geometry;
            Refresh();
            GeometryChanged?.Invoke(this, new GeometryChangedEventArgs(geometry));
        }

        /// <summary>Whether a geometry has the points its creation mode needs.</summary>
        bool IsComplete(Geometry geometry)
        {
            switch (geometry)
            {
                case MapPoint point:
                    return !point.IsEmpty;
                case Multipoint multipoint:
                    return multipoint.Points.Count > 0;
                case Polygon polygon:
                    return polygon.Parts.Any(p => p.PointCount > 2);
                case Polyline polyline:
                    return polyline.Parts.Any(p => p.PointCount > 1);
                default:
                    return false;
            }
        }

        void OnTapped(object sender, IGeoViewInputEventArgs e)
        {
            if (!IsEnabled)
                return;
            var location = mapView.ScreenToLocation(e.Position.X, e.Position.Y);
            if (location == null)
                return;
            var configuration = EditConfiguration;
            switch (creationMode)
            {
                case SketchCreationMode.Point:
                    if (editing && !configuration.AllowMove && !configuration.AllowVertexEditing)
                        return;
                    Change(location);
                    if (!drawAndEdit)
                        Complete();
                    break;
                case SketchCreationMode.Multipoint:
                    if (editing && !configuration.AllowVertexEditing)
                        return;
                    Change(new Multipoint(Vertices().Concat(new[] { location }), location.SpatialReference));
                    break;
                case SketchCreationMode.Polyline:
                case SketchCreationMode.Polygon:
                    if (editing && !configuration.AllowVertexEditing)
                        return;
                    Change(WithVertex(location));
                    break;
                case SketchCreationMode.Rectangle:
                    if (corner == null)
                    {
                        corner = location;
                        return;
                    }
                    var rectangle = new Envelope(corner, location);
                    corner = null;
                    Change(new Polygon(rectangle.Corners(), location.SpatialReference));
                    if (!drawAndEdit)
                        Complete();
                    break;
            }
        }

        /// <summary>The sketch with a vertex added to the end of its last part.</summary>
        Geometry WithVertex(MapPoint location)
        {
            var parts = (Geometry as Multipart)?.Parts.Select(p => p.Points.ToList()).ToList() ?? new List<List<MapPoint>>();
            if (parts.Count == 0)
                parts.Add(new List<MapPoint>());
            parts[parts.Count - 1].Add(location);
            if (creationMode == SketchCreationMode.Polygon)
                return new Polygon(parts, location.SpatialReference);
            return new Polyline(parts, location.SpatialReference);
        }

        IEnumerable<MapPoint> Vertices()
        {
            switch (Geometry)
            {
                case MapPoint point:
                    return new[] { point };
                case Multipoint multipoint:
                    return multipoint.Points;
                case Multipart multipart:
                    return multipart.Parts.SelectMany(p => p.Points);
                default:
                    return Enumerable.Empty<MapPoint>();
            }
        }

        void OnPointerMoving(object sender, IGeoViewManipulationInputEventArgs e)
        {
            if (!IsEnabled)
                return;
            var location = mapView.ScreenToLocation(e.Position.X, e.Position.Y);
            if (location == null)
                return;
            if (Freehand(creationMode))
            {
                if (freehand.Count == 0)
                    beforeDrag = Geometry;
                freehand.Add(location);
                Geometry = FreehandGeometry();
                Refresh();
                return;
            }
            // Here a drag that starts near the sketch always moves the whole geometry. ArcGIS
            // Runtime also lets a drag on a vertex move just that vertex when vertex editing is
            // allowed.
            if (dragFrom == null)
            {
                if (Geometry == null || !(editing || drawAndEdit) || !EditConfiguration.AllowMove || !Near(Geometry, location, e))
                    return;
                dragFrom = location;
                beforeDrag = Geometry;
                DisableNavigationOnPointerMove = true;
                return;
            }
            double dx = location.X - dragFrom.X, dy = location.Y - dragFrom.Y;
            Geometry = Geometry.Map(p => new MapPoint(p.X + dx, p.Y + dy, p.Z, p.SpatialReference), Geometry.SpatialReference);
            dragFrom = location;
            Refresh();
        }

        static bool Freehand(SketchCreationMode mode) => mode == SketchCreationMode.FreehandPolygon || mode == SketchCreationMode.FreehandLine;

        Geometry FreehandGeometry() => creationMode == SketchCreationMode.FreehandLine
            ? new Polyline(freehand.ToList(), freehand[0].SpatialReference)
            : (Geometry)new Polygon(freehand.ToList(), freehand[0].SpatialReference);

        void OnPointerReleased(object sender, IDeviceIndependentPointingDevice device)
        {
            if (!IsEnabled)
                return;
            if (Freehand(creationMode) && freehand.Count > 0)
            {
                var drawn = FreehandGeometry();
                freehand.Clear();
                Geometry = beforeDrag;
                Change(drawn);
                if (!drawAndEdit)
                    Complete();
                return;
            }
            if (dragFrom == null)
                return;
            var moved = Geometry;
            dragFrom = null;
            DisableNavigationOnPointerMove = false;
            Geometry = beforeDrag;
            Change(moved);
        }

        /// <summary>Whether a location is within the drag tolerance of a geometry on the screen.</summary>
        bool Near(Geometry geometry, MapPoint location, IGeoViewInputEventArgs e)
        {
            double pixels = DragTolerance * mapView.GetScaleFactor();
            var aside = mapView.ScreenToLocation((float)(e.Position.X + pixels), e.Position.Y);
            if (aside == null)
                return false;
            double tolerance = Math.Sqrt((aside.X - location.X) * (aside.X - location.X) + (aside.Y - location.Y) * (aside.Y - location.Y));
            var projected = GeometryEngine.Project(geometry, location.SpatialReference);
            return projected.ToNts().Distance(location.ToNts()) <= tolerance;
        }

        /// <summary>Shows the sketch and its vertices in the view's sketch overlay.</summary>
        void Refresh()
        {
            var overlay = mapView?.SketchOverlay;
            if (overlay == null)
                return;
            overlay.Graphics.Clear();
            if (Geometry != null)
            {
                var symbol = Geometry is Polygon ? Style.FillSymbol : Geometry is Polyline ? Style.LineSymbol : Style.VertexSymbol;
                overlay.Graphics.Add(new Graphic(Geometry, symbol));
                if (Geometry is Multipart)
                    overlay.Graphics.Add(new Graphic(new Multipoint(Vertices(), Geometry.SpatialReference), Style.VertexSymbol));
            }
            complete.RaiseCanExecuteChanged();
            cancel.RaiseCanExecuteChanged();
            undoCommand.RaiseCanExecuteChanged();
            redoCommand.RaiseCanExecuteChanged();
        }

        sealed class SketchCommand : ICommand
        {
            readonly Func<bool> canExecute;
            readonly Action execute;

            public SketchCommand(Func<bool> canExecute, Action execute)
            {
                this.canExecute = canExecute;
                this.execute = execute;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter) => canExecute();

            public void Execute(object parameter) => execute();

            public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
