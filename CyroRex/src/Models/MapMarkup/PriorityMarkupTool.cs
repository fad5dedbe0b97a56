/*
 * Pairs a markup symbol name with a visibility flag.
 */
using Xamarin.Forms.Xaml;

namespace CyroRex.Models.MapMarkup
{
    public class PriorityMarkupTool
    {
        public string SymbolName { get; set; }
        public bool IsVisible { get; set; }
    }
}
