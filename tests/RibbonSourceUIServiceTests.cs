/*
 * Tests the shared RibbonSourceUIService, which relays changes from the active application's
 * workspace and connection as StateChanged events and sets a job-enabled system variable from the
 * active document. A handler records every relayed UiStateChangeEventArgs. Dispose removes it
 * because Instance outlives each test object. Location, job, meta table and job topic changes are
 * played in a fixed order, then the ids, inner senders and carried event data are compared with
 * expectations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Data.MetaData;
using Autodesk.Map.IM.Data.Sys;
using Autodesk.Map.IM.Events;
using Autodesk.Map.IM.Forms;
using Xunit;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    public class RibbonSourceUIServiceTests : IDisposable
    {
        private const string JobEnabled = "TBISCURRENTDOCUMENTJOBENABLED";

        /// <summary>
        /// Listed in the order PlayConnectionChanges raises them, since relayed ids are compared
        /// element by element.
        /// </summary>
        private static readonly StateChangeEvent[] ConnectionChanges =
        {
            StateChangeEvent.LocationAdded, StateChangeEvent.LocationChanged, StateChangeEvent.LocationRemoved,
            StateChangeEvent.JobAdded, StateChangeEvent.JobSelected, StateChangeEvent.JobUpdated, StateChangeEvent.JobStateChanged,
            StateChangeEvent.MetaTablesCleared, StateChangeEvent.MetaTablesLoaded, StateChangeEvent.JobTopicStateChanged,
            StateChangeEvent.JobDeleted
        };

        private readonly List<UiStateChangeEventArgs> relayed = new List<UiStateChangeEventArgs>();
        private readonly TBConnection connection = new TBConnection(true, true);
        private readonly JobState closed = new JobState(2, "Closed", true, false);
        private readonly Job job;
        private readonly JobTopic topic;

        public RibbonSourceUIServiceTests()
        {
            job = new Job(7, "Main street", new JobState(1, "Open", false, false), true, true);
            // The topic belongs to job, and this same instance must come back in the relayed
            // topic-state event data.
            topic = new JobTopic(job, job.UseState);
            RibbonSourceUIService.Instance.StateChanged += Relayed;
        }

        public void Dispose()
        {
            RibbonSourceUIService.Instance.StateChanged -= Relayed;
        }

        [Fact]
        public void JobEnabledSystemVariableFollowsTheActiveDocument()
        {
            var jobDocument = new Document(new TBConnection(true, true));
            var plainDocument = new Document(new TBConnection(true, false));
            var application = new Application(new TBConnection(true, false));
            application.Documents.Add(jobDocument);
            application.Documents.Add(plainDocument);
            application.Documents.Active = jobDocument;
            var service = RibbonSourceUIService.Instance;
            application.Activate();

            application.OpenWorkspace(new Workspace());
            // The value is a string: 1 while the active document's connection was built with true
            // as its second argument, 0 for the plain document, and 0 after the workspace closes
            // even with the job document active again.
            Assert.Equal("1", AcadApplication.GetSystemVariable(JobEnabled));

            application.Documents.Active = plainDocument;
            Assert.Equal("0", AcadApplication.GetSystemVariable(JobEnabled));

            application.Documents.Active = jobDocument;
            application.CloseWorkspace();
            Assert.Equal("0", AcadApplication.GetSystemVariable(JobEnabled));
        }

        [Fact]
        public void ConnectionChangesReachStateChangedWithTheirSenderAndEventData()
        {
            Open();
            relayed.Clear();

            PlayConnectionChanges();

            Assert.Equal(ConnectionChanges, relayed.Select(e => e.Id).ToArray());
            // Location add and remove come from LocationDefs, the topic state change from Jobs,
            // and every other change from the connection itself.
            object c = connection, locations = connection.LocationDefs, jobs = connection.Jobs;
            Assert.Equal(new[] { locations, c, locations, c, c, c, c, c, c, jobs, c }, relayed.Select(e => e.InnerSender));
            // Location add and remove carry MetaTableEventArgs, selection LocationEventArgs, and
            // meta table loads plain EventArgs. Job events carry job and the topic event carries
            // topic, each reduced by Carried.
            Assert.Equal(new object[] { "MetaTableEventArgs", "LocationEventArgs", "MetaTableEventArgs", job, job, job, job, "EventArgs", "EventArgs", topic, job },
                relayed.Select(e => Carried(e.InnerEventArgs)));
        }

        [Fact]
        public void AfterARefreshEachChangeArrivesOnceAndAfterTheWorkspaceClosesNone()
        {
            var application = Open();
            // After a refresh each played change still arrives exactly once, so reopening does not
            // leave a second subscription.
            application.RefreshWorkspace();
            relayed.Clear();

            PlayConnectionChanges();
            Assert.Equal(ConnectionChanges, relayed.Select(e => e.Id).ToArray());

            application.CloseWorkspace();
            relayed.Clear();
            PlayConnectionChanges();
            Assert.Empty(relayed);
        }

        [Fact]
        public void SwitchingApplicationsClosesTheOldWorkspaceAndOpensTheNewOne()
        {
            var first = Open();
            var otherConnection = new TBConnection(true, false);
            var second = new Application(new TBConnection(true, false));
            second.Documents.Add(new Document(otherConnection));
            second.OpenWorkspace(new Workspace());
            relayed.Clear();

            second.Activate();
            // After the switch a change on the old connection is not relayed, while the same
            // change on the new one is, with otherConnection as its sender.
            connection.Jobs.Add(job);
            otherConnection.Jobs.Add(job);

            Assert.Equal(new[] { StateChangeEvent.WorkspaceClosed, StateChangeEvent.WorkspaceOpened, StateChangeEvent.JobAdded }, relayed.Select(e => e.Id).ToArray());
            Assert.Equal(new object[] { first, second, otherConnection }, relayed.Select(e => e.InnerSender));
        }

        private Application Open()
        {
            // The application's own connection differs from the document's; relayed events name
            // the document's connection, the shared field.
            var application = new Application(new TBConnection(true, false));
            application.Documents.Add(new Document(connection));
            application.Activate();
            application.OpenWorkspace(new Workspace());
            return application;
        }

        /// <summary>
        /// Plays each change the relay follows, in the order of ConnectionChanges.
        /// </summary>
        private void PlayConnectionChanges()
        {
            // Selecting the location between its add and remove places LocationChanged there, and
            // removing the job last yields JobDeleted at the end.
            var location = new LocationDef("North");
            connection.LocationDefs.Add(location);
            connection.LocationDefs.Selected = location;
            connection.LocationDefs.Remove(location);
            connection.Jobs.Add(job);
            connection.Jobs.Selected = job;
            connection.UpdateJob(job);
            connection.ChangeJobState(job, closed);
            connection.ClearMetaTables();
            connection.LoadMetaTables();
            connection.ChangeJobTopicState(topic, closed);
            connection.Jobs.Remove(job);
        }

        /// <summary>
        /// The job or job topic the event data carries, else the kind of event data.
        /// </summary>
        private static object Carried(EventArgs e)
        {
            // Job and topic identities can be compared directly; other event data is reduced to
            // its type name because the test never holds those instances.
            switch (e)
            {
                case JobEventArgs jobEvent: return jobEvent.Job;
                case JobStateEventArgs stateEvent: return stateEvent.Job;
                case JobTopicStateEventArgs topicEvent: return topicEvent.JobTopic;
                default: return e.GetType().Name;
            }
        }

        private void Relayed(object sender, UiStateChangeEventArgs e) => relayed.Add(e);
    }
}
