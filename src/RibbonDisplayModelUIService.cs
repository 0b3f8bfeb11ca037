using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Map.IM.CIP.Waypoints;
using Autodesk.Map.IM.Data.Sys;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Display.DisplayModelManagement.Schema;
using Autodesk.Map.IM.Display.GraphicsGeneration;
using Autodesk.Map.IM.Display.Settings;
using Autodesk.Map.IM.Display.Web;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.Forms.Desktop;
using Autodesk.Map.IM.Forms.Events;
using Autodesk.Map.IM.Map.GWS.WebConfiguration;
using Autodesk.Map.IM.RibbonItems.Properties;
using JetBrains.Annotations;
using Application = Autodesk.Map.IM.Forms.Application;

namespace Autodesk.Map.IM.RibbonItems
{
	using Exception = System.Exception;

	/// <summary>
	/// Exposes all API functions that are necessary for Ribbon Button Items
	/// </summary>
	public class RibbonDisplayModelUIService : IDisposable
	{
	    private static RibbonDisplayModelUIService UIServiceInstance;

		/// <summary>
		/// Gets the single instance of this service, creating it on first use.
		/// </summary>
		public static RibbonDisplayModelUIService Instance()
		{
		    // The instance is created lazily on first access. Its constructor attaches to the
		    // static ApplicationActivated and publish events, so it lives as long as those sources
		    // do.
		    if (UIServiceInstance == null)
		    {
                UIServiceInstance = new RibbonDisplayModelUIService();
		    }
		    return UIServiceInstance;
		}
    
		private readonly List<IDisplayModelMap> currentMapDMMaps = new List<IDisplayModelMap>();
	    private bool changeMapping;
		private string currentMapDMId;
		private string currentMapDMName;
		private string currentMapDMMapId;
		private string currentMapDMMapName;
	    private Application activeApplication;
	    private IGraphicsGenerator activeGraphicsGenerator;
        private IDictionary<Application, int> generateGraphicCountDictionary = new Dictionary<Application, int>();
        private string selectedDisplayModelResourceId;
        private bool ignoreGraphicsGeneratorLayerModificationEvents;
        private StyleUIStarter activeStyleUIStarter;

	    /// <summary>
        /// Initializes a new instance of the <see cref="RibbonDisplayModelUIService"/> class.
        /// </summary>
        private RibbonDisplayModelUIService()
        {
            // Both modification flags start false. DisplayModelIsUnsaved is only ever set to false
            // inside this class.
            DisplayModelWasModifiedInDisplayManager = false;

            // register for the application activated event that also works when 
            //the used instance is not the current one. Then register all event handlers
            //if a graphics generator is available.
            Application.ApplicationActivated += Application_ApplicationActivated;
            var app = Application.Active;
            if (app != null)
                RegisterTo(app);
			
            // The publish events are subscribed once for the lifetime of the singleton. Dispose
            // does not detach them.
            PublishToMapGuideListener.Instance.BeforePublish += PublishInstance_BeforePublish;
            PublishToMapGuideListener.Instance.Published += PublishInstance_Published;

        }

	    #region active application/instance

        public event UiStateChangeEventHandler StateChanged;

	    /// <summary>
	    /// Is raised when an <see cref="Application"/> that is using this singleton becomes the new active one. It checks whether
	    /// the old and the new <see cref="Application"/> differ from each other and register/unregister from them properly
	    /// when the <see cref="IGraphicsGenerator"/>s are available.
	    /// </summary>
	    /// 
	    /// <param name="sender"> The object that raised the event. </param>
	    /// <param name="e"> An <see cref="ApplicationActivatedEventArgs"/> object that contains the active instance. </param>
	    private void Application_ApplicationActivated(object sender, ApplicationActivatedEventArgs e)
	    {
	        var activeApp = e.ActiveApplication;
	        // Re-activating the same application does nothing, so its handlers are never attached
	        // twice.
	        if (activeApplication != activeApp)
	        {
                // unregister from old application
                UnregisterFromActiveInstances();
                // and register to new one
                if (activeApp != null)
                {
                    // A null active application leaves this service unregistered until another
                    // activation arrives.
                    RegisterTo(activeApp);
                }
	        }
	    }

	    /// <summary>
        /// Is raised when an <see cref="Application"/> has been unloaded. It unregisters from it when it is the active one
	    /// and reports the number of graphics generations for it.
	    /// </summary>
	    /// 
	    /// <param name="sender"> The object that raised the event. </param>
	    /// <param name="e"> An <see cref="EventArgs"/> object that contains status information. </param>
	    private void Application_Unload(object sender, EventArgs e)
        {
            var application = (Application)sender;
            // This is a reference comparison. Unloading an application that is not the active one
            // only reports its count.
            if ((sender == activeApplication))
            {
                UnregisterFromActiveInstances();
            }
            int count;
            // application can only be null when the sender was null, since the cast of null succeeds.
            if (application != null && generateGraphicCountDictionary.TryGetValue(application, out count))
            {
                // The number of graphics generations for this application is reported once, when
                // it unloads. The entry is then removed, so a reloaded application starts counting
                // from zero.
                GenerateGraphicWP.SetWaypoint("Standard", count, application.Connection.Identifier.EnterpriseMode);
                generateGraphicCountDictionary.Remove(application);
            }
        }

