/*
 * Stores a saved map extent from XMin to YMax, with its id and name. Only NewName and EditingName
 * raise change events, and they track the state of a rename.
 */
namespace CyroRex.Models
{
    public class Bookmark : NotifyBase
    {
        /// <summary>
        /// Starts empty rather than null, so the Equals call in the NewName setter always has a
        /// string to call on.
        /// </summary>
        private string NewNameVal = string.Empty;
        private bool EditingNameVal;
        public int Id { get; set; }

        public string BookmarkName { get; set; }

        public string NewName
        {
            get
            {
                return NewNameVal;
            }
            set
            {
                // Null assignments are ignored and NewName keeps its last value. Only a string
                // that differs from it raises an event.
                if (value != null && !NewNameVal.Equals(value))
                {
                    this.NewNameVal = value;
                    this.OnPropertyChanged("NewName");
                }
            }
        }

        public double XMax { get; set; }

        public double XMin { get; set; }

        public double YMax { get; set; }

        public double YMin { get; set; }

        public bool EditingName
        {
            get
            {
                return EditingNameVal;
            }
            set
            {
                if (!EditingNameVal.Equals(value))
                {
                    this.EditingNameVal = value;
                    this.OnPropertyChanged("EditingName");
                }
            }
        }

        public Bookmark() : base("") { }
    }
}
