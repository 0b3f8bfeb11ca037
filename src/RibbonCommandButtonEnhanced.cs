/*
 * Abstract base for ribbon buttons whose enabled state follows the active document. Subclasses
 * implement UpdateState and IsCommmandButtonEnabled and attach OnUiServiceStateChanged to a UI
 * state service. Activating a document checks that document, and closing the workspace disables
 * the button. Any other event rechecks the host application's active document, if there is one.
 * The class also keeps separate tool tips for the enabled and disabled states.
 */
using System;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Forms;
using Autodesk.Windows;
using Application = Autodesk.Map.IM.Forms.Application;
using JetBrains.Annotations;

namespace Autodesk.Map.IM.RibbonItems
{
    [CLSCompliant(false)]
    public abstract class RibbonCommandButtonEnhanced : RibbonCommandButton
    {

        /// <summary>
        /// Set the values for the ribbonToolTip object.
        /// Save the current state of the tooltip as backup
        /// </summary>
        /// <param name="title"></param>
        /// <param name="content"></param>
        /// <param name="commandToolTipsKey"></param>
        /// <param name="helpTopic"></param>
        /// <param name="commandName"></param>
        public void SetToolTip(string title, string content, string commandToolTipsKey, string helpTopic, string commandName)
        {
            // Builds the tool tip through RibbonItemHelper, then keeps a reference to it as
            // EnabledButtonToolTip.
            this.SetRibbonToolTip(title, content, commandToolTipsKey, helpTopic, commandName);
            this.EnabledButtonToolTip = this.ToolTip;
        }
        /// <summary>
        /// Set the values for the ribbonToolTip object.
        /// This tooltip is called, when the command button is disabled.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="content"></param>
        public void SetDisabledStateToolTip(string title,string content)
        {
            // The disabled-state tip has no help link and is only stored here; it is not assigned
            // to ToolTip.
            RibbonToolTip _toolTip = new RibbonToolTip();
            _toolTip.Title = title;
            _toolTip.Content = content;
            _toolTip.IsHelpEnabled = false;
            this.DisabledStateTooltip = _toolTip;
        }
        /// <summary>
        /// Get the DisabledStateTooltip.
        /// </summary>
        public Object DisabledStateTooltip { get; private set; }
        /// <summary>
        /// The tool tip from the most recent SetToolTip call; it is null until that call.
        /// </summary>
        public Object EnabledButtonToolTip { get; private set; }
        
        /// <summary>
        /// Checks status of command button by document object.
        /// </summary>
        /// <param name="document">Document object to check.</param>
        protected abstract void UpdateState([NotNull] Document document);
        /// <summary>
        /// Both subclasses store this flag on the shared controller rather than on the button
        /// itself.
        /// </summary>
        public abstract bool IsCommmandButtonEnabled { get; set; }

        // set ribbon disable and tooltip
        protected void OnUiServiceStateChanged(object sender, UiStateChangeEventArgs ea)
        {
            switch (ea.Id)
            {
                case StateChangeEvent.ActiveDocumentChanged:
                     // A direct cast, so an InnerSender of another type throws. A null document
                     // skips the update.
                     Document document = (Document)ea.InnerSender;
                     if (document != null)
                     {
                         this.UpdateState(document);        
                     }
                     return;
                 case StateChangeEvent.WorkspaceClosed:
                     // Disables the button whatever document is loaded.
                     this.IsCommmandButtonEnabled = false;
                     return;
            }

            // All other event ids fall through here. A missing application or active document
            // leaves the enabled state unchanged.
            Application activeAcmApplication = Application.Active;

            if (activeAcmApplication == null)
            {
                return;
            }

            Document activeDocument = activeAcmApplication.Documents.Active;

            if (activeDocument == null)
            {
                return;
            }

            this.UpdateState(activeDocument);
        }
    }
}