	    /// <summary>
	    /// Gets called from <see cref="Application_ApplicationActivated"/> in order to set this instance as the currently used one.
		/// Tries to get a graphics generator from the App's <see cref="IServices"/> and registers all event handlers.
	    /// </summary>
	    ///
	    /// <param name="application"> The new <see cref="Application"/> for this instance. </param>
	    private void RegisterTo(Application application)
	    {
	        // This must be set before the handlers are called manually below, because
	        // OnTopobaseInitComplete only subscribes when the sender is the active application.
	        activeApplication = application;
            application.Unload += Application_Unload;
	        application.WorkspaceOpened += OnTopobaseWorkspaceOpened;
	        application.WorkspaceClosed += OnTopobaseWorkspaceClosed;
            application.InitComplete += OnTopobaseInitComplete;

            // maybe the IGraphicsGenerator is already there because the InitComplete event happened before,
            // but only when the App has been loaded completely
            var ggInstance = application.Services.GetService<IGraphicsGenerator>();
            // A graphics generator that already exists means InitComplete has already fired, so
            // the handler is run directly to attach the generator events.
            if (ggInstance != null)
                OnTopobaseInitComplete(application, EventArgs.Empty);
            // check if the workspace is already there (when loading Autodesk Topobase interactively), then
            // invoke the 'WorkspaceOpened' event handler manually because it has happened before we started listening
            if (application.Workspace != null)
                OnTopobaseWorkspaceOpened(application, EventArgs.Empty);
	    }

	    /// <summary>
	    /// Unregisters all event handlers from the active instances, officially in connection with a 'ApplicationActivated'
	    /// event or when <see cref="Application_Unload"/> will be invoked (the app has been unloaded).
	    /// </summary>
	    private void UnregisterFromActiveInstances()
	    {
	        if (activeApplication != null)
	        {
	            if (activeGraphicsGenerator != null)
	            {
	                activeGraphicsGenerator.Settings.LastUsedDisplayModelsChanged -= OnLastUsedDisplayModelsChanged;
	                activeGraphicsGenerator.DisplayModelChanged -= OnGraphicsGeneratorDisplayModelChanged;
	                activeGraphicsGenerator.DisplayModelModified -= OnGraphicsGeneratorDisplayModelModified;
	                activeGraphicsGenerator.Generating -= OnGraphicsGeneratorLayerModificationEventStarting;
	                activeGraphicsGenerator.Generated -= OnGraphicsGeneratorLayerModificationEventEnded;
	                activeGraphicsGenerator.FeaturesRegenerating -= OnGraphicsGeneratorLayerModificationEventStarting;
	                activeGraphicsGenerator.FeaturesRegenerated -= OnGraphicsGeneratorLayerModificationEventEnded;
	                activeGraphicsGenerator.FeaturesHighlighting -= OnGraphicsGeneratorLayerModificationEventStarting;
	                activeGraphicsGenerator.FeaturesHighlighted -= OnGraphicsGeneratorLayerModificationEventEnded;
	                activeGraphicsGenerator.FeaturesUnHighlighting -= OnGraphicsGeneratorLayerModificationEventStarting;
	                activeGraphicsGenerator.FeaturesUnHighlighted -= OnGraphicsGeneratorLayerModificationEventEnded;
	                activeGraphicsGenerator.JobChanging -= OnGraphicsGeneratorLayerModificationEventStarting;
	                activeGraphicsGenerator.JobChanged -= OnGraphicsGeneratorLayerModificationEventEnded;
	                activeGraphicsGenerator.DisplayModelRepository.Saved -= OnDisplayModelSaved;
	                activeGraphicsGenerator.DisplayModelRepository.RepositoryDirectoryChanged -= OnDisplayModelRepositoryDirectoryChanged;
	                activeGraphicsGenerator = null;
	            }

	            if (activeApplication.Workspace != null)
	            {
	                // to clear the event handlers that listen to the "display model settings changed" event for the old active instance
	                // - e.g. when the InitComplete event happens - we manually invoke the WorkspaceClosed event handler
	                // Important: this has to happen before setting the variable activeInstance to null!
	                OnTopobaseWorkspaceClosed(activeApplication, EventArgs.Empty);
	            }

	            activeApplication.Unload -= Application_Unload;
				activeApplication.WorkspaceOpened -= OnTopobaseWorkspaceOpened;
				activeApplication.WorkspaceClosed -= OnTopobaseWorkspaceClosed;
	            activeApplication.InitComplete -= OnTopobaseInitComplete;
	            activeApplication = null;
	            // StyleUIStarter is only detached when an application was active.
	            // activeStyleUIStarter keeps its reference afterwards.
	            if (activeStyleUIStarter != null)
	            {
	                activeStyleUIStarter.StyleChanged -= OnGraphicsGeneratorDisplayModelModified;
	            }
	        }
	    }

	    private void OnTopobaseWorkspaceOpened(object sender, EventArgs e)
	    {
	        FireStateChanged(StateChangeEvent.WorkspaceOpened, sender, e);
	    }

	    private void OnTopobaseWorkspaceClosed(object sender, EventArgs e) 
	    {
	        FireStateChanged(StateChangeEvent.WorkspaceClosed, sender, e);
	    }

