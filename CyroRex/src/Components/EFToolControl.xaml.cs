/*
 * Framed tool panel with an icon, a title and a help button around content supplied by the page.
 * The ContentProperty attribute routes XAML child content into ToolContent. Its setter inserts
 * that view into the slParent layout and shows outlineFrame as this view's content. The bindable
 * properties push their values into toolImg and lblTitle through change callbacks. The help button
 * opens HelpDoc only when the user is signed in and online.
 */
using CyroRex.Interfaces;
using CyroRex.Views;
using Esri.ArcGISRuntime.UI.Controls;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [ContentProperty("ToolContent")]
    public partial class EFToolControl : ContentView
    {
        public View _ToolContent;
        /// <summary>
        /// Resolved once, when the type is first used, so an INLogManager implementation must be
        /// registered with DependencyService before then.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        public static readonly BindableProperty ToolIconProperty =
            BindableProperty.Create("ToolIcon", typeof(ImageSource), typeof(EFToolControl), null, BindingMode.OneWay, null, handleToolIconChanged);

        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create("Title", typeof(string), typeof(EFToolControl), string.Empty, BindingMode.TwoWay, null, handleTitleChanged);

         public static readonly BindableProperty HelpDocProperty =
            BindableProperty.Create("HelpDoc", typeof(string), typeof(EFToolControl), string.Empty, BindingMode.TwoWay, null, handleHelpDocChanged);

        public ImageSource ToolIcon
        {
            // The image source is set here and again by handleToolIconChanged when the stored
            // value changes.
            set { toolImg.Source = value; SetValue(ToolIconProperty, value); }
            get { return (ImageSource)GetValue(ToolIconProperty); }
        }

        public String Title
        {
            set { SetValue(TitleProperty, value); }
            get { return (String)GetValue(TitleProperty); }
        }

        public String HelpDoc
        {
            set { SetValue(HelpDocProperty, value); }
            get { return (String)GetValue(HelpDocProperty); }
        }

        /// <summary>
        /// Only a non-null view is inserted. Assigning null clears the field but leaves the layout
        /// as it was.
        /// </summary>
        public View ToolContent
        {
            get { return _ToolContent; }
            set
            {
                _ToolContent = value;
                if (_ToolContent != null)
                {
                    UpdateToolContent();
                }
            }
        }
        public EFToolControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Does nothing when slParent is null. Errors while inserting the view are shown and logged
        /// through EFMessenger instead of reaching the setter's caller.
        /// </summary>
        private void UpdateToolContent()
        {
            try
            {
                if (slParent != null)
                {
                    slParent.Children.Add(ToolContent);
                    Content = outlineFrame;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error updating tool content", false);
            }
        }

        /// <summary>
        /// Sign-in is checked before connectivity, so a signed-out user who is offline sees only
        /// the sign-in warning. Because the method is async void, exceptions are caught here,
        /// logged with their stack trace and reported as missing documentation.
        /// </summary>
        private async void ShowHelpDoc(object sender, EventArgs args)
        {
            try
            {
                if (ApplicationManager.SignedIn == false)
                {
                    await EFMessenger.warningMsg("Online help documentation is only accessible after signing in");
                    return;
                }
                if (ApplicationManager.ConnectedToInternet)
                {
                    // HelpWindow receives the HelpDoc string and is pushed modally over the
                    // application's main page.
                    var hwPage = new CyroRex.Views.HelpWindow(this.HelpDoc);
                    await Application.Current.MainPage.Navigation.PushModalAsync(hwPage, true);
                }
                else
                {
                    await EFMessenger.warningMsg("Online help documentation is only accessible when device is connected to internet ...");
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                await EFMessenger.infoMsg("Unable to locate help documentation...");
            }
        }

        private static void handleToolIconChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EFToolControl)bindable).toolImg.Source = (ImageSource)newValue;
        }

        private static void handleTitleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EFToolControl)bindable).lblTitle.Text = (String)newValue;
        }

        /// <summary>
        /// Unlike the title, HelpDoc goes to no label. Its value is read only by ShowHelpDoc when
        /// help is opened.
        /// </summary>
        private static void handleHelpDocChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EFToolControl)bindable).HelpDoc = (String)newValue;
        }


    }
}
