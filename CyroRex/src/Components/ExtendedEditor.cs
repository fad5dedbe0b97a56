using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    /// <summary>
    /// The editor extension.
    /// </summary>
    public class ExtendedEditor:Editor
    {
        /// <summary>
        /// Adds no members and behaves as a plain Editor.
        /// </summary>
        public ExtendedEditor()
        {
        }
    }
}