	    private void OnTopobaseInitComplete(object sender, EventArgs e)
	    {
	        var app = (Application)sender;
	        // InitComplete from an application that is no longer the active one is ignored, so
	        // only one graphics generator is ever subscribed at a time.
	        if (activeApplication == sender)
	        {
	            // just to be on the safe side (although it can never be null for a loaded App), get the GraphicsGenerator just
				// in time instead of using a stored reference
                var ggInstance = app.Services.GetService<IGraphicsGenerator>();
	            if (ggInstance != null)
	            {
	                activeGraphicsGenerator = ggInstance;
	                ggInstance.Settings.LastUsedDisplayModelsChanged += OnLastUsedDisplayModelsChanged;
	                ggInstance.DisplayModelChanged += OnGraphicsGeneratorDisplayModelChanged;
                    ggInstance.DisplayModelModified += OnGraphicsGeneratorDisplayModelModified;
	                ggInstance.Generating += OnGraphicsGeneratorLayerModificationEventStarting;
	                ggInstance.Generated += OnGraphicsGeneratorLayerModificationEventEnded;
	                ggInstance.FeaturesRegenerating += OnGraphicsGeneratorLayerModificationEventStarting;
	                ggInstance.FeaturesRegenerated += OnGraphicsGeneratorLayerModificationEventEnded;
	                ggInstance.FeaturesHighlighting += OnGraphicsGeneratorLayerModificationEventStarting;
	                ggInstance.FeaturesHighlighted += OnGraphicsGeneratorLayerModificationEventEnded;
	                ggInstance.FeaturesUnHighlighting += OnGraphicsGeneratorLayerModificationEventStarting;
	                ggInstance.FeaturesUnHighlighted += OnGraphicsGeneratorLayerModificationEventEnded;
	                ggInstance.JobChanging += OnGraphicsGeneratorLayerModificationEventStarting;
	                ggInstance.JobChanged += OnGraphicsGeneratorLayerModificationEventEnded;
	                ggInstance.DisplayModelRepository.Saved += OnDisplayModelSaved;
	                ggInstance.DisplayModelRepository.RepositoryDirectoryChanged += OnDisplayModelRepositoryDirectoryChanged;
	            }

				// Subscribe to StyleUIStarter events
                activeStyleUIStarter = StyleUIStarter.Instance();
                if (activeStyleUIStarter != null)
                {
                    activeStyleUIStarter.StyleChanged += OnGraphicsGeneratorDisplayModelModified;
                }
	        }
	    }

	    private void OnDisplayModelRepositoryDirectoryChanged(object sender, EventArgs e)
	    {
	        FireStateChanged(StateChangeEvent.DisplayModelSettingsRepositoryPathChanged, sender, e);
	    }

	    private void OnLastUsedDisplayModelsChanged(object sender, EventArgs e)
	    {
	        FireStateChanged(StateChangeEvent.DisplayModelLastUsedListChanged, sender, e);
	    }

	    private void OnGraphicsGeneratorDisplayModelChanged(object sender, GraphicsGeneratorEventArgs e)
	    {
	        FireStateChanged(StateChangeEvent.GraphicsGeneratorDisplayModelChanged,
                sender, e);
	    }

	    private void OnGraphicsGeneratorLayerModificationEventStarting(object sender, GraphicsGeneratorEventArgs e)
	    {
	        // Generating, regenerating, highlighting and job changes modify layers. While one of
	        // them runs, DisplayModelModified is not treated as a user edit. The flag is a plain
	        // bool, not a counter, so with nested start events the first end event clears it.
	        ignoreGraphicsGeneratorLayerModificationEvents = true;
	    }

	    private void OnGraphicsGeneratorLayerModificationEventEnded(object sender, GraphicsGeneratorEventArgs e)
	    {
	        ignoreGraphicsGeneratorLayerModificationEvents = false;
	    }

	    private void OnGraphicsGeneratorDisplayModelModified(object sender, EventArgs e)
	    {
	        // Modifications that arrive between a Starting and an Ended event are dropped.
	        // StyleChanged also routes here and is filtered the same way.
	        if (!ignoreGraphicsGeneratorLayerModificationEvents)
	        {
	            DisplayModelWasModifiedInDisplayManager = true;
	        }
	    }

	    private void OnDisplayModelSaved(object sender, DisplayModelEventArgs e)
	    {
	        // The saved state is only reset while a workspace is open. A save without a workspace
	        // leaves both flags as they were.
	        if (activeApplication != null && activeApplication.Workspace != null)
	        {
	            DisplayModelWasModifiedInDisplayManager = false;
	            DisplayModelIsUnsaved = false;
	        }
	    }

	    #endregion active application/instance

        /// <summary>
        /// Formats anything that is wrapped in a <see cref="Exception"/> into a single string containing
        /// all messages in a readable form.
        /// </summary>
        /// 
        /// <param name="ex"> The inner or outer <see cref="Exception"/> that should be formatted into message text. </param>
        /// 
        /// <returns> The formatted exception as a single string containing all messages in a readable form. </returns>
        public string FormatExceptionText(Exception ex)
        {
            string exceptionText = string.Empty;
            // The chain is walked from outer to inner, joining messages with ". " unless a message
            // already ends with a dot. For example, "Outer" with the inner "Inner." gives "Outer.
            // Inner.". A null exception gives an empty string.
            while (ex != null)
            {
                if (exceptionText.Length > 0)
                {
                    if (!exceptionText.EndsWith("."))
                    {
                        exceptionText += ".";
                    }

                    exceptionText += " ";
                }

                exceptionText += ex.Message;
                ex = ex.InnerException;
            }

            return exceptionText;
        }

	    /// <summary>
		/// Shows Exception message in the old MessageBox
	    /// </summary>
	    /// 
	    /// <param name="messageText"> The text to be shown. </param>
	    public void ShowExceptionMessageBox(string messageText)
		{
			MessageBox.Show(messageText, Resources.GenerateGraphic, MessageBoxButtons.OK, MessageBoxIcon.Error);
	    }

        /// <summary>
        /// Shows Info message either in MessageBox or on AutoCAD command line
        /// </summary>
        /// 
        /// <param name="messageText"> The text to be shown. </param>
        public void ShowInfoMessageBox(string messageText)
        {
            // The dialog path needs an active application, and the command-line path needs an
            // active AutoCAD document. If neither exists, the message is silently dropped.
            if (!UseCommandLine() && activeApplication != null)
                activeApplication.MsgBox(messageText);

            if (UseCommandLine() && Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument != null)
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(messageText);
        }

