/*
 * A ribbon button for the administrator command whose constructor attaches a command tool tip and
 * keeps that tool tip visible while the button is disabled.
 */
using System;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Map.IM.RibbonItems.Properties;

namespace Autodesk.Map.IM.RibbonItems
{
    [CLSCompliant(false)]
    public class RibbonCommandButtonAdministrator : RibbonCommandButton
    {
        public RibbonCommandButtonAdministrator()
        {
            // Expanded content comes from the shared command tool tip dictionary under the key
            // given here.
            RibbonItemHelper.SetRibbonToolTip(this,
                Resources.AdministratorButtonToolTipTitle,
                Resources.AdministratorButtonToolTipContent,
                "AdministratorButtonSecondLevelToolTip",
                "tbadmin",
                Resources.TBADMIN_COMMAND_LOCAL);
            this.ShowToolTipOnDisabled = true;
        }
    }
}
