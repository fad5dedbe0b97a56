/*
 * Orders work orders by their first display field, then moves those whose status equals the
 * configured complete code to the end, keeping the display-field order within each group. The
 * result is evaluated lazily, and an empty input is returned unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using CyroRex.Components;
using CyroRex.Models.WorkManagement;

namespace CyroRex.Extensions
{
    public static class WorkOrderExtension
    {
        public static IEnumerable<WorkOrder> SortWorkOrders(this IEnumerable<WorkOrder> workOrdersToSort)
        {
            var sortedWorkOrders = workOrdersToSort;
            if (workOrdersToSort.Any())
            {
                var completeStatusCode = ConfigManager.WorkManagementToolSettings.CompleteWorkCode;
                var orderedWorkOrderValues = workOrdersToSort.OrderBy(o => o.WorkOrderDisplayFieldValue1);
                var completeWorkOrders = orderedWorkOrderValues.Where(wo => wo.StatusCode == completeStatusCode);
                sortedWorkOrders = orderedWorkOrderValues.Where(wo => wo.StatusCode != completeStatusCode)
                    .Concat(completeWorkOrders);
            }

            return sortedWorkOrders;
        }
    }
}
