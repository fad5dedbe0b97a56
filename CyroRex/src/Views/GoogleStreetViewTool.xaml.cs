/*
 * Grid view whose layout comes entirely from its compiled XAML, which the constructor loads.
 */
using CyroRex.Components;
using CyroRex.Utils;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GoogleStreetViewTool : Grid
	{
		public GoogleStreetViewTool()
		{
			InitializeComponent();
		}
	}
}
