/*
 * Turns a MapService, Layer or LayerWrapper into Color.Orange when part of it is hidden and
 * Color.Default otherwise, delegating the test to LayerVisibleMap or LayerVisible.
 */
using CyroRex.Converters.LayerVisible;
using CyroRex.Models;
using Esri.ArcGISRuntime.Mapping;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class LayerVisibleToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Starts true, so null or any other type of value gets Color.Default.
            bool isVisible = true;

            if (value is MapService)
            {
                LayerVisibleMap mapLayerVisible = new LayerVisibleMap();
                isVisible = mapLayerVisible.isVisible(value as MapService);
            }
            else if (value is Layer)
            {
                LayerVisible.LayerVisible layerVisible = new LayerVisible.LayerVisible();
                isVisible = layerVisible.isVisible(value as Layer);
            }
            else if (value is LayerWrapper)
            {
                LayerVisible.LayerVisible layerVisible = new LayerVisible.LayerVisible();
                // The wrapper is unwrapped and its Layer is checked like a bare Layer.
                isVisible = layerVisible.isVisible((value as LayerWrapper).Layer);
            }

            return isVisible ? Color.Default : Color.Orange;
        }

        /// <summary>
        /// Conversion is one-way; ConvertBack returns null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
