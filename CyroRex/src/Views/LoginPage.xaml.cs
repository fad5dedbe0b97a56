using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Only loads the XAML layout. The page builds its own LoginPageViewModel, whose login and
        /// cancel events the challenge handler subscribes to.
        /// </summary>
        public LoginPage()
        {
            InitializeComponent();
        }
    }
}
