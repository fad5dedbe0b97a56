/*
 * A list cell built in code that shows a thumbnail and a name side by side, with a Switch for
 * selection. Name and ImageSource are copied into the label and image only when the binding
 * context changes, so later changes to either property do not reach the views. The Switch is bound
 * to the cell's own IsSelected property rather than to the row's data item.
 */
using Xamarin.Forms;

namespace CyroRex.Components
{
    public class OperationalLayerListItem : ViewCell
	{
		public static readonly BindableProperty NameProperty =
            BindableProperty.Create(
                nameof(Name),
                typeof(string),
                typeof(OperationalLayerListItem),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay);

		/// <summary>
		/// Stored as a string and assigned to Image.Source through ImageSource's implicit
		/// conversion from string.
		/// </summary>
		public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(
                nameof(ImageSource),
                typeof(string),
                typeof(OperationalLayerListItem),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Registered under the name "IsSelected", matching the property it backs.
        /// </summary>
        public static readonly BindableProperty IsSelectedProperty =
            BindableProperty.Create(
                nameof(IsSelected),
                typeof(bool),
                typeof(OperationalLayerListItem),
                defaultValue: false,
                defaultBindingMode: BindingMode.OneWay);

		public string Name
		{
			get { return (string)GetValue(NameProperty); }
			set { SetValue(NameProperty, value); }
		}

		public string ImageSource
		{
			get { return (string)GetValue(ImageSourceProperty); }
			set { SetValue(ImageSourceProperty, value); }
		}

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

		private Label lbName;
		private Image imgThumbnail;

		public OperationalLayerListItem()
		{
			lbName = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            imgThumbnail = new Image
            {
                VerticalOptions = LayoutOptions.Center
            };

            // Image and name share this inner grid in a 1:3 width ratio.
            var l = new Grid
            {
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) }
                },
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            l.Children.Add(imgThumbnail, 0, 0);
            l.Children.Add(lbName, 1, 0);

            // The outer grid has an Auto column for the image-and-name grid and a Star column that
            // takes the rest for the Switch.
            var switchMask = new Grid()
            {
                Padding = 10,
                ColumnDefinitions= {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto) },
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            var sw = new Xamarin.Forms.Switch();
            sw.SetBinding(Xamarin.Forms.Switch.IsToggledProperty, "IsSelected");
            // Setting the Switch's own BindingContext makes the "IsSelected" path resolve against
            // this cell instead of the inherited row item.
            sw.BindingContext = this;

            switchMask.Children.Add(l, 0, 0);
            switchMask.Children.Add(sw, 1, 0);

			View = switchMask;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// When the context is cleared to null, the label and image keep their previous
			// content.
			if(BindingContext != null)
			{
				lbName.Text = Name;
                imgThumbnail.Source = ImageSource;
			}
		}
	}
}
