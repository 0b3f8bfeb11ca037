/*
 * Lets the user pick a display model file at the AutoCAD command line and accepts it only after
 * checks. AskForDisplayModelFile prompts through the active document's editor and passes the
 * result to VerifyImportFileName. That method rejects a cancelled prompt, a blank name, a missing
 * file or an extension other than .tbdm, and writes a message for each of the last three.
 * FullPathName and FileName are set only on success, so read them only after a true result.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.Map.IM.Forms.UserControls.Utils;
using Autodesk.Map.IM.RibbonItems.Properties;

namespace Autodesk.Map.IM.RibbonItems.OpenDisplayModel {
    internal class OpenDisplayModelCli : IOpenDisplayModelCommand {
        #region public Properties
        
        public string FullPathName { get; private set; }

        public string FileName { get; private set; }
        #endregion

        #region Properties

        private Document ActiveDocument { get; }
        #endregion

        #region Constructor(s)

        public OpenDisplayModelCli([NotNull] Document activeDocument) {
            ActiveDocument = activeDocument;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Commandline
        /// </summary>
        /// <returns><c>true</c> if a valid file was selected</returns>
        public bool AskForDisplayModelFile() {
            PromptFileNameResult fileName = ActiveDocument.Editor.GetFileNameForOpen(Resources.OpenDMCommand_AskForTBDM);
            return VerifyImportFileName(fileName);
        }

        private bool VerifyImportFileName(PromptFileNameResult fileName) {
            // A cancelled or otherwise non-OK prompt returns false with no message.
            if (fileName.Status != PromptStatus.OK) {
                return false;
            }

            // The wait cursor covers only the checks and is restored before the properties are
            // assigned.
            using (new OverrideCursorWait()) {
                if (string.IsNullOrWhiteSpace(fileName.StringResult)) {
                    ActiveDocument.Editor.WriteMessage(Environment.NewLine);
                    ActiveDocument.Editor.WriteMessage(Resources.OpenDMCommand_NoFile);
                    ActiveDocument.Editor.WriteMessage(Environment.NewLine);
                    return false;
                }

                if (!File.Exists(fileName.StringResult)) {
                    ActiveDocument.Editor.WriteMessage(Environment.NewLine);
                    ActiveDocument.Editor.WriteMessage(string.Format(Resources.OpenDMCommand_FileDoesNotExist, fileName.StringResult));
                    ActiveDocument.Editor.WriteMessage(Environment.NewLine);
                    return false;
                }

                // The extension comparison ignores case: 'Roads.TBDM' passes, while
                // 'roads.tbdm.bak' yields '.bak' and fails.
                if (string.Compare(".tbdm",
                                   Path.GetExtension(fileName.StringResult),
                                   StringComparison.OrdinalIgnoreCase) != 0) {
                    ActiveDocument.Editor.WriteMessage(Environment.NewLine);
                    ActiveDocument.Editor.WriteMessage(Resources.OpenDMCommand_WrongExtension);
                    ActiveDocument.Editor.WriteMessage(Environment.NewLine);
                    return false;
                }
            }

            // A failed check leaves earlier values in place; for 'D:\dm\roads.tbdm' FullPathName
            // is that string and FileName is 'roads.tbdm'.
            FullPathName = fileName.StringResult;
            FileName = Path.GetFileName(fileName.StringResult);
            return true;
        }
        #endregion
    }
}
