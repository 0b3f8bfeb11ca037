/*
 * Reports exceptions in one of two ways, chosen by the result of CanHandleException. A rejected
 * response shows a plain host alert with the matching message. Any other response opens the
 * exception dialog. The two methods differ only in whether the dialog call waits.
 */
using System;
using System.Windows.Forms;
using Autodesk.Map.IM.Exception;
using Autodesk.Map.IM.ExceptionDialog;
using JetBrains.Annotations;

namespace Autodesk.Map.IM.RibbonItems
{
    internal static class ModuleExceptionHandler
    {
        /// <summary>
        /// Handles the specified <paramref name="ex"/> using an own defined <see cref="IExceptionHandler"/>
        /// </summary>
        /// <param name="ex"></param>
        public static void HandleExceptionAsync([NotNull] System.Exception ex)
        {
            var result = ex.CanHandleException();
            // When the response includes Reject, only the alert is shown and no exception dialog
            // appears.
            if (result.Response.Test(Response.Reject))
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(result.GetMessageFor(result.Response));
            }
            else
            {
                // Delegate BeginInvoke queues the dialog call on a thread-pool thread and returns
                // without waiting for it.
                MethodInvoker callshowexceptionDlg = () => Dialog.ShowExceptionDialog(ex, true, false);
                callshowexceptionDlg.BeginInvoke(null, null);
            }
        }

        /// <summary>
        /// Handles the specified <paramref name="ex"/> using an own defined <see cref="IExceptionHandler"/>
        /// </summary>
        /// <param name="ex"></param>
        public static void HandleException([NotNull] System.Exception ex)
        {
            var result = ex.CanHandleException();
            if (result.Response.Test(Response.Reject))
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(result.GetMessageFor(result.Response));
            }
            else
            {
                // Blocking variant: returns only after the dialog call returns.
                Dialog.ShowExceptionDialog(ex, true, false);
            }
        }
    }
}
