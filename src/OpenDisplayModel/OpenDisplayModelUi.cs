/*
 * Lets the user pick a display model file in a Windows open-file dialog that starts in the UI
 * service's repository path and lists only *.tbdm files. The dialog itself refuses missing files
 * and paths, so AskForDisplayModelFile runs no further checks. It copies the chosen path and name
 * only when the user confirms.
 */
using JetBrains.Annotations;

using Microsoft.Win32;

using Autodesk.Map.IM.RibbonItems.Properties;

namespace Autodesk.Map.IM.RibbonItems.OpenDisplayModel {
    internal class OpenDisplayModelUi : IOpenDisplayModelCommand {
        #region public Properties
        
        public string FullPathName { get; private set; }

        public string FileName { get; private set; }
        #endregion

        #region Properties

        private readonly RibbonDisplayModelUIService ribbonDisplayModelUiService;
        #endregion

        #region Constructor(s)

        public OpenDisplayModelUi([NotNull] RibbonDisplayModelUIService uiServices) {
            this.ribbonDisplayModelUiService = uiServices;
        }
        #endregion
        #region Methods

        /// <summary>
        /// Openfiledialog
        /// </summary>
        public bool AskForDisplayModelFile() {
            var openDlg = new OpenFileDialog {
                CheckFileExists = true,
                CheckPathExists = true,
                InitialDirectory = ribbonDisplayModelUiService.RepositoryPath,
                Multiselect = false,
                Title = Resources.OpenDisplayModelFileDialogCaption,
                Filter = Resources.OpenDisplayModelFileTypeDescription
                       + "(*.tbdm)"
                       + "|*.tbdm",
                RestoreDirectory = true
            };
            // ShowDialog returns a nullable bool, and a null result counts as a cancel.
            bool res = openDlg.ShowDialog().GetValueOrDefault();
            if (res) {
                FullPathName = openDlg.FileName;
                // SafeFileName is the name without its directory; on cancel both properties keep
                // their earlier values.
                FileName = openDlg.SafeFileName;
            }
            return res;
        }
        #endregion
    }
}
