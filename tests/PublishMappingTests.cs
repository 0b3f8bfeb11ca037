/*
 * Tests how PublishToMapGuideListener.Publish fills the generator settings'
 * DisplayModelMappingToMapDefinition. Entries are keyed by display model resource id and then by
 * map resource id, each holding a name and map definition pair. The constructor ties a drawing to
 * the Roads map of Streets, starts an application offering the generator, creates the UI service
 * and makes that drawing active. Publish works from the active drawing's map document and asks on
 * the console before moving a mapping to another entry point.
 */
using System.Collections.Generic;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Display.GraphicsGeneration;
using Autodesk.Map.IM.Display.Settings;
using Autodesk.Map.IM.Display.Web;
using Xunit;
using AcadCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Drawing = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    /// <summary>
    /// The display model Streets has the maps Roads, shown in the active drawing, and Lights.
    /// </summary>
    public class PublishMappingTests : HostTest
    {
        private readonly PublishToMapGuideListener host = PublishToMapGuideListener.Instance;
        private readonly ISettings settings;
        private readonly DisplayModel streets = new DisplayModel("Streets.tbdm", "Streets", null);
        private readonly MapDocumentManager documents = new MapDocumentManager();

        public PublishMappingTests()
        {
            var drawing = new Drawing();
            documents.Documents.Add(new MapDocument(drawing, new DisplayModelMap(streets, "Roads.map", "Roads", "")));
            // The map object is not kept: constructing it with streets makes Lights part of the
            // display model, but it sits in no drawing, so its published entry has an empty map
            // definition.
            new DisplayModelMap(streets, "Lights.map", "Lights", "");
            var generator = Generator(documents);
            settings = generator.Settings;
            Start(generator);
            RibbonDisplayModelUIService.Instance();
            AcadCore.DocumentManager.MdiActiveDocument = drawing;
        }

        [Fact]
        public void FirstPublishMapsEveryMapOfTheDisplayModel()
        {
            host.Publish("Library://Web", "Roads");

            var mapping = settings.DisplayModelMappingToMapDefinition["Streets.tbdm"];
            Assert.Equal("Streets", mapping.Key);
            Assert.Equal(new KeyValuePair<string, string>("Roads", "Library://Web/Roads.MapDefinition"), mapping.Value["Roads.map"]);
            Assert.Equal(new KeyValuePair<string, string>("Lights", ""), mapping.Value["Lights.map"]);
            Assert.Equal("", Output);
        }

        [Fact]
        public void RepublishAsksOnlyForAnotherEntryPointWhereNoKeepsAndYesReplacesTheMapping()
        {
            host.Publish("Library://Web", "Roads");
            host.Publish("Library://Web", "Roads");
            Assert.Equal("", Output);

            // Only a different entry point prompts. No keeps the old definition, while Yes
            // replaces it and leaves Lights with its empty definition.
            Answer("No\n");
            host.Publish("Library://Other", "Roads");
            Assert.Contains("Are you sure you want to reassign the Geometry Mapping?", Output);
            Assert.Equal("Library://Web/Roads.MapDefinition", Mapped("Roads.map"));

            Answer("Yes\n");
            host.Publish("Library://Other", "Roads");
            Assert.Equal("Library://Other/Roads.MapDefinition", Mapped("Roads.map"));
            Assert.Equal("", Mapped("Lights.map"));
        }

        [Fact]
        public void PublishOfAMapAddedAfterTheFirstPublishAddsItsEntry()
        {
            host.Publish("Library://Web", "Roads");
            var signs = new Drawing();
            documents.Documents.Add(new MapDocument(signs, new DisplayModelMap(streets, "Signs.map", "Signs", "")));
            AcadCore.DocumentManager.MdiActiveDocument = signs;

            host.Publish("Library://Web", "Signs");

            Assert.Equal("Library://Web/Signs.MapDefinition", Mapped("Signs.map"));
            Assert.Equal("Library://Web/Roads.MapDefinition", Mapped("Roads.map"));
        }

        [Fact]
        public void PublishFromADrawingWithoutMapDocumentWritesNothing()
        {
            host.Publish("Library://Web", "Roads");
            // A fresh drawing has no MapDocument in documents, so the next Publish only reports
            // that and keeps the first mapping.
            AcadCore.DocumentManager.MdiActiveDocument = new Drawing();

            host.Publish("Library://Other", "Roads");

            Assert.Contains("There is no Display Model stored in the Autocad Drawing", Output);
            Assert.Equal("Library://Web/Roads.MapDefinition", Mapped("Roads.map"));
        }

        /// <summary>
        /// Returns the map definition half of the pair stored for a map resource id under
        /// Streets.tbdm.
        /// </summary>
        private string Mapped(string mapResourceId) => settings.DisplayModelMappingToMapDefinition["Streets.tbdm"].Value[mapResourceId].Value;
    }
}
