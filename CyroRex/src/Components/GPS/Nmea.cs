using System;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Geometry;

using System.Globalization;

namespace CyroRex.Components.GPS
{
    /// <summary>
    /// Parses comma-separated NMEA 0183 sentences. Field 0 is the header, matched with or without a
    /// leading "$".
    /// </summary>
    public class Nmea
    {
        /// <summary>
        /// Accepts only the listed headers without "$". A null sentence or any exception returns
        /// false.
        /// </summary>
        public bool ValidNmeaHeader(string nmeaSentence)
        {
            try
            {
                //If you want to parse the given message header                
                var headers = nmeaSentence.Split(',');
                string nmeaHeader = headers[0];

                switch (nmeaHeader)
                {
                    case "GPBOD"://Bearing - waypoint to waypoint;
                    case "GPBWC"://Bearing and distance to waypoint - Great Circle
                    case "GPGGA"://GPS fix data (time, 3D position, dilution of precision, number of satellites, etc.);                  
                    case "GPGLL"://Geographic position - latitude/longitude;      
                    case "GPGSA"://Overall Satellite data (dimensionality, error estimate, number of satellites seen);                    
                    case "GPGSV"://Detailed Satellite data (azimuth, elevation, signal to noise ratio, etc.)  
                    case "GPHDT"://Compass heading in degrees
                    case "GPR00"://List of waypoints in currently active route
                    case "GPRMA"://Recommended minimum data for Long, Lat, Speed, Course over ground, Variation
                    case "GPRMB"://Radio Magnetic Bearing                    
                    case "GPRMC"://Recommended minimum data for GPS
                    case "GPRTE"://Routes
                    case "GPSTN"://Identification of multiple target tracking
                    case "GPTRF"://Transit fix data
                    case "GPVBW"://Velocity over ground and through water (water referenced)
                    case "GPVTG"://Velocity (with true north and magnetic references)
                    case "GPWPL":// Waypoint Location   
                    case "GPXTE"://Cross-track error (remote navigation) (L)     
                    case "GPZDA"://Time and date (UTC)
                        return true;
                }
                                             

            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns true if at least one field parsed. Any exception (a missing field or a bad
        /// number) returns false.
        /// </summary>
        public bool ProcessNmeaSentence(ref Location locationInfo, string nmeaSentence)
        {
            try
            {
                string[] NMEA = nmeaSentence.Split(',');

                switch (NMEA[0])
                {

                    case "GPGAA"://  //GPS fix data
                    case "$GPGAA":

                        return ProcessNMEA(ref locationInfo, NMEA, 2, 3, 4, null, 5, null, null);


                    case "GPRMC":// Recommended Minimum Data
                    case "$GPRMC":

                        // RMC layout: lat 3, N/S 4, lon 5, E/W 6, speed 7, course 8.
                        return ProcessNMEA(ref locationInfo, NMEA, 3, 4, 5, 6, 7, 8, null);

                    case "GPGGA":
                    case "$GPGGA":

                        return ProcessNMEA(ref locationInfo, NMEA, 2, 3, 4, 5, null, null, 8);

                }

            }
            catch { }

            return false;
        }

        /// <summary>
        /// A null index skips that field. When lat/lon are given, their hemisphere indices must be
        /// too.
        /// </summary>
        private bool ProcessNMEA(ref Location location, string[] NMEA,
            int? latitudeIndex,
            int? latitudeNorthSouthIndex,
            int? longitudeIndex,
            int? longitudeWestEastIndex,
            int? speedIndex,
            int? courseIndex,
            int? hdopIndex)
        {
            //Return true if valid data
            bool ValidData = false;

            MapPoint pnt = null;

            double accuracy = 0;
            double velocity = 0;
            double heading = 0;

            //Latitude and Longitude  
            if (latitudeIndex.HasValue && longitudeIndex.HasValue)
            {
                // Latitude is ddmm.mmm. For example "4807.038" gives 48 + 7.038/60 ≈ 48.1173.
                double degrees_lat = Convert.ToDouble(NMEA[(int)latitudeIndex].Substring(0, 2), CultureInfo.InvariantCulture);
                double decimalMinutes = Convert.ToDouble(NMEA[(int)latitudeIndex].Substring(2, NMEA[(int)latitudeIndex].Length - 2), CultureInfo.InvariantCulture);
                double latitude_Renamed = degrees_lat + (decimalMinutes / 60.0);

                // South and West make the value negative.
                if (NMEA[(int)latitudeNorthSouthIndex].ToUpper() == "S")
                {
                    latitude_Renamed = 0 - latitude_Renamed;
                }

                // Longitude has three degree digits. For example "01131.000" gives 11 + 31/60 ≈
                // 11.5167.
                double degrees_long = Convert.ToDouble(NMEA[(int)longitudeIndex].Substring(0, 3), CultureInfo.InvariantCulture);
                decimalMinutes = Convert.ToDouble(NMEA[(int)longitudeIndex].Substring(3, NMEA[(int)longitudeIndex].Length - 3), CultureInfo.InvariantCulture);

                double longitude_Renamed = degrees_long + (decimalMinutes / 60.0);


                if (NMEA[(int)longitudeWestEastIndex].ToUpper() == "W")
                {
                    longitude_Renamed = 0 - longitude_Renamed;
                }

                pnt = new MapPoint(longitude_Renamed, latitude_Renamed, SpatialReferences.Wgs84);
                ValidData = true;
            }


            //Get Speed and Course from recommended minmum RMC sentence
            if (speedIndex != null && NMEA[(int)speedIndex] != String.Empty)
            {
                velocity = Convert.ToDouble(NMEA[(int)speedIndex], CultureInfo.InvariantCulture);
                ValidData = true;
            }

            if (courseIndex != null && NMEA[(int)courseIndex] != String.Empty)
            {
                heading = Convert.ToDouble(NMEA[(int)courseIndex], CultureInfo.InvariantCulture);
                ValidData = true;
            }


            //Get Quality from GGA by using DOP
            if (hdopIndex != null && NMEA[(int)hdopIndex] != String.Empty)
            {
                double hdop = Convert.ToDouble(NMEA[(int)hdopIndex], CultureInfo.InvariantCulture);
                // HDOP of 1 or less gives accuracy 0. Above that, (hdop − 1)·50; for example 2.5
                // gives 75.
                if (hdop <= 1.0)
                {
                    accuracy = 0;
                }
                else
                {
                    accuracy = (hdop - 1.0) * 50;
                }
                ValidData = true;
            }

            // Built even without lat/lon (the point is then null) and flagged as a live fix.
            location = new Location(pnt, accuracy, velocity, heading, false);
            return ValidData;
        }
    }
}
