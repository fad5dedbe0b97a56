using System;
using System.Text;

namespace CyroRex.Extensions
{
    public static class StringExtension
    {
        private static byte[] optionalEntropy =
            new byte[] { 0, 0, 0, 0, 0 };

        /// <summary>
        /// This method attempts to determine if the correct characters are part of the string and the correct length.
        /// 
        /// Created for this reason (from the docs)
        /// Base-64 digits in the range A–Z, a–z, 0–9, +, and /, with = for trailing padding.Any other character causes brokenStringException.
        /// Whitespace is allowed anywhere in the string, and is ignored.
        /// (The number of nonwhitespace characters in the input array, ignoring padding, must be nonzero and divisible by four.)
        /// Type: System.String
        /// A string that contains a segment.The segment’s content must be in base-64 and consists of four characters from the base-64 digit set.
        /// </summary>
        [Obsolete("This method has been proven to be erroneous and is therefore obsolete.", true)]
        public static bool IsBase64(this string encodedText)
        {
            if (encodedText == null || encodedText.Length == 0 || ((encodedText.Length % 4) != 0) ||
                encodedText.Contains(" ") || encodedText.Contains("\t") || encodedText.Contains("\r") ||
                encodedText.Contains("\n"))
            {
                return false;
            }

            try
            {
                byte[] encodedDataAsBytes = Convert.FromBase64String(encodedText);
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// ASCII encoding turns non-ASCII characters into '?', so Decode cannot return the original
        /// text for them.
        /// </summary>
        public static string Encode(this string clearText)
        {
            byte[] stringAsBytes = System.Text.Encoding.ASCII.GetBytes(clearText);
            return Convert.ToBase64String(stringAsBytes);
        }

        public static string Decode(this string encodedText)
        {
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedText);
            return System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
        }
        
        /// <summary>
        /// Removes only the space character; tabs and other whitespace stay.
        /// </summary>
        public static string RemoveSpaces(this string value)
        {
            string newStr = value;
            while (newStr.Contains(" "))
            {
                newStr = newStr.Replace(" ", string.Empty);
            }

            return newStr;
        }

        /// <summary>
        /// Cuts at the last dot anywhere in the string, e.g. "a.b.txt" becomes "a.b".
        /// </summary>
        public static string RemoveExtension(this string fileName)
        {
            string newStr = fileName;
            if (fileName.Contains("."))
            {
                newStr = newStr.Substring(0, newStr.LastIndexOf('.'));
            }

            return newStr;
        }

    }
}
