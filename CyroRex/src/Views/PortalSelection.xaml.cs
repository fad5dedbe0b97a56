using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PortalSelection : StackLayout
    {
        /// <summary>
        /// Only loads the XAML layout. The view builds its own PortalSelectionViewModel, whose
        /// events the portal manager subscribes to.
        /// </summary>
        public PortalSelection()
        {
            InitializeComponent();
        }
    }
}