	    /// <summary>
	    /// Shows a message in a message box of the active application
	    /// </summary>
	    ///
		/// <param name="messageText"> The text to be shown. </param>
		/// <param name="title"> The title to shown in the message box. </param>
		public void ShowMessageBox(string messageText, string title)
		{
			if (activeApplication != null)
                activeApplication.MessageBox(messageText, title);
		}

		/// <summary>
		/// Writes the message using the Autodesk.Map.IM DocumentManager class that encapsulates AutoCad Editor.WriteMessage method
		/// </summary>
		/// 
		/// <param name="message"> The message that we want to write. </param>
		public void WriteMessage(string message)
		{
			if (activeGraphicsGenerator != null)
                activeGraphicsGenerator.DocumentManager.WriteMessage(message);
		}


	    /// <summary>
	    /// Remove the Display Model from the List of used Display Models (from the <see cref="ActiveApplication"/>'s <see cref="IGraphicsGenerator"/>'s settings)
	    /// </summary>
	    ///
	    /// <param name="displayModelResourceId"> Resource identifier for the display model that needs to be removed
	    ///                                       (from the <see cref="ActiveApplication"/>'s <see cref="IGraphicsGenerator"/>'s settings). </param>
	    public void RemoveFromUsedDisplayModels(string displayModelResourceId)
	    {
            if (activeGraphicsGenerator != null && activeGraphicsGenerator.Settings != null)
	        {
                activeGraphicsGenerator.Settings.RemoveFromUsedDisplayModels(displayModelResourceId);
	        }
	    }

		/// <summary>
		/// Push the Display Model to the List of Last Used Display Models (managed by the <see cref="NonInteractiveGraphicsGenerator"/> in the form of the <see cref="ActiveApplication"/>'s setting <c>_DisplayModelsLastUsedList</c>). 
		/// </summary>
		/// 
		/// <param name="displayModelResourceId"> Resource identifier for the display model that needs to be added
        ///                                       to the list of last used display models managed by the <see cref="ActiveGraphicsGenerator"/>. </param>
		public void PushLastUsedDisplayModel(string displayModelResourceId)
		{
			PushLastUsedDisplayModel(displayModelResourceId, "");
		}

		/// <summary>
		/// Push the Display Model to the List of Last Used Display Models (managed by the <see cref="NonInteractiveGraphicsGenerator"/> in the form of the <see cref="ActiveApplication"/>'s setting <c>_DisplayModelsLastUsedList</c>).
		/// </summary>
		/// 
		/// <param name="displayModelResourceId"> Resource identifier for the display model that needs to be added
        ///                                       to the list of last used display models managed by the <see cref="ActiveGraphicsGenerator"/>. </param>
		/// <param name="displayModelName"> The name of the Display Model. </param>
		public void PushLastUsedDisplayModel(string displayModelResourceId, string displayModelName)
        {
            if (activeGraphicsGenerator != null && activeGraphicsGenerator.Settings != null)
            {
                activeGraphicsGenerator.Settings.PushLastUsedDisplayModel(displayModelResourceId, displayModelName);
            }
        }
		/// <summary>
		/// Import the specified Display Model from the Map and add it to the current <see cref="ActiveGraphicsGenerator"/>
		/// to synchronize it immediately. Displays an information message when the import fails or the imported Display Model is empty.
		/// </summary>
		/// <param name="exampleDisplayModel"> The example Display Model data that should be returned with current data.
		///                                    If its <see cref="IDisplayModel.ResourceId">resource identifier</see> is not <c>null</c>,
		///                                    the Display Model will be taken identified by this resource Id, otherwise it will be fetched by its definition name. </param>
		/// <returns> The updated and imported Display Model from current Map data. </returns>
		/// <exception cref="SyncLayersFailedException"> If an error occurs while synchronizing the newly added layers. </exception>
		[CanBeNull]
		public IDisplayModel ImportAndSynchronizeDisplayModel(IDisplayModel exampleDisplayModel)
		{
		    if (activeGraphicsGenerator == null)
		        return null;

		    IDisplayModel newDisplayModel = null;

			// Clear the CurrentDisplayModel so event handlers initalized in CurrentDisplayModelChanged will
			// get triggered on Import.
			CurrentDisplayModel = null;
            try
            {
                newDisplayModel = activeGraphicsGenerator.ImportAndSynchronize(exampleDisplayModel, false);
            }
            catch(ImportFromMapFailedException e)
            {
                string exceptionText = FormatExceptionText(e);
                ShowInfoMessageBox(string.Format(Resources.ImportOfDisplayModelFailed, exceptionText));
				// On a failed import the previous display model is restored, so the generator is
				// not left with none.
				CurrentDisplayModel = exampleDisplayModel;
                return null;
            }
			
			// If the Maps collection is empty, our server logic will fail to draw the map.  Restore the previous
			// display model so that an error will happen early instead.
			if (newDisplayModel.Maps.Count == 0)
			{
                ShowInfoMessageBox(Resources.EmptyDisplayModelName);
                DetachDisplayModelDocuments(newDisplayModel);
                CurrentDisplayModel = exampleDisplayModel;
				return null;
			}

		    CurrentDisplayModel = newDisplayModel;

		    return newDisplayModel;
		}

		/// <summary>
		/// <para>This is not usually called by the add-in, however, it can be called in order to detach the current Display Model.</para>
		/// <para> (This will use the retained drawing lock on the current drawing.) </para>
		/// </summary>
		/// 
		/// <param name="displayModel"> The display model. </param>
		public bool DetachDisplayModelDocuments(IDisplayModel displayModel)
		{
            return activeGraphicsGenerator != null && activeGraphicsGenerator.DetachDisplayModelDocuments(displayModel);
		}

