/*
 * Restricts an Entry to text that parses as the type named by DataType and reverts any change that
 * fails. HandleTextChanged checks each new value with ValidateText and, on failure, restores the
 * old value with its own subscription removed so the restore does not recurse.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace CyroRex.Behaviors
{
    public class TextInputDataTypeBahaviour : Behavior<Entry>
    {
        public static readonly BindableProperty DataTypeProperty =
           BindableProperty.Create("DataType", typeof(string), typeof(TextInputDataTypeBahaviour), null, propertyChanged: null, validateValue: null, defaultBindingMode: BindingMode.OneWay);

        public string DataType
        {
            get { return (string)GetValue(DataTypeProperty); }
            set { SetValue(DataTypeProperty, value); }
        }


        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += HandleTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= HandleTextChanged;
        }

        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            string oldText = e.OldTextValue;
            string newText = e.NewTextValue;

            // A null new value counts as invalid and is replaced by the old one.
            if (newText == null || !ValidateText(newText))
            {
                Entry entry = (Entry)sender;
                entry.TextChanged -= HandleTextChanged;
                entry.Text = oldText;
                entry.TextChanged += HandleTextChanged;
            }
        }

        bool ValidateText(string text)
        {
            bool returnVal = false;

            if (text == string.Empty)
                return true;

            // A lone minus sign passes for every DataType, so a negative number can be typed one
            // character at a time.
            if (text.Length == 1 && text.Contains("-")) return true;

            // A null or unrecognised DataType leaves returnVal false, so only the empty string and
            // "-" are accepted.
            switch (DataType)
            {
                case "Integer":
                    int val;
                    // Overflowing input such as 3000000000 fails TryParse and is reverted.
                    returnVal = Int32.TryParse(text, out val);
                    break;
                case "Double":
                    // Accepts partial decimals while they are typed: "12.", ".5" and "-.5" match
                    // the first pattern and "-." the third. "05" matches none, because a leading 0
                    // must stand alone before the point.
                    var expressions = new List<string>() { "^[+-]?(([1-9][0-9]*)?[0-9](\\.[0-9]*)?|\\.[0-9]+)$", "^-$", "^-\\.$" };
                    expressions.ForEach(exp =>
                    {
                        Regex regEx = new Regex(exp);
                        if (!returnVal)
                        {
                            returnVal = regEx.IsMatch(text);
                        }
                    });
                    break;
                default:
                    break;
            }
            return returnVal;
        }
    }
}
