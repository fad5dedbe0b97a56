/*
 * Maps an asset category to a feature class name and a form type.
 */
namespace CyroRex.Models.ClickIntegration
{
    public class LayerTranslation
    {
        public string AssetCategory { get; set; }
        public string FeatureClassName { get; set; }
        public string FormType { get; set; }
    }
}