		/// <summary>
		/// <para>Infrastructure of Autodesk Map is generic, but UI and graphics generation belong together and are not generic. Therefore the add-in can call the function Draw() in order to trigger graphics generation and add graphic primitives to the layers on the registered maps in AutoCAD.</para>
		/// <para>(Current drawing must be locked through a retained drawing lock to be drawn otherwise **Failed to obtain document lock.** error or some exceptions are thrown during the whole map generation process)</para>
		/// </summary>
        /// 
        /// <returns>Returns a list of drawn documents.</returns>
		public ICollection<IDocument> DrawDisplayModel()
        {
            if (activeGraphicsGenerator != null)
            {
                // stopwatch for logging the elapsed time between generation start and finish
                Stopwatch duration = new Stopwatch();
                // The elapsed time covers only the Draw call, not the usage report below.
                duration.Start();

                // generate graphics
                ICollection<IDocument> drawnDocuments = activeGraphicsGenerator.Draw();

                // stop duration watch
                duration.Stop();

                // send waypoint data                                
                IDisplayModel displayModel = activeGraphicsGenerator.DisplayModel;
                int numberOfMaps = displayModel.Maps.Count;
                // This is the total layer count over all maps. For example, two maps with 3 and 4
                // layers give 7.
                int numberOfLayers = displayModel.Maps.Sum(displayModelMap => displayModelMap.Layers.Count);

                string drawingOptionName = Enum.GetName(typeof (DrawingOptionsTypes), activeGraphicsGenerator.Settings.DrawingOptions);
                GenerateGraphicWP.SetWaypoint("Standard", drawingOptionName, numberOfLayers, numberOfMaps, duration.Elapsed.TotalSeconds);

                // Keep simple graphic count using task pane
                if (!generateGraphicCountDictionary.ContainsKey(activeApplication))
                {
                    generateGraphicCountDictionary.Add(activeApplication, 1);
                }
                else
                {
                    generateGraphicCountDictionary[activeApplication] += 1;
                }

                return drawnDocuments;
            }

		    // Without a graphics generator, nothing is drawn or counted, and an empty list is
		    // returned rather than null.
		    return new List<IDocument>();
        }

	    /// <summary>
		/// <para>Infrastructure of Autodesk Map is generic, but UI belongs together and is not generic. Therefore the add-in can call the function AddDocumentsUserData(displayModel) in order to refresh the shortcut menus.</para>
		/// <para>(When a map document is registered to the <see cref="NonInteractiveGraphicsGenerator.DocumentManager"/> of the current drawing, it has to take care for shortcut menus, so these can be build dynamically and the UI service needs up-to-date information.)</para>
		/// <para>(Current drawing must be locked through a retained drawing lock to be able to add user data)</para>
		/// </summary>
		/// 
		/// <param name="displayModel"> The display model. </param>
        /// <param name="alsoUpdateLayerSyncInfo"> If <c>true</c>, layer synchronization information will also be updated (default is <c>false</c>). </param>
		public void AddDocumentsUserData(IDisplayModel displayModel, bool alsoUpdateLayerSyncInfo = false)
		{
			if (activeGraphicsGenerator != null)
            {
                activeGraphicsGenerator.DocumentManager.AddDocumentsUserData(displayModel);

			    if (alsoUpdateLayerSyncInfo)
			    {
                    activeGraphicsGenerator.DocumentManager.UpdateLayerSynchronizationInfo(displayModel);
			    }
            }			
		}

	    /// <summary>
	    /// Gets the current map guide configuration through <see cref="Autodesk.Map.IM.Forms.Application"/> and <see cref="Autodesk.Map.IM.Forms.Application.Connection"/>. Returns <c>null</c> when there is no connection or no workspace.
	    /// </summary>
	    /// 
	    /// <value> The map guide configuration. </value>
		[CanBeNull]
		internal TBWebConfig MapGuideConfig
        {
            get
            {
                // A new configuration object is built on every access. Callers that need it
                // repeatedly should keep the instance.
                if (activeApplication == null || activeApplication.Connection == null || activeApplication.Workspace == null)
                {
                    return null;
                }
                return new TBWebConfig(activeApplication);
            }
        }

