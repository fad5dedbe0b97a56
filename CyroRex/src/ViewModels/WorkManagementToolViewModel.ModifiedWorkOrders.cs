/*
 * Refreshes work-order state for the tool. LoadModifiedWorkOrders turns a comma-separated list of
 * work order GlobalIds into matching entries of ModifiedWorkOrders. UpdateToolControls reloads GPS
 * breadcrumbs and re-runs SetTool unless the tool came from SetTool. Both log errors instead of
 * rethrowing them.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Views;
using CyroRex.Views.WorkManagement.WorkFlow;
using Plugin.Connectivity;
using Syncfusion.Licensing;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Contains no await, so it runs to completion synchronously. Nothing is cleared first:
        /// matches are appended to whatever ModifiedWorkOrders already holds.
        /// </summary>
        public async Task LoadModifiedWorkOrders()
        {
            try
            {
                string modifiedWorkOrders = GetModifiedWorkOrders();

                List<string> workOrders = new List<string>();

                if (!string.IsNullOrEmpty(modifiedWorkOrders))
                {
                    workOrders = modifiedWorkOrders.Split(',').ToList();
                }

                foreach (string item in workOrders)
                {
                    // Each entry is parsed inside the predicate. An entry that is not a valid GUID
                    // therefore throws a FormatException on the first comparison, the catch logs
                    // it, and later entries are skipped. An ID with no matching work order is
                    // ignored.
                    var temp = WorkOrders.FirstOrDefault(x => x.GlobalId == new Guid(item));
                    if (temp != null)
                    {
                        ModifiedWorkOrders.Add(temp);
                    }
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
            }
        }

        public async Task UpdateToolControls()
        {
            try
            {
                LoadGpsBreadcrumbs();
                if (!_generatedFromSetTool)
                {
                    SetTool();
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }

            return;
        }
    }
}
