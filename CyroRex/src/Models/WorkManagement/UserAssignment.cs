/*
 * Ties a portal user name to a work order GlobalId; its own GlobalId is internal-set.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class UserAssignment
    {
        public Guid WorkOrderGlobalId { get; set; }

        public string PortalUserName { get; set; }

        public Guid GlobalId { get; internal set; }
    }
}
