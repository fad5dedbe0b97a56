/*
 * Describes one configured hyperlink: how it is opened, the directory, file prefix and postfix,
 * and URL table parts used to build a path, plus the layer and field it applies to. Clone gives a
 * separate copy so one feature's HyperlinkPath and SearchText can be set without changing the
 * shared definition. HyperlinkFeatureClassMapping pairs a feature class with a URL feature class
 * name.
 */
using Esri.ArcGISRuntime.Mapping;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class Hyperlink
    {
        private bool _UsePlatformSharing;

        public string HyperlinkType { get; set; }
        public string DisplayName { get; set; }
        public string Application { get; set; }
        public string Directory { get; set; }        
        public string Root { get; set; }
        public string SubFolder { get; set; }
        public string PrimaryFilePrefix { get; set; }
        public string PrimaryFilePostfix { get; set; }
        public string SecondaryFilePrefix { get; set; }
        public string SecondaryFilePostfix { get; set; }
        public string LayerName { get; set; }
        public string FieldName { get; set; }
        public string SearchField { get; set; }
        public string ArgumentFormat { get; set; }
        public string UrlTable { get; set; }
        public string UrlPrefix { get; set; }
        public string UrlLayerColumn { get; set; }
        public string UrlDirectoryPathColumn { get; set; }
        public string UrlFileNameColumn { get; set; }
        public string UrlColumn { get; set; }
        public string HyperlinkPath { get; set; }
        public string SearchText { get; set; }
        /// <summary>
        /// Backed by an explicit field but behaves like a plain auto-property.
        /// </summary>
        public bool UsePlatformSharing {
            get
            {
                return _UsePlatformSharing;
            }
            set
            {
                _UsePlatformSharing = value;
            }
        }

        /// <summary>
        /// A copy to be given one feature's path and search text.
        /// </summary>
        public Hyperlink Clone()
        {
            // MemberwiseClone copies every field. Since all members are strings or a bool,
            // assigning new values on the copy leaves the original untouched.
            return (Hyperlink)MemberwiseClone();
        }



    }

    public class HyperlinkFeatureClassMapping
    {
        public string FeatureClass { get; set; }
        public string UrlFeatureClass { get; set; }
    }
}
