// Stand-in for the host's industry-model data layer: the connection with its jobs, job states,
// location definitions and data model codes, and the events it raises when they change. The public
// methods marked as host actions let a caller play the host.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Doc;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Data.MetaData;
using Autodesk.Map.IM.Events;

namespace Autodesk.Map.IM.Data
{
    /// <summary>
    /// Keeps a connection's state in memory: the flags and identifier given to the constructor, the
    /// job and location lists built around this connection, a job state list and a document list.
    /// Its events are raised only from inside the class, through the host-action methods or the
    /// internal On methods, and each raise is skipped when nothing is subscribed. ChangeJobState
    /// and ChangeJobTopicState store the new state before passing the change on, so handlers read
    /// the new state. A null identifier becomes a non-enterprise one with an empty provider name,
    /// while null data model codes stay null.
    /// </summary>
    public class TBConnection
    {
        private readonly ConnectionIdentifier identifier;
        private readonly IDictionary<DMCodeNumber, string> dataModelCodes;
        private readonly JobCollection jobs;
        private readonly List<JobState> jobStates = new List<JobState>();
        private readonly LocationDefList locationDefs;
        private readonly DocumentList documents = new DocumentList();

        /// <summary>
        /// The data model codes map each code of the connection's data models to its name.
        /// </summary>
        public TBConnection(bool isOpen, bool isJobEnabled, ConnectionIdentifier identifier = null, IDictionary<DMCodeNumber, string> dataModelCodes = null)
        {
            IsOpen = isOpen;
            IsJobEnabled = isJobEnabled;
            this.identifier = identifier ?? new ConnectionIdentifier(false, string.Empty);
            this.dataModelCodes = dataModelCodes;
            jobs = new JobCollection(this);
            locationDefs = new LocationDefList(this);
        }

        public event EventHandler<LocationEventArgs> LocationSelected;

        public event EventHandler<JobEventArgs> JobSelected;

        public event EventHandler<JobEventArgs> JobAdded;

        public event EventHandler<JobEventArgs> JobUpdated;

        public event EventHandler<JobEventArgs> JobDeleted;

        public event EventHandler<JobStateEventArgs> JobStateChanged;

        public event EventHandler MetaTablesLoaded;

        public event EventHandler MetaTablesCleared;

        public bool IsOpen { get; private set; }

        public bool IsJobEnabled { get; private set; }

        public ConnectionIdentifier Identifier
        {
            get { return identifier; }
        }

        public IDictionary<DMCodeNumber, string> DataModelCodes
        {
            get { return dataModelCodes; }
        }

        public JobCollection Jobs
        {
            get { return jobs; }
        }

        public List<JobState> JobStates
        {
            get { return jobStates; }
        }

        public LocationDefList LocationDefs
        {
            get { return locationDefs; }
        }

        public DocumentList Documents
        {
            get { return documents; }
        }

        /// <summary>
        /// Host action: a job's data was changed.
        /// </summary>
        public void UpdateJob(Job job)
        {
            Raise(JobUpdated, new JobEventArgs(job));
        }

        /// <summary>
        /// Host action: a job is put into another state.
        /// </summary>
        public void ChangeJobState(Job job, JobState state)
        {
            job.UseState = state;
            Raise(JobStateChanged, new JobStateEventArgs(job));
        }

        /// <summary>
        /// Host action: a topic of a job moves to another state.
        /// </summary>
        public void ChangeJobTopicState(JobTopic jobTopic, JobState state)
        {
            jobTopic.CurrentJobState = state;
            jobs.OnJobTopicStateChanged(new JobTopicStateEventArgs(false, jobTopic, this));
        }

        /// <summary>
        /// Host action: the meta tables are loaded.
        /// </summary>
        public void LoadMetaTables()
        {
            Raise(MetaTablesLoaded, EventArgs.Empty);
        }

        /// <summary>
        /// Host action: the meta tables are cleared.
        /// </summary>
        public void ClearMetaTables()
        {
            Raise(MetaTablesCleared, EventArgs.Empty);
        }

        internal void OnLocationSelected()
        {
            Raise(LocationSelected, new LocationEventArgs());
        }

