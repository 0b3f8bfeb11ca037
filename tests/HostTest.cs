using System;
using System.IO;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Display.GraphicsGeneration;
using Autodesk.Map.IM.Display.Settings;
using Application = Autodesk.Map.IM.Forms.Application;

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    /// <summary>
    /// Plays the host for a test: its console (answers in, messages out) and a folder for display
    /// model files, both given back when the test ends.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private readonly TextReader oldIn = Console.In;
        private readonly TextWriter oldOut = Console.Out;
        private readonly StringWriter output = new StringWriter();

        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        protected HostTest()
        {
            Console.SetOut(output);
            Answer("");
        }

        protected string Output => output.ToString();

        protected static void Answer(string lines) => Console.SetIn(new StringReader(lines));

        protected GraphicsGenerator Generator(MapDocumentManager documents = null) =>
            new GraphicsGenerator(new DisplaySettings(DrawingOptionsTypes.Full), new DisplayModelRepository(Folder), documents ?? new MapDocumentManager());

        /// <summary>
        /// An application that offers the generator and becomes the active one.
        /// </summary>
        protected static Application Start(IGraphicsGenerator generator, bool enterpriseMode = false)
        {
            var application = new Application(new TBConnection(true, false, new ConnectionIdentifier(enterpriseMode, "")));
            application.Services.AddService(typeof(IGraphicsGenerator), generator);
            application.Activate();
            return application;
        }

        public void Dispose()
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
            Directory.Delete(Folder, true);
        }
    }
}
