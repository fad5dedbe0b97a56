/*
 * Exposes an annotation sublayer's name, visibility and child count. Unlike LayerWrapper, it has
 * no cascading.
 */
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.Models
{
    public class LayerWrapperAnnotations
    {
        public AnnotationSublayer Layer { get; set; }
        public bool IsVisible
        {
            get
            {
                return Layer.IsVisible;
            }
            set
            {
                if (value != Layer.IsVisible)
                {
                    Layer.IsVisible = value;
                }
            }
        }

        public int SubLayerContentsCount
        {
            get
            {
                // The count is read through the IReadOnlyCollection<ILayerContent> interface.
                return ((System.Collections.Generic.IReadOnlyCollection<ILayerContent>)Layer.SublayerContents).Count;
            }
        }

        public string Name
        {
            get
            {
                return Layer.Name;
            }
        }

    }
}