        internal void OnJobSelected(Job job)
        {
            Raise(JobSelected, new JobEventArgs(job));
        }

        internal void OnJobAdded(Job job)
        {
            Raise(JobAdded, new JobEventArgs(job));
        }

        internal void OnJobDeleted(Job job)
        {
            Raise(JobDeleted, new JobEventArgs(job));
        }

        private void Raise<T>(EventHandler<T> handler, T e)
        {
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void Raise(EventHandler handler, EventArgs e)
        {
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

    public class ConnectionIdentifier
    {
        public ConnectionIdentifier(bool enterpriseMode, string fdoProviderName)
        {
            EnterpriseMode = enterpriseMode;
            FdoProviderName = fdoProviderName;
        }

        public bool EnterpriseMode { get; private set; }

        public string FdoProviderName { get; private set; }
    }

    /// <summary>
    /// A data model code such as "2.2.0"; equal codes are equal keys.
    /// </summary>
    public sealed class DMCodeNumber
    {
        private readonly string code;

        public DMCodeNumber(string code)
        {
            this.code = code;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DMCodeNumber;
            return other != null && string.Equals(code, other.code, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return code == null ? 0 : code.GetHashCode();
        }
    }
}

namespace Autodesk.Map.IM.Data.Doc
{
    /// <summary>
    /// The document definitions of a connection.
    /// </summary>
    public class DocumentList
    {
        public event EventHandler<DocumentEventArgs> Updated;
    }

    public class DocumentEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Map.IM.Data.MetaData
{
    public class LocationDef
    {
        public LocationDef(string name)
        {
            Name = name;
        }

        public event EventHandler Updated;

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A meta data table's entries; adding and removing raise AfterAdd and AfterRemove.
    /// </summary>
    public class MetaDataList<T> : IEnumerable<T>
    {
        private readonly List<T> entries = new List<T>();

        public event EventHandler<MetaTableEventArgs> AfterAdd;

        public event EventHandler<MetaTableEventArgs> AfterRemove;

        public void Add(T entry)
        {
            entries.Add(entry);
            if (AfterAdd != null)
            {
                AfterAdd(this, new MetaTableEventArgs());
            }
        }

        public void Remove(T entry)
        {
            entries.Remove(entry);
            if (AfterRemove != null)
            {
                AfterRemove(this, new MetaTableEventArgs());
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class MetaTableEventArgs : EventArgs
        {
        }
    }

    /// <summary>
    /// The location definitions of a connection; selecting one raises the connection's
    /// LocationSelected.
    /// </summary>
    public class LocationDefList : MetaDataList<LocationDef>
    {
        private readonly TBConnection connection;
        private LocationDef selected;

        internal LocationDefList(TBConnection connection)
        {
            this.connection = connection;
        }

        public LocationDef DefaultLocationDef { get; set; }

        public LocationDef Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                connection.OnLocationSelected();
            }
        }
    }
}

namespace Autodesk.Map.IM.Data.Sys
{
    public class Workspace
    {
    }
}

namespace Autodesk.Map.IM.Data.Util
{
    public delegate void GenericDelegate();

    public delegate void GenericDelegate<T>(T argument);

    public delegate void GenericDelegate<T1, T2>(T1 argument1, T2 argument2);
}

namespace Autodesk.Map.IM.Events
{
    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(Job job)
        {
            Job = job;
        }

        public Job Job { get; private set; }
    }

    public class JobStateEventArgs : EventArgs
    {
        public JobStateEventArgs(Job job)
        {
            Job = job;
        }

        public Job Job { get; private set; }
    }

    public class JobTopicStateEventArgs : EventArgs
    {
        public JobTopicStateEventArgs(bool topicsJobEventFired, JobTopic jobTopic, TBConnection connection)
        {
            TopicsJobEventFired = topicsJobEventFired;
            JobTopic = jobTopic;
            Connection = connection;
        }

        public bool TopicsJobEventFired { get; private set; }

        public JobTopic JobTopic { get; private set; }

        public TBConnection Connection { get; private set; }
    }

    public class LocationEventArgs : EventArgs
    {
    }
}
