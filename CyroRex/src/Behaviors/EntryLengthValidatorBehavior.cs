/*
 * Limits an Entry to MaxLength characters: on each text change that makes the text longer, the
 * previous text is put back.
 */
using Xamarin.Forms;

namespace CyroRex.Behaviors
{
    public class EntryLengthValidatorBehavior : Behavior<Entry>
    {
        public int MaxLength { get; set; }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += OnEntryTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= OnEntryTextChanged;
        }

        void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            Entry entry = (Entry)sender;

            var entryText = entry.Text;

            if (entryText != null && entryText.Length > MaxLength)
            {
                // Unsubscribing while restoring keeps the restoring assignment's own TextChanged
                // out of this handler; with MaxLength at 0, every non-empty entry is reverted.
                entry.TextChanged -= OnEntryTextChanged;
                entry.Text = e.OldTextValue;
                entry.TextChanged += OnEntryTextChanged;
            }
        }


    }
}
