/*
 * A zone subtype read from one feature, with a bindable UseInTrace choice. The constructor takes
 * ZONE_TYPE, ZONE_SUBTYPE and the object ID from the feature's attributes. It also takes an
 * optional is_nodal_trace flag. The name getters return placeholder text when the stored name is
 * null or empty.
 */
using Esri.ArcGISRuntime.Data;

namespace CyroRex.Models
{
    public class ZoneSubtype : NotifyBase
    {
        // Fields
        private string _zoneTypeName;
        private string _zoneSubtypeName;
        /// <summary>
        /// Stays -1 until the constructor reads the object ID.
        /// </summary>
        private long _zoneSubtypeID = -1;

        /// <summary>
        /// Zones take part in tracing unless this is turned off.
        /// </summary>
        private bool _useInTrace = true;
        private bool _IsNodalTrace;

        public string ZoneTypeName {
            get
            {
                // A null or empty ZONE_TYPE reads as "ZoneType".
                string result = _zoneTypeName;
                if (string.IsNullOrEmpty(result))
                {
                    result = "ZoneType";
                }
                return result;
            }        
        }

        public string ZoneSubtypeName {
            get
            {
                // A null or empty ZONE_SUBTYPE reads as "ZoneSubType".
                string result = _zoneSubtypeName;
                if (string.IsNullOrEmpty(result))
                {
                    result = "ZoneSubType";
                }
                return result;
            }
        }

        public long ZoneSubtypeID
        {
            get
            {
                return _zoneSubtypeID;
            }
        }

        public bool UseInTrace
        {
            get
            {
                return _useInTrace;
            }
            set
            {
                // A notification is raised on every set, even when the value is the same.
                _useInTrace = value;
                OnPropertyChanged("UseInTrace");
            }
        }

        public bool IsNodalTrace { get { return _IsNodalTrace; } }

        public ZoneSubtype(Feature zoneSubtype): base("") {
            // A null attribute value is accepted and later shows as the placeholder name. A
            // missing key or a non-string value throws and stops construction.
            _zoneTypeName = (string)zoneSubtype.Attributes["ZONE_TYPE"];
            _zoneSubtypeName = (string)zoneSubtype.Attributes["ZONE_SUBTYPE"];

            // The feature's table must be an ArcGISFeatureTable, and the ID must be boxed as a
            // long, because unboxing an int to long throws.
            string objectIdFieldName = ((ArcGISFeatureTable)zoneSubtype.FeatureTable).ObjectIdField;
            _zoneSubtypeID = (long)zoneSubtype.Attributes[objectIdFieldName];

            foreach(string attribKew in zoneSubtype.Attributes.Keys)
            {
                // The key match ignores case, so IS_NODAL_TRACE and Is_Nodal_Trace both match.
                if (attribKew.ToLower().Equals("is_nodal_trace"))
                {
                    short IsNodalTraceValue = 0;
                    try
                    {
                       // Unboxing succeeds only for a boxed short. Null or any other type is
                       // swallowed and leaves 0, so only a short 1 gives true; 0, 2 or null give
                       // false.
                       IsNodalTraceValue = (short)zoneSubtype.Attributes[attribKew];
                    }
                    catch { }
                    _IsNodalTrace = (IsNodalTraceValue == 1) ? true : false;
                    
                }
            }
        }
	}
}
