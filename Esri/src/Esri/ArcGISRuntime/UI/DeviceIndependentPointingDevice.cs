namespace Esri.ArcGISRuntime.UI
{
    /// <summary>
    /// The pointer behind an input event: its kind, its id, how many pointers are down and which
    /// button it presses.
    /// </summary>
    internal class DeviceIndependentPointingDevice : IDeviceIndependentPointingDevice
    {
        internal enum Button
        {
            None,
            Left,
            Right,
            Middle
        }

        public DeviceIndependentPointingDevice(DeviceType type, int pointerID, int pointerCount, Button pointingDeviceButton)
        {
            Type = type;
            PointerID = pointerID;
            PointerCount = pointerCount;
            PointingDeviceButton = pointingDeviceButton;
        }

        public DeviceType Type { get; }

        public int PointerID { get; }

        public int PointerCount { get; }

        public Button PointingDeviceButton { get; }
    }
}