        // Handles the BeforePublish event to adjust the current DisplayModel-to-MapDefinition mapping.
        private void PublishInstance_BeforePublish(string path)
        {
	        if (activeGraphicsGenerator == null)
	            return;

            // Defaults to true, so every early return below (no existing mapping, same entry
            // point) still lets the Published handler write the mapping. Only a No answer in the
            // dialog at the end clears it.
            changeMapping = true;

            // The state from any earlier publish is cleared first. If validation below fails,
            // currentMapDMId stays null and the Published handler stops at its null check.
            currentMapDMId = null;
            currentMapDMName = null;
            currentMapDMMapId = null;
            currentMapDMMapName = null;
            currentMapDMMaps.Clear();

            // Get the active map document manager.
            var document = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var gg = activeGraphicsGenerator;
            var manager = gg.DocumentManager as IMapDocumentManager;

            if (manager == null)
            {
                return;
            }

            // Get the associated map document for the manager for the active document.
            var mapDocument = manager.GetAssociatedMapDocument(document);

            if (mapDocument == null)
            {
                // Without a map document for the active drawing there is nothing to map.
                // changeMapping stays true, but currentMapDMId is null, so Published writes
                // nothing.
                TaskDialog.Show(Resources.TaskDialogInstruction_NoDisplayModelForMap,
                    Resources.TaskDialogTitle_NoDisplayModelForMap,
                    TaskDialogButtons.Close, TaskDialogIcons.Default);
                return;
            }

            // Get and validate the display model map; we need this to proceed.
            var displayModelMap = mapDocument.DisplayModelMap;

            // All ids and names are checked here, because they become dictionary keys and stored
            // names below.
            if (displayModelMap == null ||
                string.IsNullOrEmpty(displayModelMap.ResourceId) ||
                displayModelMap.Definition == null ||
                string.IsNullOrEmpty(displayModelMap.Definition.Name) ||
                displayModelMap.DisplayModel == null ||
                string.IsNullOrEmpty(displayModelMap.DisplayModel.ResourceId) ||
                displayModelMap.DisplayModel.Definition == null ||
                string.IsNullOrEmpty(displayModelMap.DisplayModel.Definition.Name))
            {
                TaskDialog.Show(Resources.TaskDialogInstruction_NoDisplayModelForMap,
                    Resources.TaskDialogTitle_NoDisplayModelForMap,
                    TaskDialogButtons.Close, TaskDialogIcons.Default);
                return;
            }

            // Prepare the update to the existing DisplayModel > MapDefinition mapping.
            currentMapDMId = displayModelMap.DisplayModel.ResourceId;
            currentMapDMName = displayModelMap.DisplayModel.Definition.Name;
            currentMapDMMapId = displayModelMap.ResourceId;
            currentMapDMMapName = displayModelMap.Definition.Name;
            currentMapDMMaps.AddRange(displayModelMap.DisplayModel.Maps);

            var displayModelMapping = gg.Settings.DisplayModelMappingToMapDefinition;

            // A display model with no stored mapping is published without asking, and Published
            // then creates a fresh mapping for all its maps.
            if (!displayModelMapping.ContainsKey(currentMapDMId))
            {
                return; // there is no mapping for this DisplayModel, so the user should NOT be asked
            }

            var existingMapMapping = displayModelMapping[currentMapDMId].Value;

            // A missing or empty entry for this map means it was never published, so no
            // reassignment question is needed.
            if (!existingMapMapping.ContainsKey(currentMapDMMapId) ||
                string.IsNullOrEmpty(existingMapMapping[currentMapDMMapId].Value))
            {
                return; // there is no mapping for this DisplayModel/Map, so the user should NOT be asked
            }

            // Get MapDefinition name (entrypoint).
            var mdName = existingMapMapping[currentMapDMMapId].Value;
            var index = mdName.LastIndexOf('/');

            if (index != -1)
            {
                mdName = mdName.Substring(0, index);
            }

            // Check to see if we're publishing over the previous, so we don't notify
            // the user of MapDefinition re-assignment over a self-publish.
            if (string.Equals(path, mdName, StringComparison.InvariantCultureIgnoreCase))
            {
                return; // re-publish to same entrypoint, so the user should NOT be asked
            }

            var result = TaskDialog.Show(
                string.Format(Resources.TaskDialogInstruction_ConfirmReassign, existingMapMapping[currentMapDMMapId].Value),
                Resources.TaskDialogTitle_ConfirmReassign,
                TaskDialogButtons.Yes | TaskDialogButtons.No,
                TaskDialogIcons.Default,
                Resources.TaskDialogDetail_ConfirmReassign,
                false
            );

            // Check the response.
            changeMapping = (result == TaskDialogResult.Yes);
        }

        // Handles the Published event to apply the current DisplayModel-to-MapDefinition mapping.
        private void PublishInstance_Published(string mapResourceId)
        {
            // Stop handling the event if we are not changing the mapping.
            if (!changeMapping)
            {
                return;
            }

            var gg = activeGraphicsGenerator;

            if (gg == null)
                return;

            // Get a reference to the settings.
            ISettings settings = gg.Settings;

            // Get a reference to the display model to map mapping and update it.
            var displayModelMapping = settings.DisplayModelMappingToMapDefinition;

            // This is null when BeforePublish found no valid display model map, so nothing is
            // written.
            if (string.IsNullOrEmpty(currentMapDMId))
                return;

            if (!displayModelMapping.ContainsKey(currentMapDMId))
            {
                // Create a new map definition mapping
                var newMapMap = new Dictionary<string, KeyValuePair<string, string>>();

                foreach (var map in currentMapDMMaps)
                {
                    // Every map of the display model gets an entry keyed by its resource id. Only
                    // the map that was just published gets the new resource id; the others get an
                    // empty string, which BeforePublish treats as "no mapping" and does not ask
                    // about.
                    newMapMap[map.ResourceId] = new KeyValuePair<string, string>(
                        map.Definition.Name,
                        string.Equals(currentMapDMMapId, map.ResourceId) ? mapResourceId : string.Empty
                    );
                }

                displayModelMapping[currentMapDMId] = new KeyValuePair
                    <string, IDictionary<string, KeyValuePair<string, string>>>(
                        currentMapDMName, newMapMap);
            }
            else
            {
                // Update the existing map definition mapping
                var mapMapping = displayModelMapping[currentMapDMId].Value;
                // A map added to the display model after its first publish has no entry yet.
                KeyValuePair<string, string> oldMapMapping;
                mapMapping.TryGetValue(currentMapDMMapId, out oldMapMapping);
                var oldMapResourceId = oldMapMapping.Value;

                // A re-publish to the identical resource id (ignoring case) leaves the settings
                // unchanged and skips the write-back below.
                if (string.Equals(mapResourceId, oldMapResourceId, StringComparison.InvariantCultureIgnoreCase))
                {
                    return; // map is already mapped to the specified resource id
                }

                mapMapping[currentMapDMMapId] = new KeyValuePair<string, string>(currentMapDMMapName, mapResourceId);
            }

            // Set the settings back
            settings.DisplayModelMappingToMapDefinition = displayModelMapping;
         }

