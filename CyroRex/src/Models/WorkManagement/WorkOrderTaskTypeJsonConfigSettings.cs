/*
 * Holds options parsed from a task type's JSON config. Property initializers supply defaults for
 * keys the JSON omits, so SaveButtonEnabled stays true and SymbolTemplate keeps its preset
 * pattern. SymbolTemplate maps to the JSON key symbol_template.
 */
using Newtonsoft.Json;
namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderTaskTypeJsonConfigSettings : NotifyBase
    {

        public WorkOrderTaskTypeJsonConfigSettings() : base(string.Empty) { }


        #region Properties

        #region Boolean Properties
        public SpatialScans SpatialScans { get; set; }
        
        public bool SaveButtonEnabled { get; set; } = true;
        #endregion

        #region String Properties
        [JsonProperty("symbol_template")]
        public string SymbolTemplate { get; set; } = "[WorkOrderTaskType]|[WorkFeatureCompletedCode]";
        #endregion

        #endregion
    }

}
