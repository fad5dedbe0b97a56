/*
 * XML-bound settings for an offline geodatabase: whether to create it at startup, its sync
 * endpoint, its layer options and where it is stored.
 */
using CyroRex.Components;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models.Base
{
    public class OfflineGeodatabaseSettings : ConfigurationSettingsBase
    {
        public bool IsCreateAtStartup
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to true when the element is absent from the XML.
        /// </summary>
        [XmlElement("UseSyncEndpointToken")]
        public bool UseSyncEndpointToken { get; set; } = true;

        /// <summary>
        /// Read-only and recomputed on every get from the inherited environment path named
        /// SyncEndpoint; an unmatched name yields an empty string.
        /// </summary>
        public string SyncEndpoint
        {
            get
            {
                return DecodeEnvironment("SyncEndpoint");
            }
        }

        public List<GenerateGeodatabaseLayerOption> GenerateGeodatabaseLayerOptions { get; set; }

        /// <summary>
        /// The directory that holds the data
        /// </summary>
        public string DataDirectory { get; set; }

        /// <summary>
        /// The name of the geodatabase
        /// </summary>
        public string GdbName { get; set; }
    }
}
