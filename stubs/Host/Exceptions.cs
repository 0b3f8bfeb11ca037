// Stand-in for the host's exception handling: its verdict on an exception, its message for the
// user, the data layer's job exception and the exception dialog (on the console).
using System;
using Autodesk.Map.IM.Exception.DbException;

namespace Autodesk.Map.IM.Exception
{
    [Flags]
    public enum Response
    {
        None = 0,
        Reject = 1,
        Report = 2
    }

    public static class ResponseExtensions
    {
        public static bool Test(this Response response, Response flag)
        {
            return (response & flag) == flag;
        }
    }

    /// <summary>
    /// The host's verdict on an exception: how it responds and what it tells the user.
    /// </summary>
    public class ExceptionHandlingResult
    {
        private readonly System.Exception exception;

        internal ExceptionHandlingResult(System.Exception exception, Response response)
        {
            this.exception = exception;
            Response = response;
        }

        public Response Response { get; private set; }

        public string GetMessageFor(Response response)
        {
            return response.Test(Response.Reject)
                ? string.Format("The operation was rejected: {0}", exception.Message)
                : exception.ToString();
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The host rejects the faults of its data layer, which tell the user what is wrong;
        /// any other exception is reported.
        /// </summary>
        public static ExceptionHandlingResult CanHandleException(this System.Exception exception)
        {
            var fromDataLayer = exception is NoSuchJobFoundException;
            return new ExceptionHandlingResult(exception, fromDataLayer ? Response.Reject : Response.Report);
        }
    }
}

namespace Autodesk.Map.IM.Exception.DbException
{
    public class NoSuchJobFoundException : System.Exception
    {
        public NoSuchJobFoundException(string message)
            : base(message)
        {
        }
    }
}

namespace Autodesk.Map.IM.ExceptionDialog
{
    public static class Dialog
    {
        public static void ShowExceptionDialog(System.Exception exception, bool showDetails, bool allowContinue)
        {
            HostConsole.Ask(exception.GetType().FullName + ": " + exception.Message);
        }
    }
}