		/// <summary>
		/// Gets the active application in the context of the AutoCad add-in (same as <see cref="Autodesk.Map.IM.Forms.Application.Active"/>).
		/// </summary>
		/// 
		/// <value> The active application. </value>
        [CanBeNull]
        public Application ActiveApplication
        {
            get
            {
                return activeApplication;
            }
        }

	    /// <summary>
        /// Gets the current <see cref="IGraphicsGenerator"/> used inside the active topobase application.
	    /// </summary>
	    ///
	    /// <value> The active <see cref="IGraphicsGenerator"/> for the <see cref="ActiveApplication"/>. </value>
        [CanBeNull]
        public IGraphicsGenerator ActiveGraphicsGenerator
        {
            get
            {
                return activeGraphicsGenerator;
            }
        }

	    /// <summary>
		/// <para>Gets the list of last used display models from the <see cref="ActiveGraphicsGenerator"/>.</para>
		/// </summary>
		/// <value> List of last used display models (<c>null</c> if none are available). </value>
        public IList<string> LastUsedDisplayModels
        {
            get
            {
                return activeGraphicsGenerator != null && activeGraphicsGenerator.Settings != null
                    ? activeGraphicsGenerator.Settings.LastUsedDisplayModels
                    : null;
            }
        }

		/// <summary>
		/// <para>Gets the dictionary of last used display models from the <see cref="ActiveGraphicsGenerator"/>.</para>
		/// </summary>
		/// <value> Dictionary with keys of (Display Model Resource Id, Display Model Name) of last used display models (<c>null</c> if none are available). </value>
        public IDictionary<string, string> LastUsedDisplayModelsDictionary
        {
            get
            {
                return activeGraphicsGenerator != null && activeGraphicsGenerator.Settings != null
                    ? activeGraphicsGenerator.Settings.LastUsedDisplayModelDictionary
                    : null;
            }
        }

		/// <summary>
		/// <para>Get/Set the <see cref="IDisplayModel"/> of the <see cref="ActiveGraphicsGenerator"/>.</para>
		/// <para>(Current drawing must be locked through a retained drawing lock to edit)</para>
		/// </summary>
		/// <value> The current display model (<c>null</c> if none is selected). </value>
        public IDisplayModel CurrentDisplayModel
        {
            get
            {
                return activeGraphicsGenerator != null ? activeGraphicsGenerator.DisplayModel : null;
            }
            set
            {
                // The setter only assigns when the reference differs. Assigning the same instance
                // again raises nothing, which is why the import clears it first.
                if (activeGraphicsGenerator != null && activeGraphicsGenerator.DisplayModel != value)
                {
					activeGraphicsGenerator.DisplayModel = value;
                }
            }
        }

	    /// <summary>
	    /// Gets the current display model resource identifier from the <see cref="ActiveGraphicsGenerator"/>.
	    /// </summary>
	    ///
	    /// <value> The current display model resource identifier. </value>
        public string CurrentDisplayModelResourceId
        {
            get
            {
                return activeGraphicsGenerator != null && activeGraphicsGenerator.DisplayModel != null
                    ? activeGraphicsGenerator.DisplayModel.ResourceId
                    : null;
            }
        }

		/// <summary>
        /// Gets the previous display model from the <see cref="ActiveGraphicsGenerator"/>. This is useful for classes that needs to listen to the "display model changed" event.
		/// </summary>
		/// <value> The previous display model. </value>
        public IDisplayModel PreviousDisplayModel
        {
            get
            {
                return activeGraphicsGenerator != null ? activeGraphicsGenerator.PreviousDisplayModel : null;
            }
        }

		/// <summary>
		/// <para>Gets the repository of display models from the <see cref="ActiveGraphicsGenerator"/>.</para>
		/// </summary>
		/// <value> The display model repository. </value>
        public IDisplayModelRepository DisplayModelRepository
        {
            get
            {
                return activeGraphicsGenerator != null ? activeGraphicsGenerator.DisplayModelRepository : null;
            }
        }

	    /// <summary>
        /// Gets the path to the directory that stores the display models from the <see cref="ActiveGraphicsGenerator"/>.
	    /// </summary>
	    ///
	    /// <value> The full pathname to the repository directory. </value>
        public string RepositoryPath
        {
            get
            {
                // This goes through the property twice, so it relies on the repository staying the
                // same between the check and the use.
                return DisplayModelRepository != null ? DisplayModelRepository.RepositoryDirectory.FullName : null;
            }
        }

	    /// <summary>
        /// Gets the current workspace through the active topobase application.
	    /// </summary>
	    ///
	    /// <value> Current workspace. </value>
        [CanBeNull]
        public Workspace CurrentWorkspace
        {
            get
            {
                return activeApplication != null ? activeApplication.Workspace : null;
            }
        }	    

