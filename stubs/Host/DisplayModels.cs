// Stand-in for the host's display model management: display models with their maps, the
// repository that loads and saves them as small XML files, resource ids of files, the filter
// setter, viewport boxes and the file and string helpers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Autodesk.Map.IM.Display.DisplayModelManagement.Schema;
using Autodesk.Map.IM.Display.ResourceManager;
using Autodesk.Map.IM.Display.Settings;
using Autodesk.Map.IM.Data.Sys;
using Autodesk.Map.IM.Graphic;
using Autodesk.Map.IM.Tools.Extensions;

namespace Autodesk.Map.IM.Display.DisplayModelManagement
{
    /// <summary>
    /// Display models live in memory as DisplayModel objects, and the DisplayModelMap constructor
    /// adds each map to its model. The repository writes them to XML files under its directory,
    /// where a resource id is joined onto the directory path, and reads them back from there. Load
    /// reads the model's name attribute and each Map element with its Layer names. It maps a
    /// missing file, an IO failure and malformed XML to three exception types that all derive from
    /// DisplayModelException. SaveAs refuses an existing file unless overwrite is set, wraps IO and
    /// access failures, and raises Saved only after the file is written; its updateLastUsed flag is
    /// not read. The factories return an empty, unsaved model, and the filter setter only keeps its
    /// filter text in a private field.
    /// </summary>
    public interface IDisplayModelItem
    {
        string FileName { get; }
    }

    public interface IDisplayModel : IDisplayModelItem, ICloneable
    {
        string ResourceId { get; }

        DisplayModelDefinition Definition { get; }

        IList<IDisplayModelMap> Maps { get; }

        bool ContainsAnyLayers { get; }

        bool IsInternal { get; }

        bool ContainsProviderSpecificFunctions { get; }

        void StripProviderSpecificFunctions();

        bool CanWriteDisplayModelFiles(IDisplayModelRepository repository);
    }

    public interface IDisplayModelMap
    {
        string ResourceId { get; }

        DisplayModelMapDefinition Definition { get; }

        IDisplayModel DisplayModel { get; }

        IList<string> Layers { get; }
    }

    public class DisplayModelDefinition
    {
        public DisplayModelDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class DisplayModelMapDefinition
    {
        public DisplayModelMapDefinition(string name, string coordinateSystem)
        {
            Name = name;
            CoordinateSystem = coordinateSystem;
        }

        public string Name { get; private set; }

        public string CoordinateSystem { get; private set; }

        public Box2DType LastViewport { get; set; }
    }

    public class DisplayModel : IDisplayModel
    {
        private readonly List<IDisplayModelMap> maps = new List<IDisplayModelMap>();

        public DisplayModel(string resourceId, string name, string fileName)
        {
            ResourceId = resourceId;
            Definition = new DisplayModelDefinition(name);
            FileName = fileName;
        }

        public string ResourceId { get; private set; }

        public DisplayModelDefinition Definition { get; private set; }

        public string FileName { get; private set; }

        public IList<IDisplayModelMap> Maps
        {
            get { return maps; }
        }

        public bool ContainsAnyLayers
        {
            get { return maps.Any(map => map.Layers.Count > 0); }
        }

        /// <summary>
        /// Host setup: a display model that the host keeps for itself.
        /// </summary>
        public bool IsInternal { get; set; }

        /// <summary>
        /// Host setup: some layer uses functions of one data provider only.
        /// </summary>
        public bool ContainsProviderSpecificFunctions { get; set; }

        public void StripProviderSpecificFunctions()
        {
            ContainsProviderSpecificFunctions = false;
        }

        /// <summary>
        /// The display model's file may be written when it is missing or not read-only.
        /// </summary>
        public bool CanWriteDisplayModelFiles(IDisplayModelRepository repository)
        {
            var path = FileName ?? Path.Combine(repository.RepositoryDirectory.FullName, ResourceId);
            return new FileInfo(path).IsWriteable();
        }

