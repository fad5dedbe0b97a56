using System;
using System.Linq;
using System.Text.RegularExpressions;
using CyroRex.Components;

namespace CyroRex.Utils
{
    public static class ValidationUtil
    {
        /// <summary>
        /// Validates the data work point text.
        /// </summary>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        /// <returns>returns the invalid characters list.</returns>
        public static string ValidateCharactersAllowedText(string oldValue, string newValue)
        {
            // Default allowed set, used when no configured set is available.
            string characterPattern = "^[A-Za-z0-9.&,%$#@! ;()*]*$";

            if (ConfigManager.GeneralAppSettings != null && !string.IsNullOrEmpty(ConfigManager.GeneralAppSettings.CharactersAllowed))
            {
                // The configured value is inserted as the body of a character class, so characters
                // with a meaning inside brackets, such as ] \ ^ or -, act as regex syntax.
                characterPattern = "^[" + ConfigManager.GeneralAppSettings.CharactersAllowed + "]*$";
            }

            string returnString = string.Empty;
            try
            {
                // A pattern that fails to parse throws here and is caught below, which yields an
                // empty result that reports nothing invalid.
                Regex reg = new Regex(characterPattern);
                string diffVal = string.Empty;

                // Only characters new relative to oldValue are checked. A character found in
                // oldValue is taken as kept and removed from oldValue's start.
                if (!string.IsNullOrEmpty(newValue) && !string.IsNullOrEmpty(oldValue))
                {
                    foreach (char ch in newValue)
                    {
                        if (!oldValue.Contains(ch.ToString()))
                        {
                            diffVal = diffVal + ch.ToString();
                        }
                        else
                        {
                            // TrimStart removes every leading copy of ch, not just one, and has no
                            // effect when ch is not at the start.
                            oldValue = oldValue.TrimStart(ch);
                        }
                    }
                }
                else if (string.IsNullOrEmpty(oldValue))
                {
                    // With no old value the whole new text is checked. With a new value that is
                    // empty or null while the old value is set, nothing is checked.
                    diffVal = newValue;
                }

                // A null diffVal here also counts as nothing to check, since the test uses
                // equality with the empty string.
                if (diffVal == string.Empty)
                {
                    return string.Empty;
                }

                foreach (char ch in diffVal)
                {
                    // Each offending character is reported once, in order of first appearance. For
                    // "a~b~^", with only letters allowed, the result is "~^".
                    if (!reg.IsMatch(ch.ToString()) && !returnString.Contains(ch.ToString()))
                    {
                        returnString = returnString + ch;
                    }
                }
            }
            catch
            {
                returnString = string.Empty;
            }

            return returnString;
        }

        /// <summary>
        /// Does the text pass simple validation.
        /// </summary>
        /// <param name="textToCheck">The text to check.</param>
        /// <returns>A flag indicating whether or not the specified text to check passes simple validation.</returns>
        public static bool DoesTextPassSimpleValidation(string textToCheck)
        {
            // Returns true only for non-empty text that does not contain both '<' and '>'.
            bool textPasses = false;

            // Check for empty string
            if (!string.IsNullOrEmpty(textToCheck))
            {
                // Do a pass contains check (quite rude) for <script>
                if (!(textToCheck.Contains("<") && textToCheck.Contains(">")))
                {
                    textPasses = true;
                }
            }

            return textPasses;
        }
    }
}
