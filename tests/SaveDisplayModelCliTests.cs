/*
 * Tests the three steps of SaveDisplayModelCli, which is built from a display model, the active
 * drawing and the UI service. CheckOldDmExist tests the resource id, CanWriteDisplayModel tests
 * the file name, and SaveDisplayModel writes through the generator's repository. The constructor
 * starts an application with that generator and makes the drawing active, and each step reports on
 * the captured console.
 */
using System.IO;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.RibbonItems.SaveDisplayModel;
using Xunit;
using AcadCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Drawing = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    public class SaveDisplayModelCliTests : HostTest
    {
        private readonly Drawing drawing = new Drawing();
        private readonly DisplayModelRepository repository;

        public SaveDisplayModelCliTests()
        {
            var generator = Generator();
            repository = (DisplayModelRepository)generator.DisplayModelRepository;
            Start(generator);
            AcadCore.DocumentManager.MdiActiveDocument = drawing;
        }

        [Fact]
        public void WritableDisplayModelIsSavedUnderItsResourceIdAndReported()
        {
            var command = Command("Streets.tbdm", Path.Combine(Folder, "Streets.tbdm"));

            Assert.True(command.CheckOldDmExist());
            Assert.True(command.CanWriteDisplayModel());
            // The model is stored under its resource id with its own name, Streets as drawn, which
            // Load then returns.
            command.SaveDisplayModel(new DisplayModel("Streets.tbdm", "Streets as drawn", null));

            Assert.Equal("Streets as drawn", repository.Load("Streets.tbdm").Definition.Name);
            Assert.Contains("Saving of \"Streets.tbdm\" to display model file succeeded.", Output);
        }

        [Fact]
        public void DisplayModelWithoutResourceIdOrFileNameOrWithAReadOnlyFileIsRefused()
        {
            var readOnly = Path.Combine(Folder, "Streets.tbdm");
            File.WriteAllText(readOnly, "");
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);

            // A null resource id fails the existence check with the empty-name message. A null
            // file name fails the write check, and a read-only file is refused with a hint to use
            // Save As.
            Assert.False(Command(null, readOnly).CheckOldDmExist());
            Assert.Contains("Empty display model names not allowed!", Output);
            Assert.False(Command("Streets.tbdm", null).CanWriteDisplayModel());
            Assert.Contains("File name not specified.", Output);
            Assert.False(Command("Streets.tbdm", readOnly).CanWriteDisplayModel());
            Assert.Contains("The file is read only. Use 'Save As...'", Output);
            // The attribute is reset so HostTest.Dispose can delete the folder containing this
            // file.
            File.SetAttributes(readOnly, FileAttributes.Normal);
        }

        [Fact]
        public void SaveThatFailsReportsThatItFailed()
        {
            // With this resource id the save fails, and the command writes the failure message
            // instead of the success message.
            var command = Command("Gone/Streets.tbdm", Path.Combine(Folder, "Streets.tbdm"));

            command.SaveDisplayModel(new DisplayModel("Gone/Streets.tbdm", "Streets", null));

            Assert.Contains("Save display model failed.", Output);
            Assert.DoesNotContain("succeeded", Output);
        }

        private SaveDisplayModelCli Command(string resourceId, string fileName) =>
            new SaveDisplayModelCli(new DisplayModel(resourceId, "Streets", fileName), drawing, RibbonDisplayModelUIService.Instance());
    }
}
