// Stand-in for ArcGIS Runtime's feature layers: a layer shows a feature table's features, keeps a
// selection of them and answers identify requests by querying its table; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Symbology;

namespace Esri.ArcGISRuntime.Mapping
{
    public enum FeatureRenderingMode
    {
        Static,
        Dynamic
    }

    public enum SelectionMode
    {
        New
    }

    public class FeatureLayer : Layer
    {
        readonly List<Feature> selection = new List<Feature>();

        FeatureTable featureTable;

        public FeatureLayer()
        {
        }

        public FeatureLayer(FeatureTable featureTable)
        {
            FeatureTable = featureTable;
        }

        public FeatureTable FeatureTable
        {
            get => featureTable;
            set
            {
                featureTable = value;
                if (value != null)
                    value.FeatureLayer = this;
            }
        }

        public Renderer Renderer { get; set; }

        /// <summary>An SQL condition limiting the features shown; empty for all.</summary>
        public string DefinitionExpression { get; set; } = string.Empty;

        public bool LabelsEnabled { get; set; }

        public FeatureRenderingMode RenderingMode { get; set; }

        public override Envelope FullExtent => FeatureTable?.LoadStatus == LoadStatus.Loaded ? FeatureTable.QueryExtent() : null;

        /// <summary>A layer of the same table, which then belongs to the clone.</summary>
        internal override Layer CreateClone()
        {
            return new FeatureLayer(FeatureTable) { Renderer = Renderer, DefinitionExpression = DefinitionExpression, LabelsEnabled = LabelsEnabled, RenderingMode = RenderingMode };
        }

        /// <summary>Loads the table; the layer takes its name and renderer from it unless given its own.</summary>
        protected override async Task OnLoadAsync()
        {
            if (FeatureTable == null)
                throw new InvalidOperationException("The layer has no feature table.");
            await FeatureTable.LoadAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(Name))
                Name = FeatureTable.DisplayName;
            if (Renderer == null)
                Renderer = FeatureTable.LayerInfo?.DrawingInfo?.Renderer;
        }

        public void SelectFeature(Feature feature)
        {
            SelectFeatures(new[] { feature });
        }

        public void SelectFeatures(IEnumerable<Feature> features)
        {
            lock (selection)
            {
                foreach (var feature in features)
                {
                    if (!selection.Any(s => Same(s, feature)))
                        selection.Add(feature);
                }
            }
        }

        /// <summary>Whether two features are the same row: the same object, or the same object id in the same table.</summary>
        static bool Same(Feature a, Feature b)
        {
            var objectIdField = a.FeatureTable?.ObjectIdField;
            return a == b || (a.FeatureTable == b.FeatureTable && objectIdField != null
                && a.GetAttributeValue(objectIdField) != null && Equals(a.GetAttributeValue(objectIdField), b.GetAttributeValue(objectIdField)));
        }

        public void ClearSelection()
        {
            lock (selection)
                selection.Clear();
        }

        public Task<FeatureQueryResult> GetSelectedFeaturesAsync()
        {
            lock (selection)
                return Task.FromResult(new FeatureQueryResult(selection.ToList()));
        }

        /// <summary>Selects the shown features that the query finds, in place of the selection.</summary>
        public async Task<FeatureQueryResult> SelectFeaturesAsync(QueryParameters parameters, SelectionMode mode)
        {
            var result = await FeatureTable.QueryFeaturesAsync(Shown(parameters)).ConfigureAwait(false);
            ClearSelection();
            SelectFeatures(result);
            return result;
        }

        internal override async Task<IReadOnlyList<GeoElement>> IdentifyAsync(Envelope area, int maximumResults)
        {
            var parameters = new QueryParameters { Geometry = area, MaxFeatures = maximumResults == int.MaxValue ? 0 : maximumResults };
            var result = await FeatureTable.QueryFeaturesAsync(Shown(parameters)).ConfigureAwait(false);
            return result.Cast<GeoElement>().ToList();
        }

        /// <summary>The query limited to the features the definition expression lets the layer show.</summary>
        QueryParameters Shown(QueryParameters parameters)
        {
            var conditions = new[] { DefinitionExpression, parameters.WhereClause }.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => "(" + c + ")");
            return parameters.WithWhereClause(string.Join(" AND ", conditions));
        }
    }
}
