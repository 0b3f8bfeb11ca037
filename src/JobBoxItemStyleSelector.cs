/*
 * Picks an item container style by item type and looks the style up as a resource, searching from
 * the ItemsControl that owns the container.
 */
using System.Windows;
using System.Windows.Controls;

namespace Autodesk.Map.IM.RibbonItems
{
    public class JobBoxItemStyleSelector : StyleSelector
    {
        /// <summary>
        /// Delivers the the Style depending on the item type.
        /// </summary>
        /// <param name="item">Data item</param>
        /// <param name="container">Container of the ItemsControl</param>
        /// <returns>Default or highlighting item style</returns>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            var itemsControl = ItemsControl.ItemsControlFromItemContainer(container);
            string styleKey = "ItemWithoutHighlighting";

            // Exact type match: only JobContainer and plain MenuItem items get the highlighting
            // style. Subclasses and null get the plain style.
            if (item != null && (item.GetType() == typeof(JobContainer) || item.GetType() == typeof(MenuItem)))
                styleKey = "ItemWithHighlighting";

            // FindResource throws if neither key resolves from the items control's scope.
            return (Style)itemsControl.FindResource(styleKey);
        }
    }
}
