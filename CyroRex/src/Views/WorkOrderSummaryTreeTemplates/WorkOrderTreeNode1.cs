/*
 * A list cell for Xamarin.Forms whose XAML layout is compiled at build time rather than parsed at
 * runtime.
 */
namespace CyroRex.Views.WorkOrderSummaryTreeTemplates {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class WorkOrderTreeNode1 : global::Xamarin.Forms.ViewCell {
        
        public WorkOrderTreeNode1() {
            // Builds the cell's views from its markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
