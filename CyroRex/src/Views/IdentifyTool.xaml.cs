/*
 * Grid view whose layout InitializeComponent builds from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class IdentifyTool : Grid
	{
		public IdentifyTool ()
		{
			InitializeComponent ();
		}
	}
}
