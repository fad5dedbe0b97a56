/*
 * Nested, XML-shaped routing settings: a flag, then a list of GPSNavigationSetting entries. Each
 * entry pairs a set of platform names with a GPSNavigationAction. That action holds one URL scheme
 * string for navigating to an address and one for navigating to a latitude and longitude.
 */
using CyroRex.Models.Base;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class ExternalRoutingSoftwareSettings
    {
        public bool IsExternalRoutingSoftwareInstalled { get; set; }
        public List<GPSNavigationSetting> GPSNavigationSettings { get; set; }
    }

    public class GPSNavigationSetting
    {
        /// <summary>
        /// Each platform name is written as its own Platform element.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "Platform")]
        public List<string> RunTimePlatforms { get; set; }
        public GPSNavigationAction GPSNavigationActionSettings { get; set; }
    }

    public class GPSNavigationAction
    {
        public GPSNavigationActionByAddress GPSNavigationActionByAddress { get; set; }
        public GPSNavigationActionByLatLong GPSNavigationActionByLatLong { get; set; }
    }

    public class GPSNavigationActionByLatLong
    {
        public string UrlScheme { get; set; }
    }

    public class GPSNavigationActionByAddress
    {
        public string UrlScheme { get; set; }
    }
}
