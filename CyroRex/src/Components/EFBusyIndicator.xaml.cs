using System;
using CyroRex.ViewModels;
using Xamarin.Forms;
using Type = System.Type;

namespace CyroRex.Components
{
    public partial class EFBusyIndicator
    {
        public EFBusyIndicator()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If no view model is set, this does nothing. Exceptions raised while cancelling are shown
        /// and logged, not rethrown.
        /// </summary>
        void CancelSearch(object sender, EventArgs args)
        {
            try
            {
                CurrentViewModel?.Canceller.Cancel();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error cancelling search.");
            }
        }

        //bindable properties
        //isbusy
        public static readonly Xamarin.Forms.BindableProperty IsBusyProperty =
             Xamarin.Forms.BindableProperty.Create("IsBusy", typeof(bool), typeof(EFBusyIndicator), false, Xamarin.Forms.BindingMode.TwoWay, propertyChanged:handleIsBusyChanged);
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set
            {
                SetValue(IsBusyProperty, value);
                // The busy state also drives visibility, so the indicator is shown only while
                // busy.
                IsVisible = value;
            }
        }

        /// <summary>
        /// Bindings set the value without calling the CLR setter, so IsVisible is kept in sync
        /// here. Calling the setter instead would set the value from code, which drops a one-way
        /// binding and leaves the indicator shown after the first busy spell.
        /// </summary>
        static void handleIsBusyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EFBusyIndicator)bindable).IsVisible = (bool)newValue;
        }

        //BusyContent - message on busy indicator
        public static readonly Xamarin.Forms.BindableProperty BusyContentProperty =
             Xamarin.Forms.BindableProperty.Create("BusyContent", typeof(string), typeof(EFBusyIndicator), string.Empty, Xamarin.Forms.BindingMode.OneWay,propertyChanged:handleBusyContentChanged);
        public string BusyContent
        {
            get { return (string)GetValue(BusyContentProperty); }
            set
            {
                SetValue(BusyContentProperty, value);
            }
        }

        static void handleBusyContentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            EFBusyIndicator ctl = (EFBusyIndicator)bindable;

            // A null message is shown as empty text.
            if (newValue == null)
            {
                newValue = string.Empty;
            }
            ctl.actLabel.Text = newValue.ToString();
        }

        //Current ViewModel - need this so we can call search method
        //search method needs to use a token so we can cancel it.
        public static readonly Xamarin.Forms.BindableProperty CurrentViewModelProperty =
             Xamarin.Forms.BindableProperty.Create("CurrentViewModel", typeof(object), typeof(EFBusyIndicator), null, Xamarin.Forms.BindingMode.TwoWay,propertyChanged:handleCurrentViewModelChanged);
        public CyroRex.ViewModels.ViewModelBase CurrentViewModel
        {
            get { return (CyroRex.ViewModels.ViewModelBase)GetValue(CurrentViewModelProperty); }
            set
            {
                SetValue(CurrentViewModelProperty, value);
            }
        }

        /// <summary>
        /// Mirrors bound values back through the CLR setter so both paths stay in step.
        /// </summary>
        static void handleCurrentViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EFBusyIndicator)bindable).CurrentViewModel = (ViewModelBase)newValue;
        }

        //Show Cancel
        //show a cancel button
        public static readonly Xamarin.Forms.BindableProperty ShowCancelProperty =
             Xamarin.Forms.BindableProperty.Create("ShowCancel", typeof(bool), typeof(EFBusyIndicator), false, Xamarin.Forms.BindingMode.TwoWay,propertyChanged:handleShowCancelChanged);
        public bool ShowCancel
        {
            get { return (bool)GetValue(ShowCancelProperty); }
            set
            {
                SetValue(ShowCancelProperty, value);
            }
        }

        /// <summary>
        /// Mirrors the bound value through the CLR setter. The XAML button binds to ShowCancel to
        /// decide whether it is shown.
        /// </summary>
        static void handleShowCancelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EFBusyIndicator)bindable).ShowCancel = (bool)newValue;
        }

    }
}
