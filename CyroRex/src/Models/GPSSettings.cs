/*
 * GPS configuration: which source to use, port, file and simulator parameters, timeouts, and the
 * auto-pan mode. UseGPSDevice is an int rather than a DeviceType. AutoPanMode is a string that
 * falls back to the ArcGIS LocationDisplayAutoPanMode.Recenter name when nothing is set.
 */
using Esri.ArcGISRuntime.UI;

namespace CyroRex.Models
{
    public class GPSSettings
    {
        /// <summary>
        /// The GPS sources UseGPSDevice chooses from.
        /// </summary>
        public enum DeviceType
        {
            /// <summary>
            /// Members take the default enum values 0 through 4 in declared order, so NMEA_FILE is
            /// 1 and GPSD_SIM_PROVIDER is 4.
            /// </summary>
            SERIAL_PORT_GPS_DEVICE,
            NMEA_FILE,
            INTERNAL_GPS_DEVICE,
            GPS_SIM_PROVIDER,
            GPSD_SIM_PROVIDER
        }

        public int UseGPSDevice { get; set; }
        public bool Debug { get; set; }
        public string NMEAFilePath { get; set; }
        public int NumberOfPortsToSearch { get; set; }
        public int MapExtentChangedTolerance { get; set; }
        public double SimulatorStartLatitude { get; set; }
        public double SimulatorStartLongitude { get; set; }
        public string GPSComPort { get; set; }
        public int PortBaudRate { get; set; }
        public int GPSTimeout { get; set; }
        public bool ShowPingAnimation { get; set; } = true;
        public string AutoPanMode
       {
            get
            {
                // The getter returns "Recenter" whenever the stored value is null or empty. For
                // example, setting "" reads back as "Recenter", while any other text is returned
                // unchanged and unvalidated.
                string panMode=LocationDisplayAutoPanMode.Recenter.ToString();
                if (!string.IsNullOrEmpty(_autoPanMode))
                {
                    panMode = _autoPanMode;
                }
                return panMode;
            }
            set
            {
                _autoPanMode = value;
            }

        }

        /// <summary>
        /// Starts empty, so an unset mode reads as Recenter.
        /// </summary>
        private string _autoPanMode=string.Empty;
    }
}
