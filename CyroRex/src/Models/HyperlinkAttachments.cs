/*
 * Links a document path to a GlobalId and a work order asset GlobalId.
 */
using System;

namespace CyroRex.Models
{
    public class HyperlinkAttachments
    {
        public Guid GlobalId { get; set; }
        public Guid WorkOrderAssetGlobalId { get; set; }
        public string DocumentPath { get; set; }
    }
}
