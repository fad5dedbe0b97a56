/*
 * Carries one recorded lookup value as public string fields, with the lookup IDs kept as text
 * rather than Guid.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderValueResult
    {
        public string Workflow_Value_Lookup_GlobalID;
        public string Workflow_Category_Lookup_GlobalID;
        public string Workflow_Category_Name;
        public string Value_Result;
        public string Value_ActivityCodes;
    }
}
