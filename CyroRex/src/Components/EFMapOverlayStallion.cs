using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using CyroRex.Utils;
using Xamarin.Forms;
using System;

namespace CyroRex.Components
{
    /// <summary>    
    /// Contains methods that manage the creation and display of overlays on the map.
    /// </summary>
    public static class EFMapOverlayStallion
    {
        /// <summary>
        /// Handles the creation of graphic items with associated overlay attributes on the map using a simple point geometry.
        /// Takes the following variables and displays the graphic
        ///               :mapPoint The MapPoint for the graphic on the map
        ///               :graphicsOverlay The GraphicsOverlay for the graphic to be added to in the map
        ///               :overlayText String for the text of the overlay
        ///               :overlayTitle String for the title of the overlay
        ///               :sym The Symbol used for the graphic
        /// </summary>                
        public static void AddPointGraphicWithOverlayAttributes(MapPoint mapPoint, GraphicsOverlay graphicsOverlay, string overlayText, string overlayTitle, Symbol sym)
        {
            // A null symbol makes the graphic use the picture marker from EFUtils, and a null
            // textGraphic adds no label.
            AddPointGraphicWithOverlayAttributes(mapPoint, graphicsOverlay, overlayText, overlayTitle, sym, null);
        }

        /// <summary>
        /// Handles the creation of graphic items with associated overlay attributes on the map using a simple point geometry.
        /// Takes the following variables and displays the graphic
        ///               :mapPoint The MapPoint for the graphic on the map
        ///               :graphicsOverlay The GraphicsOverlay for the graphic to be added to in the map
        ///               :overlayText String for the text of the overlay
        ///               :overlayTitle String for the title of the overlay
        ///               :sym The Symbol used for the graphic
        ///               :textGraphic The Text Graphic to be associated with and displayed with the main graphic.
        /// </summary>                
        public static void AddPointGraphicWithOverlayAttributes(MapPoint mapPoint, GraphicsOverlay graphicsOverlay,
                                                                string overlayText, string overlayTitle, Symbol sym, Graphic textGraphic)
        {
            //Run on the main thread so that it updates the UI properly
            Device.BeginInvokeOnMainThread(async () =>
            {
                //Create the overlay items
                var graphic = new Graphic();
                // The work runs later on the main thread, so the caller returns before the graphic
                // is on the map. Any exception raised here is not seen by the caller.
                graphic.Geometry = mapPoint;

                PictureMarkerSymbol newSym = null;
                // With no symbol given, the default marker is fetched asynchronously, and the
                // graphic is added only after that fetch completes.
                if (sym == null)
                {
                    newSym = await EFUtils.GetPointLocationPictureMarkerSymbol();
                    graphic.Symbol = newSym;
                }
                else
                {
                    graphic.Symbol = sym;
                }
               
                //Create the overlay attributes for the graphic
                graphic.Attributes.Add("OverlayText", overlayText);
                //Create the overlay attributes for the graphic
                graphic.Attributes.Add("OverlayTitle", overlayTitle);

                //Add the graphic to the overlay
                graphicsOverlay.Graphics.Add(graphic);
                // The overlay is made visible on every add, so a layer hidden earlier shows again
                // once a point is added to it.
                graphicsOverlay.IsVisible = true;

                // The label graphic goes in after the point graphic, so it is drawn above the
                // marker.
                if (textGraphic != null)
                {
                    graphicsOverlay.Graphics.Add(textGraphic);
                }

                return;               
            });
        }


        /// <summary>
        /// Removes all overlays on the map.
        /// </summary>
        public static void ClearMapOverlays()
        {
            (ApplicationManager.MainMapView).GraphicsOverlays.Clear();
        }
    }
}
