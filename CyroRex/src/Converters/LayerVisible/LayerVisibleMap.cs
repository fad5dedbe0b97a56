/*
 * Extends the layer check to a MapService. A hidden service counts as visible, while a visible one
 * is visible only if every matching operational layer and all of its sublayers are shown.
 */
using CyroRex.Components;
using CyroRex.Models;
using Esri.ArcGISRuntime.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroRex.Converters.LayerVisible
{
    public class LayerVisibleMap: LayerVisible
    {
        public LayerVisibleMap():base()
        {

        }

        public bool isVisible(MapService ms)
        {
            bool isVisible = true;

            if (ms.Visible)
            {
                isVisible = allSubLayersVisible(ms);
                return isVisible;
            }

            return isVisible;
        }
        private bool allSubLayersVisible(MapService ms)
        {
            List<Layer> layerTreeList = getLayers(ms);
            // A missing list, as when MobileMapPackage is empty or the lookup threw, counts as
            // visible.
            if (layerTreeList == null) return true;
            foreach (Layer layer in layerTreeList)
            {
                if (!layer.IsVisible)
                {
                    return false;
                }
            }
            // Reached only when every matched layer is itself visible, since the first loop
            // returns early otherwise.
            foreach (Layer layer in layerTreeList)
            {
                if (!base.isVisible(layer))
                {
                    return false;
                }
            }


            return true;
        }

        private List<Layer> getLayers(MapService ms)
        {
            try
            {
                if (!String.IsNullOrEmpty(ms.MobileMapPackage))
                {
                    // Matches layers whose Id equals the service Label ignoring case, since both
                    // go through ToUpper.
                    return ApplicationManager.MainMapView.Map.OperationalLayers.Where(l => l.Id.ToUpper() == ms.Label.ToUpper())
                        .ToList();
                }
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e, "Error getting layers.", false);
            }
            return null;
        }
    }
}
