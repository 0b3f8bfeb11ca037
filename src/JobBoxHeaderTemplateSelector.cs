/*
 * Picks the header template for each group built from GroupByTypeConverter keys. The five
 * templates are plain settable properties, usually filled from markup. A category object name is
 * tested by exact type first, then the string keys are tested in turn. Anything that matches none
 * of these falls back to the menu item header.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Autodesk.Map.IM.RibbonItems
{
    public class JobBoxHeaderTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Header used for the FILTER_GROUP group, which holds the check boxes.
        /// </summary>
        private DataTemplate filterHeaderTemplate;
        public DataTemplate FilterHeaderTemplate
        {
            get
            {
                return this.filterHeaderTemplate;
            }
            set
            {
                this.filterHeaderTemplate = value;
            }
        }

        private DataTemplate separatorHeaderTemplate;
        public DataTemplate SeparatorHeaderTemplate
        {
            get
            {
                return this.separatorHeaderTemplate;
            }
            set
            {
                this.separatorHeaderTemplate = value;
            }
        }

        /// <summary>
        /// Header used for groups whose name is a per-state category object.
        /// </summary>
        private DataTemplate jobStateHeaderTemplate;
        public DataTemplate JobStateHeaderTemplate
        {
            get
            {
                return this.jobStateHeaderTemplate;
            }
            set
            {
                this.jobStateHeaderTemplate = value;
            }
        }

        private DataTemplate menuItemHeaderTemplate;
        public DataTemplate MenuItemHeaderTemplate
        {
            get
            {
                return this.menuItemHeaderTemplate;
            }
            set
            {
                this.menuItemHeaderTemplate = value;
            }
        }

        /// <summary>
        /// Header used for jobs that have no state (OTHER_JOBS).
        /// </summary>
        private DataTemplate otherJobsHeaderTemplate;
        public DataTemplate OtherJobsHeaderTemplate
        {
            get
            {
                return this.otherJobsHeaderTemplate;
            }
            set
            {
                this.otherJobsHeaderTemplate = value;
            }
        }

        /// <summary>
        /// Delivers the defined DataTemplate depending on the type of the provided data item.
        /// </summary>
        /// <param name="item">Data item to check</param>
        /// <param name="container">Reference container</param>
        /// <returns>Defined DataTemplate</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var group = item as CollectionViewGroup;
            // Uses an exact type comparison on the group name, so only the converter's category
            // objects match and not subclasses of it.
            if (group != null && group.Name.GetType() == typeof(GroupByTypeConverter.JobStateCategory))
            {
                return this.JobStateHeaderTemplate;
            }

            // A category object is not equal to a string constant, so only string group names can
            // match here and in the next two checks.
            if (group != null && group.Name.Equals(GroupByTypeConverter.FILTER_GROUP))
            {
                return this.FilterHeaderTemplate;
            }

            if (group != null && group.Name.Equals(GroupByTypeConverter.SEPARATOR_GROUP))
            {
                return this.SeparatorHeaderTemplate;
            }

            if (group != null && group.Name.Equals(GroupByTypeConverter.OTHER_JOBS))
            {
                return this.OtherJobsHeaderTemplate;
            }

            // Fallback for non-group items, a null item and MENU_GROUP groups.
            return this.MenuItemHeaderTemplate;
        }
    }
}
