/*
 * A ribbon button for the job manager command that attaches its command tool tip at construction
 * and shows it while the button is disabled.
 */
using System;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Map.IM.RibbonItems.Properties;

namespace Autodesk.Map.IM.RibbonItems
{
    [CLSCompliant(false)]
    public class RibbonCommandButtonJobManager : RibbonCommandButton
    {
        public RibbonCommandButtonJobManager()
        {
            RibbonItemHelper.SetRibbonToolTip(this,
                Resources.JobManagerButtonToolTipTitle,
                Resources.JobManagerButtonToolTipContent,
                "MMU_0063",
                "TBJOBMANAGER",
                Resources.TBJOBMANAGER_COMMAND_LOCAL);
            this.ShowToolTipOnDisabled = true;
        }
    }
}
