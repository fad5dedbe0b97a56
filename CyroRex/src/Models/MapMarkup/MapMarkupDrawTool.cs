/*
 * Bindable draw tool entry with a label, image, symbol and target feature table, optionally
 * holding nested sub-tools. HasSubTools is derived from the SubTools collection.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Symbology;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace CyroRex.Models.MapMarkup
{
    public class MapMarkupDrawTool : NotifyBase
    {
        public String ToolLabel { get; set; }
        public ImageSource ItemImage { get; set; }
        public Symbol DrawToolSymbol { get; set; }
        public String SymbolValue { get; set; }
        public GeodatabaseFeatureTable FeatTab { get; set; }
        public Boolean IsText { get; set; }
        /// <summary>
        /// Public backing field; assigning it directly skips both notifications.
        /// </summary>
        public ObservableCollection<MapMarkupDrawTool> _SubTools = new ObservableCollection<MapMarkupDrawTool>();
        public ObservableCollection<MapMarkupDrawTool> SubTools
        {
            get
            {
                return _SubTools;
            }
            set
            {
                if (_SubTools == value)
                { return; }
                _SubTools = value;
                OnPropertyChanged("SubTools");
                // HasSubTools has no setter, so replacing the collection re-announces it here.
                // Adding or removing items in the existing collection does not raise it.
                OnPropertyChanged("HasSubTools");
            }
        }
        public Boolean HasSubTools
        {
            get
            {
                Boolean HasSubTools = false;

                // A null collection and an empty one both give false.
                if (this.SubTools != null && this.SubTools.Count > 0)
                {
                    HasSubTools = true;
                }

                return HasSubTools;
            }
        }


        public MapMarkupDrawTool() : base("")
        {
        }
    }
}
