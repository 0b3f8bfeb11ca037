/*
 * Exercises the shared RibbonDisplayModelUIService through applications started with
 * HostTest.Start, checking its messages on the captured console. It covers the modified and
 * unsaved flags, restoring the display model after an empty import, and per-application counts of
 * graphics generations. It also covers the choice between command line and dialogs and the text
 * built from an exception chain.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Map.IM.Data.Sys;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Display.GraphicsGeneration;
using Xunit;
using AcadCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Drawing = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    public class RibbonDisplayModelUIServiceTests : HostTest
    {
        private readonly RibbonDisplayModelUIService service = RibbonDisplayModelUIService.Instance();
        private readonly DisplayModel streets = new DisplayModel("Streets.tbdm", "Streets", null);

        [Fact]
        public void ModificationCountsOnlyOutsideAGenerationAndASaveClearsBothFlags()
        {
            var documents = new MapDocumentManager();
            documents.Documents.Add(new MapDocument(new Drawing(), new DisplayModelMap(streets, "Roads.map", "Roads", "")));
            var generator = Generator(documents);
            Start(generator).OpenWorkspace(new Workspace());
            generator.DisplayModel = streets;

            // A modification made directly through the generator sets the flag. A repository save
            // clears it along with DisplayModelIsUnsaved, and a later DrawDisplayModel leaves it
            // false.
            generator.ModifyDisplayModel();
            Assert.True(service.DisplayModelWasModifiedInDisplayManager);

            service.DisplayModelIsUnsaved = true;
            generator.DisplayModelRepository.SaveAs(streets, "Streets.tbdm", true, false);
            Assert.False(service.DisplayModelWasModifiedInDisplayManager);
            Assert.False(service.DisplayModelIsUnsaved);

            service.DrawDisplayModel();
            Assert.False(service.DisplayModelWasModifiedInDisplayManager);
        }

        [Fact]
        public void ImportThatBringsNoMapsPutsThePreviousDisplayModelBack()
        {
            var generator = Generator();
            Start(generator);
            generator.DisplayModel = streets;

            // Importing streets yields no maps, so the call returns null, the generator gets
            // streets back and the empty-name message is written.
            Assert.Null(service.ImportAndSynchronizeDisplayModel(streets));

            Assert.Same(streets, generator.DisplayModel);
            Assert.Contains("Empty display model names not allowed!", Output);
        }

        [Fact]
        public void GraphicsGenerationsAreCountedPerApplicationAndReportedWhenItUnloads()
        {
            // Two generations run under the enterprise application and one under the desktop one.
            // Each Activate then Shutdown writes that application's count, and exactly two report
            // lines appear, so the repeated desktop shutdown adds none.
            var enterprise = Start(Generator(), true);
            service.CurrentDisplayModel = streets;
            service.DrawDisplayModel();
            service.DrawDisplayModel();
            var desktop = Start(Generator());
            service.CurrentDisplayModel = streets;
            service.DrawDisplayModel();

            enterprise.Activate();
            enterprise.Shutdown();
            desktop.Activate();
            desktop.Shutdown();
            desktop.Activate();
            desktop.Shutdown();

            Assert.Equal(new[] { "Waypoint Standard: 2 graphics generation(s), enterprise mode True", "Waypoint Standard: 1 graphics generation(s), enterprise mode False" },
                Output.Split('\n').Select(line => line.Trim()).Where(line => line.Contains("graphics generation(s)")));
        }

        [Fact]
        public void UseCommandLineFollowsTheDialogVariablesAndTheScriptBitsOfCmdActive()
        {
            try
            {
                // With CMDACTIVE 0 the command line is chosen only when CMDDIA and FILEDIA are
                // both 0. With both at 1, CMDACTIVE 4 or 32 still chooses it, and 1 does not.
                Assert.True(UseCommandLine(0, 0, 0));
                Assert.False(UseCommandLine(1, 0, 0));
                Assert.False(UseCommandLine(0, 1, 0));
                Assert.True(UseCommandLine(1, 1, 4));
                Assert.True(UseCommandLine(1, 1, 32));
                Assert.False(UseCommandLine(1, 1, 1));
            }
            finally
            {
                // Resetting the variables to null in finally keeps these values from reaching
                // later tests, even when an assertion fails.
                foreach (var name in new[] { "CMDDIA", "FILEDIA", "CMDACTIVE" })
                {
                    AcadCore.SetSystemVariable(name, null);
                }
            }
        }

        [Fact]
        public void FormatExceptionTextJoinsTheExceptionChain()
        {
            // Messages appear from outer to inner, each followed by a single period before the
            // next and none added after the last.
            var chain = new System.Exception("Import failed", new InvalidOperationException("Map is locked.", new IOException("Disk full")));

            Assert.Equal("Import failed. Map is locked. Disk full", service.FormatExceptionText(chain));
        }

        private static bool UseCommandLine(int cmdDia, int fileDia, int cmdActive)
        {
            AcadCore.SetSystemVariable("CMDDIA", cmdDia);
            AcadCore.SetSystemVariable("FILEDIA", fileDia);
            AcadCore.SetSystemVariable("CMDACTIVE", cmdActive);
            return RibbonDisplayModelUIService.UseCommandLine();
        }
    }
}
