using CyroRex.Components;
using System;

namespace CyroRex.Events
{
    /// <summary>
    /// Carries the tool that is now active.
    /// </summary>
    public class EFMapToolChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The currently active map tool
        /// </summary>
        public EFEnums.MapToolType ToolType { get; set; }

        /// <summary>
        /// If we have a dynamic tool, such as a click in a row in the User Information table,
        /// then it can be a variable tool, such as "User Information: -idx-" where -idx- is 
        /// the row index. This isn't meant to be "nice" text -- it's just the index.
        /// </summary>
        public string DynamicToolName { get; set; } = string.Empty;
    }
}
