/*
 * Declares a standard .NET-style event handler signature taking a sender and
 * TracingRecordTraversedEventArgs.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using Esri.ArcGISRuntime.UI;
using System;

namespace CyroRex.Utils.Tracing
{
    public delegate void TraceRecordTraversedEventHandler(Object sender, TracingRecordTraversedEventArgs e);

}
