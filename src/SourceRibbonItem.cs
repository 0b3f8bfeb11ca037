/*
 * Ribbon item for the source control that sets up its tooltip at construction and does nothing
 * else.
 */
using Autodesk.Map.IM.RibbonItems.Properties;
using Autodesk.Windows;

namespace Autodesk.Map.IM.RibbonItems
{
    [System.CLSCompliant(false)]
    public class SourceRibbonItem : RibbonItem
    {
        public SourceRibbonItem()
        {
            // The source title and content are paired with the document-named tooltip keys and an
            // empty final argument.
            RibbonItemHelper.SetRibbonToolTip(this,
                Resources.SourceControlToolTipTitle,
                Resources.SourceControlToolTipContent,
                "DocumentSecondLevelToolTip",
                "tooltip_tbdocument",
                string.Empty);
        }
    }
}
