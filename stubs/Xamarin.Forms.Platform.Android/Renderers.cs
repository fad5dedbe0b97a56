// Stand-in for the renderer base classes of Xamarin.Forms' Android platform: a renderer is an
// Android view group that follows its element's properties into its native control.
using System;
using System.ComponentModel;
using Android.Content;
using Android.Widget;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement NewElement { get; }

        public TElement OldElement { get; }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }

        global::Android.Views.View View { get; }

        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        global::Android.Views.View IVisualElementRenderer.View => this;

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            Element = (TElement)element;
            if (Element != null)
                Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                Element.PropertyChanged -= OnElementPropertyChanged;
            base.Dispose(disposing);
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        /// <summary>
        /// Control is only stored here, while Xamarin.Forms also adds the control to this view
        /// group as its child view.
        /// </summary>
        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
        }
    }

    /// <summary>A picker shown as an edit text that holds its element's formatted value.</summary>
    public abstract class PickerTextRenderer<TView> : ViewRenderer<TView, EditText> where TView : View
    {
        readonly BindableProperty[] textProperties;

        protected PickerTextRenderer(Context context, params BindableProperty[] textProperties) : base(context)
        {
            this.textProperties = textProperties;
        }

        protected abstract string FormatText(TView element);

        /// <summary>
        /// Tapping the edit text opens no date or time dialog, as it does in Xamarin.Forms'
        /// renderers; the text only follows the element.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null)
                return;
            if (Control == null)
                SetNativeControl(new EditText(Context));
            Control.Text = FormatText(Element);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (Array.Exists(textProperties, p => p.PropertyName == e.PropertyName))
                Control.Text = FormatText(Element);
        }
    }

    public class DatePickerRenderer : PickerTextRenderer<DatePicker>
    {
        public DatePickerRenderer(Context context) : base(context, DatePicker.DateProperty, DatePicker.FormatProperty)
        {
        }

        protected override string FormatText(DatePicker element) => element.Date.ToString(element.Format);
    }

    public class TimePickerRenderer : PickerTextRenderer<TimePicker>
    {
        public TimePickerRenderer(Context context) : base(context, TimePicker.TimeProperty, TimePicker.FormatProperty)
        {
        }

        protected override string FormatText(TimePicker element) => DateTime.Today.Add(element.Time).ToString(element.Format);
    }
}
