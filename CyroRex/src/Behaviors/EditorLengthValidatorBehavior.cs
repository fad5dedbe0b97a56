/*
 * Supplies two Xamarin.Forms behaviors. The generic base records the element it is attached to and
 * keeps its own BindingContext in step with that element's. The Editor behavior undoes any edit
 * that leaves the text longer than MaxLength by restoring the previous text.
 */
using Xamarin.Forms;

namespace CyroRex.Behaviors
{

    public class BindableBehavior<T> : Behavior<T> where T : BindableObject
    {
        public T AssociatedObject { get; private set; }

        protected override void OnAttachedTo(T visualElement)
        {
            base.OnAttachedTo(visualElement);

            AssociatedObject = visualElement;

            // Copies an existing context at attach time, because BindingContextChanged only
            // reports later changes.
            if (visualElement.BindingContext != null)
                BindingContext = visualElement.BindingContext;

            visualElement.BindingContextChanged += OnBindingContextChanged;
        }

        void OnBindingContextChanged(object sender, System.EventArgs e)
        {
            OnBindingContextChanged();
        }

        protected override void OnDetachingFrom(T view)
        {
            view.BindingContextChanged -= OnBindingContextChanged;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Reads from AssociatedObject, so this relies on OnAttachedTo having run first.
            BindingContext = AssociatedObject.BindingContext;
        }
    }

    public class EditorLengthValidatorBehavior : Behavior<Editor>
    {
        public int MaxLength { get; set; }

        protected override void OnAttachedTo(Editor bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += OnEditorTextChanged;
        }

        protected override void OnDetachingFrom(Editor bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= OnEditorTextChanged;
        }

        void OnEditorTextChanged(object sender, TextChangedEventArgs e)
        {
            Editor entry = (Editor)sender;

            var entryText = entry.Text;

            // Null text is let through; with MaxLength left at 0, any non-empty text is reverted.
            if (entryText != null && entryText.Length > MaxLength)
            {
                // Detaching around the assignment stops the revert, which raises TextChanged
                // again, from re-entering this handler.
                entry.TextChanged -= OnEditorTextChanged;
                entry.Text = e.OldTextValue;
                entry.TextChanged += OnEditorTextChanged;
            }
        }


    }
}
