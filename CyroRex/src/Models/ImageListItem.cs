/*
 * A list row with an image, description and value, plus a flag for whether it is a graphic or a
 * feature.
 */
using Xamarin.Forms;

namespace CyroRex.Models
{
    public class ImageListItem
    {
        public ImageSource ItemImage { get; set; }
        public string ItemDescription { get; set; }
        public ObjectType GraphicType { get; set; }
        public string ItemValue { get; set; }
        /// <summary>
        /// The values of GraphicType.
        /// </summary>
        public enum ObjectType
        {
            Graphic,
            Feature
        }
    }
}
