/*
 * A ContentView whose ContentTemplate, when set, is instantiated into a new view that becomes its
 * Content; clearing the template clears the Content.
 */
using Xamarin.Forms;

namespace CyroRex.Components
{
	public class ContentControl : ContentView
	{
		public static readonly BindableProperty ContentTemplateProperty =
			BindableProperty.Create("ContentTemplate", typeof(DataTemplate), typeof(ContentControl), null, BindingMode.OneWay, null,
				OnContentTemplateChanged);

		public DataTemplate ContentTemplate
		{
			get { return (DataTemplate)GetValue(ContentTemplateProperty); }
			set { SetValue(ContentTemplateProperty, value); }
		}

		static void OnContentTemplateChanged(BindableObject bindable, object oldvalue, object newvalue)
		{
			var Control = (ContentControl)bindable;
			var template = Control.ContentTemplate;
			if (template != null)
			{
				// Each template change builds a fresh view; the cast throws InvalidCastException
				// if the template produces something that is not a View, such as a Cell.
				var view = (View)template.CreateContent();
				Control.Content = view;
			}
			else
			{
				Control.Content = null;
			}

		}


	}
}
