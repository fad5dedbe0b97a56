/*
 * Labels a geodatabase tool and carries its visibility.
 */
using CyroRex.Components;

namespace CyroRex.Models
{
    public class GeodatabaseAdminTool
    {
        public EFEnums.EFTools ToolGeodatabaseCreatedBy { get; set; }
        public string Label { get; set; }

        public bool IsVisible { get; set; }
    }
}
