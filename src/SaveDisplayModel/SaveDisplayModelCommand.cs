/*
 * Checks and saves the display model currently in use, in two variants that share a base class.
 * CanWriteDisplayModel and SaveDisplayModel dereference OldDisplayModel without a null check, so
 * CheckOldDmExist has to pass first. SaveDisplayModelCli reports problems at the command line and
 * writes the new model over the old model's ResourceId while the document is locked.
 * SaveDisplayModelUi instead starts the _TBDMSAVEAS command when a check fails, and it saves
 * through the display model management dialog in SaveAs mode.
 */
using System;
using JetBrains.Annotations;

using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Forms.UserControls.Utils;
using Autodesk.Map.IM.RibbonItems.Properties;

namespace Autodesk.Map.IM.RibbonItems.SaveDisplayModel {
    using Exception = System.Exception;

    internal abstract class SaveDisplayModelCommand {
        #region Abstract Members

        public abstract bool CheckOldDmExist();
        public abstract bool CanWriteDisplayModel();
        public abstract void SaveDisplayModel(IDisplayModel newDisplayModel);

        #endregion

        /// <summary>
        /// Model being replaced, set by each subclass constructor; its file name appears in
        /// messages.
        /// </summary>
        protected IDisplayModel OldDisplayModel { get; set; }

        protected RibbonDisplayModelUIService UiService { get; set; }

        /// <summary>
        /// Asks the old model whether its files can be written to the UI service's repository. If
        /// not, it prints the read-only message with the model's file name and returns false.
        /// </summary>
        protected bool CanWriteDisplayModelFiles() {
            if (OldDisplayModel.CanWriteDisplayModelFiles(this.UiService.DisplayModelRepository)) {
                return true;
            }
            
            // else notify user:
            UiService.WriteMessage(Environment.NewLine);
            UiService.WriteMessage(string.Format(Resources.FileReadOnlyUseSaveAs, ((IDisplayModelItem)OldDisplayModel).FileName));
            UiService.WriteMessage(Environment.NewLine);
            return false;
        }
    }

    #region Cli

    internal class SaveDisplayModelCli : SaveDisplayModelCommand {
        private Autodesk.AutoCAD.ApplicationServices.Document ActiveDocument { get; }

        private log4net.ILog logger = log4net.LogManager.GetLogger(typeof(SaveDisplayModelCli));

        // ------------------------------------------------------------------------
        #region Constructor(s)

