/*
 * Describes one geodatabase in the admin list, and its Status decides which of the delete and undo
 * actions is shown. Name, Filepath and Filename are plain properties that raise no change events.
 */
namespace CyroRex.Models
{
    /// <summary>
    /// Model for GeodatabaseAdmin tool
    /// </summary>
    public class AdminGeodatabase : NotifyBase
    {
        #region Members
        GeodatabaseStatus _status;
        #endregion Members

        #region Properties

        public string Name { get; set; }

        public string Filepath { get; set; }

        public string Filename { get; set; }

        public GeodatabaseStatus Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                    // The two visibility flags are computed from Status and have no setters of
                    // their own, so their events must be raised here.
                    OnPropertyChanged(nameof(IsDeleteVisible));
                    OnPropertyChanged(nameof(IsUndoVisible));
                }
            }
        }
        /// <summary>
        /// The two flags are always opposite. For example, Status Delete gives IsDeleteVisible
        /// false and IsUndoVisible true.
        /// </summary>
        public bool IsDeleteVisible => Status != GeodatabaseStatus.Delete;

        public bool IsUndoVisible => Status == GeodatabaseStatus.Delete;

        public bool IsMaster
        {
            get;
            // Only code in the same assembly can set this.
            internal set;
        }
        #endregion

        #region Constructor
        public AdminGeodatabase():base("")
        {
        }
        #endregion
    }
}
