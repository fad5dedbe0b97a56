using System;

namespace CyroRex.Events
{
    /// <summary>
    /// For when an EFWorkflowValuesPage has had a child view model change (a WorkflowValueLookup was checked)
    /// </summary>
    public class SelectedWorkflowValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Don't ask why -- we just store the enum as a Guid, so pass in the Guid
        /// </summary>
        public Guid WorkflowValueLookupGlobalId { get; set; }

        /// <summary>
        /// The value of the IsSelected on the child WorkflowValueLookup's
        /// </summary>
        public bool IsSelected { get; set; }
    }
}
