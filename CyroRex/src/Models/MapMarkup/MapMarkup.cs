/*
 * Bindable map markup model. It holds the identity, title, creator and sharing details for a
 * markup feature, its related features, and flags that drive which sharing and work-order actions
 * the UI shows. Each flag setter compares against its backing field and raises PropertyChanged
 * only on a change. The backing fields are public, so writing them directly changes the value
 * without notifying bindings.
 */
using System;
using System.Collections.Generic;
using Esri.ArcGISRuntime.Data;
using Xamarin.Forms;

namespace CyroRex.Models.MapMarkup
{
    public class MapMarkup : NotifyBase
    {

        /// <summary>
        /// GlobalId, WorkOrderGlobalId and the text fields below are plain auto-properties and
        /// raise no change notifications when set.
        /// </summary>
        public Guid GlobalId { get; set; }
        public Guid WorkOrderGlobalId { get; set; }
        public String Title { get; set; }
        public DateTime CreateDate { get; set; }
        public String Creator { get; set; }
        public String SharedWith { get; set; }
        
        public Esri.ArcGISRuntime.Data.Feature Feature { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add related features without a
        /// null check.
        /// </summary>
        public List<Feature> RelatedFeatures { get; set; } = new List<Feature>();

        /// <summary>
        /// Public backing field; assigning it directly bypasses the AttachmentCount notification.
        /// </summary>
        public int _AttachmentCount;
        public int AttachmentCount
        {
            get { return _AttachmentCount; }
            set
            {
                if (_AttachmentCount != value)
                {
                    _AttachmentCount = value;
                    OnPropertyChanged("AttachmentCount");
                }
            }
        }

        public bool _SharedWithOthers;
        /// <summary>
        /// SharedWithOthers and SharedWithMe are independent flags; nothing here keeps them
        /// mutually exclusive.
        /// </summary>
        public bool SharedWithOthers
        {
            get { return _SharedWithOthers; }
            set
            {
                if (_SharedWithOthers != value)
                {
                    _SharedWithOthers = value;
                    OnPropertyChanged("SharedWithOthers");
                }
            }
        }

        public bool _SharedWithMe;
        public bool SharedWithMe
        {
            get { return _SharedWithMe; }
            set
            {
                if (_SharedWithMe != value)
                {
                    _SharedWithMe = value;
                    OnPropertyChanged("SharedWithMe");
                }
            }
        }

        public bool _CanEditSharedMapMarkups;
        /// <summary>
        /// Only stores and announces the flag; nothing in this class derives it.
        /// </summary>
        public bool CanEditSharedMapMarkups
        {
            get { return _CanEditSharedMapMarkups; }
            set
            {
                if (_CanEditSharedMapMarkups != value)
                {
                    _CanEditSharedMapMarkups = value;
                    OnPropertyChanged("CanEditSharedMapMarkups");
                }
            }
        }

        public bool _CanShare;
        public bool CanShare
        {
            get { return _CanShare; }
            set
            {
                if (_CanShare != value)
                {
                    _CanShare = value;
                    OnPropertyChanged("CanShare");
                }
            }
        }

        public bool _ShareAllVisible;
        /// <summary>
        /// ShareAllVisible and UnshareAllVisible are likewise independent, so both can be true or
        /// both false at once.
        /// </summary>
        public bool ShareAllVisible
        {
            get { return _ShareAllVisible; }
            set
            {
                if (_ShareAllVisible != value)
                {
                    _ShareAllVisible = value;
                    OnPropertyChanged("ShareAllVisible");
                }
            }
        }

        public bool _UnshareAllVisible;
        public bool UnshareAllVisible
        {
            get { return _UnshareAllVisible; }
            set
            {
                if (_UnshareAllVisible != value)
                {
                    _UnshareAllVisible = value;
                    OnPropertyChanged("UnshareAllVisible");
                }
            }
        }

        private bool _workOrderDisassociateVisible = false;
        public bool WorkOrderDisassociateVisible
        {
            get { return _workOrderDisassociateVisible; }
            set
            {
                if (_workOrderDisassociateVisible != value)
                {
                    _workOrderDisassociateVisible = value;
                    OnPropertyChanged("WorkOrderDisassociateVisible");
                }
            }
        }

        /// <summary>
        /// Defaults to true while the disassociate flag defaults to false, so a new markup offers
        /// association with a work order rather than removal.
        /// </summary>
        private bool _workOrderAssociateVisible = true;
        public bool WorkOrderAssociateVisible
        {
            get { return _workOrderAssociateVisible; }
            set
            {
                if (_workOrderAssociateVisible != value)
                {
                    _workOrderAssociateVisible = value;
                    OnPropertyChanged("WorkOrderAssociateVisible");
                }
            }
        }
        /// <summary>
        /// The text and its visibility flag are separate properties; setting the value does not
        /// change WorkOrderDisplayValueVisible.
        /// </summary>
        private string _workOrderDisplayValue;
        public string WorkOrderDisplayValue
        {
            get { return _workOrderDisplayValue; }
            set
            {
                // String != is an ordinal comparison, so a change in case alone still notifies.
                if (_workOrderDisplayValue != value)
                {
                    _workOrderDisplayValue = value;
                    OnPropertyChanged("WorkOrderDisplayValue");
                }
            }
        }

        /// <summary>
        /// Defaults to false, so the work order text stays hidden until this flag is set.
        /// </summary>
        private bool _workOrderDisplayValueVisible;
        public bool WorkOrderDisplayValueVisible
        {
            get { return _workOrderDisplayValueVisible; }
            set
            {
                if (_workOrderDisplayValueVisible != value)
                {
                    _workOrderDisplayValueVisible = value;
                    OnPropertyChanged("WorkOrderDisplayValueVisible");
                }
            }
        }

        /// <summary>
        /// Passes an empty instance name to NotifyBase.
        /// </summary>
        public MapMarkup() : base("")
        {
        }
    }
}
