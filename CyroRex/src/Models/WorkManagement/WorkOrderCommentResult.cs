/*
 * A flat record of a comment lookup's GlobalID, label, field name and data type, all as strings,
 * plus the comment result text.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderCommentResult
    {
        public string Workflow_Comment_Lookup_GlobalID;
        public string Workflow_Comment_Lookup_Label;
        public string Workflow_Comment_Lookup_FieldName;
        public string Workflow_Comment_Lookup_DataType;
        public string Comment_Result;
    }
}
