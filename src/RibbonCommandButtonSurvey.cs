/*
 * Enables the survey button only when the active document's connection lists data model code
 * 2.6.0. It uses the same lifecycle as the analysis button: it subscribes to the shared UI service
 * on construction, checks any active document at once, and unsubscribes in Dispose. The flag lives
 * on the controller, so all survey buttons share it.
 */
using System;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.RibbonItems.Properties;
using JetBrains.Annotations;

namespace Autodesk.Map.IM.RibbonItems
{
    [CLSCompliant(false)]
    public class RibbonCommandButtonSurvey : RibbonCommandButtonEnhanced, IDisposable
    {
        private const string SURVEY_DMCODE = "2.6.0";
        private readonly RibbonSourceUIService uiService;

        public RibbonCommandButtonSurvey()
        {
            // Create the UI Service
            this.uiService = RibbonSourceUIService.Instance;
            // The service keeps this button referenced through the handler until Dispose removes
            // it.
            this.uiService.StateChanged += this.OnUiServiceStateChanged;

            // Set the Tooltip
            RibbonItemHelper.SetRibbonToolTip(this,
                Resources.SurveyButtonToolTipTitle,
                Resources.SurveyButtonToolTipContent,
                "MMU_0100",
                "TBSURVEY",
                Resources.TBSURVEY_COMMAND_LOCAL);
            this.ShowToolTipOnDisabled = true;
            // Evaluates a document that is already active, since its activation event has already
            // passed.
            if (this.uiService != null && this.uiService.ActiveDocument != null)
            {
                this.UpdateState(this.uiService.ActiveDocument);
            }
        }

        /// <summary>
        /// Get or sets the status of the ribbon command button.
        /// </summary>
        public override bool IsCommmandButtonEnabled
        {
            get
            {
                return RibbonCommandButtonController.Instance.IsSurveyCommandButtonEnabled;
            }
            set
            {
                // Writes through without its own check; the controller ignores assignments that
                // change nothing.
                RibbonCommandButtonController.Instance.IsSurveyCommandButtonEnabled = value;
            }
        }

        /// <summary>
        /// Checks status of command button by document object.
        /// </summary>
        /// <param name="document">Document object to check.</param>
        protected sealed override void UpdateState([NotNull] Document document)
        {
            // A null code table disables the button.
            this.IsCommmandButtonEnabled = document.Connection.DataModelCodes != null && document.Connection.DataModelCodes.ContainsKey(new DMCodeNumber(SURVEY_DMCODE));
        }

        public void Dispose()
        {
            if (this.uiService != null)
            {
                this.uiService.StateChanged -= this.OnUiServiceStateChanged;
            }
        }
    }
}
