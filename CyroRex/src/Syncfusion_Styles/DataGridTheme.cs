/*
 * Supplies the SfDataGrid's colors by overriding DataGridStyle getters. Each getter returns a
 * theme color looked up through the statically imported GetEFColor. Background elements (header,
 * grid body, records, selection, caption summary, load-more view, alternating rows) use
 * MainBackgroundColor, text uses LabelTextColor, and borders use OutlineColor.
 */
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using CyroRex.Utils;
using static CyroRex.Utils.ThemeUtil;

/* This class encapsulates all SfDataGrid styling.  Overrides
 * are provided to define the style elements
 */
namespace CyroRex.Syncfusion_Styles
{
    public class DataGridTheme : DataGridStyle
    {
        public DataGridTheme()
        {
            GetDataGridBackgroundColor();
        }

        public override Color GetHeaderBackgroundColor()
        {
           return GetEFColor(EFColors.MainBackgroundColor);
        }

        public override Color GetDataGridBackgroundColor()
        {
            return GetEFColor(EFColors.MainBackgroundColor);
        }

        public override Color GetHeaderForegroundColor()
        {
           return GetEFColor(EFColors.LabelTextColor);
        }

        public override Color GetRecordBackgroundColor()
        {
            return GetEFColor(EFColors.MainBackgroundColor);
        }

        public override Color GetRecordForegroundColor()
        {
            return GetEFColor(EFColors.LabelTextColor);
        }

        /// <summary>
        /// Selected rows get the same background as ordinary records, so the selection background
        /// does not set them apart.
        /// </summary>
        public override Color GetSelectionBackgroundColor()
        {
            return GetEFColor(EFColors.MainBackgroundColor);
        }

        /// <summary>
        /// Selected text uses the same label color as ordinary record text.
        /// </summary>
        public override Color GetSelectionForegroundColor()
        {
            return GetEFColor(EFColors.LabelTextColor);
        }

        public override Color GetCaptionSummaryRowBackgroundColor()
        {
            return GetEFColor(EFColors.MainBackgroundColor);
        }

        /// <summary>
        /// Caption summary text uses the label text color against its row background.
        /// </summary>
        public override Color GetCaptionSummaryRowForeGroundColor()
        {
            return GetEFColor(EFColors.LabelTextColor);
        }

        /// <summary>
        /// Borders are the only element drawn in OutlineColor.
        /// </summary>
        public override Color GetBorderColor()
        {
            return GetEFColor(EFColors.OutlineColor);
        }

        public override Color GetLoadMoreViewBackgroundColor()
        {
            return GetEFColor(EFColors.MainBackgroundColor);
        }

        public override Color GetLoadMoreViewForegroundColor()
        {
            return GetEFColor(EFColors.LabelTextColor);
        }

        /// <summary>
        /// Alternating rows share the main background, so rows are not striped by color.
        /// </summary>
        public override Color GetAlternatingRowBackgroundColor()
        {
            return GetEFColor(EFColors.MainBackgroundColor);
        }
    }
}
