/*
 * Pairs a job with the state it is listed under and gives the job name for display. Its value
 * equality lets the same job in the same state compare equal across separately built containers.
 */
using System;
using Autodesk.Map.IM.Data.Jobs3;

namespace Autodesk.Map.IM.RibbonItems
{
    class JobContainer
    {
        private Job job;
        private JobState jobState;

        public JobContainer(Job job, JobState jobState)
        {
            this.job = job;
            this.jobState = jobState;
        }

        public JobState JobState
        {
            get
            {
                return this.jobState;
            }
        }

        public String Name
        {
            get
            {
                return this.job.Name;
            }
        }

        public Job Job
        {
            get { return job; }
        }


        /// <summary>
        /// Two containers are equal only when both have a state or both lack one, their job IDs
        /// match, their state IDs match when present, and their job names match ordinally.
        /// </summary>
        public override bool Equals(object obj)
        {
            JobContainer another = obj as JobContainer;
            if (another == null) return false;
            if (JobState != null)
                return (another.JobState != null)
                    && (this.Job.ID == another.Job.ID)
                    && (this.jobState.ID == another.jobState.ID)
                    && String.Equals(this.Job.Name, another.Job.Name, StringComparison.Ordinal);
            else
                return (another.JobState == null)
                    && (this.Job.ID == another.Job.ID)
                    && String.Equals(this.Job.Name, another.Job.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Hashes only the IDs, which are a subset of what Equals compares, so equal containers
        /// always share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            if (JobState != null)
                return this.job.ID.GetHashCode() ^ this.jobState.ID.GetHashCode();
            else
                return this.job.ID.GetHashCode();
        }
    }
}
