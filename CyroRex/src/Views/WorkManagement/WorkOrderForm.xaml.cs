/*
 * A window shows the form for one work order, binding to a view model built from the work order,
 * its type, feature tables and lookup lists. When the view model raises SaveComplete, the window
 * runs its close command. The window-closed event completes PageClosedTask with true, so a caller
 * awaiting the task resumes once the window closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyroRex.Models;
using Esri.ArcGISRuntime.Data;
using CyroRex.ViewModels;
using CyroRex.Models.WorkManagement;
using CyroRex.Components;

namespace CyroRex.Views.WorkManagement
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkOrderForm : EFWindowControl
    {
        public WorkOrderFormViewModel workOrderFormViewModel;

        /// <summary>
        /// Read this before the window closes, because the closed handler sets tcs to null.
        /// </summary>
        public Task<bool> PageClosedTask
        {
            get { return tcs.Task; }
        }

        private TaskCompletionSource<bool> tcs { get; set; }

        public WorkOrderForm(WorkOrder workOrder
                            , WorkOrderType workOrderType
                            , GeodatabaseFeatureTable workOrderFeatureTable
                            , GeodatabaseFeatureTable workOrderAssetTable
                            , List<WorkOrderTaskType> workOrderTaskTypes
                            , List<GenericLookupItem> genericLookupItems
							, GeodatabaseFeatureTable outboundQueueGeodatabaseFeatureTable
                            ,  List<WorkflowCategoryLookup> workflowCategoryLookups) : base("")
        {
            InitializeComponent();

            this.workOrderFormViewModel = new WorkOrderFormViewModel(workOrder, workOrderType, workOrderFeatureTable, workOrderAssetTable, workOrderTaskTypes, genericLookupItems
                                                                    , outboundQueueGeodatabaseFeatureTable, workflowCategoryLookups);
            BindingContext = workOrderFormViewModel;

            // Saving ends the form: the handler closes the window in response.
            workOrderFormViewModel.SaveComplete += WorkOrderFormViewModel_SaveComplete;

            this.evEFWindowClosed += WorkOrderForm_evEFWindowClosed;

            this.tcs = new TaskCompletionSource<bool>();
        }

        private void WorkOrderFormViewModel_SaveComplete(object sender, System.EventArgs e)
        {
            // Runs the inherited CloseWindow command with no parameter.
            this.CloseWindow.Execute(null);
        }

        private void WorkOrderForm_evEFWindowClosed(object sender, System.EventArgs e)
        {
            // The result is always true, so it signals that the window closed, not that a save
            // succeeded.
            tcs.SetResult(true);
            tcs = null;
        }
    }
}