        public SaveDisplayModelCli(IDisplayModel oldDisplayModel,
                                   [NotNull] Autodesk.AutoCAD.ApplicationServices.Document activeDocument,
                                   [NotNull] RibbonDisplayModelUIService uiService) {

            OldDisplayModel = oldDisplayModel;
            ActiveDocument = activeDocument;
            UiService = uiService;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Passes when the model exists and has a non-empty ResourceId; a null model reaches the
        /// empty-name message through the null-conditional.
        /// </summary>
        public override bool CheckOldDmExist() {
            if (!string.IsNullOrEmpty(OldDisplayModel?.ResourceId)) {
                return true;
            }
            
            // else notify user
            UiService.WriteMessage(Environment.NewLine);
            UiService.WriteMessage(Resources.EmptyDisplayModelName);
            UiService.WriteMessage(Environment.NewLine);
            return false;
        }

        public override bool CanWriteDisplayModel() {
            // A model with no file name is rejected here, before the shared write check runs.
            if (!string.IsNullOrEmpty(((IDisplayModelItem)OldDisplayModel).FileName)) {
                return CanWriteDisplayModelFiles();
            }

            // else notify user
            UiService.WriteMessage(Environment.NewLine);
            UiService.WriteMessage(Resources.SaveDMCommand_FileNameEmpty);
            UiService.WriteMessage(Environment.NewLine);
            return false;
        }

        public override void SaveDisplayModel(IDisplayModel newDisplayModel) {
            // A disposed document ends the save silently, before any message.
            if (ActiveDocument.IsDisposed) {
                return;
            }

            // Only the last path segment is shown, e.g. ResourceId 'D:\dm\roads.tbdm' prints
            // 'roads.tbdm'.
            string loadedDmName = new System.IO.FileInfo(OldDisplayModel.ResourceId).Name;
            UiService.WriteMessage(Environment.NewLine);
            UiService.WriteMessage(string.Format(Resources.SaveDMCommand_Active, loadedDmName));
            UiService.WriteMessage(Environment.NewLine);

            using (new OverrideCursorWait()) {
                if (UiService.ActiveGraphicsGenerator == null) {
                    // The 'active' message has already been printed at this point, and the user
                    // gets no further message, only this log entry.
                    logger.Warn("No ActiveGraphicsGenerator found!");
                    return;
                }
                var dmRepository = UiService.ActiveGraphicsGenerator.DisplayModelRepository;
                // Declared outside the using block so the catch can tell whether LockDocument
                // itself threw.
                Autodesk.AutoCAD.ApplicationServices.DocumentLock docLock = null;
                try {
                    // ReSharper disable once AccessToDisposedClosure
                    using (docLock = ActiveDocument.LockDocument(Autodesk.AutoCAD.ApplicationServices.DocumentLockMode.ProtectedAutoWrite, null, null, false)) {
                        // The lock is held only for this write, which targets the old model's
                        // ResourceId, so the new model replaces the old file.
                        dmRepository.SaveAs(newDisplayModel, OldDisplayModel.ResourceId, true, false);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception docLockingException) {
                    // A null lock means LockDocument failed, so the fixed lock-failure text is
                    // shown; otherwise the exception came from the save or the unlock, and its own
                    // message is shown.
                    string message = docLock == null ? 
                            Resources.ExceptionDocumentLockUnlockFailed : docLockingException.Message;
                    UiService.WriteMessage(message);
                    logger.Warn(docLockingException.Message);
                    return;
                }
                catch (DisplayModelException dmException) {
                    UiService.WriteMessage(Resources.ExceptionSaveDisplayModelFileFailed);
                    logger.Warn(dmException.Message);
                    return;
                }
                catch (Exception e) {
                    UiService.WriteMessage(Resources.ExceptionSaveDisplayModelFileFailed);
                    logger.Warn($"{e.GetType()}:{e.Message}");
                    return;
                }
            }

            // Every failure path returns early, so the success message follows only a completed
            // SaveAs.
            UiService.WriteMessage(Environment.NewLine);
            UiService.WriteMessage(string.Format(Resources.SaveDMCommand_Succeeded, OldDisplayModel.ResourceId));
        }

        #endregion
    }
    #endregion

    #region Ui

    internal class SaveDisplayModelUi : SaveDisplayModelCommand {
        private log4net.ILog logger = log4net.LogManager.GetLogger(typeof(SaveDisplayModelUi));

        #region Constructor(s)

        public SaveDisplayModelUi(IDisplayModel oldDisplayModel, [NotNull] RibbonDisplayModelUIService uiService) {
            OldDisplayModel = oldDisplayModel;
            UiService = uiService;
        }

        #endregion
        #region Methods

        public override bool CheckOldDmExist() {
            if (!string.IsNullOrEmpty(OldDisplayModel?.ResourceId)) {
                return true;
            }

            // Instead of printing a message, this variant starts the save-as command and still
            // returns false.
            CallSaveAs();
            return false;
        }

        public override bool CanWriteDisplayModel() {
            // Unlike the command-line variant, there is no file-name check here; a read-only
            // result prints the base message and then starts save-as.
            if (CanWriteDisplayModelFiles()) {
                return true;
            }

            CallSaveAs();
            return false;
        }

        public override void SaveDisplayModel(IDisplayModel newDisplayModel) {
            if (UiService.ActiveApplication == null) {
                logger.Warn("UiService.ActiveApplication is null!");
                return;
            }

            // Both models go to the management dialog, which performs the save in SaveAs mode.
            RibbonDisplayModelCtrl.ShowDisplayModelManagementDialog(UiService.ActiveApplication,
                                                          newDisplayModel, OldDisplayModel,
                                                          Display.GUI.EnhancedDisplayModelDialogMode.SaveAs);
        }

        private void CallSaveAs() {
            // Two Ctrl+C characters (code 3) cancel any running command, the leading underscore
            // requests the non-localized command name, and the newline submits it.
            string cmd = $"{Convert.ToChar(3)}{Convert.ToChar(3)}_TBDMSAVEAS\n";
            Autodesk.AutoCAD.Internal.Utils.Do_Cmd(cmd, false, true, false, false);
        }

        #endregion
    }
    #endregion
}
