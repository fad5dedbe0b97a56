/*
 * A Xamarin.Forms list cell whose layout comes from compiled XAML; the code-behind only loads it
 * and passes binding-context changes to the base cell.
 */
using DLToolkit.Forms.Controls;
using Esri.ArcGISRuntime.Data;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyroRex.Models.Base;
using CyroRex.Models.WorkManagement;
using CyroRex.Extensions;

namespace CyroRex.Views.WorkManagement
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkManagementTool_WorkFeatureCell : ViewCell
    {

        public WorkManagementTool_WorkFeatureCell()
        {
            // Builds the view from the XAML; named controls are null before this call.
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }
    }
}
