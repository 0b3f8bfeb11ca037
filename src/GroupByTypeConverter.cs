/*
 * Assigns each item of a job list a group key for WPF grouping. Job containers that have a state
 * get a category object for that state, and containers without a state get OTHER_JOBS. Check boxes
 * get FILTER_GROUP, separators get SEPARATOR_GROUP, and everything else gets MENU_GROUP. Category
 * objects are cached per job state inside the converter instance, so every conversion for the same
 * state returns the same object and lands in one group. JobBoxHeaderTemplateSelector tests these
 * same keys to pick group headers.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Map.IM.Collections.Generic;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.RibbonItems.Properties;

namespace Autodesk.Map.IM.RibbonItems
{
    public class GroupByTypeConverter : IValueConverter
    {
        public static readonly string FILTER_GROUP = "FILTER_GROUP";
        public static readonly string SEPARATOR_GROUP = "SEPARATOR_GROUP";
        public static readonly string MENU_GROUP = "MENU_GROUP";
        public static readonly string OTHER_JOBS = "OTHER_JOBS";
        /// <summary>
        /// Holds one category per job state for the life of this converter instance; entries are
        /// added on first use and never removed.
        /// </summary>
        HashMap<JobState, JobStateCategory> jobStateCategories = new HashMap<JobState, JobStateCategory>();

        /// <summary>
        /// Group key for the jobs in one state; its ToString supplies the group header text.
        /// </summary>
        internal class JobStateCategory
        {
            private JobState jobState;

            public JobStateCategory(JobState jobState)
            {
                this.jobState = jobState;
            }

            public JobState JobState
            {
                get
                {
                    return jobState;
                }
            }

            public override string ToString()
            {
                // Final states and non-final states use different resource formats, each filled
                // with the state name.
                if (this.JobState.FinalState)
                    return String.Format(CultureInfo.CurrentCulture, Autodesk.Map.IM.RibbonItems.Properties.Resources.JobComboCheckBoxTextFinalState, this.JobState.Name);
                else
                    return String.Format(CultureInfo.CurrentCulture, Autodesk.Map.IM.RibbonItems.Properties.Resources.JobComboCheckBoxTextNotFinalState, this.JobState.Name);
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is JobContainer)
            {
                if (((JobContainer)value).JobState != null)
                {
                    JobState jobState = ((JobContainer)value).JobState;
                    // Returns the cached category, so equal states yield the same key object and
                    // WPF groups their jobs together.
                    return GetJobStateCategory(jobState);
                }
                else
                {
                    return OTHER_JOBS;
                }
            }
            else if (value is CheckBox)
            {
                return FILTER_GROUP;
            }
            else if (value is Separator)
            {
                return SEPARATOR_GROUP;
            }
            else
            {
                return MENU_GROUP;
            }

        }
        /// <summary>
        /// Returns the value unchanged; grouping only converts items to keys.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        private JobStateCategory GetJobStateCategory(JobState jobState)
        {
            JobStateCategory jobStateCategory;
            // Looks up first and adds only on a miss, so the first request for a state creates its
            // category and later requests reuse it.
            if (!this.jobStateCategories.TryGetValue(jobState, out jobStateCategory))
            {
                jobStateCategory = new JobStateCategory(jobState);
                this.jobStateCategories.Add(jobState, jobStateCategory);
            }
            return jobStateCategory;
        }
    }
}
