/*
 * Replays NMEA sentences from a text file as an ArcGIS location feed, one line per timer tick.
 * Starting opens the file at Path, publishes the configured simulator start location and starts a
 * one-second timer. Each tick reads the next line, parses it with Nmea and publishes the result
 * through UpdateLocation. At end of file the reader is reopened, so the track loops. Path must
 * name the file before the source is started.
 */
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using System.IO;
using System;
using System.Timers;

namespace CyroRex.Components.GPS
{
    public class FileGpsLocationProvider : LocationDataSource
    {
        public string Path;
        StreamReader streamReader;
        /// <summary>
        /// Ticks return at once while this is false. Stopping clears it and closes the reader.
        /// </summary>
        bool IsTimerRunning;
        private Timer _timer;

        public FileGpsLocationProvider()
        {
            _timer = new Timer(1000);
            _timer.Elapsed += timer_Tick;

        }
        protected override async Task OnStartAsync()
        {
            try
            {
                streamReader = new StreamReader(this.Path);
            }
            catch (FileNotFoundException f)
            {
                // A missing file is rethrown wrapped with its path. The start then fails before
                // any location is published or the timer starts.
                throw new Exception($"The file {this.Path} was not found", f);
            }

            this.UpdateLocation(
                new Location(
                    new MapPoint(ConfigManager.GPSSettings.SimulatorStartLongitude, ConfigManager.GPSSettings.SimulatorStartLatitude, SpatialReferences.Wgs84), 20, 0, 0, true)
            );
            
            // The auto-pan mode is stored in settings as text and parsed to the enum by name, so
            // an unknown name makes Enum.Parse throw.
            ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = (Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode)Enum.Parse(typeof(Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode), ConfigManager.GPSSettings.AutoPanMode);
            this.IsTimerRunning = true;
            _timer.Start();
        }

        protected override async Task OnStopAsync()
        {
            streamReader.Close();
            this.IsTimerRunning = false;
        }

        private async void timer_Tick(Object sender, EventArgs e)
        {
            if (!IsTimerRunning)
            {
                return;
            }

            string nmeaSentence = streamReader.ReadLine();
            //If its end of the file, reset that file.
            if(nmeaSentence == null)
            {
                streamReader.Close();
                // Reopening puts the reader back at the first line, and this tick publishes
                // nothing.
                streamReader = new StreamReader(this.Path);
                return;
            }

            Nmea nmea = new Nmea();
            // The displayed course is kept so that a stationary fix, which reports course 0, can
            // carry the previous heading instead.
            double oldCourse = ApplicationManager.MainMapView.LocationDisplay.Location.Course;
            Location newLocation = null;
            if (nmea.ProcessNmeaSentence(ref newLocation, nmeaSentence))
            {
                // The start location is published as last known, so the first parsed fix arrives
                // while this holds. The view then zooms to a square reaching 1000 map units either
                // side of the fix, converted to the map's spatial reference, and auto-pan is
                // reapplied.
                if (ApplicationManager.MainMapView.LocationDisplay.Location.IsLastKnown && newLocation != null)
                {
                    var location = EFLocationStallion.GetLocationFromLatLong(newLocation.Position.Y, newLocation.Position.X, ApplicationManager.MainMapView.SpatialReference);
                    await CyroRex.Utils.EFUtils.SetMapViewpoint(new Envelope(location.X - 1000, location.Y - 1000, location.X + 1000, location.Y + 1000, ApplicationManager.MainMapView.SpatialReference), 0.5);
                    ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = (Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode)Enum.Parse(typeof(Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode), ConfigManager.GPSSettings.AutoPanMode);
                }
                if (newLocation != null)
                {
                   // Zero course together with zero speed counts as standing still. The fix is
                   // republished with the old course and a velocity of 0.01.
                   if(newLocation.Course == 0 && newLocation.Velocity == 0)
                    {
                        Location loc = new Location(
                        newLocation.Position,
                            newLocation.HorizontalAccuracy, 0.01, oldCourse, newLocation.IsLastKnown);

                        UpdateLocation(loc);
                    }
                    else
                    {
                        UpdateLocation(newLocation);
                    }
                }
            }
            else
            {
                // A line that does not parse is passed over by handling the next line at once,
                // within the same tick.
                this.timer_Tick(null, null);
            }
        }
    }
}
