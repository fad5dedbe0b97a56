/*
 * Decides whether a map layer's whole sublayer tree is shown. It walks SublayerContents
 * recursively and reports false at the first Layer or AnnotationSublayer whose IsVisible is false.
 */
using Esri.ArcGISRuntime.Mapping;
using System.Collections.Generic;

namespace CyroRex.Converters.LayerVisible
{
    public class LayerVisible
    {
        public LayerVisible()
        {
        }

        /// <summary>
        /// The layer passed in is not itself tested for IsVisible; only its descendants are, so a
        /// hidden layer with visible sublayers yields true.
        /// </summary>
        public bool isVisible(Layer layer)
        {
            return LayerAndSubLayersVisible(layer);
        }

        private bool LayerAndSubLayersVisible(object layerObject)
        {
            // Null input and objects that are neither Layer nor AnnotationSublayer count as
            // visible.
            if (layerObject == null)
            {
                return true;
            }

            IReadOnlyList<ILayerContent> subLayers = null;
            if (layerObject is Layer)
            {
                subLayers = ((Layer)layerObject).SublayerContents;
            }
            else if (layerObject is AnnotationSublayer)
            {
                subLayers = ((AnnotationSublayer)layerObject).SublayerContents;
            }
            else
            {
                return true;
            }

            if (subLayers.Count > 0)
            {
                // Entries of other ILayerContent types are skipped. Example: group G holds visible
                // A, and A holds hidden B. A passes its own check, the recursion into A finds B,
                // and the result is false.
                foreach (var item in subLayers)
                {
                    if (item is Layer)
                    {
                        var thisLayer = (Layer)item;
                        if (!thisLayer.IsVisible)
                        {
                            return false;
                        }
                        else
                        {
                            if (!LayerAndSubLayersVisible(thisLayer))
                            {
                                return false;
                            }
                        }
                    }
                    else if (item is AnnotationSublayer)
                    {
                        var thisLayer = (AnnotationSublayer)item;
                        if (!thisLayer.IsVisible)
                        {
                            return false;
                        }
                        if (!LayerAndSubLayersVisible(thisLayer))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
