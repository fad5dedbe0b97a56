using System;
using Android.Graphics;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Drawing = System.Drawing;

namespace Esri.ArcGISRuntime.UI.Controls
{
    // Event args provided by GeoView.SizeChanged event
    internal class SurfaceSizeChangeEventArgs : EventArgs
    {
        public SurfaceSizeChangeEventArgs(Drawing.Size oldSize, Drawing.Size newSize)
        {
            OldSize = oldSize;
            NewSize = newSize;
        }
        public Drawing.Size OldSize { get; }
        public Drawing.Size NewSize { get; }
    }

    /// <summary>Provides basic data for input events on GeoView instances.</summary>
    public class GeoViewInputEventArgs : System.EventArgs, IGeoViewInputEventArgs
    {
        // The number of pointers interacting with the device.
        private int _pointerCount;
        // The pointer Id of the event's pointing device.
        private int _pointerId;
        // The type of the device.
        private DeviceType _deviceType;

        /// <summary>
        /// The pointing device's type, id and pointer count are copied into fields here, so later
        /// changes to that device object do not show through the interface members.
        /// </summary>
        internal GeoViewInputEventArgs(PointF position, MapPoint location, DeviceIndependentPointingDevice device)
        {
            Position = position;
            Location = location;
            _deviceType = device.Type;
            _pointerId = device.PointerID;
            _pointerCount = device.PointerCount;
        }

        #region IGeoViewInputArgs Implementation

        DeviceType IGeoViewInputEventArgs.DeviceType
        {
            get
            {
                return _deviceType;
            }
        }

        Drawing.Point IGeoViewInputEventArgs.Position
        {
            get
            {
                // Casting truncates toward zero, so a position of (10.9, -3.7) becomes (10, -3).
                return new Drawing.Point((int)Position.X, (int)Position.Y);
            }
        }

        int IGeoViewInputEventArgs.PointerID
        {
            get
            {
                return _pointerId;
            }
        }

        int IGeoViewInputEventArgs.PointerCount
        {
            get
            {
                return _pointerCount;
            }
        }
        #endregion IGeoViewInputArgs Implementation



        /// <summary>
        /// The screen position of the event.
        /// </summary>
        public PointF Position { get; private set; }

        /// <summary>
        /// The location of the event, in map units.
        /// </summary>
        public MapPoint Location { get; private set; }

        /// <summary>
        /// Set by a handler to mark the event as consumed; it starts out false.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Adds the pinch scale, rotation and flick flag to the base input data, and keeps the
    /// originating device.
    /// </summary>
    internal class GeoViewManipulationInputEventArgs : GeoViewInputEventArgs, IGeoViewManipulationInputEventArgs
    {
        internal GeoViewManipulationInputEventArgs(PointF position, MapPoint location,
            DeviceIndependentPointingDevice device, double scale, double rotation, bool isFlick)
            : base(position, location, device)
        {
            Scale = scale;
            Rotation = rotation;
            // Unlike the base class, which copies only three values, this keeps a reference to the
            // whole device.
            Device = device;
            IsFlick = isFlick;
        }

        /// <summary>
        /// The scale of the manipulation event.
        /// </summary>
        public double Scale { get; private set; }

        /// <summary>
        /// The rotation of the manipulation event, in degrees.
        /// </summary>
        public double Rotation { get; private set; }

        /// <summary>
        /// Does the manipulation event represent a flick motion.
        /// </summary>
        public bool IsFlick { get; private set; }

        // Stores the device that caused the event. For internal use only.
        internal DeviceIndependentPointingDevice Device { get; private set; }
    }
}
