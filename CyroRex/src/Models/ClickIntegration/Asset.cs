/*
 * Map asset model carrying its layer, geometry, region data and attributes, with a checkable state
 * that notifies bindings. Its ClickId is read from the configured ClickIDField, preferring the
 * attributes of the attached Graphic over the loose AssetAttributes dictionary. Each instance gets
 * a fresh Guid at construction, which identifies it independently of any attribute values.
 */
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Components;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using CyroRex.Models.ClickIntegration;
using System;
using System.Collections.Generic;

namespace CyroRex.Models.ClickIntegration
{
    public class Asset : NotifyBase
    {
        public string LayerName { get; set; }

        public FeatureLayer FeatureLayer { get; set; }

        public Geometry AssetGeometry { get; set; }

        public string Region { get; set; }
        public string District { get; set; }
        public string State { get; set; }
        public string SubType { get; set; }
        public string ClickId
        {
            get
            {
                // Graphic attributes win: if both sources hold a non-null ClickIDField value, the
                // Graphic's is returned. A key that is present but null falls through to the next
                // source.
                if (Feature != null && Feature.Attributes.ContainsKey(ConfigManager.ClickIntegrationToolSettings.ClickIDField)
                    && Feature.Attributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField] != null)
                {
                    return Feature.Attributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField].ToString();
                }
                else if (AssetAttributes != null && AssetAttributes.ContainsKey(ConfigManager.ClickIntegrationToolSettings.ClickIDField)
                    && AssetAttributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField] != null)
                {
                    return AssetAttributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField].ToString();
                }

                // Empty, never null, when neither source has a usable value.
                return string.Empty;
            }
        }
        public IDictionary<string, Object> AssetAttributes { get; set; }

        bool _isChecked = false;
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // Setting the same value raises no PropertyChanged, so bindings refresh only on a
                // real change.
                if (_isChecked == value)
                {
                    return;
                }
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public Graphic Feature { get; internal set; }

        public MapPoint SelectionPoint { get; internal set; }

        public String ItemSublabel { get; internal set; }

        System.Guid _InternalIdentifier = Guid.Empty;

        /// <summary>
        /// Internal guid used to identify assets in the package.  Used for visited status or delete.
        /// </summary>
        public Guid InternalIdentifier
        {
            get { return _InternalIdentifier; }
        }

        public Asset() : base("")
        {
            // Set once here and exposed without a setter, so the identifier is fixed for the
            // object's lifetime.
            _InternalIdentifier = Guid.NewGuid();
        }
    }
}
