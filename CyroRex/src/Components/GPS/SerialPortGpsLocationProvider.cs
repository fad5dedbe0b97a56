/*
 * Reads NMEA lines from the device file named by GPSComPort and publishes each parsed fix.
 * OnStartAsync opens the reader and starts a background read loop. OnStopAsync disposes the reader
 * and clears the field, which ends that loop.
 */
using Esri.ArcGISRuntime.Location;
using System.IO;
using System.Threading.Tasks;
using Essentials = Xamarin.Essentials;

namespace CyroRex.Components.GPS
{
    /// <summary>
    /// Reads NMEA sentences from the serial port the GPS settings name (GPSComPort, the port's
    /// device file) and reports each fix they give.
    /// </summary>
    public class SerialPortGpsLocationProvider : LocationDataSource
    {
        private StreamReader _portReader;

        protected override Task OnStartAsync()
        {
            _portReader = new StreamReader(new FileStream(ConfigManager.GPSSettings.GPSComPort, FileMode.Open, FileAccess.Read));
            // The loop is not awaited, so starting returns at once.
            Task.Run(() => ReadSentencesAsync(_portReader));
            return Task.CompletedTask;
        }

        protected override Task OnStopAsync()
        {
            _portReader?.Dispose();
            _portReader = null;
            return Task.CompletedTask;
        }

        private async Task ReadSentencesAsync(StreamReader portReader)
        {
            string nmeaSentence;
            // Each pass checks that the field still holds this reader, so a stop or restart ends
            // the old loop.
            while (portReader == _portReader && (nmeaSentence = await portReader.ReadLineAsync()) != null)
            {
                Location newLocation = null;
                // Lines that fail to parse or give no location are skipped.
                if (new Nmea().ProcessNmeaSentence(ref newLocation, nmeaSentence) && newLocation != null)
                {
                    UpdateLocation(newLocation);
                }
            }
        }
    }
}
