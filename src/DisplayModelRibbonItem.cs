/*
 * Ribbon item whose only custom behaviour is setting its tooltip once, when it is constructed.
 */
using Autodesk.Map.IM.RibbonItems.Properties;
using Autodesk.Windows;

namespace Autodesk.Map.IM.RibbonItems
{
    [System.CLSCompliant(false)]
    public class DisplayModelRibbonItem : RibbonItem
    {
        public DisplayModelRibbonItem()
        {
            // Title and content come from resources, the two literals are fixed tooltip keys, and
            // the last argument is left empty.
            RibbonItemHelper.SetRibbonToolTip(this,
                Resources.DisplayModelControlToolTipTitle,
                Resources.DisplayModelControlToolTipContent,
                "DisplayModelSecondLevelToolTip",
                "tooltip_tbdisplaymodel",
                string.Empty);
        }
    }
}
