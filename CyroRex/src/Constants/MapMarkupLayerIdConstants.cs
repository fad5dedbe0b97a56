/*
 * Fixed ids from zero to five for the map markup layers: text, point, line, area, markup and
 * sharing.
 */
namespace CyroRex.Constants
{
    public static class MapMarkupLayerIdConstants
    {
        public const long MapMarkupTextLayerId = 0;
        public const long MapMarkupPointLayerId = 1;
        public const long MapMarkupLineLayerId = 2;
        public const long MapMarkupAreaLayerId = 3;
        public const long MapMarkupLayerId = 4;
        public const long MapMarkupSharingLayerId = 5;
    }
}
