/*
 * Builds, in code, the item view for the work-flow checklist. It is a factory template that lays
 * out a check-box image pair, the item text, photo-required and fix-on-site icons, an optional
 * bracketed activity note and a translucent overlay, each bound to a property of the item being
 * shown. Converters for those bindings are fetched by key through FindConverter, which looks in
 * the form's own resources before the application's.
 */
using DLToolkit.Forms.Controls;
using CyroRex.Components;
using CyroRex.Converters;
using EFCloud.Shared.Controls;
using EFLibrary.ExceptionMgt;
using Syncfusion.SfDataGrid.XForms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Transformations;
using System.Runtime.CompilerServices;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {
        public EFButton DisableButton { get; set; }

        private DataTemplate CreateWorkFlowItemTemplate()
        {
            // The lambda runs once for each item view created, so every row gets its own controls,
            // and their bindings resolve against that row's BindingContext rather than the form's.
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                // Binding IsEnabled on the root grid lets an item turn off input for the whole row
                // at once.
                grid.SetBinding(IsEnabledProperty, new Binding("IsEnabled"));

                var itemLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };

                var imgUnchecked = new EFImage
                {
                    StyleId = "imgUnchecked",
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "Unchecked_CheckBox32.png"
                };
                // The unchecked image binds IsSelected through the negating converter while the
                // checked image binds it directly, so the two images swap as IsSelected changes.
                imgUnchecked.SetBinding(IsVisibleProperty, new Binding("IsSelected", converter: FindConverter("NegateBooleanConverter")));
                itemLayout.Children.Add(imgUnchecked);

                var imgChecked = new EFImage
                {
                    StyleId = "imgChecked",
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "Checked_CheckBox32.png"
                };
                imgChecked.SetBinding(IsVisibleProperty, new Binding("IsSelected"));
                itemLayout.Children.Add(imgChecked);

                var checkBoxLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center
                };
                checkBoxLabel.SetBinding(Label.TextProperty, new Binding("CheckBoxText"));
                itemLayout.Children.Add(checkBoxLabel);

                var photoRequiredImage = new EFImage
                {
                    Source = "Work_PhotoRequired.png"
                };
                photoRequiredImage.SetBinding(IsVisibleProperty, new Binding("IsPhotoRequired"));
                itemLayout.Children.Add(photoRequiredImage);

                var fixOnSiteImage = new EFImage
                {
                    Source = "Work_FixOnSite.png"
                };
                fixOnSiteImage.SetBinding(IsVisibleProperty, new Binding("IsFixOnSite"));
                itemLayout.Children.Add(fixOnSiteImage);

                var activityLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center
                };
                // The brackets and the activity text share this layout, so ActivityDescription
                // passed through the converter shows or hides all three together.
                activityLayout.SetBinding(IsVisibleProperty, new Binding("ActivityDescription", converter: FindConverter("StringIsNullOrEmptyToBooleanConverter")));

                activityLayout.Children.Add(new Label
                {
                    Margin = new Thickness(0, 0, 0, 3),
                    Text = "[",
                    VerticalOptions = LayoutOptions.Center
                });

                var activityLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center
                };
                activityLabel.SetBinding(Label.TextProperty, new Binding("ActivityDescription"));
                activityLayout.Children.Add(activityLabel);

                activityLayout.Children.Add(new Label
                {
                    Margin = new Thickness(0, 0, 0, 3),
                    Text = "]",
                    VerticalOptions = LayoutOptions.Center
                });

                itemLayout.Children.Add(activityLayout);
                grid.Children.Add(itemLayout);

                // This frame is added after itemLayout into the same default grid cell, so it is
                // drawn over the row when IsDisablerVisible is set. Its 0.7 opacity dims the
                // content beneath rather than hiding it.
                var disablerFrame = new Frame
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Gainsboro,
                    CornerRadius = 5f,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Opacity = 0.7,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                disablerFrame.SetBinding(IsVisibleProperty, new Binding("IsDisablerVisible"));
                grid.Children.Add(disablerFrame);

                return grid;
            });
        }

        /// <summary>
        /// Returns the converter registered under key, checking the form's Resources first so that
        /// a form-level entry wins over an application-level one. It yields null when neither
        /// dictionary has the key or the entry is not an IValueConverter, and a binding given a
        /// null converter applies no conversion.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value as IValueConverter;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            return null;
        }
    }
}
