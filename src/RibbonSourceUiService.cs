/*
 * Single shared hub, created on first use of Instance, that follows whichever application is
 * active and re-raises its workspace, document, location, metadata and job events as one
 * StateChanged event tagged with a StateChangeEvent id. It keeps two layers of subscriptions.
 * Application-level handlers move when another application activates or the current one unloads;
 * per-document handlers exist only while a workspace is open and are rebuilt on every refresh. It
 * also writes the AutoCAD system variable TBISCURRENTDOCUMENTJOBENABLED from the active document's
 * connection when a workspace opens or refreshes or a document activates, and sets it to 0 when a
 * workspace closes.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Doc;
using Autodesk.Map.IM.Data.MetaData;
using Autodesk.Map.IM.Events;
using Autodesk.Map.IM.Forms;
using log4net;
using JetBrains.Annotations;
using Application = Autodesk.Map.IM.Forms.Application;
using ApplicationActivatedEventArgs = Autodesk.Map.IM.Forms.Events.ApplicationActivatedEventArgs;

namespace Autodesk.Map.IM.RibbonItems
{
	internal class RibbonSourceUIService : IDisposable
	{
		/// <summary>
		/// Lazily created by Instance and kept afterwards; nothing here resets it.
		/// </summary>
		private static RibbonSourceUIService instance;

		/// <summary>
		/// The application whose events are currently subscribed, or null between an unload and the
		/// next activation. Every register and unregister helper reads it, so it must be set before
		/// they run and cleared only after them.
		/// </summary>
		private Application activeApplication;

		/// <summary>
		/// Subscribes to the static ApplicationActivated first so later switches are followed, then
		/// attaches to whatever application is already active. Document handlers are added only
		/// when that application has a workspace.
		/// </summary>
		private RibbonSourceUIService()
		{
			Application.ApplicationActivated += OnApplicationActivated;
			this.activeApplication = Application.Active;
			if (activeApplication != null)
			{
				RegisterToApplicationEvents();
				if (activeApplication.Workspace != null)
				{
					RegisterToDocumentEvents();
					FireStateChanged(StateChangeEvent.WorkspaceOpened, activeApplication, EventArgs.Empty);
				}
			}
		}

		public static RibbonSourceUIService Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new RibbonSourceUIService();
				}

				return instance;
			}
		}

		public event UiStateChangeEventHandler StateChanged;

		[CanBeNull]
		public Documents OpenDocuments
		{
			get
			{
				if (activeApplication == null)
				{
					return null;
				}

				return activeApplication.Documents;
			}
		}

		[CanBeNull]
		public Document ActiveDocument
		{
			get
			{
				if (activeApplication == null)
				{
					return null;
				}

				return activeApplication.Documents.Active;
			}

			// Assumes an active application. Assigning the document that is already active is
			// skipped, so a combo box echoing the current document does not reassign it.
			set
			{
				if (activeApplication.Documents.Active != value)
				{
					activeApplication.Documents.Active = value;
				}
			}
		}
		
		/// <summary>
		/// Reads the selected location of the active document's connection, or null when there is
		/// no application or no active document.
		/// </summary>
		public LocationDef SelectedLocation
		{
			get
			{
				if (activeApplication != null && ActiveDocument != null)
				{
					return ActiveDocument.Connection.LocationDefs.Selected;
				}

				return null;
			}

			// Requires an active document. Assigning the current value is skipped, so the
			// connection is never written with an unchanged location.
			set
			{
				if (ActiveDocument.Connection.LocationDefs.Selected != value)
				{
					ActiveDocument.Connection.LocationDefs.Selected = value;
				}
			}
		}

		/// <summary>
		/// Tears down before binding. Document handlers are removed and WorkspaceClosed is raised
		/// while activeApplication still points at the old application, because the unregister
		/// helpers read it. The new application then gets application handlers and, if it already
		/// has a workspace, document handlers and a WorkspaceOpened, so listeners rebuild for its
		/// documents.
		/// </summary>
		private void OnApplicationActivated(object sender, ApplicationActivatedEventArgs e)
		{
			// Only proceed if the ActiveApplication changes
			if (activeApplication != e.ActiveApplication)
			{
				// Unbind events for the current application if there is one
				if (activeApplication != null)
				{
					if (activeApplication.Workspace != null)
					{
						UnRegisterToDocumentEvents();
						FireStateChanged(StateChangeEvent.WorkspaceClosed, activeApplication, e);
					}

					UnregisterToApplicationEvents();

					// Make sure to clear the active application
					activeApplication = null;
				}

				// Bind events for the new active application if there is one
				if (e.ActiveApplication != null)
				{
					activeApplication = e.ActiveApplication;

					RegisterToApplicationEvents();
					if (activeApplication.Workspace != null)
					{
						RegisterToDocumentEvents();
						FireStateChanged(StateChangeEvent.WorkspaceOpened, activeApplication, e);
					}
				}
			}
		}

		/// <summary>
		/// Attaches per-document handlers for the newly opened workspace and updates the job flag
		/// from the active document before listeners are told.
		/// </summary>
		private void OnTopobaseWorkspaceOpened(object sender, EventArgs e)
		{
			RegisterToDocumentEvents();

			if (ActiveDocument != null)
			{
				UpdateJobEnabledSystemVariable(ActiveDocument.Connection);
			}

			FireStateChanged(StateChangeEvent.WorkspaceOpened, sender, e);
		}

		/// <summary>
		/// Unregisters and then registers again, so documents that stayed get exactly one set of
		/// handlers and newly listed documents get theirs.
		/// </summary>
		private void OnTopobaseWorkspaceRefreshed(object sender, EventArgs e)
		{
			UnRegisterToDocumentEvents();
			RegisterToDocumentEvents();

			if (ActiveDocument != null)
			{
				UpdateJobEnabledSystemVariable(ActiveDocument.Connection);
			}

			FireStateChanged(StateChangeEvent.WorkspaceRefreshed, sender, e);
		}

		/// <summary>
		/// Runs before the workspace closes, while its documents can still be walked to remove
		/// handlers; OnTopobaseWorkspaceClosed then only resets the flag and notifies.
		/// </summary>
		private void OnTopobaseWorkspaceClose(object sender, EventArgs e)
		{
			UnRegisterToDocumentEvents();
		}

		private void OnTopobaseWorkspaceClosed(object sender, EventArgs e)
		{
			SetJobEnabledSystemVarible("0");

			FireStateChanged(StateChangeEvent.WorkspaceClosed, sender, e);
		}

		/// <summary>
		/// Acts only when the unloading application is the one being followed. It mirrors the
		/// teardown in OnApplicationActivated and leaves the service with no application until
		/// another one activates.
		/// </summary>
		private void OnApplicationUnload(object sender, EventArgs e)
		{
			if (activeApplication == sender)
			{
				if (activeApplication.Workspace != null)
				{
					UnRegisterToDocumentEvents();
					FireStateChanged(StateChangeEvent.WorkspaceClosed, sender, e);
				}

				UnregisterToApplicationEvents();

				activeApplication = null;
			}
		}

		/// <summary>
		/// The sender is the activated document; its connection decides the job flag before
		/// ActiveDocumentChanged is raised.
		/// </summary>
		private void OnDocumentActivated(object sender, EventArgs e)
		{
			Document activeDoc = (Document) sender;
			if (activeDoc != null)
			{
				UpdateJobEnabledSystemVariable(activeDoc.Connection);
			}
			FireStateChanged(StateChangeEvent.ActiveDocumentChanged, sender, e);
		}

		private void OnDocumentDeActivated(object sender, EventArgs e)
		{
			FireStateChanged(StateChangeEvent.DocumentDeActivated, sender, e);
		}

		/// <summary>
		/// Any change to the document list is handled as a full workspace refresh, so handlers and
		/// the control lists are rebuilt.
		/// </summary>
		private void OnDocumentUpdated(object sender, DocumentEventArgs e)
		{
			if (activeApplication != null && activeApplication.Workspace != null)
			{
				OnTopobaseWorkspaceRefreshed(activeApplication, EventArgs.Empty);
			}
		}

		private void OnLocationSelected(object sender, LocationEventArgs e) { FireStateChanged(StateChangeEvent.LocationChanged, sender, e); }

		private void OnLocationDefsAfterAdd(object sender, MetaDataList<LocationDef>.MetaTableEventArgs e) { FireStateChanged(StateChangeEvent.LocationAdded, sender, e); }

		private void OnLocationDefsAfterRemove(object sender, MetaDataList<LocationDef>.MetaTableEventArgs e) { FireStateChanged(StateChangeEvent.LocationRemoved, sender, e); }

		/// <summary>
		/// JobTopicStateChanged lives on connection.Jobs, so it is detached here when the metadata
		/// tables are cleared and attached again in OnMetaTablesLoaded.
		/// </summary>
		private void OnMetaTablesCleared(object sender, EventArgs e)
		{
			TBConnection connection = sender as TBConnection;
			if (connection != null)
			{
				UnRegisterToMetaTablesLoadedRelatedEvents(connection);
			}

			FireStateChanged(StateChangeEvent.MetaTablesCleared, sender, e);
		}

		private void OnMetaTablesLoaded(object sender, EventArgs e)
		{
			TBConnection connection = sender as TBConnection;
			if (connection != null)
			{
				RegisterToMetaTablesLoadedRelatedEvents(connection);
			}

			FireStateChanged(StateChangeEvent.MetaTablesLoaded, sender, e);
		}

		private void OnJobTopicStateChanged(object sender, JobTopicStateEventArgs e) { FireStateChanged(StateChangeEvent.JobTopicStateChanged, sender, e); }

		private void OnJobStateChanged(object sender, JobStateEventArgs e) { FireStateChanged(StateChangeEvent.JobStateChanged, sender, e); }

		private void OnJobUpdated(object sender, JobEventArgs e) { FireStateChanged(StateChangeEvent.JobUpdated, sender, e); }

		private void OnJobDeleted(object sender, JobEventArgs e) { FireStateChanged(StateChangeEvent.JobDeleted, sender, e); }

		private void OnJobAdded(object sender, JobEventArgs e) { FireStateChanged(StateChangeEvent.JobAdded, sender, e); }

		private void OnJobSelected(object sender, JobEventArgs e) { FireStateChanged(StateChangeEvent.JobSelected, sender, e); }

		private void RegisterToApplicationEvents()
		{
			activeApplication.WorkspaceOpened += OnTopobaseWorkspaceOpened;
			activeApplication.WorkspaceRefreshed += OnTopobaseWorkspaceRefreshed;
			activeApplication.WorkspaceClose += OnTopobaseWorkspaceClose;
			activeApplication.WorkspaceClosed += OnTopobaseWorkspaceClosed;
			activeApplication.Unload += OnApplicationUnload;
		}

		private void UnregisterToApplicationEvents()
		{
			activeApplication.WorkspaceOpened -= OnTopobaseWorkspaceOpened;
			activeApplication.WorkspaceRefreshed -= OnTopobaseWorkspaceRefreshed;
			activeApplication.WorkspaceClose -= OnTopobaseWorkspaceClose;
			activeApplication.WorkspaceClosed -= OnTopobaseWorkspaceClosed;
			activeApplication.Unload -= OnApplicationUnload;
		}

		/// <summary>
		/// Expects an open workspace. Each document's activation, location, job and metadata events
		/// are routed to the relay handlers, and the application connection's Documents.Updated is
		/// watched as well.
		/// </summary>
		private void RegisterToDocumentEvents()
		{
			foreach (Document doc in activeApplication.Documents)
			{
				doc.Activated += OnDocumentActivated;
				doc.DeActivated += OnDocumentDeActivated;

				doc.Connection.LocationSelected += OnLocationSelected;
				doc.Connection.LocationDefs.AfterAdd += OnLocationDefsAfterAdd;
				doc.Connection.LocationDefs.AfterRemove += OnLocationDefsAfterRemove;

				doc.Connection.JobSelected += OnJobSelected;
				doc.Connection.JobAdded += OnJobAdded;
				doc.Connection.JobDeleted += OnJobDeleted;
				doc.Connection.JobUpdated += OnJobUpdated;
				doc.Connection.JobStateChanged += OnJobStateChanged;

				doc.Connection.MetaTablesLoaded += OnMetaTablesLoaded;
				doc.Connection.MetaTablesCleared += OnMetaTablesCleared;
				RegisterToMetaTablesLoadedRelatedEvents(doc.Connection);
			}

			activeApplication.Connection.Documents.Updated += OnDocumentUpdated;
		}

		/// <summary>
		/// Removes exactly what RegisterToDocumentEvents added by walking the same Documents
		/// collection, so it is called while the workspace's documents are still listed.
		/// </summary>
		private void UnRegisterToDocumentEvents()
		{
			foreach (Document doc in activeApplication.Documents)
			{
				doc.Activated -= OnDocumentActivated;
				doc.DeActivated -= OnDocumentDeActivated;

				doc.Connection.LocationSelected -= OnLocationSelected;
				doc.Connection.LocationDefs.AfterAdd -= OnLocationDefsAfterAdd;
				doc.Connection.LocationDefs.AfterRemove -= OnLocationDefsAfterRemove;

				doc.Connection.JobSelected -= OnJobSelected;
				doc.Connection.JobAdded -= OnJobAdded;
				doc.Connection.JobDeleted -= OnJobDeleted;
				doc.Connection.JobUpdated -= OnJobUpdated;
				doc.Connection.JobStateChanged -= OnJobStateChanged;

				doc.Connection.MetaTablesLoaded -= OnMetaTablesLoaded;
				doc.Connection.MetaTablesCleared -= OnMetaTablesCleared;
				UnRegisterToMetaTablesLoadedRelatedEvents(doc.Connection);
			}

			activeApplication.Connection.Documents.Updated -= OnDocumentUpdated;
		}

		private void RegisterToMetaTablesLoadedRelatedEvents(TBConnection connection) { connection.Jobs.JobTopicStateChanged += OnJobTopicStateChanged; }

		private void UnRegisterToMetaTablesLoadedRelatedEvents(TBConnection connection) { connection.Jobs.JobTopicStateChanged -= OnJobTopicStateChanged; }

		/// <summary>
		/// Wraps the source sender and arguments so subscribers can switch on Id. innerSender must
		/// not be null, because UiStateChangeEventArgs rejects it.
		/// </summary>
		private void FireStateChanged(StateChangeEvent id, object innerSender, EventArgs innerEventArgs)
		{
			if (StateChanged != null)
			{
				StateChanged(this, new UiStateChangeEventArgs(id, innerSender, innerEventArgs));
			}
		}

		/// <summary>
		/// Example: a connection whose IsJobEnabled is true writes "1"; any other connection writes
		/// "0".
		/// </summary>
		private void UpdateJobEnabledSystemVariable([NotNull] TBConnection connection) { SetJobEnabledSystemVarible(connection.IsJobEnabled ? "1" : "0"); }

		/// <summary>
		/// AutoCAD runtime exceptions from SetSystemVariable are logged through log4net and not
		/// rethrown, so event relaying continues; other exception types propagate to the caller.
		/// </summary>
		private void SetJobEnabledSystemVarible([NotNull] string newValue)
		{
			try
			{
				Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("TBISCURRENTDOCUMENTJOBENABLED", newValue);
			}
			catch (Autodesk.AutoCAD.Runtime.Exception ex)
			{
				ILog log = LogManager.GetLogger(typeof (RibbonSourceUIService));
				log.Error("Set System Variable TBISCURRENTDOCUMENTJOBENABLED failed", ex);
			}
		}

		/// <summary>
		/// Detaches the ApplicationActivated handler, per-document handlers when a workspace is open,
		/// and every application handler; instance keeps its reference.
		/// </summary>
		void IDisposable.Dispose()
		{
			Application.ApplicationActivated -= OnApplicationActivated;
			if (activeApplication != null)
			{
				if (activeApplication.Workspace != null)
					UnRegisterToDocumentEvents();
				activeApplication.WorkspaceOpened -= OnTopobaseWorkspaceOpened;
				activeApplication.WorkspaceClose -= OnTopobaseWorkspaceClose;
				activeApplication.WorkspaceClosed -= OnTopobaseWorkspaceClosed;
				activeApplication.WorkspaceRefreshed -= OnTopobaseWorkspaceRefreshed;
				activeApplication.Unload -= OnApplicationUnload;
			}
		}
	}
}
