/*
 * Shows the jobs of the active document's connection in a combo box, together with one check box
 * per job state that hides or shows jobs in that state. Workspace, document, meta-table and job
 * events from the shared UI service come in through uiServices_StateChanged. Handlers that can run
 * off the UI thread re-post themselves through the Dispatcher. They then update a
 * DocumentInfoContainer cached per connection, whose Items feed MyView with sorting, grouping and
 * the Contains filter. A user's pick in the combo box goes back to the connection in
 * SelectionChanged, unless updateSelectionToConnectionSuspended marks the change as programmatic.
 * Loading subscribes before building, and unloading tears down before unsubscribing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Map.IM.Collections.Generic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Data.Util;
using Autodesk.Map.IM.Events;
using Autodesk.Map.IM.Exception.DbException;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.JobManager;
using Autodesk.Map.IM.RibbonItems.Properties;
using Autodesk.Map.IM.Config;
using Autodesk.Map.IM.Exception;

namespace Autodesk.Map.IM.RibbonItems
{
	public partial class RibbonJobCtrl: IndustryModelUserControl
	{
		/// <summary>
		/// Backs MyView as a dependency property, so XAML bound to this control (DataContext is the
		/// control itself) sees each replacement of the view.
		/// </summary>
		public static readonly DependencyProperty MyViewProperty =
		DependencyProperty.Register("MyView", typeof(ListCollectionView), typeof(RibbonJobCtrl));
		/// <summary>
		/// Holds one container per connection, built lazily in ActivateDocument. Whenever an entry
		/// is removed or the map is cleared, its FilterChanged handler must be detached first so a
		/// dropped container cannot call back into this control.
		/// </summary>
		private readonly HashMap<TBConnection, DocumentInfoContainer> connectionToDocumentInfo = new HashMap<TBConnection, DocumentInfoContainer>();
		/// <summary>
		/// Set by ActivateDocument and cleared to null when its document is deactivated or the
		/// workspace closes; IsActiveConnection treats null as no active connection.
		/// </summary>
		private DocumentInfoContainer activeDocumentInfoContainer;
		private readonly RibbonSourceUIService uiServices;
		/// <summary>
		/// While true, SelectionChanged ignores combo box changes. Handlers set it while they
		/// rebuild items or reselect from code, so those changes are not written back to the
		/// connection, and a finally block resets it.
		/// </summary>
		private bool updateSelectionToConnectionSuspended;
		private ObservableCollection<object> items;
		public RibbonJobCtrl()
		{
			InitializeComponent();
			DataContext = this;
			uiServices = RibbonSourceUIService.Instance;
		}

		public ListCollectionView MyView
		{
			get
			{
				return (ListCollectionView)GetValue(MyViewProperty);
			}
			set
			{
				SetValue(MyViewProperty, value);
			}
		}

		/// <summary>
		/// The setter rebuilds the view for the new collection. Assigning null only stores null and
		/// leaves MyView and its settings as they were.
		/// </summary>
		private ObservableCollection<object> Items
		{
			get
			{
				return items;
			}
			set
			{
				items = value;
				if (value != null)
				{
					// GetDefaultView returns the same view each time for the same collection
					// instance, so reactivating a cached container reuses its view.
					MyView = (ListCollectionView)CollectionViewSource.GetDefaultView(items);
					MyView.CustomSort = new SortItems();
					PropertyGroupDescription groupDescription = new PropertyGroupDescription();
					groupDescription.Converter = new GroupByTypeConverter();
					// Clearing first keeps a reused view from collecting a second grouping each
					// time the document is activated again.
					MyView.GroupDescriptions.Clear();
					MyView.GroupDescriptions.Add(groupDescription);
					MyView.Filter = Contains;
				}
			}
		}
		/// <summary>
		/// Subscribes before loading so that events raised during or after the first build are not
		/// missed.
		/// </summary>
		protected override void OnIndustryModelControlLoaded(object sender, RoutedEventArgs e)
		{
			try
			{
				uiServices.StateChanged += uiServices_StateChanged;
				LoadActiveWorkspace();
			}
			catch (System.Exception exception)
			{
				ModuleExceptionHandler.HandleExceptionAsync(exception);
			}
		}

		/// <summary>
		/// Tears down the cached containers while still subscribed, then detaches from the UI
		/// service.
		/// </summary>
		protected override void OnIndustryModelControlUnload(object sender, RoutedEventArgs e)
		{
			try
			{
				CloseActiveWorkspace();
				uiServices.StateChanged -= uiServices_StateChanged;
			}
			catch (System.Exception exception)
			{
				ModuleExceptionHandler.HandleExceptionAsync(exception);
			}
		}

		/// <summary>
		/// Forwards each UI-service event to the matching handler with the inner sender and
		/// arguments. The casts assume each event id carries the matching argument type. Location
		/// events are deliberately ignored.
		/// </summary>
		private void uiServices_StateChanged(object sender, UiStateChangeEventArgs ea)
		{
			switch(ea.Id)
			{
				case StateChangeEvent.WorkspaceOpened:
				case StateChangeEvent.WorkspaceRefreshed:
					application_WorkspaceOpenedOrRefreshed(ea.InnerSender, ea.InnerEventArgs);
					break;
				case StateChangeEvent.WorkspaceClosed:
					application_WorkspaceClosed(ea.InnerSender, ea.InnerEventArgs);
					break;
				case StateChangeEvent.ActiveDocumentChanged:
					doc_Activated(ea.InnerSender, ea.InnerEventArgs);
					break;
				case StateChangeEvent.DocumentDeActivated:
					doc_DeActivated(ea.InnerSender, ea.InnerEventArgs);
					break;
				case StateChangeEvent.MetaTablesCleared:
					connection_MetaTablesCleared(ea.InnerSender, ea.InnerEventArgs);
					break;
				case StateChangeEvent.MetaTablesLoaded:
					connection_MetaTablesLoaded(ea.InnerSender, ea.InnerEventArgs);
					break;
				case StateChangeEvent.JobSelected:
					connection_JobSelected(ea.InnerSender, (JobEventArgs)ea.InnerEventArgs);
					break;
				case StateChangeEvent.JobStateChanged:
					connection_JobStateChanged(ea.InnerSender, (JobStateEventArgs)ea.InnerEventArgs);
					break;
				case StateChangeEvent.JobTopicStateChanged:
					JobTopics_JobTopicStateChanged(ea.InnerSender, (JobTopicStateEventArgs)ea.InnerEventArgs);
					break;
				case StateChangeEvent.JobAdded:
					connection_JobAdded(ea.InnerSender, (JobEventArgs)ea.InnerEventArgs);
					break;
				case StateChangeEvent.JobUpdated:
					connection_JobUpdated(ea.InnerSender, (JobEventArgs)ea.InnerEventArgs);
					break;
				case StateChangeEvent.JobDeleted:
					connection_JobDeleted(ea.InnerSender, (JobEventArgs)ea.InnerEventArgs);
					break;
				case StateChangeEvent.LocationChanged:
				case StateChangeEvent.LocationAdded:
				case StateChangeEvent.LocationRemoved:
					break;
			}
		}

		/// <summary>
		/// Pushes a user's combo box pick to the connection. If the connection refuses it, the
		/// combo box is set back to the connection's job and the reason is shown. On success the
		/// job id is saved as the document's last selected job.
		/// </summary>
		private void SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				if (!updateSelectionToConnectionSuspended)
				{
					JobContainer jc = MyView.CurrentItem as JobContainer;
					if (jc != null)
					{
						// Compares by job id because one job can have several containers, one per
						// topic state. Switching between containers of the same job therefore
						// changes nothing on the connection.
						if (activeDocumentInfoContainer.Document.Connection.Jobs.Selected.ID != jc.Job.ID)
						{
							try
							{
								string error;
								if (!activeDocumentInfoContainer.Document.Connection.Jobs.SetSelectedJob(jc.Job, out error))
								{
									SelectJobInComboBox(activeDocumentInfoContainer.Document.Connection.Jobs.Selected);
									MessageBox.Show(String.Format(CultureInfo.CurrentCulture, Properties.Resources.ChangingSelectedJobFailed, Environment.NewLine, error), ProductInfo.CurrentProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
									return;
								}
								JobSettings.SetLastSelectedJobId(activeDocumentInfoContainer.Document, jc.Job.ID);
							}
							catch (NoSuchJobFoundException)
							{
								// A vanished job triggers a reset of the connection's job list
								// after the warning.
								MessageBox.Show(Properties.Resources.ErrJobNotFound, ProductInfo.CurrentProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
								// ReSharper disable once PossibleNullReferenceException
								activeDocumentInfoContainer.Document.Connection.Jobs.Reset();
							}
						}
					}
					else
					{
						// Clicking a filter check box inside the drop-down makes it the current
						// item. When the previous selection was a job, the connection's job is
						// reselected so the box does not stay on the check box.
						if (MyView.CurrentItem is CheckBox && e.RemovedItems.Count > 0 && e.RemovedItems[0] is JobContainer)
						{
							SelectJobInComboBox(activeDocumentInfoContainer.Document.Connection.Jobs.Selected);
						}
					}
				}
			}
			catch(System.Exception exception)
			{
				ModuleExceptionHandler.HandleExceptionAsync(exception);
			}
		}

		/// <summary>
		/// Opens the job edit dialog limited to the selected job; for example, job 42 gives the
		/// filter "id = 42". Nothing happens without a dialog, connection or selected job.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Dialog jobDialog = activeDocumentInfoContainer.EditDialog;
				if (jobDialog != null && activeDocumentInfoContainer.Connection != null && activeDocumentInfoContainer.Connection.Jobs.Selected != null)
				{
					jobDialog.Filter = "id = " + activeDocumentInfoContainer.Connection.Jobs.Selected.ID;
					jobDialog.Show();
				}
			}
			catch (System.Exception exception)
			{
				ModuleExceptionHandler.HandleExceptionAsync(exception);
			}
		}

		/// <summary>
		/// Filter predicate for MyView. A job container is hidden when its state is in
		/// ActiveFilters, which holds the unchecked states. Check boxes, the separator and menu
		/// items always pass. Other-section containers have a null state, which ActiveFilters never
		/// holds, so they always pass as well.
		/// </summary>
		public bool Contains(object item)
		{
			JobContainer jc = item as JobContainer;
			if (jc != null && activeDocumentInfoContainer != null && activeDocumentInfoContainer.ActiveFilters.Contains(jc.JobState))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs only for the active container. It refreshes the filter, then drops other-section
		/// copies of jobs that now have a visible regular container, so no job is listed twice. It
		/// then reselects the connection's job, which may add a new other-section copy if that job
		/// became hidden.
		/// </summary>
		void documentInfoContainer_FilterChanged(object sender, EventArgs e)
		{
			if (sender == activeDocumentInfoContainer)
			{
				MyView.Refresh();
				// OtherJobs returns a copy, which lets RemoveJobFromOtherSection modify the real
				// set during this loop.
				foreach (JobContainer otherJobContainer in activeDocumentInfoContainer.OtherJobs)
				{
					ICollection<JobContainer> jobContainers;
					if (activeDocumentInfoContainer.JobToJobContainers.TryGetValue(otherJobContainer.Job.ID, out jobContainers))
					{
						foreach (JobContainer jobContainer in jobContainers)
						{
							// MyView.Contains reports only items that pass the current filter, so
							// a hidden regular container does not count.
							if (!ReferenceEquals(otherJobContainer, jobContainer) && MyView.Contains(jobContainer))
							{
								activeDocumentInfoContainer.RemoveJobFromOtherSection(otherJobContainer);
								break;
							}
						}
					}
				}
				SelectJobInComboBox(activeDocumentInfoContainer.Connection.Jobs.Selected);
			}
		}

		private void application_WorkspaceClosed(object sender, EventArgs e)
		{
			try
			{
				CloseActiveWorkspace();
			}
			catch (System.Exception exception)
			{
				ModuleExceptionHandler.HandleExceptionAsync(exception);
			}
		}

		private void application_WorkspaceOpenedOrRefreshed(object sender, EventArgs e)
		{
			try
			{
				LoadActiveWorkspace();
			}
			catch (System.Exception exception)
			{
				ModuleExceptionHandler.HandleExceptionAsync(exception);
			}
		}

		/// <summary>
		/// Has no try block of its own; ActivateDocument catches its own exceptions.
		/// </summary>
		private void doc_Activated(object sender, EventArgs e)
		{
			var document = (Document)sender;
			ActivateDocument(document);
		}

		/// <summary>
		/// Reacts only when the deactivated document is the active one. Its container stays cached
		/// for a later reactivation.
		/// </summary>
		private void doc_DeActivated(object sender, EventArgs e)
		{
			try
			{
				var document = (Document)sender;
				if (activeDocumentInfoContainer != null && ReferenceEquals(activeDocumentInfoContainer.Document, document))
				{
					activeDocumentInfoContainer = null;
					ClearAndDisableControl();
				}
			}
			catch (System.Exception exception)
			{
				ModuleExceptionHandler.HandleExceptionAsync(exception);
			}
		}

		/// <summary>
		/// Each connection handler checks Dispatcher.CheckAccess and, off the UI thread, queues
		/// itself with the same arguments so its body runs on the UI thread. Here the connection's
		/// container is discarded and, if it was active, the control is emptied and disabled.
		/// </summary>
		private void connection_MetaTablesCleared(object sender, EventArgs e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new GenericDelegate<object, EventArgs>(connection_MetaTablesCleared), sender, e);
			}
			else
			{
				try
				{
					var connection = sender as TBConnection;
					DocumentInfoContainer documentInfoContainer;
					if (connectionToDocumentInfo.TryGetValue(connection, out documentInfoContainer))
					{
						documentInfoContainer.FilterChanged -= documentInfoContainer_FilterChanged;
					}
					connectionToDocumentInfo.Remove(connection);
					if (IsActiveConnection(connection))
					{
						ClearAndDisableControl();
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
			}
		}

		/// <summary>
		/// Discards the stale container, then rebuilds it through ActivateDocument when the
		/// connection is active, so job states and jobs are read again.
		/// </summary>
		private void connection_MetaTablesLoaded(object sender, EventArgs e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new GenericDelegate<object, EventArgs>(connection_MetaTablesLoaded), sender, e);
			}
			else
			{
				try
				{
					var connection = sender as TBConnection;
					DocumentInfoContainer documentInfoContainer;
					if (connectionToDocumentInfo.TryGetValue(connection, out documentInfoContainer))
					{
						documentInfoContainer.FilterChanged -= documentInfoContainer_FilterChanged;
						connectionToDocumentInfo.Remove(connection);
					}
					if (IsActiveConnection(connection) && uiServices.ActiveDocument != null)
					{
						ActivateDocument(uiServices.ActiveDocument);
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
			}
		}

		/// <summary>
		/// Mirrors a selection made elsewhere on the connection into the combo box, but only for
		/// the active connection.
		/// </summary>
		private void connection_JobSelected(object sender, JobEventArgs e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new GenericDelegate<object, JobEventArgs>(connection_JobSelected), sender, e);
			}
			else
			{
				try
				{
					var connection = sender as TBConnection;
					if (IsActiveConnection(connection))
					{
						SelectJobInComboBox(connection.Jobs.Selected);
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
			}
		}

		private void connection_JobStateChanged(object sender, JobStateEventArgs e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new GenericDelegate<object, JobStateEventArgs>(connection_JobStateChanged), sender, e);
			}
			else
			{
				var connection = sender as TBConnection;
				try
				{
					// Suspends write-back only for the active connection, because only its items
					// are shown in the combo box.
					updateSelectionToConnectionSuspended = IsActiveConnection(connection);
					DocumentInfoContainer documentInfoContainer;
					if (connectionToDocumentInfo.TryGetValue(connection, out documentInfoContainer))
					{
						documentInfoContainer.UpdateJob(e.Job);
					}
					if (IsActiveConnection(connection))
					{
						SelectJobInComboBox(connection.Jobs.Selected);
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
				finally
				{
					updateSelectionToConnectionSuspended = false;
				}
			}
		}

		private void JobTopics_JobTopicStateChanged(object sender, JobTopicStateEventArgs e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new GenericDelegate<object, JobTopicStateEventArgs>(JobTopics_JobTopicStateChanged), sender, e);
			}
			else
			{
				try
				{
					// Handles only events with TopicsJobEventFired false that carry a topic with a
					// job. The connection is taken from the arguments, not from the sender.
					if (e.TopicsJobEventFired == false && e.JobTopic != null && e.JobTopic.Job != null)
					{
						TBConnection connection = e.Connection;
						try
						{
							updateSelectionToConnectionSuspended = IsActiveConnection(connection);
							DocumentInfoContainer documentInfoContainer;
							if (connectionToDocumentInfo.TryGetValue(connection, out documentInfoContainer))
							{
								documentInfoContainer.UpdateJob(e.JobTopic.Job);
							}
							if (IsActiveConnection(connection))
							{
								SelectJobInComboBox(connection.Jobs.Selected);
							}
						}
						finally
						{
							updateSelectionToConnectionSuspended = false;
						}
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
			}
		}

		/// <summary>
		/// Adds containers for the new job, then reselects the current job. Unlike updates, no
		/// suspension is set here.
		/// </summary>
		private void connection_JobAdded(object sender, JobEventArgs e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new GenericDelegate<object, JobEventArgs>(connection_JobAdded), sender, e);
			}
			else
			{
				try
				{
					var connection = sender as TBConnection;
					DocumentInfoContainer documentInfoContainer;
					if (connectionToDocumentInfo.TryGetValue(connection, out documentInfoContainer))
					{
						documentInfoContainer.AddJob(e.Job);
					}
					if (IsActiveConnection(connection))
					{
						SelectJobInComboBox(connection.Jobs.Selected);
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
			}
		}

		/// <summary>
		/// Rebuilds the job's containers from its new data and reselects the connection's job, with
		/// write-back suspended.
		/// </summary>
		private void connection_JobUpdated(object sender, JobEventArgs e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new GenericDelegate<object, JobEventArgs>(connection_JobUpdated), sender, e);
			}
			else
			{
				var connection = sender as TBConnection;
				try
				{
					updateSelectionToConnectionSuspended = IsActiveConnection(connection);
					DocumentInfoContainer documentInfoContainer;
					if (connectionToDocumentInfo.TryGetValue(connection, out documentInfoContainer))
					{
						documentInfoContainer.UpdateJob(e.Job);
					}
					if (IsActiveConnection(connection))
					{
						SelectJobInComboBox(documentInfoContainer.Connection.Jobs.Selected);
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
				finally
				{
					updateSelectionToConnectionSuspended = false;
				}
			}
		}

		/// <summary>
		/// Removes every container of the deleted job. If the active connection then has no
		/// selected job, an error box is shown instead of reselecting.
		/// </summary>
		private void connection_JobDeleted(object sender, JobEventArgs e)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new GenericDelegate<object, JobEventArgs>(connection_JobDeleted), sender, e);
			}
			else
			{
				try
				{
					var connection = sender as TBConnection;
					DocumentInfoContainer documentInfoContainer;
					if (connectionToDocumentInfo.TryGetValue(connection, out documentInfoContainer))
					{
						documentInfoContainer.RemoveJob(e.Job);
					}
					if (IsActiveConnection(connection))
					{
						Job selectedJob = documentInfoContainer.Document.Connection.Jobs.Selected;
						if (selectedJob != null)
						{
							SelectJobInComboBox(selectedJob);
						}
						else
						{
							MessageBox.Show(Properties.Resources.ErrJobNull, ProductInfo.CurrentProductName, MessageBoxButton.OK, MessageBoxImage.Error);
						}
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
			}
		}

		/// <summary>
		/// Makes the document's connection the shown one. On first use, the container is built with
		/// the filter menu item and check box style from the control's resources, and it is cached
		/// with its FilterChanged handler attached. The control is enabled only if jobs are enabled
		/// on the connection. If no job is selected yet, Jobs[1] is selected on the connection
		/// before the combo box is updated.
		/// </summary>
		private void ActivateDocument(Document document)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new GenericDelegate<Document>(ActivateDocument), document);
			}
			else
			{
				try
				{
					// Suspends write-back so that swapping Items and selecting from code cannot
					// call SetSelectedJob.
					updateSelectionToConnectionSuspended = true;
					DocumentInfoContainer documentInfoContainer;
					if (!connectionToDocumentInfo.TryGetValue(document.Connection, out documentInfoContainer))
					{
						var filterWithItem = Resources["filterWithFormItem"] as MenuItem;
						documentInfoContainer = new DocumentInfoContainer(document, Resources["AcMapCheckBoxStyle"] as Style);
						documentInfoContainer.Initialize(new[] { filterWithItem });
						documentInfoContainer.FilterChanged += documentInfoContainer_FilterChanged;
						connectionToDocumentInfo.Add(document.Connection, documentInfoContainer);
					}
					activeDocumentInfoContainer = documentInfoContainer;
					Items = documentInfoContainer.Items;
					IsEnabled = documentInfoContainer.Connection.IsJobEnabled;
					if (documentInfoContainer.Connection.IsJobEnabled)
					{
						var selectedJob = documentInfoContainer.Document.Connection.Jobs.Selected;
						if (selectedJob == null)
						{
							selectedJob = documentInfoContainer.Document.Connection.Jobs[1];
							documentInfoContainer.Document.Connection.Jobs.Selected = selectedJob;
						}
						SelectJobInComboBox(selectedJob);
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
				finally
				{
					updateSelectionToConnectionSuspended = false;
				}
			}
		}

		/// <summary>
		/// Compares by reference against the active document's connection; returns false when
		/// nothing is active.
		/// </summary>
		public bool IsActiveConnection(TBConnection connection)
		{
			return activeDocumentInfoContainer != null && ReferenceEquals(activeDocumentInfoContainer.Document.Connection, connection);
		}

		/// <summary>
		/// Drops every cached container so each is rebuilt on its next activation, then activates
		/// the current document or disables the control if there is none.
		/// </summary>
		private void LoadActiveWorkspace()
		{
			foreach (DocumentInfoContainer documentInfoContainer in connectionToDocumentInfo.Values)
			{
				documentInfoContainer.FilterChanged -= documentInfoContainer_FilterChanged;
			}
			connectionToDocumentInfo.Clear();
			if (uiServices.ActiveDocument != null)
			{
				ActivateDocument(uiServices.ActiveDocument);
			}
			else
			{
				IsEnabled = false;
			}
		}

		/// <summary>
		/// Empties the cache, forgets the active container and clears and disables the control.
		/// </summary>
		private void CloseActiveWorkspace()
		{
			foreach (DocumentInfoContainer documentInfoContainer in connectionToDocumentInfo.Values)
			{
				documentInfoContainer.FilterChanged -= documentInfoContainer_FilterChanged;
			}
			connectionToDocumentInfo.Clear();
			activeDocumentInfoContainer = null;
			ClearAndDisableControl();
		}

		/// <summary>
		/// Makes the combo box show the given job. It uses the first container of that job that
		/// passes the filter. If there is none, because the job's state is unchecked or the job was
		/// never listed, a null-state container is added to the other section. For example, a job
		/// whose state is unchecked gets an other-section entry, which the FilterChanged handler
		/// removes once that state is checked again.
		/// </summary>
		private void SelectJobInComboBox(Job selectedJob)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new GenericDelegate<Job>(SelectJobInComboBox), selectedJob);
			}
			else
			{
				if(selectedJob == null)
				{
					// There's no Job to select in the combobox.
					return;
				}
				// ReSharper disable once RedundantCheckBeforeAssignment
				if (!ReferenceEquals(selectedJob, MyView.CurrentItem))
				{
					JobContainer jobContainer = null;
					ICollection<JobContainer> jobContainers;
					if (activeDocumentInfoContainer.JobToJobContainers.TryGetValue(selectedJob.ID, out jobContainers))
					{
						foreach (JobContainer container in jobContainers)
						{
							if (MyView.Contains(container))
							{
								jobContainer = container;
								break;
							}
						}
					}
					if (jobContainer == null)
					{
						jobContainer = activeDocumentInfoContainer.AddJobToOtherSection(selectedJob);
					}
					// Assigns only on a real change, to avoid raising SelectionChanged again for
					// the same item.
					if (!Equals(jobContainer, ComboBox.SelectedItem))
					{
						ComboBox.SelectedItem = jobContainer;
					}
				}
			}
		}

		/// <summary>
		/// Queues itself on the UI thread when needed. Setting Items to null leaves MyView
		/// untouched, so the control is also disabled.
		/// </summary>
		private void ClearAndDisableControl()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new GenericDelegate(ClearAndDisableControl));
			}
			else
			{
				Items = null;
				this.IsEnabled = false;
			}
		}

		/// <summary>
		/// Per-document model behind the combo box. Items holds one check box per non-deleted job
		/// state, the job containers, a zero-height separator and the optional items. ActiveFilters
		/// lists the unchecked states, and the two indexes track containers by job id and the
		/// other-section containers.
		/// </summary>
		private sealed class DocumentInfoContainer
		{
			private readonly Document document;
			private readonly Style checkBoxStyle;
			public event EventHandler<EventArgs> FilterChanged;
            private readonly ObservableCollection<object> items;
			private readonly IList<JobState> activeFilters = new List<JobState>();
			/// <summary>
			/// Maps a job id to all of its containers; a job without a use state can have one per
			/// open topic, plus an other-section copy.
			/// </summary>
			private readonly MultiHashMap<long, JobContainer, List<JobContainer>> jobToJobContainers = new MultiHashMap<long, JobContainer, List<JobContainer>>(ContainerManipulators.ListManipulator<JobContainer>.Instance);
			/// <summary>
			/// Containers created with a null state, i.e. added only so that a selected job can be
			/// shown.
			/// </summary>
			private readonly Autodesk.Map.IM.Collections.Generic.HashSet<JobContainer> otherJobs = new Autodesk.Map.IM.Collections.Generic.HashSet<JobContainer>();

			public DocumentInfoContainer(Document document)
			{
				if (document == null)
				{
					throw new ArgumentNullException("document");
				}
				this.document = document;
			   items = new ObservableCollection<object>();
			}

			public DocumentInfoContainer(Document document, Style style)
				: this(document)
			{
				checkBoxStyle = style;
			}

			/// <summary>
			/// Resets filters, items and the id index; otherJobs is not touched here.
			/// </summary>
			public void Clear()
			{
				activeFilters.Clear();
				Items.Clear();
				jobToJobContainers.Clear();
			}

			/// <summary>
			/// Fills the items only when the connection is open and jobs are enabled; otherwise
			/// Items stays empty. The order is: state check boxes, jobs with a non-deleted use
			/// state, open jobs without a use state, the separator, then optionalItems.
			/// </summary>
			public void Initialize(ICollection<object> optionalItems)
			{
				Clear();
				if (Connection.IsOpen && Connection.IsJobEnabled)
				{
					foreach (JobState jobState in Connection.JobStates)
					{
						if (!jobState.DeleteState)
						{
							// The saved setting decides each box's initial state; an unchecked
							// state starts in ActiveFilters, so its jobs start hidden.
							bool active = JobSettings.GetJobStateActiveInJobBar(Document, jobState);
							if (!active)
							{
								ActiveFilters.Add(jobState);
							}
							var checkboxItem = new CheckBox
							{
								Content = jobState.Name,
								IsChecked = active,
								Tag = jobState,
								Margin = new Thickness(3, 2, 3, 2),
								Style = checkBoxStyle,
							};
							// Handlers are attached after IsChecked is set in the initializer, so
							// building the box raises no filter change. Checking removes the state
							// from ActiveFilters, and unchecking adds it.
							checkboxItem.Checked += AddFilter;
							checkboxItem.Unchecked += RemoveFilter;
							items.Add(checkboxItem);
						}
					}
					foreach (Job job in Connection.Jobs)
					{
						if (job.UseState != null && job.UseState.DeleteState == false)
						{
							AddJob(job);
						}
					}

					// The first loop skips jobs without a use state, so those jobs are added only
					// here, and only if they are not in a final state.
					foreach (Job job in Connection.Jobs.GetJobsNotInFinalState())
					{
						if (job.UseState == null)
						{
							AddJob(job);
						}
					}
					// Zero-height, transparent separator; SortItems places it after the check
					// boxes and before the jobs.
					var separator = new Separator();
					separator.Background = System.Windows.Media.Brushes.Transparent;
					separator.Margin = new Thickness(0);
					separator.MaxHeight = 0;
					items.Add(separator);
					foreach (object item in optionalItems)
					{
						items.Add(item);
					}
				}
			}

			/// <summary>
			/// Jobs without a use state get one container per topic whose current state is neither
			/// final nor deleted, but only if the current user created the job and may select it.
			/// The Contains check skips an equal container that is already present. Jobs with a use
			/// state get a single container for that state when the user may select them.
			/// </summary>
			public void AddJob(Job job)
			{
				if (job.UseState == null)
				{
					if (job.CanBeSelectedByCurrentUser && job.CreatedByCurrentUser)
					{
						foreach (JobTopic jobTopic in job.JobTopics)
						{
							JobState jobState = jobTopic.CurrentJobState;
							if (!jobState.FinalState && !jobState.DeleteState)
							{
								JobContainer container = new JobContainer(job, jobState);
								if (!items.Contains(container))
								{
									AddJob(container);
								}
							}
						}
					}
				}
				else if (job.CanBeSelectedByCurrentUser)
				{
					var container = new JobContainer(job, job.UseState);
					AddJob(container);
				}
			}

			/// <summary>
			/// A null state marks the container as other-section, so Contains never hides it and
			/// SortItems puts it after all stated containers.
			/// </summary>
			public JobContainer AddJobToOtherSection(Job job)
			{
				var container = new JobContainer(job, null);
				AddJob(container);
				return container;
			}

			/// <summary>
			/// Every container path goes through here, which keeps items, the id index and
			/// otherJobs consistent.
			/// </summary>
			private void AddJob(JobContainer jobContainer)
			{
				items.Add(jobContainer);
				jobToJobContainers.AddValue(jobContainer.Job.ID, jobContainer);
				if (jobContainer.JobState == null)
				{
					otherJobs.Add(jobContainer);
				}
			}

			/// <summary>
			/// Remove-then-add rebuilds the containers from the job's current state; a job that no
			/// longer qualifies simply disappears.
			/// </summary>
			public void UpdateJob(Job job)
			{
				RemoveJob(job);
				AddJob(job);
			}

			/// <summary>
			/// Ignores containers not in the other section, so regular entries are never removed
			/// through this path.
			/// </summary>
			public void RemoveJobFromOtherSection(JobContainer jobContainer)
			{
				if (otherJobs.Contains(jobContainer))
				{
					items.Remove(jobContainer);
					otherJobs.Remove(jobContainer);
					jobToJobContainers.RemoveValue(jobContainer.Job.ID, jobContainer);
				}
			}

			/// <summary>
			/// Removes every container of the job, including any other-section copy, and then the
			/// id entry.
			/// </summary>
			public void RemoveJob(Job job)
			{
				ICollection<JobContainer> jobContainers;
				if (jobToJobContainers.TryGetValue(job.ID, out jobContainers))
				{
					foreach (JobContainer jobContainer in jobContainers)
					{
						items.Remove(jobContainer);
						otherJobs.Remove(jobContainer);
					}
					jobToJobContainers.Remove(job.ID);
				}
			}

			/// <summary>
			/// Handles Checked: removes the state from ActiveFilters and saves it as shown. The
			/// Contains guard keeps a repeated event from saving or raising twice.
			/// </summary>
			private void AddFilter(object sender, RoutedEventArgs e)
			{
				try
				{
					var checkBoxItem = sender as CheckBox;
					if (checkBoxItem != null && checkBoxItem.Tag != null)
					{
						var jobState = (JobState)checkBoxItem.Tag;
						if (ActiveFilters.Contains(jobState))
						{
							ActiveFilters.Remove(jobState);
							// ReSharper disable PossibleNullReferenceException
							JobSettings.SetJobStateActiveInJobBar(Document, jobState, true);
							OnFilterChanged();
						}
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
			}

			/// <summary>
			/// Handles Unchecked: adds the state to ActiveFilters and saves it as hidden, again
			/// only on a real change.
			/// </summary>
			private void RemoveFilter(object sender, RoutedEventArgs e)
			{
				try
				{
					var checkBoxItem = sender as CheckBox;
					if (checkBoxItem != null && checkBoxItem.Tag != null)
					{
						var jobState = (JobState)checkBoxItem.Tag;
						if (!ActiveFilters.Contains(jobState))
						{
							ActiveFilters.Add(jobState);
							// ReSharper disable PossibleNullReferenceException
							JobSettings.SetJobStateActiveInJobBar(Document, jobState, false);
							OnFilterChanged();
						}
					}
				}
				catch (System.Exception exception)
				{
					ModuleExceptionHandler.HandleExceptionAsync(exception);
				}
			}

			private void OnFilterChanged()
			{
				if (FilterChanged != null)
				{
					FilterChanged(this, new EventArgs());
				}
			}
			internal ObservableCollection<object> Items
			{
				get { return items; }
			}

			/// <summary>
			/// Returns a copy so callers can remove other-section entries while iterating.
			/// </summary>
			public Autodesk.Map.IM.Collections.Generic.HashSet<JobContainer> OtherJobs
			{
				get
				{
					return otherJobs.Clone();
				}
			}


			public Document Document
			{
				get { return document; }
			}

			public TBConnection Connection
			{
				get { return Document.Connection; }
			}

			public Dialog EditDialog
			{
				get { return Document.Dialogs.Item("TB_JOB"); }
			}

			public IList<JobState> ActiveFilters
			{
				get
				{
					return activeFilters;
				}
			}

			public MultiHashMap<long, JobContainer, List<JobContainer>> JobToJobContainers
			{
				get { return jobToJobContainers; }
			}
		}

		/// <summary>
		/// Sorts non-null states by ascending ID, with null states last. For example, IDs 2 and 5
		/// give 2 before 5, and an other-section container (null) comes after both.
		/// </summary>
		private class JobStateComparer : IComparer<JobState>
		{
			public int Compare(JobState x, JobState y)
			{
				if (x == null)
				{
					if (y == null)
					{
						return 0;
					}
					else
					{
						return 1;
					}
				}
				if (y == null)
				{
					return -1;
				}
				return x.ID.CompareTo(y.ID);
			}
		}

		/// <summary>
		/// Sorts by type rank, higher rank first: check boxes (4), separator (3), job containers
		/// (2), menu items (1), anything else (0). Job containers are then ordered by state, then
		/// jobs with a use state before those without, then by Name. Check boxes are ordered by
		/// their state's ID, or by their text when a tag is missing.
		/// </summary>
		public class SortItems : IComparer
		{
			public int Compare(object x, object y)
			{
				// GetType checks exact types, so a subclass of CheckBox or MenuItem ranks 0 and
				// sorts last.
				if (GetTypeOrder(x.GetType()) > GetTypeOrder(y.GetType()))
				{
					return -1;
				}
				if (GetTypeOrder(x.GetType()) < GetTypeOrder(y.GetType()))
				{
					return 1;
				}
				if (x.GetType() == typeof(JobContainer) && y.GetType() == typeof(JobContainer))
				{
					var jobContainerX = (JobContainer)x;
					var jobContainerY = (JobContainer)y;
					var comp = new JobStateComparer();
					int stateComp = comp.Compare(jobContainerX.JobState, jobContainerY.JobState);
					if (stateComp == 0)
					{
						if (jobContainerX.Job.UseState != null && jobContainerY.Job.UseState == null)
						{
							return -1;
						}
						if (jobContainerX.Job.UseState == null && jobContainerY.Job.UseState != null)
						{
							return 1;
						}
						return jobContainerX.Name.CompareTo(jobContainerY.Name);
					}
					else
					{
						return stateComp;
					}
				}
				if (x.GetType() == typeof(CheckBox) && y.GetType() == typeof(CheckBox))
				{
					var checkboxX = (CheckBox)x;
					var checkboxY = (CheckBox)y;
					var jobStateX = checkboxX.Tag as JobState;
					var jobStateY = checkboxY.Tag as JobState;
					if (jobStateX != null && jobStateY != null)
					{
						var comp = new JobStateComparer();
						return comp.Compare(jobStateX, jobStateY);
					}
					// Reached only when a box lacks a JobState tag. A non-string x content leaves
					// the pair equal.
					var xs = checkboxX.Content as string;
					var ys = checkboxY.Content as string;
					if (xs != null)
					{
						return xs.CompareTo(ys);
					}
				}
				return 0;
			}

			/// <summary>
			/// Higher values sort earlier in Compare above.
			/// </summary>
			private static int GetTypeOrder(Type type)
			{
				if (type == typeof(CheckBox))
				{
					return 4;
				}
				if (type == typeof(Separator))
				{
					return 3;
				}
				if (type == typeof(JobContainer))
				{
					return 2;
				}
				if (type == typeof(MenuItem))
				{
					return 1;
				}
				return 0;
			}
		}
	}
}
