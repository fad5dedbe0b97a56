namespace Esri.ArcGISRuntime.UI
{
    /// <summary>
    /// A set of device input types.
    /// </summary>
    internal enum PointerDeviceType
    {
        /// <summary>
        /// Input is from a touch device.
        /// </summary>
        Touch,

        /// <summary>
        /// Input is from a mouse device. Using this DeviceType is optional.
        /// </summary>
        Mouse,

        /// <summary>
        /// Input is from a stylus device. Using this DeviceType is optional.
        /// </summary>
        Stylus,

    }
}