        /// <summary>
        /// Gets or sets a value indicating whether to show the Generate graphics window progress bar in AutoCAD (through <see cref="ActiveGraphicsGenerator"/>s <see cref="IGraphicsGenerator.ShowProgressBar"/> property).
        /// </summary>
        /// 
        /// <value> <c>true</c> if it shows the progress bar; otherwise, <c>false</c>. </value>
        public bool ShowProgressBar
        {
            get
            {
                return activeGraphicsGenerator != null && activeGraphicsGenerator.ShowProgressBar;
            }
            set
            {
                if (activeGraphicsGenerator != null)
                {
                    activeGraphicsGenerator.ShowProgressBar = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to create only Layers and not represent graphics on map (this value is passed on down to the <see cref="ActiveGraphicsGenerator"/>), <c>false</c> otherwise.
        /// </summary>
        public bool AutoLoadLayersOnly
        {
            get
            {
                return activeGraphicsGenerator != null && activeGraphicsGenerator.AutoLoadLayersOnly;
            }
            set
            {
                if (activeGraphicsGenerator != null)
                {
                    activeGraphicsGenerator.AutoLoadLayersOnly = value;
                }
            }
        }
        /// <summary>
        /// Gets or sets the selected display model <see cref="IDisplayModel.ResourceId">resource identifier</see>.
        /// </summary>
        /// 
        /// <value> The selected display model resource identifier. </value>
		public string SelectedDisplayModelResourceId
		{
			get
			{
				return selectedDisplayModelResourceId;
			}
			set
			{
				selectedDisplayModelResourceId = value;
			}
		}

        /// <summary>Returns <c>true</c> if the current display model has been changed in the management dialog since the last save, <c>false</c> otherwise. Default: <c>false</c>. </summary>
        public bool DisplayModelWasModifiedInDisplayManager { get; set; }

	    /// <summary>Returns <c>true</c> if the current display model is unsaved, <c>false</c> otherwise. Default: <c>false</c>. </summary>
		public bool DisplayModelIsUnsaved { get; set; }

	    /// <summary>
        /// Gets the number of managed documents for the <see cref="ActiveGraphicsGenerator"/> (see <see cref="IDocumentManager.Documents"/>).
	    /// </summary>
	    ///
	    /// <value> The number of managed documents (maps) that the current document manager holds. </value>
        public int NumberOfManagedDocuments
        {
            get
            {
                // This is 0 when no graphics generator is attached, the same as for a generator
                // with no documents.
                return activeGraphicsGenerator != null ? activeGraphicsGenerator.NumberOfManagedDocuments : 0;
            }
        }

	    /// <summary>
        /// Gets a value indicating whether this <see cref="ActiveGraphicsGenerator"/> can import (this value is passed on down to the <see cref="ActiveGraphicsGenerator"/>s <see cref="IGraphicsGenerator.CanImport"/> property).
	    /// </summary>
	    ///
	    /// <value> <c>true</c> if it can import; otherwise, <c>false</c>. </value>
        public bool CanImport
        {
            get
            {
                return activeGraphicsGenerator != null && activeGraphicsGenerator.CanImport;
            }
        }

		/// <summary>
		/// Checks a property of AutoCAD stating if it is working.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is busy  otherwise, <c>false</c>.
		/// </value>
		public bool IsBusy
		{
			get
			{
				return !Autodesk.AutoCAD.ApplicationServices.Application.IsQuiescent;
			}
		}

        /// <summary>
        /// Gets or sets the flag indicating whether the layer modification events <see cref="IGraphicsGenerator.Generated"/>, <see cref="IGraphicsGenerator.FeaturesHighlighted"/>, <see cref="IGraphicsGenerator.FeaturesRegenerated"/>, <see cref="IGraphicsGenerator.FeaturesUnHighlighted"/>
        /// <see cref="IGraphicsGenerator.JobChanged"/> should be ignored (so no actions are triggered on topobase application).
        /// </summary>
        public bool IgnoreGraphicsGeneratorLayerModificationEvents
        {
            get
            {
                return ignoreGraphicsGeneratorLayerModificationEvents;
            }
	        set
	        {
	            ignoreGraphicsGeneratorLayerModificationEvents = value;
	        }
        }

	    private void FireStateChanged(StateChangeEvent id, object innerSender, EventArgs innerEventArgs)
	    {
	        // Listeners receive this service as sender; the original sender and args are wrapped
	        // so they can tell which underlying event fired.
	        if (StateChanged != null)
	            StateChanged(this, new UiStateChangeEventArgs(id, innerSender, innerEventArgs));
	    }

	    /// <summary>
	    /// This is an explicit interface implementation, so callers must cast to IDisposable. It
	    /// detaches only the application and generator handlers, not the static events subscribed
	    /// in the constructor.
	    /// </summary>
	    void IDisposable.Dispose()
	    {
	        UnregisterFromActiveInstances();
	    }

	    /// <summary>
	    /// Checks whether messages should be written to the command line instead of being shown in dialogs.
	    /// </summary>
		internal static bool UseCommandLine()
		{
			var cmdDia = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CMDDIA");
			var fileDia = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("FILEDIA");

			var cmdActIntObj = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CMDACTIVE");
			int cmdActInt;
			bool cmdScriptRunning = false;
			if (cmdActIntObj != null && int.TryParse(cmdActIntObj.ToString(), out cmdActInt))
			{
				// As the existing comment says, this treats a running script or DIESEL macro like
				// a command-line session, even when the dialog variables are set.
				cmdScriptRunning = ((cmdActInt & 36) > 0);  //we are running a script or DIESEL macro if (CMDACTIVE & 36) > 0
			}

			// CMDDIA is 1 when 3D Map 2013's File > Command Line... is chosen or when user calls "_.-PUBLISH" (i.e. CommandFlags.Session)
			// FILEDIA is 1 when an AutoCAD command is called directly or the AutoCAD command line is shown via Tools > Command Line
			// normally both FILEDIA and CMDDIA are 0 when 3D Map 2013 is used (i.e. user uses the "Run" button in the task pane, CTRL+7 or Topobase ribbon items etc...)
            return ((cmdDia != null && cmdDia.ToString() == "0" && fileDia != null && fileDia.ToString() == "0") || cmdScriptRunning);
		}
    }
}
