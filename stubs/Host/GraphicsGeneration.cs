// Stand-in for the host's graphics generation: the generator that holds the current display model
// and "draws" it into the drawings that show its maps, and the manager of those map documents. It
// renders nothing; it keeps the state and raises the events a real generation raises.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Display.Settings;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Autodesk.Map.IM.Display.GraphicsGeneration
{
    public interface IGraphicsGenerator
    {
        event EventHandler<GraphicsGeneratorEventArgs> DisplayModelChanged;

        event EventHandler DisplayModelModified;

        event EventHandler<GraphicsGeneratorEventArgs> Generating;

        event EventHandler<GraphicsGeneratorEventArgs> Generated;

        event EventHandler<GraphicsGeneratorEventArgs> FeaturesRegenerating;

        event EventHandler<GraphicsGeneratorEventArgs> FeaturesRegenerated;

        event EventHandler<GraphicsGeneratorEventArgs> FeaturesHighlighting;

        event EventHandler<GraphicsGeneratorEventArgs> FeaturesHighlighted;

        event EventHandler<GraphicsGeneratorEventArgs> FeaturesUnHighlighting;

        event EventHandler<GraphicsGeneratorEventArgs> FeaturesUnHighlighted;

        event EventHandler<GraphicsGeneratorEventArgs> JobChanging;

        event EventHandler<GraphicsGeneratorEventArgs> JobChanged;

        ISettings Settings { get; }

        IDisplayModelRepository DisplayModelRepository { get; }

        IDocumentManager DocumentManager { get; }

        IDisplayModel DisplayModel { get; set; }

        IDisplayModel PreviousDisplayModel { get; }

        bool ShowProgressBar { get; set; }

        bool AutoLoadLayersOnly { get; set; }

        int NumberOfManagedDocuments { get; }

        bool CanImport { get; }

        IDisplayModel ImportAndSynchronize(IDisplayModel exampleDisplayModel, bool updateLayers);

        bool DetachDisplayModelDocuments(IDisplayModel displayModel);

        ICollection<IDocument> Draw();
    }

    public class GraphicsGenerator : IGraphicsGenerator
    {
        private readonly ISettings settings;
        private readonly IDisplayModelRepository displayModelRepository;
        private readonly MapDocumentManager documentManager;
        private IDisplayModel displayModel;

        public GraphicsGenerator(ISettings settings, IDisplayModelRepository displayModelRepository, MapDocumentManager documentManager)
        {
            this.settings = settings;
            this.displayModelRepository = displayModelRepository;
            this.documentManager = documentManager;
        }

        public event EventHandler<GraphicsGeneratorEventArgs> DisplayModelChanged;

        public event EventHandler DisplayModelModified;

        public event EventHandler<GraphicsGeneratorEventArgs> Generating;

        public event EventHandler<GraphicsGeneratorEventArgs> Generated;

        public event EventHandler<GraphicsGeneratorEventArgs> FeaturesRegenerating;

        public event EventHandler<GraphicsGeneratorEventArgs> FeaturesRegenerated;

        public event EventHandler<GraphicsGeneratorEventArgs> FeaturesHighlighting;

        public event EventHandler<GraphicsGeneratorEventArgs> FeaturesHighlighted;

        public event EventHandler<GraphicsGeneratorEventArgs> FeaturesUnHighlighting;

        public event EventHandler<GraphicsGeneratorEventArgs> FeaturesUnHighlighted;

        public event EventHandler<GraphicsGeneratorEventArgs> JobChanging;

        public event EventHandler<GraphicsGeneratorEventArgs> JobChanged;

        public ISettings Settings
        {
            get { return settings; }
        }

        public IDisplayModelRepository DisplayModelRepository
        {
            get { return displayModelRepository; }
        }

        public IDocumentManager DocumentManager
        {
            get { return documentManager; }
        }

        public IDisplayModel DisplayModel
        {
            get { return displayModel; }
            set
            {
                PreviousDisplayModel = displayModel;
                displayModel = value;
                Raise(DisplayModelChanged);
            }
        }

        public IDisplayModel PreviousDisplayModel { get; private set; }

        public bool ShowProgressBar { get; set; }

        public bool AutoLoadLayersOnly { get; set; }

        public int NumberOfManagedDocuments
        {
            get { return documentManager.Documents.Count; }
        }

        /// <summary>
        /// Layer settings can be imported from the drawings once some drawing shows a map.
        /// </summary>
        public bool CanImport
        {
            get { return documentManager.Documents.Count > 0; }
        }

        /// <summary>
        /// Builds a display model like the example from the maps that the drawings show now; those
        /// drawings then show the new model's maps.
        /// </summary>
        public IDisplayModel ImportAndSynchronize(IDisplayModel exampleDisplayModel, bool updateLayers)
        {
            if (exampleDisplayModel == null)
            {
                throw new ImportFromMapFailedException("There is no display model to import the layer settings into.");
            }
            var imported = new DisplayModel(exampleDisplayModel.ResourceId, exampleDisplayModel.Definition.Name, exampleDisplayModel.FileName);
            foreach (var document in documentManager.Documents.Where(d => d.DisplayModelMap.DisplayModel == exampleDisplayModel))
            {
                var shown = document.DisplayModelMap;
                var map = new DisplayModelMap(imported, shown.ResourceId, shown.Definition.Name, shown.Definition.CoordinateSystem);
                map.Layers.AddRange(shown.Layers);
                document.DisplayModelMap = map;
            }
            return imported;
        }

        public bool DetachDisplayModelDocuments(IDisplayModel displayModel)
        {
            return documentManager.Documents.RemoveAll(d => d.DisplayModelMap.DisplayModel == displayModel) > 0;
        }

        /// <summary>
        /// Draws the current display model into the drawings that show its maps: creating their
        /// layers modifies the display model while the generation runs.
        /// </summary>
        public ICollection<IDocument> Draw()
        {
            if (displayModel == null)
            {
                throw new GraphicsGenerationException("There is no display model to draw.");
            }
            Raise(Generating);
            var drawn = documentManager.GetAssociatedDocuments(displayModel);
            foreach (var document in drawn)
            {
                if (DisplayModelModified != null)
                {
                    DisplayModelModified(document, EventArgs.Empty);
                }
            }
            Raise(Generated);
            return drawn;
        }

        /// <summary>
        /// Host action: the user changes the display model's layer settings.
        /// </summary>
        public void ModifyDisplayModel()
        {
            if (DisplayModelModified != null)
            {
                DisplayModelModified(this, EventArgs.Empty);
            }
        }

        private void Raise(EventHandler<GraphicsGeneratorEventArgs> handler)
        {
            if (handler != null)
            {
                handler(this, new GraphicsGeneratorEventArgs(displayModel));
            }
        }
    }

    public class GraphicsGeneratorEventArgs : EventArgs
    {
        public GraphicsGeneratorEventArgs(IDisplayModel displayModel)
        {
            DisplayModel = displayModel;
        }

        public IDisplayModel DisplayModel { get; private set; }
    }

    public interface IDocument
    {
        IDisplayModelMap DisplayModelMap { get; }

        bool Activate();
    }

    public interface IMapDocument : IDocument
    {
        AcadDocument AutoCadDocument { get; }
    }

    public interface IDocumentManager
    {
        void WriteMessage(string message);

        void AddDocumentsUserData(IDisplayModel displayModel);

        void UpdateLayerSynchronizationInfo(IDisplayModel displayModel);

        IList<IDocument> GetAssociatedDocuments(IDisplayModel displayModel);
    }

    public interface IMapDocumentManager : IDocumentManager
    {
        IMapDocument GetAssociatedMapDocument(AcadDocument document);
    }

    /// <summary>
    /// A drawing that shows a map of a display model.
    /// </summary>
    public class MapDocument : IMapDocument
    {
        public MapDocument(AcadDocument autoCadDocument, IDisplayModelMap displayModelMap)
        {
            AutoCadDocument = autoCadDocument;
            DisplayModelMap = displayModelMap;
        }

        public AcadDocument AutoCadDocument { get; private set; }

        public IDisplayModelMap DisplayModelMap { get; internal set; }

        public bool Activate()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = AutoCadDocument;
            return true;
        }
    }

    public class MapDocumentManager : IMapDocumentManager
    {
        private readonly List<MapDocument> documents = new List<MapDocument>();

        /// <summary>
        /// Host setup: add the drawings that show maps.
        /// </summary>
        public List<MapDocument> Documents
        {
            get { return documents; }
        }

        public void WriteMessage(string message)
        {
            var active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (active != null)
            {
                active.Editor.WriteMessage(message);
            }
        }

        /// <summary>
        /// Each drawing that shows the display model notes its name.
        /// </summary>
        public void AddDocumentsUserData(IDisplayModel displayModel)
        {
            foreach (var document in documents.Where(d => d.DisplayModelMap.DisplayModel == displayModel))
            {
                document.AutoCadDocument.UserData["DisplayModelName"] = displayModel.Definition.Name;
            }
        }

        /// <summary>
        /// The stand-in draws no layers, so there is no synchronization information to update.
        /// </summary>
        public void UpdateLayerSynchronizationInfo(IDisplayModel displayModel)
        {
        }

        public IList<IDocument> GetAssociatedDocuments(IDisplayModel displayModel)
        {
            return documents.Where(d => d.DisplayModelMap.DisplayModel == displayModel).ToList<IDocument>();
        }

        public IMapDocument GetAssociatedMapDocument(AcadDocument document)
        {
            return documents.FirstOrDefault(d => d.AutoCadDocument == document);
        }
    }

    public class ImportFromMapFailedException : System.Exception
    {
        public ImportFromMapFailedException(string message)
            : base(message)
        {
        }
    }

    public class GraphicsGenerationException : System.Exception
    {
        public GraphicsGenerationException(string message)
            : base(message)
        {
        }
    }

    public class DrawingInMapFailedException : System.Exception
    {
    }

    public class IsBlockedException : System.Exception
    {
    }
}
