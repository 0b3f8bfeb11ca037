/*
 * Ribbon item for the job control that only sets up its tooltip in the constructor.
 */
using Autodesk.Map.IM.RibbonItems.Properties;
using Autodesk.Windows;

namespace Autodesk.Map.IM.RibbonItems
{
    [System.CLSCompliant(false)]
    public class JobsRibbonItem : RibbonItem
    {
        public JobsRibbonItem()
        {
            // Passes the job title and content from resources together with the job second-level
            // tooltip keys.
            RibbonItemHelper.SetRibbonToolTip(this,
                Resources.JobControlToolTipTitle,
                Resources.JobControlToolTipContent,
                "JobSecondLevelToolTip",
                "tooltip_tbjob",
                string.Empty);
        }
    }
}
