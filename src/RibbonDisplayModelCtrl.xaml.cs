/*
 * Provides the ribbon control and AutoCAD commands that create, edit, open, save and draw display
 * models, and keeps a combo box of last-used display models in step with them. Each command first
 * checks the active application and the command permission through
 * CheckCommandPermissionAndWriteMessage, then works through the shared
 * RibbonDisplayModelUIService. That service holds the workspace, the current and selected display
 * model and the DisplayModelIsUnsaved and DisplayModelWasModifiedInDisplayManager flags that the
 * methods read and reset. Combo box events and UI state-change events rebuild or reselect entries,
 * and picking an entry loads the model through ForceReloadDisplayModel. Graphic generation chooses
 * between a default model and keeping or discarding display-manager edits, stores each map's
 * current viewport, then draws. Known exception types become message boxes, and anything else goes
 * to the module exception handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Gis.Map.Project;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Display.DisplayModelManagement.Schema;
using Autodesk.Map.IM.Display.GraphicsGeneration;
using Autodesk.Map.IM.Display.GUI;
using Autodesk.Map.IM.Display.GUI.ForWebShow;
using Autodesk.Map.IM.Display.ResourceManager;
using Autodesk.Map.IM.Display.Settings;
using Autodesk.Map.IM.Graphic;
using Autodesk.Map.IM.RibbonItems.OpenDisplayModel;
using Autodesk.Map.IM.RibbonItems.SaveDisplayModel;
using Autodesk.Map.IM.Tools.Extensions;
using Autodesk.Windows;
using JetBrains.Annotations;
using Microsoft.Win32;
using SettingsConstants = Autodesk.Map.IM.Display.Settings.Constants;
using ProgressIndicator = Autodesk.Gis.Map.UI.ProgressIndicator;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using DialogResult = System.Windows.Forms.DialogResult;
using ComboBox = System.Windows.Controls.ComboBox;
using Application = Autodesk.Map.IM.Forms.Application;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.Map.IM.RibbonItems
{
  using Exception = System.Exception;

  /// <summary>
  /// Interaction logic for RibbonDisplayModelCtrl.xaml
  /// </summary>
  public partial class RibbonDisplayModelCtrl
  {
    /// <summary>
    /// Custom task dialog button id returned when the user picks the command link in
    /// ShowNoMapGuideWarning. HandleProviderSpecificDisplayModel also compares a dialog result
    /// against this value.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1025:ReplaceRepetitiveArgumentsWithParamsArray", Justification = "Currently we don't want to change this.")]
    private const int BUTTON_ID_FOR_NO_MAPGUIDE_WARNING = 1001;
    /// <summary>
    /// Results of ShowKeepLayerSettingsWarning. The command-line path maps its keywords onto these
    /// same ids, so the switch in OnGenerateGraphicCommand handles both paths alike.
    /// </summary>
    private const int BUTTON_ID_FOR_KEEP_LAYER_SETTINGS = 2001;
    private const int BUTTON_ID_FOR_DISCARD_LAYER_SETTINGS = 2002;
    /// <summary>
    /// Keywords offered at the command-line prompt. KEEP is matched case-insensitively, and any
    /// other accepted keyword is treated as discard.
    /// </summary>
    private const string KEYWORD_KEEP = "KEEP";
    private const string KEYWORD_DISCARD = "DISCARD";
    /// <summary>
    /// Button ids of ShowCommandInProgressWarning. The ribbon click handlers carry on only when
    /// STOP is returned.
    /// </summary>
    private const int BUTTON_ID_FOR_DONT_STOP_RUNNING_COMMAND = 3001;
    private const int BUTTON_ID_FOR_STOP_RUNNING_COMMAND = 3002;

    /// <summary>
    /// Shared singleton that carries all display model state these handlers read and change.
    /// </summary>
    private readonly RibbonDisplayModelUIService m_uiServices;
    private readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(RibbonDisplayModelCtrl));

    public RibbonDisplayModelCtrl()
    {
      InitializeComponent();

      m_uiServices = RibbonDisplayModelUIService.Instance();
      // Tags act as sort keys, because ComboBoxSetSortDescription sorts items ascending by Tag.
      // These entries stay after the display model items, whose tags are two-digit strings from
      // "00" upward, as long as those tags stay below "97".
      MenuSeparator.Tag = "97";
      OpenLocationMenuItem.Tag = "98";
      OpenDefaultMenuItem.Tag = "99";
    }

    #region Commands
    /// <summary>
    /// CommandFlags.Session runs the command in the application context rather than in a single
    /// document, and NoUndoMarker keeps it out of the undo history. All commands below use the same
    /// flags.
    /// </summary>
    [CommandMethod("TBCOMMANDS", "TBDMCREATE", "TBDMCREATE_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnCreateNewDisplayModelCommand()
    {
      var application = Application.Active;
      // The permission check runs before the try block, so a failing service lookup there is not
      // routed to the module exception handler.
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBDMCREATE")) return;

      try
      {
        // Without an open workspace the command returns without any message.
        if (m_uiServices.CurrentWorkspace == null) return;
        var settings = application.Services.GetService<ISettings>();
        if (settings == null)
          throw new InvalidOperationException("ISettings service must be registered.");
        // Builds a fresh model from the registered settings and opens the properties dialog in New
        // mode. Nothing is stored in the UI service here.
        IDisplayModel defaultDisplayModel = DisplayModelFactory.Create(settings);
        ShowDisplayModelManagementDialog(application, defaultDisplayModel,EnhancedDisplayModelDialogMode.New);
      }
      catch (Exception ex)
      {
        ModuleExceptionHandler.HandleExceptionAsync(ex);
      }
    }

    [CommandMethod("TBCOMMANDS", "TBDMEDIT", "TBDMEDIT_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnEditDisplayModelCommand()
    {
      var application = Application.Active;
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBDMEDIT")) return;

      try
      {
        if (m_uiServices.CurrentWorkspace == null) return;
        // Editing works on the live current model itself, not on a copy, unlike Save As below.
        var displayModel = m_uiServices.CurrentDisplayModel;
        if (displayModel == null)
        {
          m_uiServices.ShowInfoMessageBox(Properties.Resources.NoDisplayModelLoaded);
          return;
        }

        ShowDisplayModelManagementDialog(application, displayModel, EnhancedDisplayModelDialogMode.Edit);
      }
      catch (Exception ex)
      {
        ModuleExceptionHandler.HandleExceptionAsync(ex);
      }
    }

    [CommandMethod("TBCOMMANDS", "TBDMSAVE", "TBDMSAVE_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnSaveCommand()
    {
      var application = Application.Active;
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBDMSAVE")) return;

      try
      {
        if (m_uiServices.CurrentWorkspace == null) return;

        // Picks the UI or command-line variant of the save command. It returns null only in
        // command-line mode when no document is active.
        SaveDisplayModelCommand saveDMCommand = GetSaveDisplayModelCommand(m_uiServices.CurrentDisplayModel);
        if (saveDMCommand == null) return;
        // Both checks run before the model is synchronized, so a refused save does no import work.
        if (!saveDMCommand.CheckOldDmExist()) return;
        if (!saveDMCommand.CanWriteDisplayModel()) return;

        // Synchronizes the current model with the drawn state and saves the result rather than the
        // current model. A null result is only logged and the save is dropped.
        IDisplayModel syncedDM = m_uiServices.ImportAndSynchronizeDisplayModel(m_uiServices.CurrentDisplayModel);
        if (syncedDM == null)
        {
          logger.Warn("ImportAndSynchronizeDisplayModel failed! Old display model name '" + m_uiServices.CurrentDisplayModel.ResourceId + "'");
          return;
        }
        saveDMCommand.SaveDisplayModel(syncedDM);
      }
      catch (DisplayModelException ex)
      {
        // FormatExceptionText delegates to the UI service, which produces the text shown after the
        // fixed prefix.
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format("Save Display Model failed. {0}", message));
      }
      catch (Exception ex)
      {
        ModuleExceptionHandler.HandleExceptionAsync(ex);
      }
    }

    [CommandMethod("TBCOMMANDS", "TBDMSAVEAS", "TBDMSAVEAS_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnSaveAsCommand()
    {
      var application = Application.Active;
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBDMSAVEAS")) return;

      try
      {
        if (m_uiServices.CurrentWorkspace == null) return;

        // The original model is kept so the dialog gets both the cloned copy to edit and the model
        // it came from.
        IDisplayModel oldDisplayModel = m_uiServices.CurrentDisplayModel;
        IDisplayModel syncedDM = m_uiServices.ImportAndSynchronizeDisplayModel(oldDisplayModel);
        // A failed synchronization ends Save As without any message.
        if (syncedDM == null) return;

        ShowDisplayModelManagementDialog(application, (IDisplayModel)syncedDM.Clone(), oldDisplayModel, EnhancedDisplayModelDialogMode.Clone);
      }
      catch (DisplayModelException ex)
      {
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format("Save Display Model as failed. {0}", message));
      }
      catch (Exception ex)
      {
        ModuleExceptionHandler.HandleExceptionAsync(ex);
      }
    }

    [CommandMethod("TBCOMMANDS", "TBDMMAPPING", "TBDMMAPPING_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnMappingCommand()
    {
      var application = Application.Active;
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBDMMAPPING")) return;

      try
      {
        // A null MapGuide configuration is treated as not being logged in, while a configuration
        // whose site test fails offers to open the administrator command.
        var config = m_uiServices.MapGuideConfig;
        if (config == null)
        {
          ShowTopobaseLoginWarning();
        }
        else
        {
          if (!config.TestCurrentSiteInfo())
          {
            ShowNoMapGuideWarning(application);
            return;
          }

          // Only MapDefinition resources are listed. An empty list stops the command with a
          // warning.
          var mapNameList = config.GetResourceList("MapDefinition", true).ToList();
          if (mapNameList.Count == 0)
          {
            ShowNoMapDefinitionWarning();
            return;
          }

          // The dialog is created with the found map names, and no reference to it is kept here.
          new ConfigDialog(application, mapNameList);
        }
      }
      catch (Exception ex)
      {
        ModuleExceptionHandler.HandleExceptionAsync(ex);
      }
    }

    [CommandMethod("TBCOMMANDS", "TBDMOPEN", "TBDMOPEN_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnOpenCommand()
    {
      var application = Application.Active;
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBDMOPEN")) return;

      try
      {
        // Opening also needs a repository path, because the chosen file is turned into a resource
        // id relative to that path.
        if (m_uiServices.CurrentWorkspace == null || m_uiServices.RepositoryPath == null) return;

        IOpenDisplayModelCommand openDMCommand = GetOpenDisplayModelCommand();
        if (openDMCommand == null)
          return;

        // The command ends quietly if the user cancels the file choice.
        if (!openDMCommand.AskForDisplayModelFile()) return;
        string resourceId = ResourceService.GetResourceIdForDisplayModelFileName(openDMCommand.FullPathName, m_uiServices.RepositoryPath);
        // Adds or moves the entry to the top of the combo box and the last-used list, and selects
        // it. The success message then reads the resource id from the service's current model.
        UpdateComboBox(resourceId, openDMCommand.FileName);
        AcadApplication.DocumentManager.MdiActiveDocument.Editor.WriteMessage(String.Format(Properties.Resources.OpenDMCommand_Succeeded, m_uiServices.CurrentDisplayModel.ResourceId));
      }
      catch (RMFileNotReadableException ex)
      {
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format(Properties.Resources.DisplayModelCouldNotBeLoaded, message));
      }
      catch (Exception ex)
      {
        ModuleExceptionHandler.HandleExceptionAsync(ex);
      }
    }

    [CommandMethod("TBCOMMANDS", "TBDMOPENDEFAULT", "TBDMOPENDEFAULT_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnOpenDefaultCommand()
    {
      var application = Application.Active;
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBDMOPENDEFAULT")) return;

      try
      {
        if (m_uiServices.CurrentWorkspace == null) return;
        // Clearing the current model makes OnGenerateGraphicCommand take its first branch and ask
        // the user via DialogDefaultDisplayModel.
        m_uiServices.CurrentDisplayModel = null;
        // The called command repeats the application and permission checks under its own name,
        // TBGENERATEGRAPHIC.
        OnGenerateGraphicCommand();
      }
      catch (Exception ex)
      {
        ModuleExceptionHandler.HandleExceptionAsync(ex);
      }
    }

    [CommandMethod("TBCOMMANDS", "TBGENERATEGRAPHIC", "TBGENERATEGRAPHIC_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnGenerateGraphicCommand()
    {
      var application = Application.Active;
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBGENERATEGRAPHIC")) return;

      // Unlike the other commands, a missing workspace is reported to the user here.
      if (m_uiServices.CurrentWorkspace == null)
      {
        m_uiServices.ShowMessageBox(Properties.Resources.noWorkspaceOpen, Properties.Resources.titleInformation);
        return;
      }

      try
      {
        /* No Display Model selected in Combo Box */
        if (m_uiServices.CurrentDisplayModelResourceId != null &&
          m_uiServices.SelectedDisplayModelResourceId == null &&
          !m_uiServices.DisplayModelWasModifiedInDisplayManager &&
          !m_uiServices.DisplayModelIsUnsaved)
          m_uiServices.CurrentDisplayModel = null;

        // A model that has no layers is dropped, so it is treated like no model and leads to the
        // default dialog.
        if (m_uiServices.CurrentDisplayModel != null &&
          m_uiServices.CurrentDisplayModel.ContainsAnyLayers == false)
          m_uiServices.CurrentDisplayModel = null;


        // Asks for a default model when there is none, or when the model has no resource id and is
        // neither unsaved nor internal.
        if (m_uiServices.CurrentDisplayModel == null ||
            (m_uiServices.CurrentDisplayModelResourceId == null && !m_uiServices.DisplayModelIsUnsaved && !m_uiServices.CurrentDisplayModel.IsInternal))
        {
          /* Let the user decide what to do */
          DialogDefaultDisplayModel.Result dialogResult = DialogDefaultDisplayModel.Show(m_uiServices.CurrentWorkspace);
          /* User pressed 'Cancel' */
          if (dialogResult == DialogDefaultDisplayModel.Result.Cancel) return;

          /* User pressed 'Ok' to import the current layer settings */
          if (dialogResult == DialogDefaultDisplayModel.Result.Ok)
          {
            // The settings service is required to build the default model, and its absence is
            // thrown to the generic handler.
            var settings = application.Services.GetService<ISettings>();
            if (settings == null)
              throw new InvalidOperationException("ISettings service must be registered.");

            /* Replace current display model with a display model created with the settings of the repository template display model */
            m_uiServices.CurrentDisplayModel = DefaultDisplayModelCreator.Create(settings, m_uiServices.CurrentWorkspace, true);
          }
        }
        /* Keep display model */
        else
        {
          /* The display model was modified in the display manager */
          if (m_uiServices.DisplayModelWasModifiedInDisplayManager)
          {
            // Discard is the default. The user is asked only when managed documents exist and
            // import is possible.
            int buttonId = BUTTON_ID_FOR_DISCARD_LAYER_SETTINGS;
            if (m_uiServices.NumberOfManagedDocuments > 0 && m_uiServices.CanImport)
            { buttonId = ShowKeepLayerSettingsWarning(); }

            switch (buttonId)
            {
                /* Keep */
              case BUTTON_ID_FOR_KEEP_LAYER_SETTINGS:
                // Holds the drawn model so it can be restored if the import throws, or reloaded
                // from its resource if nothing was imported.
                IDisplayModel drawnDisplayModel = m_uiServices.CurrentDisplayModel; //drawn before entering keep option
                try
                {
                  m_uiServices.DisplayModelIsUnsaved = true; // prevent that new DM is deleted after redraw. a new dm is imported in the import and sync method
                  m_uiServices.CurrentDisplayModel = null;
                  // Builds a new model from what is drawn. The current model is cleared first, so
                  // the service does not still point at the old one during the import.
                  IDisplayModel newDM = m_uiServices.ImportAndSynchronizeDisplayModel(drawnDisplayModel);
                  // A null result or one with no maps counts as nothing imported. Any documents
                  // attached to an empty result are detached, and the saved version of the drawn
                  // model is reloaded when it has a resource id.
                  if (newDM == null || newDM.Maps.Count == 0)
                  {
                    m_uiServices.ShowInfoMessageBox(Properties.Resources.NothingCouldBeImported);
                    if (newDM != null)
                    {
                      m_uiServices.DetachDisplayModelDocuments(newDM);
                    }
                    if (drawnDisplayModel != null && drawnDisplayModel.ResourceId != null)
                    {
                      ForceReloadDisplayModel(drawnDisplayModel.ResourceId);
                    }
                  }
                  else
                  {
                    // On success the imported model becomes current and document user data is
                    // written for it.
                    m_uiServices.CurrentDisplayModel = newDM;
                    m_uiServices.AddDocumentsUserData(newDM, true);
                  }
                }
                catch (ImportFromMapFailedException ex)
                {
                  // On an import failure the drawn model is put back and the method returns
                  // without drawing.
                  string message = FormatExceptionText(ex);
                  m_uiServices.ShowInfoMessageBox(String.Format(Properties.Resources.ImportOfDisplayModelFailed, message));
                  m_uiServices.CurrentDisplayModel = drawnDisplayModel;
                  return;
                }
                break;
                /* Discard */
              case BUTTON_ID_FOR_DISCARD_LAYER_SETTINGS:
                // Discarding reloads the saved resource, which also resets both modification flags
                // in ForceReloadDisplayModel. A model without a resource id is drawn as it is.
                if (m_uiServices.CurrentDisplayModel != null && m_uiServices.CurrentDisplayModel.ResourceId != null)
                {
                  ForceReloadDisplayModel(m_uiServices.CurrentDisplayModel.ResourceId);
                }
                break;
                /* Cancel*/
              default:
                // Cancel, including the 0 returned by a cancelled command-line prompt, stops
                // without drawing.
                return;
            }
          }

          // Without an active graphics generator, nothing is drawn on this branch.
          if (m_uiServices.ActiveGraphicsGenerator == null) 
            return;

          // Documents already showing the current model. This is an empty list when there is no
          // model, so the per-document viewport loop does nothing.
          IList<IDocument> linkedDocuments
            = (m_uiServices.CurrentDisplayModel != null) ? m_uiServices.ActiveGraphicsGenerator.DocumentManager.GetAssociatedDocuments(m_uiServices.CurrentDisplayModel) : new List<IDocument>();

          /* Replace the global display model parameters with the local variables if necessary */
          Document doc = AcadApplication.DocumentManager.MdiActiveDocument;
          // Leisure mode means the active document already shows the current or previous model.
          // That is detected by matching the name stored in the document's UserData under
          // "DisplayModelName" against the model definition names.
          bool isLeisureMode = false;
          string drawnDisplayModelName = "";
          if (doc.UserData.ContainsKey("DisplayModelName"))
            drawnDisplayModelName = (string)doc.UserData["DisplayModelName"];
          if ((m_uiServices.CurrentDisplayModel != null && m_uiServices.CurrentDisplayModel.Definition.Name.Equals(drawnDisplayModelName)) ||
            (m_uiServices.PreviousDisplayModel != null && m_uiServices.PreviousDisplayModel.Definition.Name.Equals(drawnDisplayModelName)))
          {
            isLeisureMode = true;
          }

          #region disable isleisuremode for different datums
          // If any map's coordinate system differs from the active project's projection, leisure
          // mode is turned off, so each map's viewport comes from its own document instead of the
          // shared active view.
          Autodesk.Gis.Map.MapApplication mapApplication = Autodesk.Gis.Map.HostMapApplicationServices.Application;
          ProjectModel activeProject = mapApplication.ActiveProject;
          if (m_uiServices.CurrentDisplayModel != null && null != activeProject)
          {
            foreach (IDisplayModelMap dmm in m_uiServices.CurrentDisplayModel.Maps)
            {
              if (dmm.Definition.CoordinateSystem != activeProject.Projection)
              { isLeisureMode = false; break; }
            }
          }
          #endregion

          #region Save current view position
          if (m_uiServices.CurrentDisplayModel != null)
          {
            if (isLeisureMode)
            {
              // In leisure mode the active document's current view is used for every map of the
              // model.
              using (ViewTableRecord currentViewToClone = doc.Editor.GetCurrentView())
              {
                foreach (IDisplayModelMap dm in m_uiServices.CurrentDisplayModel.Maps)
                {
                  View view = SetViewport(dm, currentViewToClone);

                  // Converts the view centre and size to a box. For example, centre (100, 50),
                  // width 40 and height 20 give MinX 80, MaxX 120, MinY 40 and MaxY 60.
                  Box2DType viewPortBox = new Box2DType();
                  viewPortBox.MaxX = view.centerPoint.X + view.width / 2;
                  viewPortBox.MinX = view.centerPoint.X - view.width / 2;
                  viewPortBox.MaxY = view.centerPoint.Y + view.height / 2;
                  viewPortBox.MinY = view.centerPoint.Y - view.height / 2;

                  dm.Definition.LastViewport = viewPortBox;
                }
              }
            }
            else
            {
              Document currentDoc = AcadApplication.DocumentManager.MdiActiveDocument;
              // Each linked document is activated so its own editor view can be read. A document
              // that fails to activate keeps its previous LastViewport.
              foreach (IDocument manDoc in linkedDocuments)
              {
                if (manDoc.Activate())
                {
                  using (ViewTableRecord currentViewToClone = ((IMapDocument) manDoc).AutoCadDocument.Editor.GetCurrentView())
                  {
                    View view = SetViewport(manDoc.DisplayModelMap, currentViewToClone);

                    Box2DType viewPortBox = new Box2DType();

                    viewPortBox.MaxX = view.centerPoint.X + view.width / 2;
                    viewPortBox.MinX = view.centerPoint.X - view.width / 2;
                    viewPortBox.MaxY = view.centerPoint.Y + view.height / 2;
                    viewPortBox.MinY = view.centerPoint.Y - view.height / 2;

                    manDoc.DisplayModelMap.Definition.LastViewport = viewPortBox;
                  }
                }
              }
              // Activating linked documents changes the active document, so the one active before
              // the loop is restored.
              if (currentDoc != AcadApplication.DocumentManager.MdiActiveDocument)
              { AcadApplication.DocumentManager.MdiActiveDocument = currentDoc; }
            }
          }
          #endregion
        }

        // The progress bar is forced on during drawing. The finally block restores the caller's
        // setting even when drawing throws.
        bool bShowProgressBar = m_uiServices.ShowProgressBar;
        m_uiServices.ShowProgressBar = true; // should always be shown
        try
        {
          m_uiServices.DrawDisplayModel();
          // Cleared only after a successful draw, so a failed draw leaves display-manager edits
          // flagged for the next run.
          m_uiServices.DisplayModelWasModifiedInDisplayManager = false;
        }
        finally
        {
          m_uiServices.ShowProgressBar = bShowProgressBar; // Reset back to original value
        }
      }
      catch (IsBlockedException)
      {
        // A blocked AutoCAD gets its own message. Each listed exception type adds its own text,
        // and anything not matched goes to the asynchronous module handler.
        m_uiServices.ShowExceptionMessageBox(Properties.Resources.AutoCADBusyTerminateFirst);
      }
      catch (DrawingInMapFailedException ex)
      {
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format(Properties.Resources.DrawingOfDisplayModelFailed, message));
      }
      catch (GraphicsGenerationException ex)
      {
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format(Properties.Resources.GraphicsGenerationFailed, message));
      }
      catch (Display.DisplayModelManagement.ResourceDoesNotExistException ex)
      {
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format(Properties.Resources.DisplayModelCouldNotBeLoaded, message));
      }
      catch (RMFileNotReadableException ex)
      {
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format(Properties.Resources.DisplayModelCouldNotBeLoaded, message));
      }
      catch (DisplayModelException ex)
      {
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format("Graphics Generation failed due to an unknown Display Model error. {0}", message));
      }
      catch (SEHException ex)
      {
        string message = FormatExceptionText(ex);
        m_uiServices.ShowExceptionMessageBox(String.Format(Properties.Resources.GraphicsGenerationFailedUnknown, message));
      }
      catch (Exception ex)
      {
        ModuleExceptionHandler.HandleExceptionAsync(ex);
      }
    }

    [CommandMethod("TBCOMMANDS", "TBGENERATEGRAPHICTIMING", "TBGENERATEGRAPHICTIMING_COMMAND_LOCAL", CommandFlags.Session | CommandFlags.NoUndoMarker)]
    public void OnGenerateGraphicTimingCommand()
    {
      var application = Application.Active;
      if (application == null || !CheckCommandPermissionAndWriteMessage(application, "TBGENERATEGRAPHICTIMING")) return;

      // Toggles the timing setting of the active graphics generator, and does nothing when there
      // is no generator.
      if (m_uiServices.ActiveGraphicsGenerator == null) return;
      ISettings settings = m_uiServices.ActiveGraphicsGenerator.Settings;

      if (settings.Timing)
      {
        settings.WriteTiming(false);
      }
      else
      {
        settings.WriteTiming(true);
      }
    }
    #endregion

    #region ComboBox events
    private void OnOpenClicked(object sender, RoutedEventArgs e)
    {
      // Closes the drop-down first, so it does not stay open behind the dialogs or the started
      // command.
      cmbDM.IsDropDownOpen = false;

      // While the service reports busy, the user must choose to stop the running command. Any
      // other choice, including closing the dialog, aborts.
      if (m_uiServices.IsBusy)
      {
        int buttonId = ShowCommandInProgressWarning();
        if (buttonId != BUTTON_ID_FOR_STOP_RUNNING_COMMAND)
        { return; }
      }

      // In command-line (scripting) mode the open command is not sent. A warning about scripting
      // is shown instead.
      if (RibbonDisplayModelUIService.UseCommandLine())
      {
        ShowDmOpenScriptWarning();
      }
      else
      {
        // Sends two characters of code 3, then the underscore-prefixed global command name and a
        // newline, to AutoCAD's command line. The underscore form uses the non-localized command
        // name.
        string cmd = String.Format("{0}{1}_{2}\n", Convert.ToChar(3), Convert.ToChar(3), "TBDMOPEN");
        Autodesk.AutoCAD.Internal.Utils.Do_Cmd(cmd, false, true, false, false);
      }
    }

    private void OnOpenDefaultClicked(object sender, RoutedEventArgs args)
    {
      cmbDM.IsDropDownOpen = false;

      if (m_uiServices.IsBusy)
      {
        int buttonId = ShowCommandInProgressWarning();
        if (buttonId != BUTTON_ID_FOR_STOP_RUNNING_COMMAND)
        { return; }
      }

      // Same as OnOpenClicked, but without the scripting check, because opening the default model
      // needs no file dialog.
      string cmd = String.Format("{0}{1}_{2}\n", Convert.ToChar(3), Convert.ToChar(3), "TBDMOPENDEFAULT");
      Autodesk.AutoCAD.Internal.Utils.Do_Cmd(cmd, false, true, false, false);
    }

    private void OnComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      try
      {
        // No workspace, or a change that adds no item, resets the selection to nothing.
        if (m_uiServices.CurrentWorkspace == null || e.AddedItems.Count < 1)
        {
          SelectComboBoxEntry(null);
          return;
        }

        // Items that are not ComboBoxItem are the embedded menu entries. The current model is
        // reselected first, so the menu entry does not remain the shown selection, and then the
        // matching command runs.
        var selectedItem = e.AddedItems[0] as ComboBoxItem;
        if (selectedItem == null)
        {
          if (e.AddedItems[0] is MenuItem)
          {
            var addedMenuItem = (MenuItem)e.AddedItems[0];

            if (addedMenuItem.Name == OpenLocationMenuItem.Name)
            {
              SelectComboBoxEntry(m_uiServices.CurrentDisplayModelResourceId);
              OnOpenCommand();
            }
            else if (addedMenuItem.Name == OpenDefaultMenuItem.Name)
            {
              SelectComboBoxEntry(m_uiServices.CurrentDisplayModelResourceId);
              OnOpenDefaultCommand();
            }
          }
          return;
        }

        // Items drawn in the inactive caption brush cannot be loaded. The selection reverts to the
        // current model. The check compares brush references.
        if (selectedItem.Foreground == SystemColors.InactiveCaptionTextBrush)
        {
          SelectComboBoxEntry(m_uiServices.CurrentDisplayModelResourceId);
          return;
        }

        var previousDM = m_uiServices.CurrentDisplayModel;
        // Each ComboBoxItem keeps its resource id or file path in ToolTip.
        string resourceId = (string)selectedItem.ToolTip;
        if (previousDM != null)
        {
          // Choosing the already-current model, by file name or resource id, does nothing and
          // marks the event handled.
          if (resourceId == previousDM.FileName || resourceId == previousDM.ResourceId)
          {
            e.Handled = true;
            return;
          }
        }

        /* Now try to load the selected display model */
        if (resourceId == null) return;
        try
        {
          // Loads the chosen model and moves it to the top of the last-used list, using the id and
          // name of the model actually loaded.
          ForceReloadDisplayModel(resourceId);
          m_uiServices.PushLastUsedDisplayModel(m_uiServices.CurrentDisplayModel.ResourceId,
            m_uiServices.CurrentDisplayModel.Definition.Name);
        }
        catch (ResourceInvalidException ex)
        {
          RemoveInvalidDisplayModelFromComboBox(resourceId, ex.Message);
        }
        catch (Display.DisplayModelManagement.ResourceDoesNotExistException ex)
        {
          RemoveInvalidDisplayModelFromComboBox(resourceId, ex.Message);
        }
        catch (RMFileNotReadableException ex)
        {
          string message = FormatExceptionText(ex);
          m_uiServices.ShowExceptionMessageBox(String.Format(Properties.Resources.DisplayModelCouldNotBeLoaded, message));
          m_uiServices.RemoveFromUsedDisplayModels(resourceId);
        }
        catch (DisplayModelException ex)
        {
          string message = FormatExceptionText(ex);
          m_uiServices.ShowExceptionMessageBox(String.Format(Properties.Resources.DisplayModelCouldNotBeLoaded, message));
        }
      }
      catch (Exception ex)
      {
        // This handler reports unexpected errors through the synchronous HandleException, unlike
        // the commands, which use HandleExceptionAsync.
        ModuleExceptionHandler.HandleException(ex);
      }
    }

    private void OnComboBoxKeyUp(object sender, KeyEventArgs args)
    {
      // Delete removes the highlighted display model entry after confirmation. Only the first
      // highlighted ComboBoxItem is handled.
      switch (args.Key)
      {
        case Key.Delete:
          var cbx = sender as ComboBox;
          if (cbx == null) return;

          foreach (object item in cbx.Items)
          {
            var cbxItem = item as ComboBoxItem;
            if (cbxItem == null) continue;

            if(cbxItem.IsHighlighted)
            {
              RemoveItemFromComboBox(cbxItem);
              break;
            }
          }
          break;
      }
    }
    #endregion

    #region Event Handlers
    protected override void OnIndustryModelControlUnload(object sender, RoutedEventArgs e)
    {
      // Unsubscribing on unload pairs with the subscription on load, so a control that was
      // unloaded receives no state events.
      m_uiServices.StateChanged -= OnUIStateChanged;
    }

    protected override void OnIndustryModelControlLoaded(object sender, RoutedEventArgs e)
    {
      // Subscribes, then fills the list only when a workspace is already open, because
      // WorkspaceOpened may have fired before the control was loaded.
      m_uiServices.StateChanged += OnUIStateChanged;

      if (m_uiServices.CurrentWorkspace != null)
      {
        CleanUpComboBox(cmbDM);
        PopulateDisplayModelListForCurrentWorkspace();

        // set combobox 
        if (m_uiServices.CurrentDisplayModelResourceId != null && cmbDM.Items.Count > 0)
        {
          SelectComboBoxEntry(m_uiServices.CurrentDisplayModelResourceId);
        }
      }
    }

    /// <summary>
    /// A last-used list change, a repository path change or an opened workspace all rebuild the
    /// list. A generator model change only moves the selection, and a closed workspace clears both
    /// the model and the list.
    /// </summary>
    private void OnUIStateChanged(object sender, UiStateChangeEventArgs ea)
    {
      if (ea.Id == StateChangeEvent.DisplayModelLastUsedListChanged)
      {
        CleanUpComboBox(cmbDM);
        PopulateDisplayModelListForCurrentWorkspace();
        return;
      }
      
      if (ea.Id == StateChangeEvent.DisplayModelSettingsRepositoryPathChanged)
      {
        CleanUpComboBox(cmbDM);
        PopulateDisplayModelListForCurrentWorkspace();
        return;
      }

      if (ea.Id == StateChangeEvent.GraphicsGeneratorDisplayModelChanged)
      {
        var graphicsGeneratorEventArgs = (GraphicsGeneratorEventArgs)ea.InnerEventArgs;
        if (graphicsGeneratorEventArgs.DisplayModel != null)
        {
          // While the model is unsaved, the combo box is left alone, so it does not select a saved
          // resource that no longer matches what is drawn.
          if (!m_uiServices.DisplayModelIsUnsaved)
          {
            SelectComboBoxEntry(graphicsGeneratorEventArgs.DisplayModel.ResourceId);
          } 
        }
        else if (!m_uiServices.DisplayModelIsUnsaved)
        {
          ShowDefaultDisplayModelTextInComboBox();
        }
      }
      else if (ea.Id == StateChangeEvent.WorkspaceOpened)
      {
        CleanUpComboBox(cmbDM);
        PopulateDisplayModelListForCurrentWorkspace();
      }
      else if (ea.Id == StateChangeEvent.WorkspaceClosed)
      {
        // The current model is cleared before the list, so nothing points at a model of the closed
        // workspace.
        m_uiServices.CurrentDisplayModel = null;
        CleanUpComboBox(cmbDM);
      }
    }
    #endregion


    /// <summary>
    /// Shows a save dialog until the user picks a writable file or cancels. Each pass resets the
    /// dialog options. Returns the chosen path, or null on cancel.
    /// </summary>
    private string SelectFilePath(string initialDirectory, string initialFileName, string title, string filter)
    {
      string resultFilePath = null;
      bool isDone = false;
      var saveFileDialog = new SaveFileDialog();

      while (!isDone)
      {
        saveFileDialog.InitialDirectory = initialDirectory;
        saveFileDialog.FileName = initialFileName;
        saveFileDialog.Title = title;
        saveFileDialog.Filter = filter;
        saveFileDialog.OverwritePrompt = true;
        saveFileDialog.AddExtension = true;
        saveFileDialog.CheckPathExists = true;

        // returns true if user hits save button
        if (true == saveFileDialog.ShowDialog())
        {
          var fileInfo = new FileInfo(saveFileDialog.FileName);
          // A read-only choice shows a message and reopens the dialog instead of returning.
          if (fileInfo.IsWriteable())
          {
            resultFilePath = saveFileDialog.FileName;
            isDone = true;
          }
          else
          {
            m_uiServices.ShowInfoMessageBox(Properties.Resources.ErrorSelectedFileReadOnly);
          }
        }
        else
          isDone = true;
      }

      return resultFilePath;
    }

    /// <summary>
    /// Centre of a view in world coordinates with its full width and height, as returned by
    /// SetViewport.
    /// </summary>
    class View
    {
      public readonly Point2d centerPoint;
      public readonly double width;
      public readonly double height;

      public View(Point2d centerPoint, double viewWidth, double viewHeight)
      {
        this.centerPoint = centerPoint;
        width = viewWidth;
        height = viewHeight;
      }
    }

    /// <summary>
    /// Turns an AutoCAD view into a rectangular viewport polygon and applies it as the map's
    /// spatial filter. It returns the world-space centre with the unchanged view width and height.
    /// </summary>
    private View SetViewport(IDisplayModelMap displayModelMap, ViewTableRecord viewToUse)
    {
      Polygon viewPort = new Polygon();
      double xRadius = viewToUse.Width / 2;
      double yRadius = viewToUse.Height / 2;
      Point2d centerOfView = viewToUse.CenterPoint;

      Point3d actualCenter = new Point3d(centerOfView.X, centerOfView.Y, 0);
      Vector3d viewDirection = viewToUse.ViewDirection;
      Point3d target = viewToUse.Target;
      double wzRotation = viewToUse.ViewTwist;
      // PlaneToWorld uses the view direction as the plane normal, so the view centre, given in
      // display coordinates, can be carried into world coordinates.
      Matrix3d myMat = Matrix3d.PlaneToWorld(viewDirection);
      // Now transform back through a displacement to the
      // original view target location and a rotation around
      // the view direction
      myMat = Matrix3d.Displacement(target - Point3d.Origin) * myMat;
      myMat = Matrix3d.Rotation(-wzRotation, viewDirection, target) * myMat;
      // Finally we transform the view center to WCS
      actualCenter = actualCenter.TransformBy(myMat);

      // Five points with the first one repeated close the rectangle. Its sides follow the world
      // axes, so a view twist only moves the centre and does not turn the box.
      viewPort.Add(new LinePoint(actualCenter.X - xRadius, actualCenter.Y - yRadius));
      viewPort.Add(new LinePoint(actualCenter.X + xRadius, actualCenter.Y - yRadius));
      viewPort.Add(new LinePoint(actualCenter.X + xRadius, actualCenter.Y + yRadius));
      viewPort.Add(new LinePoint(actualCenter.X - xRadius, actualCenter.Y + yRadius));
      viewPort.Add(new LinePoint(actualCenter.X - xRadius, actualCenter.Y - yRadius));

      // Coordinate system transformation is turned on and the Topobase-only restriction off before
      // the viewport is applied.
      IFilterSetter fs = FilterSetterFactory.Create(displayModelMap);
      fs.OnlyOnTopobaseLayers = false;
      fs.TransformCoordSysInFilter = true;
      fs.ApplyViewport(viewPort);
      // The regular expression removes an "AND" clause with the TB_ADVANCED_SPATIAL_CONDITION
      // comparison to a quoted value made of letters and underscores. Other filter text is kept.
      fs.ReplaceFilter(
        "AND[ ]*TB_ADVANCED_SPATIAL_CONDITION = '[A-Za-z_]*'", "");

      return new View(new Point2d(actualCenter.X, actualCenter.Y), viewToUse.Width, viewToUse.Height);
    }

    /// <summary>
    /// Builds the list from the last-used dictionary in its own order, tagging items "01", "02" and
    /// onward. An entry is added only if its file exists under the repository path or as given.
    /// </summary>
    private void PopulateDisplayModelListForCurrentWorkspace()
    {
      var application = Application.Active;
      if (application == null || application.Workspace == null) return;

      // Populate the combo box with the display models from the list of last used display models
      int index = 0;
      // The index counts skipped entries too, so the tags of the items added can have gaps.
      foreach (KeyValuePair<string, string> dm in m_uiServices.LastUsedDisplayModelsDictionary)
      {
        index++;
        string resourceId = dm.Key;
        string displayModelName = dm.Value;

        var cbxItem = new ComboBoxItem { Tag = index.ToString("00") };
        ToolTipService.SetShowOnDisabled(cbxItem, true);

        if (File.Exists(m_uiServices.RepositoryPath + resourceId) || File.Exists(resourceId))
        {
          cbxItem.ToolTip = resourceId;
          if (String.Compare(displayModelName, Properties.Resources.DefaultDisplayModelText) == 0)
          {
            // A model named exactly like the default text gets a trailing space, so its content is
            // not identical to the placeholder text that ShowDefaultDisplayModelTextInComboBox
            // writes.
            cbxItem.Content = displayModelName + " ";
          }
          else
          {
            cbxItem.Content = displayModelName;
          }
          cmbDM.Items.Add(cbxItem);
        }
      }
      // Sorting is set after the items are added, so the order follows the two-digit tags.
      ComboBoxSetSortDescription(); // At this point in time, the items of the cbx are sorted by Tag

      if (m_uiServices.CurrentDisplayModelResourceId == null)
      {
        ShowDefaultDisplayModelTextInComboBox();
      }
      else
      {
        SelectComboBoxEntry(m_uiServices.CurrentDisplayModelResourceId);
      }
    }

    private void ShowDefaultDisplayModelTextInComboBox()
    {
      // Clearing the selection first lets the default text show in the combo box without any item
      // selected.
      cmbDM.SelectedIndex = -1;
      cmbDM.Text = Properties.Resources.DefaultDisplayModelText;
    }

    /// <summary>
    /// Shortcut with no original model, used for the New and Edit modes.
    /// </summary>
    private static void ShowDisplayModelManagementDialog([NotNull] Application application, [NotNull] IDisplayModel displayModel, EnhancedDisplayModelDialogMode dialogMode)
    {
      ShowDisplayModelManagementDialog(application, displayModel, null, dialogMode);
    }
    internal static void ShowDisplayModelManagementDialog([NotNull] Application application, [NotNull] IDisplayModel displayModel, [CanBeNull] IDisplayModel originalDisplayModel, EnhancedDisplayModelDialogMode dialogMode)
    {
      var dialog = new EnhancedDisplayModelPropertiesDialog(application, displayModel, originalDisplayModel, dialogMode);
      // The dialog is modeless, so this returns at once and the command ends while the dialog
      // stays open.
      AcadApplication.ShowModelessWindow(dialog);
    }

    private void UpdateComboBox(string displayModelResourceId, string displayModelName)
    {
      // An empty name falls back to the resource id, so the item never shows empty content.
      if (displayModelName.Length == 0)
      { displayModelName = displayModelResourceId; }

      // A new entry gets tag "00" so it sorts first, and SortComboBoxEntries renumbers it with the
      // rest.
      if (!IsDisplayModelInComboBox(displayModelResourceId))
      {
        var item = new ComboBoxItem();
        item.Content = displayModelName;
        item.ToolTip = displayModelResourceId;
        item.IsEnabled = true;
        item.Tag = "00";
        cmbDM.Items.Add(item);
      }

      ComboBoxSetSortDescription();
      // Updates the last-used list before sorting and selecting, so the service already knows the
      // id when SelectComboBoxEntry stores it.
      m_uiServices.PushLastUsedDisplayModel(displayModelResourceId, displayModelName);
      SortComboBoxEntries(displayModelResourceId, displayModelName);
      SelectComboBoxEntry(displayModelResourceId);
    }

    private bool IsDisplayModelInComboBox(string displayModelResourceId)
    {
      return GetAssociatedComboBoxItem(displayModelResourceId) != null;
    }

    /// <summary>
    /// Finds an item by comparing the resource id with the item's ToolTip string. Returns the first
    /// match or null.
    /// </summary>
    private ComboBoxItem GetAssociatedComboBoxItem(string displayModelResourceId)
    {
      foreach (object item in cmbDM.Items)
      {
        var i = item as ComboBoxItem;
        if (i != null && displayModelResourceId == i.ToolTip as string)
        {
          return i;
        }
      }
      return null;
    }

    /// <summary>
    /// Records the requested id in the service before touching the control. If no item ends up
    /// selected, the record is reset to null at the end.
    /// </summary>
    private void SelectComboBoxEntry(string displayModelResourceId)
    {
      m_uiServices.SelectedDisplayModelResourceId = displayModelResourceId;
      // With an unsaved model and no id, the selection is cleared without showing the default
      // text.
      if (String.IsNullOrEmpty(displayModelResourceId) && m_uiServices.DisplayModelIsUnsaved)
      {
        cmbDM.SelectedIndex = -1;
        return;
      }

      cmbDM.DataContext = cmbDM;
      // With ToolTip as the value path, SelectedValue matches an item by its resource id.
      cmbDM.SelectedValuePath = "ToolTip";
      if (cmbDM.HasItems)
      {
        if (!String.IsNullOrEmpty(displayModelResourceId) && displayModelResourceId != cmbDM.SelectedValue as string)
        {
          // Setting SelectedValue only when it differs avoids re-selecting the same item. An id
          // with no matching item leaves SelectedIndex at -1.
          cmbDM.SelectedValue = displayModelResourceId;
        }
        else if (String.IsNullOrEmpty(displayModelResourceId))
        {
          ShowDefaultDisplayModelTextInComboBox();
        }
      }

      if (cmbDM.SelectedIndex == -1)
      {
        m_uiServices.SelectedDisplayModelResourceId = null;
      }
    }

    /// <summary>
    /// Gives the chosen entry tag "00" and the new display name. The rest get "01", "02" and onward
    /// in their current order. An empty id changes nothing.
    /// </summary>
    private void SortComboBoxEntries(string displayModelResourceIdToBePutFirst, string displayModelName)
    {
      if (String.IsNullOrEmpty(displayModelResourceIdToBePutFirst))
        return;

      int index = 1;
      foreach (object item in cmbDM.Items)
      {
        var i = item as ComboBoxItem;
        if (i == null) continue;

        if(displayModelResourceIdToBePutFirst == i.ToolTip as string)
        {
          i.Tag = "00";
          i.Content = displayModelName;
        }
        else
        {
          i.Tag = index.ToString("00");
          index++;
        }
      }

      ComboBoxSetSortDescription(); // At this point in time, the items of the cbx are sorted by Tag
    }

    private void RemoveInvalidDisplayModelFromComboBox(string displayModelPath, string exceptionMessage)
    {
      // Only shows the message and updates the last-used list. The item itself disappears when the
      // service's list change rebuilds the combo box.
      m_uiServices.ShowInfoMessageBox(exceptionMessage);
      m_uiServices.RemoveFromUsedDisplayModels(displayModelPath);
    }

    /// <summary>
    /// Asks for confirmation, then removes the entry from the last-used list and the combo box. If
    /// it is the current model, the current model is cleared.
    /// </summary>
    private void RemoveItemFromComboBox(ComboBoxItem cbxItem)
    {
      if (cbxItem == null) throw new ArgumentNullException("cbxItem");

      string content = cbxItem.Content as string;
      string toolTip = cbxItem.ToolTip as string;

      // selection is from another workspace 
      if (toolTip == Properties.Resources.DisplayModelFileNotFoundToolTip)
      {
        string tag = cbxItem.Tag as string;
        if (tag == null) return;
        int index = int.Parse(tag);
        if (index < m_uiServices.LastUsedDisplayModels.Count)
        {
          toolTip = m_uiServices.LastUsedDisplayModels[index];
        }
      }

      if (String.IsNullOrEmpty(content) || String.IsNullOrEmpty(toolTip) || toolTip == Properties.Resources.DisplayModelFileNotFoundToolTip)
        return;

      string msg = String.Format(CultureInfo.CurrentCulture, Properties.Resources.DeleteDisplayModelFromLastUsedList, content, toolTip);
      DialogResult result = MessageBox.Show(msg, Properties.Resources.DeleteDisplayModelFromLastUsedMessageBoxCaption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
      if (result == DialogResult.OK)
      {
        m_uiServices.RemoveFromUsedDisplayModels(toolTip);

        if (m_uiServices.CurrentDisplayModel != null && m_uiServices.CurrentDisplayModel.ResourceId == toolTip)
        {
          m_uiServices.CurrentDisplayModel = null;
        }
        cmbDM.Items.Remove(cbxItem);
      }
    }

    /// <summary>
    /// Items are first collected into a separate list, because removing them while enumerating
    /// Items would invalidate the enumeration. Non-ComboBoxItem entries, such as the menu items and
    /// the separator, stay.
    /// </summary>
    private void CleanUpComboBox(ComboBox comboBox)
    {
      // get all combobox items
      IList<ComboBoxItem> allItems = new List<ComboBoxItem>();
      foreach (object item in comboBox.Items)
      {
        var cbxItem = item as ComboBoxItem;
        if (cbxItem != null)
        {
          allItems.Add(cbxItem);
        }
      }
      // finally remove all items from combo 
      foreach (ComboBoxItem item in allItems)
      {
        comboBox.Items.Remove(item);
      }
      comboBox.Text = string.Empty; // clear text in cbx
    }

    /// <summary>
    /// Replaces any sort with one ascending by Tag. Tags are strings, so "10" sorts before "97" but
    /// "100" would also sort before "97".
    /// </summary>
    private void ComboBoxSetSortDescription()
    {
      cmbDM.Items.SortDescriptions.Clear();
      cmbDM.Items.SortDescriptions.Add(new SortDescription("Tag", ListSortDirection.Ascending));
    }

    private string FormatExceptionText(Exception ex)
    {
      return m_uiServices.FormatExceptionText(ex);
    }

    #region Taskdialogs 
    /// <summary>
    /// Warning shown by the mapping command when no MapDefinition resources were found. It offers
    /// only a Close button.
    /// </summary>
    private static void ShowNoMapDefinitionWarning()
    {
      var dialog = new TaskDialog
        {
          AllowDialogCancellation = true, 
          WindowTitle = Properties.Resources.TaskDialogTitle_ConfigDMForWeb, 
          MainInstruction = Properties.Resources.TaskDialogInstruction_MustPublishToMapGuide,
          ContentText = Properties.Resources.TaskDialogContent_NoMapDefinition,
          CommonButtons = TaskDialogCommonButtons.Close, 
          MainIcon = TaskDialogIcon.Warning
        };
      dialog.Show();
    }

    /// <summary>
    /// Shown when no MapGuide configuration is available, which the mapping command treats as not
    /// logged in.
    /// </summary>
    private static void ShowTopobaseLoginWarning()
    {
      var dialog = new TaskDialog
        {
          AllowDialogCancellation = true, 
          WindowTitle = Properties.Resources.TaskDialogTitle_ConfigDMForWeb, 
          MainInstruction = Properties.Resources.Exception_NotLogin,
          CommonButtons = TaskDialogCommonButtons.Close, 
          MainIcon = TaskDialogIcon.Warning
        };
      dialog.Show();
    }

    /// <summary>
    /// Offers a command link besides Cancel. Choosing it runs the TBADMIN command through the
    /// command registry, which must be registered or an exception is thrown.
    /// </summary>
    private static void ShowNoMapGuideWarning(Application application)
    {
      var dialog = new TaskDialog
        {
          AllowDialogCancellation = true, 
          WindowTitle = Properties.Resources.TaskDialogTitle_ConfigDMForWeb, 
          MainInstruction = Properties.Resources.TaskDialogInstruction_MustConfigTBWeb, 
          CommonButtons = TaskDialogCommonButtons.Cancel, 
          MainIcon = TaskDialogIcon.Warning, 
          UseCommandLinks = true
        };
      dialog.Buttons.Add(new TaskDialogButton(BUTTON_ID_FOR_NO_MAPGUIDE_WARNING,
        Properties.Resources.TaskDialogButtonText_OpenTopobaseAdministrator));

      int result = dialog.Show();
      if (result == BUTTON_ID_FOR_NO_MAPGUIDE_WARNING)
      {
        var commandRegistry = application.Services.GetService(typeof(CommandRegistry.API.ICommandRegistry)) as CommandRegistry.API.ICommandRegistry;
        if (commandRegistry == null)
          throw new InvalidOperationException("No CommandRegistry service found");
        commandRegistry.Execute("TBADMIN");
      }
    }

    /// <summary>
    /// In command-line mode the user types a keyword with DISCARD as the default. A failed or empty
    /// prompt returns 0, which the caller treats as cancel. Otherwise a dialog returns the chosen
    /// button id or the Cancel id.
    /// </summary>
    private static int ShowKeepLayerSettingsWarning()
    {
      if (RibbonDisplayModelUIService.UseCommandLine())
      {
        var cmdPromptText = new StringBuilder();
        cmdPromptText.AppendLine(Properties.Resources.TaskDialogContent_LayerSettingsModified);
        cmdPromptText.AppendLine(Properties.Resources.TaskDialogButtonText_LayerSettingsModifiedKeep);
        cmdPromptText.AppendLine(Properties.Resources.TaskDialogButtonText_LayerSettingsModifiedDiscard);
        cmdPromptText.AppendLine();

        var pkOpts = new PromptKeywordOptions(cmdPromptText.ToString());
        pkOpts.Keywords.Add(KEYWORD_KEEP, Properties.Resources.CommandGenerateGraphic_KeywordKeep);
        pkOpts.Keywords.Add(KEYWORD_DISCARD, Properties.Resources.CommandGenerateGraphic_KeywordDiscard);
        pkOpts.Keywords.Default = KEYWORD_DISCARD;

        PromptResult ppStrRes = AcadApplication.DocumentManager.MdiActiveDocument.Editor.GetKeywords(pkOpts);
        if (ppStrRes.Status != PromptStatus.OK || ppStrRes.StringResult.IsNullOrEmpty())
        {
          AcadApplication.DocumentManager.MdiActiveDocument.Editor.WriteMessage(Properties.Resources.GenerateGraphicCanceled);
          return 0;
        }

        // Any accepted keyword other than KEEP, compared case-insensitively, counts as discard.
        if (String.Compare(ppStrRes.StringResult, KEYWORD_KEEP, StringComparison.OrdinalIgnoreCase) != 0)
        { return BUTTON_ID_FOR_DISCARD_LAYER_SETTINGS; }

        return BUTTON_ID_FOR_KEEP_LAYER_SETTINGS;
      }

      var dialog = new TaskDialog
        {
          AllowDialogCancellation = true, 
          WindowTitle = Properties.Resources.TaskDialogTitle_LayerSettingsModified,
          MainInstruction = Properties.Resources.TaskDialogContent_LayerSettingsModified,
          CommonButtons = TaskDialogCommonButtons.Cancel, 
          MainIcon = TaskDialogIcon.Warning, 
          UseCommandLinks = true
        };

      dialog.Buttons.Add(new TaskDialogButton(BUTTON_ID_FOR_KEEP_LAYER_SETTINGS,
          Properties.Resources.TaskDialogButtonText_LayerSettingsModifiedKeep));
      dialog.Buttons.Add(new TaskDialogButton(BUTTON_ID_FOR_DISCARD_LAYER_SETTINGS,
          Properties.Resources.TaskDialogButtonText_LayerSettingsModifiedDiscard));

      // The dialog is owned by the AutoCAD main window, so it stays in front of it.
      return dialog.Show(AcadApplication.MainWindow.Handle);
    }

    /// <summary>
    /// Asks whether to stop the running command. Only the two command links are offered, since no
    /// common buttons are shown.
    /// </summary>
    private int ShowCommandInProgressWarning()
    {
      var dialog = new TaskDialog
      {
        AllowDialogCancellation = true,
        WindowTitle = Properties.Resources.TaskDialogTitle_CommandInProgress,
        MainInstruction = Properties.Resources.TaskDialogInstruction_CommandInProgress,
        ContentText = Properties.Resources.TaskDialogContent_CommandInProgress,
        CommonButtons = TaskDialogCommonButtons.None,
        MainIcon = TaskDialogIcon.Warning,
        UseCommandLinks = true
      };

      dialog.Buttons.Add(new TaskDialogButton(BUTTON_ID_FOR_DONT_STOP_RUNNING_COMMAND,
          Properties.Resources.TaskDialogButtonText_CommandInProgressDontStop));
      dialog.Buttons.Add(new TaskDialogButton(BUTTON_ID_FOR_STOP_RUNNING_COMMAND,
          Properties.Resources.TaskDialogButtonText_CommandInProgressStop));

      return dialog.Show(AcadApplication.MainWindow.Handle);
    }
    #endregion

    /// <summary>
    /// Loads the model from the repository even if it is already current, and clears both
    /// modification flags first so the loaded model starts clean. An empty id throws.
    /// </summary>
    private void ForceReloadDisplayModel(string resourceId)
    {
      if (String.IsNullOrEmpty(resourceId))
        throw new ArgumentException("resourceId cannot be null or empty.");

      /* invalid the current display model */
      m_uiServices.DisplayModelWasModifiedInDisplayManager = false;
      m_uiServices.DisplayModelIsUnsaved = false;
      ProgressIndicator progressIndicator = null;
      try
      {
        // The progress indicator has no cancel button. The finally block ends it even when Load
        // throws, and the exception then reaches the caller.
        progressIndicator = new ProgressIndicator { ShowCancel = false };
        progressIndicator.Start(Properties.Resources.DisplayModelLoadProgressIndicatorTitle, Properties.Resources.DisplayModelLoadProgressIndicatorMessage, 3);
        m_uiServices.CurrentDisplayModel = m_uiServices.DisplayModelRepository.Load(resourceId);
      }
      finally
      {
        if (progressIndicator != null)
          progressIndicator.End();
      }

      // Runs after the load, so the provider check sees the model that was just loaded.
      HandleProviderSpecificDisplayModel(m_uiServices.CurrentDisplayModel);
    }

    /// <summary>
    /// Offers to convert models that use provider-specific functions. This happens only with an
    /// open workspace and a connection whose FDO provider name is not a prefix of TBProviderName.
    /// </summary>
    private void HandleProviderSpecificDisplayModel(IDisplayModel displayModel)
    {
      //only give information in a bit more complex setup
      if (m_uiServices.ActiveApplication != null && m_uiServices.ActiveApplication.Workspace!=null && 
          !SettingsConstants.TBProviderName.StartsWith(m_uiServices.ActiveApplication.Connection.Identifier.FdoProviderName) &&
          displayModel != null && displayModel.ContainsProviderSpecificFunctions)
      {
        // The dialog's layout and buttons come from a XAML resource, so its button ids are defined
        // there, not in this class.
        var dialog = TaskDialog.CreateFromFile(
          new Uri("/Autodesk.Map.IM.Forms.WpfControls;component/TaskDialogs/TaskDialogs.xaml", UriKind.RelativeOrAbsolute), 
          "RibbonItems.ConvertDisplayModelTaskDialog", null);

        int result = dialog.Show();
        // Result 1001 strips the provider-specific functions from the loaded model. Result 1002
        // also strips them and then opens a clone of the stripped model in the properties dialog.
        if (result == BUTTON_ID_FOR_NO_MAPGUIDE_WARNING || result == 1002)
        {
          displayModel.StripProviderSpecificFunctions();
          if (result == 1002)
          {
            try
            {
              ShowDisplayModelManagementDialog(m_uiServices.ActiveApplication, (IDisplayModel)displayModel.Clone(), null, EnhancedDisplayModelDialogMode.Clone);

            }
            catch (DisplayModelException ex)
            {
              string message = FormatExceptionText(ex);
              m_uiServices.ShowExceptionMessageBox(String.Format("Save Display Model as failed. {0}", message));
            }
            catch (Exception ex)
            {
              ModuleExceptionHandler.HandleExceptionAsync(ex);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns true only when the command registry exists and grants the named command. A missing
    /// registry writes a message through the UI service, and registry errors are written through
    /// the command adapter.
    /// </summary>
    private bool CheckCommandPermissionAndWriteMessage(Application application, string globalCommandName)
    {
      var commandRegistry = application.Services.GetService(typeof(CommandRegistry.API.ICommandRegistry))
        as CommandRegistry.API.ICommandRegistry;

      if (commandRegistry == null)
      {
        m_uiServices.WriteMessage(Properties.Resources.TopobaseNotLoaded);
        return false;
      }

      var commandService = application.Services.GetService(typeof(CommandRegistry.API.ICommandAdapter))
        as CommandRegistry.API.ICommandAdapter;

      // A missing command adapter throws instead of returning false. Command methods call this
      // outside their try block, so the exception is not caught there.
      if (commandService == null)
        throw new InvalidOperationException("No CommandAdapter service found");

      try
      {
        if (commandRegistry.CheckPermission(globalCommandName) == false)
        {
          commandService.WriteMessage(Properties.Resources.CommandNotPermitted);
          return false;
        }
      }
      catch (CommandRegistry.API.CommandRegistryException ex)
      {
        commandService.WriteMessage(ex.Message);
        return false;
      }

      return true;
    }

    [CanBeNull]
    private IOpenDisplayModelCommand GetOpenDisplayModelCommand()
    {
      // The UI variant is used unless command-line mode is on. The command-line variant needs an
      // active document, and null is returned without one.
      if (!RibbonDisplayModelUIService.UseCommandLine())
        return new OpenDisplayModelUi(m_uiServices);

      if (AcadApplication.DocumentManager.MdiActiveDocument != null)
        return new OpenDisplayModelCli(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);

      this.logger.Warn("GetOpenDisplayModelCommand: Application.DocumentManager.MdiActiveDocument is null");
      return null;
    }

    /// <summary>
    /// Tells the user that TBDMOPEN cannot be started from the ribbon while command scripting is
    /// active.
    /// </summary>
    private static void ShowDmOpenScriptWarning()
    {
      var dialog = new TaskDialog
        {
          AllowDialogCancellation = true, 
          WindowTitle = Properties.Resources.OpenDisplayModelFile,
          MainInstruction = string.Format(Properties.Resources.CommandScriptingActive, "TBDMOPEN"),
          ContentText = Properties.Resources.DeactivateCommandScripting, 
          CommonButtons = TaskDialogCommonButtons.Close, 
          MainIcon = TaskDialogIcon.Warning
        };
      dialog.Show();
    }

    [CanBeNull]
    private SaveDisplayModelCommand GetSaveDisplayModelCommand(IDisplayModel oldDisplayModel)
    {
      // Same choice as GetOpenDisplayModelCommand, with the current model passed to either save
      // variant.
      if (!RibbonDisplayModelUIService.UseCommandLine())
        return new SaveDisplayModelUi(oldDisplayModel, m_uiServices);
      
      if (AcadApplication.DocumentManager.MdiActiveDocument != null)
        return new SaveDisplayModelCli(oldDisplayModel, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, m_uiServices);
      
      this.logger.Warn("GetSaveDisplayModelCommand: Application.DocumentManager.MdiActiveDocument is null");
      return null;
    }
  }
}
