using CyroRex.Components;
using CyroRex.Interfaces;
using CyroRex.ViewModels;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GeodatabaseAdminWindow : EFWindowControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GeodatabaseAdminWindow"/> class.
        /// </summary>
        /// <param name="windowIcon">The window icon.</param>
        /// <param name="windowTitle">The window title.</param>
        /// <param name="objectTitle">The object title.</param> 
        /// <param name="closeButtonVisible">If the close button is visible</param> 
        public GeodatabaseAdminWindow(string windowIcon, string windowTitle, string objectTitle, bool closeButtonVisible = true)
            : base(string.Empty)
        {
            // The window is 70% of the screen height and 60% of its width. It has no close task,
            // so callers get no saved-or-closed result from it.
            InitializeComponent();

            //Set the dimensions of the window
            this.WindowHeight = ApplicationManager.screenHeight * 0.7;
            this.WindowWidth = ApplicationManager.screenWidth * 0.6;

            GeodatabaseAdminViewModel viewModel = new GeodatabaseAdminViewModel();
            // The window builds its own view model, so each new window starts from fresh state.
            this.BindingContext = viewModel;

            WindowIcon = windowIcon;
            WindowTitle = windowTitle;

            // Passing false hides the close button, so the window must be left some other way.
            this.CloseButtonVisible = closeButtonVisible;
        }
    }
}
