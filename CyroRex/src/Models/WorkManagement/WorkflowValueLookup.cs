/*
 * Describes one selectable value within a workflow category: its text, display order, comment
 * template and linked comment lookup. It also carries flags for attachments, on-site fixes and
 * multiple selection, with activity codes kept as one string.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkflowValueLookup
    {
        public Guid GlobalId { get; set; }

        public Guid WorkflowCategoryLookupGlobalId { get; set; }

        public Guid WorkCommentLookupGlobalId { get; set; }

        public int ValueSequence { get; set; }

        public string Value { get; set; }

        public string CommentTemplate { get; set; }

        public bool AttachmentRequired { get; set; }

        public bool FixOnSite { get; set; }

        public string WorkOrderActivityCodes { get; set; }

        public bool AllowMultiples { get; set; }
    }
}
