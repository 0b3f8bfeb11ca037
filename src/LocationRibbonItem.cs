/*
 * Ribbon item for the location control; its constructor attaches the tooltip and adds no other
 * behaviour.
 */
using Autodesk.Map.IM.RibbonItems.Properties;
using Autodesk.Windows;

namespace Autodesk.Map.IM.RibbonItems
{
    [System.CLSCompliant(false)]
    public class LocationRibbonItem : RibbonItem
    {
        public LocationRibbonItem()
        {
            // The location title and content are paired with the representation-named keys rather
            // than location-named ones.
            RibbonItemHelper.SetRibbonToolTip(this,
                Resources.LocationControlToolTipTitle,
                Resources.LocationControlToolTipContent,
                "RepresentationSecondLevelToolTip",
                "tooltip_tbrepresentation",
                string.Empty);
        }
    }
}
