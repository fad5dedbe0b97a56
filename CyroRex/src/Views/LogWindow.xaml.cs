/*
 * Modal window that shows log content laid out in XAML; the constructor sizes it to 80 percent of
 * screen height and the full screen width.
 */
using CyroRex.Components;
using CyroRex.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class LogWindow : EFWindowControl
    {
        public LogWindow() : base(string.Empty)
        {
            InitializeComponent();
            WindowHeight = ApplicationManager.screenHeight * 0.8;
            WindowWidth = ApplicationManager.screenWidth * 1.0;
        }
    }
}
