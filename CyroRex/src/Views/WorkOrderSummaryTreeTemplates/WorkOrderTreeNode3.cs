/*
 * A third Xamarin.Forms cell, likewise compiled from XAML at build time and built in its
 * constructor.
 */
namespace CyroRex.Views.WorkOrderSummaryTreeTemplates {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class WorkOrderTreeNode3 : global::Xamarin.Forms.ViewCell {
        
        public WorkOrderTreeNode3() {
            // Loads the markup-declared views and bindings; skipping it would leave the cell with
            // no content.
            InitializeComponent();
        }
    }
}
