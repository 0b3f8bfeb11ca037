/*
 * A ribbon split button that acts as the command handler for itself and for each child command
 * button. Running a child asks the user to confirm, then sends a SET macro for
 * PLOTTRANSPARENCYOVERRIDE with that child's system variable value. Child icons and handlers are
 * assigned at initialization and again each time the theme reactor reports a change. The reactor
 * subscription is added in OnInitialized and removed in OnUninitialized, so Register and
 * Unregister must stay paired.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using AcMapThemeUtilMgd;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Map.IM.RibbonItems.Properties;
using Autodesk.Windows;
using Autodesk.Windows.Themes;
using JetBrains.Annotations;

namespace Autodesk.Map.IM.RibbonItems
{
    [CLSCompliant(false)]
    public class PlotTransparencyOverrideSplitButton : RibbonSplitButton, ICommand, IThemeChange, IDisposable
    {
        protected override void OnInitialized(object sender, EventArgs e)
        {
            base.OnInitialized(sender, e);

            // Routes this split button's own clicks to Execute below.
            this.CommandHandler = this;  // this class implements executable logic
            // Children get their icons and handler before the subscription begins, so they are
            // ready even if no theme change ever arrives.
            RefreshForTheme();
            Register();
        }

        protected override void OnUninitialized(object sender, EventArgs e)
        {
            // Unsubscribes before base teardown so the reactor stops calling OnThemeChanged on
            // this button.
            Unregister();
            base.OnUninitialized(sender, e);
        }

        #region ICommand impl

        #region Implementation of ICommand

        /// <summary>
        /// Defines the method that determines whether the command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        /// <returns>
        /// true if this command can be executed; otherwise, false.
        /// </returns>
        public bool CanExecute(object parameter)
        {
            // Always executable; the confirmation prompt in Execute is the only gate.
            return true;
        }

        /// <summary>
        /// Occurs when changes occur that affect whether or not the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        [UsedImplicitly]
        private void OnCanExecuteChanged(EventArgs eventArgs)
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(this,
                                  eventArgs);
        }

        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        public void Execute(object parameter)
        {
            // assert that we can actually execute this
            var cmdButton = parameter as RibbonCommandButton;
            // Only a RibbonCommandButton carries the SystemVariableValue needed below; any other
            // parameter returns without prompting.
            if (cmdButton == null) return;

            var result = Autodesk.Map.IM.Forms.Desktop.TaskDialog.Show(Resources.OverrideTransparencySettingQuestion,
                                  Resources.PlotTransparencyTaskDialogTitle,
                                  Forms.Desktop.TaskDialogButtons.YesNo,
                                  Forms.Desktop.TaskDialogIcons.Warning);

            // Any answer other than Yes cancels, leaving the variable unchanged.
            if (Forms.Desktop.TaskDialogResult.Yes != result) return;

            try
            {
                // Values that Convert cannot turn into an integer throw, and the
                // InvalidCastException case is caught below. For example, a value of 1 yields the
                // macro "^C^C_SET;PLOTTRANSPARENCYOVERRIDE;1;".
                var newPlotOverrideValue = Convert.ToInt32(cmdButton.SystemVariableValue);
                // In AutoCAD macro syntax, ^C^C cancels any active command and each semicolon acts
                // as Enter. The invariant culture keeps the number free of culture formatting.
                var commandString = string.Format(CultureInfo.InvariantCulture, "^C^C_SET;PLOTTRANSPARENCYOVERRIDE;{0};", newPlotOverrideValue);
                // The macro string itself is used as the command key, and the command runs with
                // the clicked button as its parameter.
                Autodesk.AutoCAD.ApplicationServices.Application.UIBindings.Commands[commandString].Execute(parameter);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
            catch (InvalidCastException)
            {
            }
        }

        #endregion

        #endregion // ICommand impl

        private void RefreshForTheme()
        {
            // Only children that are RibbonCommandButton are updated; other item types are
            // skipped.
            foreach (var v in Items)
            {
                var item = v as RibbonCommandButton;
                if (item != null)
                {
                    // Image keys are looked up again on every call, so each theme change reassigns
                    // images from the theme manager's current sources.
                    item.LargeImage = ThemeManager.ImageSources.Images[
                        "res:///Map_Maintenance.dll/$10/$RCDATA_MAPPLOTTRANSPARENCY32"];
                    item.Image = ThemeManager.ImageSources.Images[
                        "res:///Map_Maintenance.dll/$10/$RCDATA_MAPPLOTTRANSPARENCY"];

                    // Each child's clicks come to Execute, which relies on that child arriving as
                    // its parameter.
                    item.CommandHandler = this;  // this class implements executable logic for the control
                }
            }
        }

        /// <summary>
        /// Does nothing; the reactor subscription is removed only through Unregister.
        /// </summary>
        public void Dispose()
        {
        }

        public void Register()
        {
            // Once added, the reactor calls OnThemeChanged on this button until Unregister runs.
            AcMapThemeReactor.Instance.AddSubscriber(this);
        }

        public void Unregister()
        {
            AcMapThemeReactor.Instance.RemoveSubscriber(this);
        }

        public void OnThemeChanged()
        {
            RefreshForTheme();
        }
    }
}
