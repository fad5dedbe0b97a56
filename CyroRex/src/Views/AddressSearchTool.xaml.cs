/*
 * Code-behind for the AddressSearchTool Grid, whose constructor only loads its compiled XAML
 * layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressSearchTool : Grid
    {
        public AddressSearchTool()
        {
            InitializeComponent();
        }
    }
}
