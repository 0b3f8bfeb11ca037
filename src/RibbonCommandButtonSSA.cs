/*
 * Enables the storm and sanitary analysis button only when the document's connection lists data
 * model code 2.2.0 and the 32-bit registry view holds a non-empty install location. The button
 * subscribes to the shared UI service on construction, checks the current document at once, and
 * unsubscribes in Dispose. Its enabled flag lives on the controller singleton, so every instance
 * shares it.
 */
using System;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.RibbonItems.Properties;
using Microsoft.Win32;
using JetBrains.Annotations;

namespace Autodesk.Map.IM.RibbonItems
{
    [CLSCompliant(false)]
    public class RibbonCommandButtonSSA : RibbonCommandButtonEnhanced, IDisposable
    {
        /// <summary>
        /// Read through the 32-bit registry view in IsSSAInstalled.
        /// </summary>
        private const string REG_PATH = @"Software\Autodesk\SSA\R13.4";
        private const string REG_KEY_LOCATION = "Location";
        private const string WW_MAIN_DMCODE = "2.2.0";
        private readonly RibbonSourceUIService uiService;

        public RibbonCommandButtonSSA()
        {
            // Create the UI Service
            this.uiService = RibbonSourceUIService.Instance;
            // The service's event holds a reference to this button until Dispose detaches the
            // handler.
            this.uiService.StateChanged += this.OnUiServiceStateChanged;

            // sets the ToolTip of the command button 
            this.SetToolTip(Resources.StormAndSanitaryAnalysisButtonToolTipTitle,
                                Resources.StormAndSanitaryAnalysisButtonToolTipContent,
                                "StormAndSanitaryAnalysisButtonSecondLevelToolTip",
                                "tooltip_ssa",
                                Resources.MAPSTARTSSA_COMMAND_LOCAL);
            this.ShowToolTipOnDisabled = true;
            // Sets the initial state for a document that is already active, because no activation
            // event will arrive for it.
            if (this.uiService != null && this.uiService.ActiveDocument != null)
            {
                this.UpdateState(this.uiService.ActiveDocument);
            }
        }
        /// <summary>
        /// Get or sets the enabled status of the ribbon command button.
        /// </summary>
        public override bool IsCommmandButtonEnabled
        {
            get
            {
                return RibbonCommandButtonController.Instance.IsSSACommandButtonEnabled;
            }
            set
            {

                // Skips the write when nothing changed; the controller setter makes the same
                // check.
                if (value == RibbonCommandButtonController.Instance.IsSSACommandButtonEnabled)
                {
                    return;
                }
                RibbonCommandButtonController.Instance.IsSSACommandButtonEnabled = value;
            }
        }

        /// <summary>
        /// Checks status of command button by document object.
        /// </summary>
        /// <param name="document">Document object to check.</param>
        protected sealed override void UpdateState([NotNull] Document document)
        {
            // Short-circuits: the registry is read only when the document has the required data
            // model code.
            this.IsCommmandButtonEnabled = IsValidDocument(document) && IsSSAInstalled();
        }

        private static bool IsValidDocument([NotNull] Document document)
        {
            // A null code table counts as an invalid document.
            return document.Connection.DataModelCodes != null && document.Connection.DataModelCodes.ContainsKey(new DMCodeNumber(WW_MAIN_DMCODE));
        }

        private static bool IsSSAInstalled()
        {
            var pathToSSA = string.Empty;
            // On a 64-bit system the 32-bit view reads the WOW6432Node branch.
            var regHklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using (var key = regHklm.OpenSubKey(REG_PATH))
            {
                if (key != null)
                    pathToSSA = Convert.ToString(key.GetValue(REG_KEY_LOCATION));
            }
            return !string.IsNullOrEmpty(pathToSSA);
        }

        public void Dispose()
        {
            // Detaches the handler so later state changes no longer reach this button.
            if (this.uiService != null)
            {
                this.uiService.StateChanged -= this.OnUiServiceStateChanged;
            }
        }
    }
}
