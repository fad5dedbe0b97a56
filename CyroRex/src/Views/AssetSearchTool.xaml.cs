/*
 * Code-behind for the AssetSearchTool Grid, whose constructor only loads its compiled XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetSearchTool : Grid
    {
        public AssetSearchTool()
        {
            InitializeComponent();
        }
    }
}
