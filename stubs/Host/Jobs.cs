// Stand-in for the host's job management: jobs, their states and topics, the connection's job
// list with its selection, and the per-document job bar settings.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Events;
using Autodesk.Map.IM.Exception.DbException;
using Autodesk.Map.IM.Forms;

namespace Autodesk.Map.IM.Data.Jobs3
{
    public class JobState
    {
        public JobState(long id, string name, bool finalState, bool deleteState)
        {
            ID = id;
            Name = name;
            FinalState = finalState;
            DeleteState = deleteState;
        }

        public long ID { get; private set; }

        public string Name { get; private set; }

        public bool FinalState { get; private set; }

        public bool DeleteState { get; private set; }
    }

    public class Job
    {
        private readonly List<JobTopic> jobTopics = new List<JobTopic>();

        public Job(long id, string name, JobState useState, bool canBeSelectedByCurrentUser, bool createdByCurrentUser)
        {
            ID = id;
            Name = name;
            UseState = useState;
            CanBeSelectedByCurrentUser = canBeSelectedByCurrentUser;
            CreatedByCurrentUser = createdByCurrentUser;
        }

        public long ID { get; private set; }

        public string Name { get; private set; }

        public JobState UseState { get; internal set; }

        public bool CanBeSelectedByCurrentUser { get; private set; }

        public bool CreatedByCurrentUser { get; private set; }

        public List<JobTopic> JobTopics
        {
            get { return jobTopics; }
        }
    }

    public class JobTopic
    {
        public JobTopic(Job job, JobState currentJobState)
        {
            Job = job;
            CurrentJobState = currentJobState;
        }

        public Job Job { get; private set; }

        public JobState CurrentJobState { get; internal set; }
    }

    /// <summary>
    /// The jobs of a connection. Adding, removing and selecting a job raise the connection's
    /// JobAdded, JobDeleted and JobSelected.
    /// </summary>
    public class JobCollection : IEnumerable<Job>
    {
        private readonly TBConnection connection;
        private readonly List<Job> jobs = new List<Job>();
        private Job selected;

        internal JobCollection(TBConnection connection)
        {
            this.connection = connection;
        }

        public event EventHandler<JobTopicStateEventArgs> JobTopicStateChanged;

        public Job Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                connection.OnJobSelected(value);
            }
        }

        public Job this[long id]
        {
            get { return jobs.Find(job => job.ID == id); }
        }

        /// <summary>
        /// Host action: a job is added.
        /// </summary>
        public void Add(Job job)
        {
            jobs.Add(job);
            connection.OnJobAdded(job);
        }

        /// <summary>
        /// Host action: a job is deleted; a deleted selected job leaves no job selected.
        /// </summary>
        public void Remove(Job job)
        {
            jobs.Remove(job);
            if (selected == job)
            {
                selected = null;
            }
            connection.OnJobDeleted(job);
        }

        /// <summary>
        /// Selects the job when the current user may; a job the list does not hold throws.
        /// </summary>
        public bool SetSelectedJob(Job job, out string error)
        {
            if (!jobs.Contains(job))
            {
                throw new NoSuchJobFoundException(string.Format("Job {0} does not exist.", job.ID));
            }
            if (!job.CanBeSelectedByCurrentUser)
            {
                error = string.Format("Job '{0}' cannot be selected by the current user.", job.Name);
                return false;
            }
            error = null;
            Selected = job;
            return true;
        }

        /// <summary>
        /// Reloads the list, which leaves no job selected.
        /// </summary>
        public void Reset()
        {
            Selected = null;
        }

        /// <summary>
        /// Jobs whose use state, or else one of whose topics, is not final.
        /// </summary>
        public IList<Job> GetJobsNotInFinalState()
        {
            return jobs.FindAll(job => job.UseState != null
                ? !job.UseState.FinalState
                : job.JobTopics.Exists(topic => !topic.CurrentJobState.FinalState));
        }

        public IEnumerator<Job> GetEnumerator()
        {
            return jobs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void OnJobTopicStateChanged(JobTopicStateEventArgs e)
        {
            if (JobTopicStateChanged != null)
            {
                JobTopicStateChanged(this, e);
            }
        }
    }
}

namespace Autodesk.Map.IM.JobManager
{
    using Autodesk.Map.IM.Data.Jobs3;

    /// <summary>
    /// The job bar's settings per document: the last selected job and which job states it shows
    /// (all of them until one is switched off).
    /// </summary>
    public static class JobSettings
    {
        private static readonly Dictionary<Document, long> lastSelectedJobIds = new Dictionary<Document, long>();
        private static readonly Dictionary<Tuple<Document, long>, bool> jobStatesActive = new Dictionary<Tuple<Document, long>, bool>();

        public static void SetLastSelectedJobId(Document document, long jobId)
        {
            lastSelectedJobIds[document] = jobId;
        }

        public static bool GetJobStateActiveInJobBar(Document document, JobState jobState)
        {
            bool active;
            return !jobStatesActive.TryGetValue(Tuple.Create(document, jobState.ID), out active) || active;
        }

        public static void SetJobStateActiveInJobBar(Document document, JobState jobState, bool active)
        {
            jobStatesActive[Tuple.Create(document, jobState.ID)] = active;
        }
    }
}

namespace Autodesk.Map.IM.Config
{
    public static class ProductInfo
    {
        private static readonly string currentProductName = typeof(ProductInfo).Assembly.GetName().Name;

        public static string CurrentProductName
        {
            get { return currentProductName; }
        }
    }
}
