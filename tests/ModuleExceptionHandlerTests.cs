/*
 * Calls ModuleExceptionHandler.HandleException with console output captured by HostTest and checks
 * the text it writes. A general exception shows its own type and message, without the inner
 * exception. A NoSuchJobFoundException shows the rejection text followed by its message.
 */
using System;
using System.IO;
using Autodesk.Map.IM.Exception.DbException;
using Xunit;

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    public class ModuleExceptionHandlerTests : HostTest
    {
        [Fact]
        public void ExceptionOpensTheExceptionDialog()
        {
            ModuleExceptionHandler.HandleException(new InvalidOperationException("The map is locked.", new IOException("Disk full")));

            Assert.Equal("System.InvalidOperationException: The map is locked.", Output.Trim());
        }

        [Fact]
        public void ExceptionTheHostRejectsShowsItsAlertWithTheHostsMessage()
        {
            ModuleExceptionHandler.HandleException(new NoSuchJobFoundException("Job 7 does not exist."));

            Assert.Equal("The operation was rejected: Job 7 does not exist.", Output.Trim());
        }
    }
}
