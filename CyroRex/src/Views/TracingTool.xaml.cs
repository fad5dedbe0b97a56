using System;
using CyroRex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TracingTool : Grid
    {
        public TracingTool()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the network the user picks to the view model. Only a pick that differs from the
        /// view model's index is handed on, so building the view resets no trace.
        /// </summary>
        private void NetworkPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            var viewModel = (TracingToolViewModel)BindingContext;
            int selectedIndex = ((Picker)sender).SelectedIndex;
            if (selectedIndex >= 0 && viewModel.SelectedTabIndex != selectedIndex)
                viewModel.SelectedTabIndex = selectedIndex;
        }
    }
}
