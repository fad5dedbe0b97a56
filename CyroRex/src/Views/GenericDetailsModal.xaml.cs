using CyroRex.Components;
using CyroRex.Utils;
using CyroRex.ViewModels;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
	// use this view for displaying layer feature properties	
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GenericDetailsModal : EFWindowControl
	{
		// task completion source object
		private TaskCompletionSource<bool> tcs { get; set; }

		// task to await on
		public Task<bool> PageCosedTask { get { return tcs.Task; } }

		public GenericDetailsModal(GenericDetailsModalViewModel model) : base()
		{
			InitializeComponent();

			BindingContext = model;	
			// The list is bound directly to the view model's attribute collection, so each item
			// must expose FieldName and FieldValue for the template.
			GenericDetailsListView.ItemsSource = model.FeatureAttributes;

			this.evEFWindowClosed += GenericDetailsModal_evEFWindowClosed;

			// initialize new object
			tcs = new TaskCompletionSource<bool>();
		}

		private void GenericDetailsModal_evEFWindowClosed(object sender, EventArgs e)
		{
			// PageCosedTask completes with true once the window closes; tcs is then cleared, so
			// reading PageCosedTask afterwards throws.
			tcs.SetResult(true);
			tcs = null;
		}
	}
}