        public object Clone()
        {
            var clone = new DisplayModel(ResourceId, Definition.Name, FileName) { IsInternal = IsInternal, ContainsProviderSpecificFunctions = ContainsProviderSpecificFunctions };
            foreach (var map in maps)
            {
                new DisplayModelMap(clone, map.ResourceId, map.Definition.Name, map.Definition.CoordinateSystem).Layers.AddRange(map.Layers);
            }
            return clone;
        }
    }

    public class DisplayModelMap : IDisplayModelMap
    {
        private readonly List<string> layers = new List<string>();

        /// <summary>
        /// Host setup: a map of the display model, added to its maps.
        /// </summary>
        public DisplayModelMap(DisplayModel displayModel, string resourceId, string name, string coordinateSystem)
        {
            DisplayModel = displayModel;
            ResourceId = resourceId;
            Definition = new DisplayModelMapDefinition(name, coordinateSystem);
            displayModel.Maps.Add(this);
        }

        public string ResourceId { get; private set; }

        public DisplayModelMapDefinition Definition { get; private set; }

        public IDisplayModel DisplayModel { get; private set; }

        /// <summary>
        /// The names of the map's layers.
        /// </summary>
        public List<string> Layers
        {
            get { return layers; }
        }

        IList<string> IDisplayModelMap.Layers
        {
            get { return layers; }
        }
    }

    public interface IDisplayModelRepository
    {
        event EventHandler<DisplayModelEventArgs> Saved;

        event EventHandler RepositoryDirectoryChanged;

        DirectoryInfo RepositoryDirectory { get; }

        IDisplayModel Load(string resourceId);

        void SaveAs(IDisplayModel displayModel, string resourceId, bool overwrite, bool updateLastUsed);
    }

    /// <summary>
    /// Display models stored as files in a directory; a resource id is a file's path relative to it.
    /// </summary>
    public class DisplayModelRepository : IDisplayModelRepository
    {
        private readonly DirectoryInfo repositoryDirectory;

