/*
 * Backs one row in a pick-from-several list: headers, icon, the underlying feature or graphic, ids
 * and a checkbox state. IsChecked is the only member here that raises PropertyChanged, so it is
 * the one value a bound row tracks live; the other setters only store the value when it differs.
 * ForegroundColor starts from the theme's label text color, read once when the row is created, and
 * IsEnabled and ObjectIdVisible start true.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.UI;
using CyroRex.Components;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using Xamarin.Forms;

namespace CyroRex.Models
{
    public class SelectFromMultipleObject : NotifyBase
    {
        public SelectFromMultipleObject() : base("")
        {
        }

        public int Id { get; set; }

        public string ObjectHeader { get; set; }

        private bool _objectSubheaderVisible;
        public string ObjectSubheader { get; set; }

        public string ObjectIcon { get; set; }

        public bool ObjectSubheaderVisible
        {
            get
            {
                return this._objectSubheaderVisible;
            }
            set
            {
                if (this._objectSubheaderVisible != value)
                {
                    this._objectSubheaderVisible = value;
                }
            }
        }
        public Esri.ArcGISRuntime.Data.Feature Feature { get; set; }
        public WorkOrderFeatureClassRef WorkOrderFeatureClassRef { get; set; }
        public Graphic ObjectGraphic { get; set; }

        public int ObjectId { get; set; }


        private bool _objectIdVisible = true;

        public bool ObjectIdVisible
        {
            get
            {
                return this._objectIdVisible;
            }
            set
            {
                if (this._objectIdVisible != value)
                {
                    this._objectIdVisible = value;
                }
            }
        }
        public string HiddenString { get; set; }

        /// <summary>
        /// Read from ThemeUtil at construction, so a theme change afterward does not reach rows
        /// that already exist.
        /// </summary>
        private Color _foregroundColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.LabelTextColor);
        public Color ForegroundColor
        {
            get
            {
                return this._foregroundColor;
            }
            set { 
                if (this._foregroundColor != value) { 
                    this._foregroundColor = value; 
                }
            }
        }
        public string GlobalId { get; set; }
        public string AssetKey { get; set; }

        public bool HasCheckBox { get; set; }
        public bool IsEnabled { get; set; } = true;

        protected bool _isChecked;
        /// <summary>
        /// Virtual so derived rows can react to checking; overrides that keep the notice should go
        /// through _isChecked and OnPropertyChanged.
        /// </summary>
        public virtual bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }
    }
}
