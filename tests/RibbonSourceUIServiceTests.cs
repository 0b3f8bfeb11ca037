using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Sys;
using Autodesk.Map.IM.Forms;
using Xunit;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    public class RibbonSourceUIServiceTests
    {
        private const string JobEnabled = "TBISCURRENTDOCUMENTJOBENABLED";

        [Fact]
        public void JobEnabledSystemVariableFollowsTheActiveDocument()
        {
            var jobDocument = new Document(new TBConnection(true, true));
            var plainDocument = new Document(new TBConnection(true, false));
            var application = new Application(new TBConnection(true, false));
            application.Documents.Add(jobDocument);
            application.Documents.Add(plainDocument);
            application.Documents.Active = jobDocument;
            var service = RibbonSourceUIService.Instance;
            application.Activate();

            application.OpenWorkspace(new Workspace());
            Assert.Equal("1", AcadApplication.GetSystemVariable(JobEnabled));

            application.Documents.Active = plainDocument;
            Assert.Equal("0", AcadApplication.GetSystemVariable(JobEnabled));

            application.Documents.Active = jobDocument;
            application.CloseWorkspace();
            Assert.Equal("0", AcadApplication.GetSystemVariable(JobEnabled));
        }
    }
}
