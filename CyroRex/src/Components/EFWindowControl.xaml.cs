using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    /// <summary>
    /// EFWindowControl is a control that displays the given content in a control that adds a title area to the top and size can be controlled.
    /// </summary>
    [ContentProperty("WindowContent")]
    public partial class EFWindowControl : ContentPage
    {
        /// <summary>
        /// This is an event that is called when the Window closes.
        /// </summary>
        public event EventHandler evEFWindowClosed;
        /// <summary>
        /// This is a helper method for firing the evEFWindowClosed event.
        /// This method can be overriden in derived classes
        /// </summary>
        public virtual void OnEFWindowClosed()
        {
            // Subscribers run only after the modal pop has been started, and nothing happens when
            // no handler is attached.
            if (evEFWindowClosed != null)
                evEFWindowClosed(this, EventArgs.Empty);
        }
   

        #region EFWindowControl Instance Methods

        /// <summary>
        /// Kept so that the finalizer removes the same entries that the constructor registered.
        /// </summary>
        private string _InstanceName = string.Empty;

        /// <summary>
        /// Default constructor for the EFWindowControl XAML control.   Will call the InitializeComponent() method.
        /// </summary>
        public EFWindowControl(string instanceName = "")
        {
            try
            {
                _InstanceName = instanceName;
                // Registers under the runtime type name and under "EFWindowControl" as well. A
                // derived page is counted under both names, and a plain EFWindowControl gets two
                // entries under one name.
                ApplicationManager.MemoryCheck.AddInstance(this.GetType().Name, instanceName);
                ApplicationManager.MemoryCheck.AddInstance("EFWindowControl", instanceName);
                // Must run before the next line because closeBtn is created by
                // InitializeComponent.
                InitializeComponent();
                closeBtn.GestureRecognizers.Add(new TapGestureRecognizer() { Command = CloseWindow});
            }
            catch (Exception ex)
            {
                // Exceptions are shown and logged instead of thrown, so the caller still gets a
                // page, which may lack its named elements.
                EFMessenger.ShowAndLogExceptions(ex, "Error opening EFWindowControl");
            }
        }

        /// <summary>
        /// UpdateWindowContent sets the Content property of the WindowControl to the given View object
        /// </summary>
        private void UpdateWindowContent()
        {
            try
            {
                // The view is added only once slParent exists. If it is null, this assignment is
                // dropped and nothing retries it.
                if (slParent != null)
                {
                    //Update the content of the Window Content child element.
                    slParent.Children.Add(WindowContent);
                    // Replaces whatever the page Content was with the frame that holds the title
                    // area and slParent.
                    this.Content = contentFrame;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error updating EFWindowControl content");
            }
        }

        /// <summary>
        /// Command for closing the Window
        /// </summary>
        protected System.Windows.Input.ICommand CloseWindow
        {
            get
            {
                // A new Command is built on every read. The constructor reads it once for the
                // close button.
                return new Command(() =>
                {
                    // The pop is not awaited, so the closed event fires while the animation may
                    // still run. The call pops the top modal of MainPage's navigation, which is
                    // assumed to be this window.
                    Xamarin.Forms.Application.Current.MainPage.Navigation.PopModalAsync(true);
                    OnEFWindowClosed();
                });
            }
        }

        /// <summary>
        /// Overridable handler for when the back button is pressed.  
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed()
        {
            //This will allow the back button to function, but only for the Help Control
            //since it has no side effects.
            if (WindowTitle.ToUpper().Contains("HELP"))
            {
                // Returning false lets the platform handle back. The match ignores case by
                // upper-casing, so any title containing "help", e.g. "Help Topics", qualifies.
                return false;
            }

            // True consumes the back press, so other windows close only through the close button
            // or code.
            return true;
        }
        #endregion

        #region EFWindowControl Properties
        /// <summary>
        /// WindowContent is the view displayed inside the window.
        /// </summary>
        public Xamarin.Forms.View _WindowContent;
        /// <summary>
        /// A plain CLR property, not bindable, so it cannot be data-bound. Null is stored but never
        /// added to the layout.
        /// </summary>
        public View WindowContent
        {
            get { return _WindowContent; }
            set
            {
                _WindowContent = value;
                //Call update method if given content is not null
                if (_WindowContent != null)
                    UpdateWindowContent();
            }
        }

        /// <summary>
        /// Static Property for WindowIcon
        /// </summary>
        public static readonly BindableProperty WindowIconProperty = BindableProperty.Create(
            "WindowIcon",
            typeof(ImageSource),
            typeof(EFWindowControl),
            null,
            BindingMode.OneTime,
            propertyChanged: handleWindowIconChanged);
        /// <summary>
        /// Icon for window
        /// </summary>
        public ImageSource WindowIcon
        {
            get { return (ImageSource)GetValue(WindowIconProperty); }
            set
            {
                // XAML and bindings can set the value without this setter, so
                // handleWindowIconChanged updates windowImg as well.
                windowImg.Source = value;
                SetValue(WindowIconProperty, value);
            }
        }

        /// <summary>
        /// Static Property for title text
        /// </summary>
        public static readonly BindableProperty WindowTitleProperty = BindableProperty.Create(
            "WindowTitle",
            typeof(string),
            typeof(EFWindowControl),
            string.Empty,
            BindingMode.TwoWay,
            propertyChanged: handleWindowTitleChanged);
        /// <summary>
        /// Static Property for message text
        /// </summary>
        public static readonly BindableProperty WindowMessageProperty = BindableProperty.Create(
            "WindowMessage",
            typeof(string),
            typeof(EFWindowControl),
            string.Empty,
            BindingMode.TwoWay,
            propertyChanged: handleWindowMessageChanged);
        /// <summary>
        /// Window title
        /// </summary>
        public string WindowTitle
        {
            get { return (string)GetValue(WindowTitleProperty); }
            set
            {
                SetValue(WindowTitleProperty, value);
            }
        }
        /// <summary>
        /// Window message
        /// </summary>
        public string WindowMessage
        {
            get { return (string)GetValue(WindowMessageProperty); }
            set
            {
                SetValue(WindowMessageProperty, value);
            }
        }

        /// <summary>
        /// Static Property for WindowHeightProperty
        /// </summary>
        public static readonly BindableProperty WindowHeightProperty = BindableProperty.Create(
            "WindowHeight",
            typeof(double),
            typeof(EFWindowControl),
            100d,
            BindingMode.OneTime,
            propertyChanged: handleWindowHeightChanged);
        /// <summary>
        /// Static Property for WindowWidth
        /// </summary>
        public static readonly BindableProperty WindowWidthProperty = BindableProperty.Create(
            "WindowWidth",
            typeof(double),
            typeof(EFWindowControl),
            100d,
            BindingMode.TwoWay,
            propertyChanged: handleWindowWidthChanged);
        /// <summary>
        /// The height of the Window
        /// </summary>
        public double WindowHeight
        {
            get { return (double)GetValue(WindowHeightProperty); }
            set
            {
                // Change handlers run only when a value is set. The default of 100 is never copied
                // to contentFrame, which keeps its XAML size until a height is assigned.
                SetValue(WindowHeightProperty, value);
            }
        }
        /// <summary>
        /// The Width of the Window
        /// </summary>
        public double WindowWidth
        {
            get { return (double)GetValue(WindowWidthProperty); }
            set
            {
                // As with height, the default of 100 reaches contentFrame only after a width is
                // assigned.
                SetValue(WindowWidthProperty, value);
            }
        }

        /// <summary>
        /// Static Property for VerticleLayoutOptions
        /// </summary>
        public static readonly BindableProperty VerticleLayoutOptionsProperty = BindableProperty.Create(
            "VerticleLayoutOptions",
            typeof(LayoutOptions),
            typeof(EFWindowControl),
            null,
            BindingMode.TwoWay,
            propertyChanged: handleLayoutOptionsChanged);
        /// <summary>
        /// VerticleLayoutOptions are the vertical layout options of the window frame
        /// </summary>
        public LayoutOptions VerticleLayoutOptions
        {
            get { return (LayoutOptions)GetValue(VerticleLayoutOptionsProperty); }
            set
            {
                SetValue(VerticleLayoutOptionsProperty, value);
            }
        }

        /// <summary>
        /// Static Property for CloseButtonVisibleProperty
        /// </summary>
        public static readonly BindableProperty CloseButtonVisibleProperty = BindableProperty.Create(
            "CloseButtonVisible",
            typeof(bool),
            typeof(EFWindowControl),
            true,
            BindingMode.TwoWay,
            propertyChanged: handleCloseButtonVisibleChanged);
        /// <summary>
        /// CloseButtonVisible is whether the close button is visible or not
        /// </summary>
        public bool CloseButtonVisible
        {
            get { return (bool)GetValue(CloseButtonVisibleProperty); }
            set
            {
                // The default of true is never pushed to closeBtn. Its XAML visibility applies
                // until a value is set.
                SetValue(CloseButtonVisibleProperty, value);
            }
        }

        #endregion

        /// <summary>
        /// Deconstructor
        /// </summary>
        ~EFWindowControl()
        {
            // Runs on the finalizer thread when the page is collected and removes both entries
            // added in the constructor.
            ApplicationManager.MemoryCheck.RemoveInstance(this.GetType().Name, _InstanceName);
            ApplicationManager.MemoryCheck.RemoveInstance("EFWindowControl", _InstanceName);
        }

        #region Static BindableProperty Changed Handlers
        /// <summary>
        /// Static handler for when the LayoutOptions are changed
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        static void handleLayoutOptionsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The cast holds because these properties are declared with EFWindowControl as the
            // owning type.
            EFWindowControl control = (EFWindowControl)bindable;

            control.contentFrame.VerticalOptions = (LayoutOptions)newValue;
        }

        /// <summary>
        /// Static handler for when the WindowIcon is changed
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        static void handleWindowIconChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFWindowControl control = (EFWindowControl)bindable;

            control.windowImg.Source = (ImageSource)newValue;
        }

        /// <summary>
        /// Static handler for when the Title is changed
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        static void handleWindowTitleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFWindowControl control = (EFWindowControl)bindable;

            control.lblTitle.Text = (string)newValue;
        }
        /// <summary>
        /// Static handler for when the message is changed
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        static void handleWindowMessageChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFWindowControl control = (EFWindowControl)bindable;

            control.lblMessage.Text = (string)newValue;
            // Hidden for null or empty text, so an empty message reserves no space.
            control.lblMessage.IsVisible = !string.IsNullOrEmpty(control.lblMessage.Text);
        }
        /// <summary>
        /// Static handler for when the height is changed
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        static void handleWindowHeightChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFWindowControl control = (EFWindowControl)bindable;

            control.contentFrame.HeightRequest = (double)newValue;
        }
        /// <summary>
        /// Static handler for when the width is changed
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        static void handleWindowWidthChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFWindowControl control = (EFWindowControl)bindable;

            control.contentFrame.WidthRequest = (double)newValue;
        }
        /// <summary>
        /// Process the CloseButtonVisible property value as it changed.
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        static void handleCloseButtonVisibleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFWindowControl control = (EFWindowControl)bindable;

            control.closeBtn.IsVisible = (bool)newValue;
        }
        #endregion
    }
}
