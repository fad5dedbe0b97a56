using CyroRex.Components;
using System;

namespace CyroRex.Events
{
    /// <summary>
    /// DynamicToolName is null unless set, unlike the empty default in EFMapToolChangedEventArgs.
    /// </summary>
    public class EFToolChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The currently active main dialog
        /// </summary>
        public EFEnums.EFTools CurrentTool { get; set; }

        /// <summary>
        /// Names a dynamic tool instance, when there is one.
        /// </summary>
        public string DynamicToolName { get; set; }
    }
}
