// Plays the host's part, and no more, for the plug-in's entry points that run without WPF, on the
// stand-in host: it builds an application with a drawing that shows the two maps of a display model,
// draws the model through the plug-in's display model service, publishes the drawing's first map
// twice, clicks a plot transparency button and unloads the application.
// Usage: Autodesk.Map.IM.RibbonItems.Example PATH1 PATH2 (the two folders to publish the map to).
using System;
using System.IO;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Sys;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Display.GraphicsGeneration;
using Autodesk.Map.IM.Display.Settings;
using Autodesk.Map.IM.Display.Web;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Drawing = Autodesk.AutoCAD.ApplicationServices.Document;
using Application = Autodesk.Map.IM.Forms.Application;

namespace Autodesk.Map.IM.RibbonItems.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- PATH1 PATH2");
                return 2;
            }

            // The host: one open drawing, the active one, showing both maps of a display model.
            var drawing = new Drawing();
            CadApplication.DocumentManager.Add(drawing);
            CadApplication.DocumentManager.MdiActiveDocument = drawing;
            var displayModel = new DisplayModel("Example.xml", "Example", null);
            new DisplayModelMap(displayModel, "Example/Roads", "Roads", "UTM83-32").Layers.AddRange(new[] { "Road", "Road Axis" });
            new DisplayModelMap(displayModel, "Example/Water", "Water", "UTM83-32").Layers.Add("Water Pipe");
            var documentManager = new MapDocumentManager();
            foreach (var map in displayModel.Maps)
            {
                documentManager.Documents.Add(new MapDocument(drawing, map));
            }

            // The application with its workspace; its graphics generator holds the loaded display model.
            var settings = new DisplaySettings(DrawingOptionsTypes.Full);
            var generator = new GraphicsGenerator(settings, new DisplayModelRepository(Path.GetTempPath()), documentManager);
            generator.DisplayModel = displayModel;
            var application = new Application(new TBConnection(true, false));
            application.Services.AddService(typeof(IGraphicsGenerator), generator);
            application.Services.AddService(typeof(ISettings), settings);
            application.OpenWorkspace(new Workspace());
            application.Activate();

            var service = RibbonDisplayModelUIService.Instance();
            var drawn = service.DrawDisplayModel();
            Console.WriteLine("Drawn: {0} map document(s) of display model {1}", drawn.Count, service.CurrentDisplayModel.Definition.Name);

            // The host publishes the active drawing's first map, first to PATH1, then to PATH2.
            var firstMap = displayModel.Maps[0].Definition.Name;
            PublishToMapGuideListener.Instance.Publish(args[0], firstMap);
            PrintMapping(settings, args[0]);
            PublishToMapGuideListener.Instance.Publish(args[1], firstMap);
            PrintMapping(settings, args[1]);

            // The ribbon shows the plot transparency split button and the user clicks its second child.
            var splitButton = new PlotTransparencyOverrideSplitButton();
            splitButton.Items.Add(new RibbonCommandButton { SystemVariableValue = 0 });
            splitButton.Items.Add(new RibbonCommandButton { SystemVariableValue = 1 });
            splitButton.Initialize();
            var child = (RibbonCommandButton)splitButton.Items[1];
            child.CommandHandler.Execute(child);

            application.Shutdown();
            return 0;
        }

        private static void PrintMapping(ISettings settings, string path)
        {
            Console.WriteLine("Mapping after publishing to {0}:", path);
            foreach (var displayModel in settings.DisplayModelMappingToMapDefinition)
            {
                foreach (var map in displayModel.Value.Value)
                {
                    Console.WriteLine("  {0} / {1} -> {2}", displayModel.Value.Key, map.Value.Key, map.Value.Value.Length > 0 ? map.Value.Value : "(not published)");
                }
            }
        }
    }
}
