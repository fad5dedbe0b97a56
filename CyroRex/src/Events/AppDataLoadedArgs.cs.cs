using System;

namespace CyroRex.Events
{
    /// <summary>
    /// Simple event to let others know that the app data has loaded
    /// </summary>
    public class AppDataLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// Tells listeners which kind of data finished loading, so they can react to basemaps and
        /// operational layers separately.
        /// </summary>
        public enum DataType
        {
            Basemaps,
            OperationalLayers,
            OperationalLayersConfig
        }

        public DataType LoadedDataType { get; set; }
    }
}
