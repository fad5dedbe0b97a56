/*
 * Exposes an ArcGIS Layer's name, visibility and sublayer count for display. Setting IsVisible on
 * a GroupLayer pushes the same value to every nested sublayer. UpdateGroupLayerVisibility does the
 * reverse: it turns the layer on if it or any descendant is visible, without cascading. Layer must
 * be set before any member is read.
 */
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.Models
{
    public class LayerWrapper
    {
        /// <summary>
        /// Switches off the cascade in IsVisible only while UpdateGroupLayerVisibility runs.
        /// </summary>
        private bool _updateSubLayerVisibility = true;
        public Layer Layer { get; set; }
        public bool IsVisible
        {
            get
            {
                return Layer.IsVisible;
            }
            set
            {
                // Nothing happens when the value is unchanged. For example, setting true on an
                // already visible group leaves a hidden child hidden.
                if (value != Layer.IsVisible)
                {
                    Layer.IsVisible = value;
                    if (_updateSubLayerVisibility && Layer is GroupLayer)
                    {
                        foreach (Layer layer in Layer.SublayerContents)
                        {
                            // Layer.IsVisible now equals value, so every descendant receives the
                            // new state.
                            SetSubLayerVisibility(layer, Layer.IsVisible);
                        }
                    }
                }
            }
        }

        public int SubLayerContentsCount
        {
            get
            {
                return Layer.SublayerContents.Count;
            }
        }

        public string Name
        {
            get
            {
                return Layer.Name;
            }
        }

        /// <summary>
        /// If the group is hidden but one nested child is visible, the group becomes visible and
        /// its children keep their own states. If nothing is visible, nothing changes; this method
        /// never hides anything.
        /// </summary>
        public void UpdateGroupLayerVisibility()
        {
            if (IsSubLayerVisible(Layer))
            {
                // The flag must be cleared before the assignment so the setter does not force
                // every child visible. Restoring it afterward brings back normal cascading.
                _updateSubLayerVisibility = false;
                IsVisible = true;
                _updateSubLayerVisibility = true;
            }
        }

        /// <summary>
        /// Recurses depth first, so nested groups at any depth get the same state.
        /// </summary>
        private void SetSubLayerVisibility(Layer current, bool isVisible)
        {
            current.IsVisible = isVisible;
            if (current is GroupLayer)
            {
                foreach (Layer subCurrent in (current as GroupLayer).SublayerContents)//Each sublayer has to be updated IsVisible (done separately from IsVisible of GroupLayer)
                {
                    SetSubLayerVisibility(subCurrent, isVisible);
                }
            }
        }

        /// <summary>
        /// Returns on the first visible layer found, searching hidden groups all the way down; only
        /// leaves and fully hidden groups give false.
        /// </summary>
        private bool IsSubLayerVisible(Layer current)
        {
            if (current.IsVisible)
            {
                return true;
            }

            if (current is GroupLayer)
            {
                foreach (Layer subCurrent in (current as GroupLayer).SublayerContents)
                {
                    if (IsSubLayerVisible(subCurrent))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
