/*
 * Builds, in code, the view for a workflow field holding a double value, as a two-row grid. The
 * first row is a header with a bold label and icons for the required and one-of-many-required
 * states. The second row is a numeric entry bound two-way to "Comment" through a nullable-double
 * converter. A translucent overlay covers both rows when the field is hidden. Converters come from
 * LookupStaticResource, so the keys used here must exist in the page or application resources, or
 * building the view throws.
 */
using System;
using CyroRex.Behaviors;
using CyroRex.Components;
using CyroRex.Enumerations;
using CyroRex.EventHandlers;
using CyroRex.Interfaces;
using CyroRex.Platform;
using CyroRex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {
        public WorkFlowForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// All bindings have no source, so they resolve against whatever BindingContext the
        /// returned grid inherits, and that object is expected to expose IsHidden, Label,
        /// IsRequired, IsOneOfManyRequired and Comment.
        /// </summary>
        private object CreateDoubleFieldTemplate()
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 15, 0, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Disabling the grid when IsHidden is true also disables the entry, so a hidden field
            // cannot be edited.
            grid.SetBinding(VisualElement.IsEnabledProperty,
                new Binding("IsHidden", converter: (IValueConverter)LookupStaticResource("NegateBooleanConverter")));
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The trigger sets IsEnabled to false when IsHidden matches "True", alongside the
            // negated binding above.
            var hiddenTrigger = new DataTrigger(typeof(Grid))
            {
                Binding = new Binding("IsHidden"),
                Value = "True"
            };
            hiddenTrigger.Setters.Add(new Setter { Property = VisualElement.IsEnabledProperty, Value = false });
            grid.Triggers.Add(hiddenTrigger);

            var header = new StackLayout
            {
                Margin = new Thickness(0, 0, 10, 0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center
            };

            var label = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // The label shows the bound text with a colon appended: for example, a Label of
            // "Depth" is shown as "Depth:".
            label.SetBinding(Label.TextProperty, new Binding("Label", stringFormat: "{0}:"));
            label.SetBinding(Label.TextColorProperty,
                new Binding("IsRequired", converter: (IValueConverter)LookupStaticResource("WorkflowIsRequiredBooleanToColorConverter")));
            header.Children.Add(label);

            var oneOfManyRequiredImage = new Image
            {
                Margin = new Thickness(0, 0, 4, 0),
                HeightRequest = 16,
                Source = ImageSource.FromFile("OneOfManyRequired.png"),
                WidthRequest = 16
            };
            oneOfManyRequiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOneOfManyRequired"));
            header.Children.Add(oneOfManyRequiredImage);

            var requiredImage = new Image
            {
                HeightRequest = 16,
                Source = ImageSource.FromFile("IsRequired.png"),
                WidthRequest = 16
            };
            requiredImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRequired", BindingMode.TwoWay));
            header.Children.Add(requiredImage);

            // The header takes the grid's default row 0.
            grid.Children.Add(header);

            var entry = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Numeric,
                TextColor = Color.Black
            };
            // The entry goes in the second auto-height row, below the header.
            Grid.SetRow(entry, 1);
            entry.Focused += Entry_Focused;
            entry.SetBinding(Entry.TextProperty,
                new Binding("Comment", BindingMode.TwoWay, (IValueConverter)LookupStaticResource("NullableDoubleConverter")));
            // The behaviour attached here receives the data type "Double" for the entry's text
            // input.
            var doubleBehaviour = new TextInputDataTypeBahaviour();
            doubleBehaviour.SetValue(TextInputDataTypeBahaviour.DataTypeProperty, "Double");
            entry.Behaviors.Add(doubleBehaviour);
            grid.Children.Add(entry);

            var hiddenOverlay = new Frame
            {
                Margin = new Thickness(0),
                BackgroundColor = Color.Gainsboro,
                CornerRadius = 5f,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Opacity = 0.7,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // The overlay spans both rows. It is added last, so it draws over the header and entry
            // and greys them out while IsHidden is true.
            Grid.SetRowSpan(hiddenOverlay, 2);
            hiddenOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHidden"));
            grid.Children.Add(hiddenOverlay);

            return grid;
        }

        /// <summary>
        /// Looks in the page's own Resources first, so a page entry hides an application entry with
        /// the same key. It falls back to Application.Current's Resources and throws
        /// InvalidOperationException if neither has the key. Callers cast the result to
        /// IValueConverter, so a resource of another type fails at the cast.
        /// </summary>
        private object LookupStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new InvalidOperationException($"StaticResource not found for key {key}");
        }
    }
}
