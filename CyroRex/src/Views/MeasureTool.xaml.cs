/*
 * Hosts the measuring tool layout, whose content is defined entirely in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MeasureTool : Grid
	{
		public MeasureTool ()
		{
			InitializeComponent ();
		}
    }
}
