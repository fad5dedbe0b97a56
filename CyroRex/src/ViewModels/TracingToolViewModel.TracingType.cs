/*
 * Adds to the tracing view model the private enum that tells electric tracing from gas tracing,
 * used where behavior branches by trace type.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Esri.ArcGISRuntime.Tasks.Offline;
using Xamarin.Forms;

using Esri.ArcGISRuntime.Location;
using Syncfusion.SfDataGrid.XForms;


using SQLite;

using System.Net.Http;
using Esri.ArcGISRuntime.Tasks;


namespace CyroRex.ViewModels
{
    /// <summary>
    /// reusable tracing tab class supporting: electric, gas, water
    /// </summary>
    /// <seealso cref="Base.ViewModelBase" />

    public partial class TracingToolViewModel : ViewModelBase
    {
        /// <summary>
        /// __NotSet is the third value, for when no trace type has been chosen; code that only
        /// checks for Electric treats it like Gas.
        /// </summary>
        private enum TracingType { Electric, Gas, __NotSet };
    }
}
