/*
 * Forces a full garbage collection, then opens a window at 80% of screen height and full screen
 * width that shows a fresh memory snapshot bound to the view, with grid rows sized to their
 * content.
 */
using CyroRex.Components;
using Syncfusion.SfDataGrid.XForms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MemoryCheckView : EFWindowControl
	{
		public MemoryCheckView() : base("")
		{
            // force a garbage collection before gathering the data
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // This second pass reclaims objects whose finalizers just ran, so they are not counted
            // in the snapshot.
            GC.Collect();
            InitializeComponent();
            WindowHeight = ApplicationManager.screenHeight * 0.8;
            WindowWidth = ApplicationManager.screenWidth * 1.0;
            ApplicationManager.MemoryCheck.TakeSnapshot();
            BindingContext = ApplicationManager.MemoryCheck;
            MemGrid.QueryRowHeight += MemGrid_QueryRowHeight;
        }

        private void MemGrid_QueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            // Only rows still at the grid's default height are resized, and row 0 keeps the
            // default.
            if (e.Height == MemGrid.RowHeight)
            {
                if (e.RowIndex != 0)
                {
                    e.Height = SfDataGridHelpers.GetRowHeight(MemGrid, e.RowIndex);
                    // SfDataGrid does not perform any processing for cells associated with the row.                  
                    e.Handled = true;
                }
            }
        }
    }
}
