/*
 * Shows a help document in a full-screen web view inside a modal window. If setup throws, the
 * error is logged and the window closes itself as soon as it appears. The hardware back button and
 * the toolbar back command share one path, which steps back through web history before closing the
 * modal.
 */
using System;
using CyroRex.Commanding;
using CyroRex.Components;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpWindow : EFWindowControl
    {
        private bool hasError = false;
        public HelpWindow(string docName) : base(string.Empty)
        {
            try
            {
                InitializeComponent();
                Appearing += HelpWindow_Appearing;
                // The document name is appended with no separator, so any slash between the two
                // must already end the base address or start the name.
                var helpUrl = ConfigManager.GeneralAppSettings.HelpUrl + docName;
                helpWebView.Source = helpUrl;
                helpWebView.HeightRequest = ApplicationManager.screenHeight;
                helpWebView.WidthRequest = ApplicationManager.screenWidth;

                WireCommands();
            }
            catch (Exception exc)
            {
                hasError = true;
                EFMessenger.ShowAndLogExceptions(exc, "", false);
            }
        }
        private void WireCommands()
        {
            tbcBack.Command = new RelayCommand(BackClick) { IsEnabled = true };
        }
        private void HelpWindow_Appearing(object sender, EventArgs e)
        {
            if (hasError)
                Application.Current.MainPage.Navigation.PopModalAsync();
        }
        protected override bool OnBackButtonPressed()
        {
            NavigateBack();
            // Returning true stops the platform's default back handling, so NavigateBack alone
            // decides what happens.
            return true;
        }
        private void BackClick(object parameter)
        {
            NavigateBack();
        }
        private void NavigateBack()
        {
            if (helpWebView.CanGoBack)
                helpWebView.GoBack();
            else
                Application.Current.MainPage.Navigation.PopModalAsync();
        }
    }
}