        public DisplayModelRepository(string directory)
        {
            repositoryDirectory = new DirectoryInfo(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        }

        public event EventHandler<DisplayModelEventArgs> Saved;

        public event EventHandler RepositoryDirectoryChanged;

        public DirectoryInfo RepositoryDirectory
        {
            get { return repositoryDirectory; }
        }

        public IDisplayModel Load(string resourceId)
        {
            var path = Path.Combine(repositoryDirectory.FullName, resourceId);
            if (!File.Exists(path))
            {
                throw new ResourceDoesNotExistException(string.Format("Display model '{0}' does not exist.", resourceId));
            }
            XElement root;
            try
            {
                root = XElement.Load(path);
            }
            catch (IOException e)
            {
                throw new RMFileNotReadableException(string.Format("Display model file '{0}' cannot be read.", path), e);
            }
            catch (XmlException e)
            {
                throw new ResourceInvalidException(string.Format("Display model '{0}' is not valid: {1}", resourceId, e.Message));
            }
            var displayModel = new DisplayModel(resourceId, (string)root.Attribute("name"), path);
            foreach (var mapElement in root.Elements("Map"))
            {
                var map = new DisplayModelMap(displayModel, (string)mapElement.Attribute("resourceId"), (string)mapElement.Attribute("name"), (string)mapElement.Attribute("coordinateSystem"));
                map.Layers.AddRange(mapElement.Elements("Layer").Select(layer => (string)layer.Attribute("name")));
            }
            return displayModel;
        }

        public void SaveAs(IDisplayModel displayModel, string resourceId, bool overwrite, bool updateLastUsed)
        {
            var path = Path.Combine(repositoryDirectory.FullName, resourceId);
            if (!overwrite && File.Exists(path))
            {
                throw new DisplayModelException(string.Format("Display model '{0}' exists already.", resourceId), null);
            }
            var root = new XElement("DisplayModel", new XAttribute("name", displayModel.Definition.Name),
                displayModel.Maps.Select(map => new XElement("Map",
                    new XAttribute("resourceId", map.ResourceId),
                    new XAttribute("name", map.Definition.Name),
                    new XAttribute("coordinateSystem", map.Definition.CoordinateSystem ?? string.Empty),
                    map.Layers.Select(layer => new XElement("Layer", new XAttribute("name", layer))))));
            try
            {
                root.Save(path);
            }
            catch (IOException e)
            {
                throw new DisplayModelException(string.Format("Display model '{0}' could not be saved.", resourceId), e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new DisplayModelException(string.Format("Display model '{0}' could not be saved.", resourceId), e);
            }
            if (Saved != null)
            {
                Saved(this, new DisplayModelEventArgs());
            }
        }
    }

    public class DisplayModelEventArgs : EventArgs
    {
    }

    public class DisplayModelException : System.Exception
    {
        public DisplayModelException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ResourceDoesNotExistException : DisplayModelException
    {
        public ResourceDoesNotExistException(string message)
            : base(message, null)
        {
        }
    }

    public static class DisplayModelFactory
    {
        /// <summary>
        /// A new display model with no maps, not yet saved.
        /// </summary>
        public static IDisplayModel Create(ISettings settings)
        {
            return new DisplayModel(null, string.Empty, null);
        }
    }

    public static class DefaultDisplayModelCreator
    {
        /// <summary>
        /// The stand-in's repository holds no template, so the default display model starts empty.
        /// </summary>
        public static IDisplayModel Create(ISettings settings, Workspace workspace, bool importCurrentLayerSettings)
        {
            return DisplayModelFactory.Create(settings);
        }
    }

    public interface IFilterSetter
    {
        bool OnlyOnTopobaseLayers { set; }

        bool TransformCoordSysInFilter { set; }

        void ApplyViewport(Polygon viewport);

        void ReplaceFilter(string pattern, string replacement);
    }

    public static class FilterSetterFactory
    {
        public static IFilterSetter Create(IDisplayModelMap displayModelMap)
        {
            return new FilterSetter();
        }

        /// <summary>
        /// Builds the spatial filter text of a map's layers.
        /// </summary>
        private class FilterSetter : IFilterSetter
        {
            private string filter = string.Empty;

            public bool OnlyOnTopobaseLayers { get; set; }

            public bool TransformCoordSysInFilter { get; set; }

            public void ApplyViewport(Polygon viewport)
            {
                filter = "GEOM INTERSECTS POLYGON((" + string.Join(", ", viewport.Select(point => string.Format(CultureInfo.InvariantCulture, "{0} {1}", point.X, point.Y))) + "))";
            }

            public void ReplaceFilter(string pattern, string replacement)
            {
                filter = Regex.Replace(filter, pattern, replacement);
            }
        }
    }
}

namespace Autodesk.Map.IM.Display.DisplayModelManagement.Schema
{
    public class Box2DType
    {
        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }
    }
}

namespace Autodesk.Map.IM.Display.ResourceManager
{
    using Autodesk.Map.IM.Display.DisplayModelManagement;

    public static class ResourceService
    {
        /// <summary>
        /// A file in the repository is known by its path relative to the repository; any other by
        /// its full path.
        /// </summary>
        public static string GetResourceIdForDisplayModelFileName(string fileName, string repositoryPath)
        {
            var fullName = Path.GetFullPath(fileName);
            var repository = Path.GetFullPath(repositoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullName.StartsWith(repository, StringComparison.OrdinalIgnoreCase) ? fullName.Substring(repository.Length) : fullName;
        }
    }

    public class RMFileNotReadableException : DisplayModelException
    {
        public RMFileNotReadableException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ResourceInvalidException : DisplayModelException
    {
        public ResourceInvalidException(string message)
            : base(message, null)
        {
        }
    }
}

namespace Autodesk.Map.IM.Graphic
{
    public class LinePoint
    {
        public LinePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }

        public double Y { get; private set; }
    }

    public class Polygon : Collection<LinePoint>
    {
    }
}

namespace Autodesk.Map.IM.Tools.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// A file may be written when it does not exist yet or is not read-only.
        /// </summary>
        public static bool IsWriteable(this FileInfo file)
        {
            return !file.Exists || !file.IsReadOnly;
        }

        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }
    }
}
