/*
 * A Xamarin.Forms list cell with the same shape: a compiled-XAML layout loaded by its only
 * constructor.
 */
namespace CyroRex.Views.WorkOrderSummaryTreeTemplates {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class WorkOrderTreeNode2 : global::Xamarin.Forms.ViewCell {
        
        public WorkOrderTreeNode2() {
            // Must run before any named child view is read, since it creates and assigns them.
            InitializeComponent();
        }
    }
}
