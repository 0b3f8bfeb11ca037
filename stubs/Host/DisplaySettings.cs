// Stand-in for the host's display settings, its publish-to-web listener and web configuration,
// its display model dialogs (on the console) and its usage waypoints (printed on the console).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Display.DisplayModelManagement;
using Autodesk.Map.IM.Data.Sys;
using Application = Autodesk.Map.IM.Forms.Application;

namespace Autodesk.Map.IM.Display.Settings
{
    public enum DrawingOptionsTypes
    {
        Full,
        Incremental
    }

    public static class Constants
    {
        public const string TBProviderName = "Autodesk.Map.IM.Provider";
    }

    public interface ISettings
    {
        event EventHandler LastUsedDisplayModelsChanged;

        IList<string> LastUsedDisplayModels { get; }

        IDictionary<string, string> LastUsedDisplayModelDictionary { get; }

        IDictionary<string, KeyValuePair<string, IDictionary<string, KeyValuePair<string, string>>>> DisplayModelMappingToMapDefinition { get; set; }

        DrawingOptionsTypes DrawingOptions { get; }

        bool Timing { get; }

        void WriteTiming(bool timing);

        void RemoveFromUsedDisplayModels(string displayModelResourceId);

        void PushLastUsedDisplayModel(string displayModelResourceId, string displayModelName);
    }

    /// <summary>
    /// The display settings of an application: the last used display models (most recent first,
    /// at most ten), the mapping of display model maps to published map definitions, the drawing
    /// option and the timing switch.
    /// </summary>
    public class DisplaySettings : ISettings
    {
        private const int MaximumLastUsed = 10;
        private readonly List<string> lastUsed = new List<string>();
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();

        public DisplaySettings(DrawingOptionsTypes drawingOptions)
        {
            DrawingOptions = drawingOptions;
            DisplayModelMappingToMapDefinition = new Dictionary<string, KeyValuePair<string, IDictionary<string, KeyValuePair<string, string>>>>();
        }

        public event EventHandler LastUsedDisplayModelsChanged;

        public IList<string> LastUsedDisplayModels
        {
            get { return lastUsed.AsReadOnly(); }
        }

        public IDictionary<string, string> LastUsedDisplayModelDictionary
        {
            get { return lastUsed.ToDictionary(id => id, id => names[id]); }
        }

        public IDictionary<string, KeyValuePair<string, IDictionary<string, KeyValuePair<string, string>>>> DisplayModelMappingToMapDefinition { get; set; }

        public DrawingOptionsTypes DrawingOptions { get; private set; }

        public bool Timing { get; private set; }

        public void WriteTiming(bool timing)
        {
            Timing = timing;
        }

        public void RemoveFromUsedDisplayModels(string displayModelResourceId)
        {
            if (lastUsed.Remove(displayModelResourceId))
            {
                names.Remove(displayModelResourceId);
                OnLastUsedDisplayModelsChanged();
            }
        }

        public void PushLastUsedDisplayModel(string displayModelResourceId, string displayModelName)
        {
            lastUsed.Remove(displayModelResourceId);
            lastUsed.Insert(0, displayModelResourceId);
            names[displayModelResourceId] = displayModelName;
            if (lastUsed.Count > MaximumLastUsed)
            {
                names.Remove(lastUsed[MaximumLastUsed]);
                lastUsed.RemoveAt(MaximumLastUsed);
            }
            OnLastUsedDisplayModelsChanged();
        }

        private void OnLastUsedDisplayModelsChanged()
        {
            if (LastUsedDisplayModelsChanged != null)
            {
                LastUsedDisplayModelsChanged(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Starts the style editor; StyleChanged tells of edited styles.
    /// </summary>
    public class StyleUIStarter
    {
        private static readonly StyleUIStarter instance = new StyleUIStarter();

        public event EventHandler StyleChanged;

        public static StyleUIStarter Instance()
        {
            return instance;
        }
    }
}

namespace Autodesk.Map.IM.Display.Web
{
    /// <summary>
    /// Tells of the host publishing a drawing's map to the web server.
    /// </summary>
    public class PublishToMapGuideListener
    {
        private static readonly PublishToMapGuideListener instance = new PublishToMapGuideListener();
        private readonly List<string> publishedResourceIds = new List<string>();

        public static PublishToMapGuideListener Instance
        {
            get { return instance; }
        }

        public event Action<string> BeforePublish;

        public event Action<string> Published;

        internal IEnumerable<string> PublishedResourceIds
        {
            get { return publishedResourceIds; }
        }

        /// <summary>
        /// Host action: the map is published to the folder (entry point) path; its new resource id
        /// is the path, the map's name and the resource type.
        /// </summary>
        public string Publish(string path, string mapName)
        {
            if (BeforePublish != null)
            {
                BeforePublish(path);
            }
            var mapResourceId = path + "/" + mapName + ".MapDefinition";
            publishedResourceIds.Add(mapResourceId);
            if (Published != null)
            {
                Published(mapResourceId);
            }
            return mapResourceId;
        }
    }
}

namespace Autodesk.Map.IM.Map.GWS.WebConfiguration
{
    using Autodesk.Map.IM.Display.Web;

    /// <summary>
    /// The web configuration of an application; its site holds what the host published.
    /// </summary>
    public class TBWebConfig
    {
        public TBWebConfig(Application application)
        {
        }

        public bool TestCurrentSiteInfo()
        {
            return true;
        }

        public IEnumerable<string> GetResourceList(string resourceType, bool recursive)
        {
            return PublishToMapGuideListener.Instance.PublishedResourceIds.Where(id => id.EndsWith("." + resourceType, StringComparison.Ordinal));
        }
    }
}

namespace Autodesk.Map.IM.CIP.Waypoints
{
    /// <summary>
    /// Usage waypoints, printed on the console.
    /// </summary>
    public static class GenerateGraphicWP
    {
        public static void SetWaypoint(string generationType, int count, bool enterpriseMode)
        {
            Console.WriteLine("Waypoint {0}: {1} graphics generation(s), enterprise mode {2}", generationType, count, enterpriseMode);
        }

        public static void SetWaypoint(string generationType, string drawingOption, int numberOfLayers, int numberOfMaps, double seconds)
        {
            Console.WriteLine("Waypoint {0}: drawing option {1}, {2} layer(s) in {3} map(s)", generationType, drawingOption, numberOfLayers, numberOfMaps);
        }
    }
}

namespace Autodesk.Map.IM.Display.GUI
{
    public enum EnhancedDisplayModelDialogMode
    {
        New,
        Edit,
        Clone,
        SaveAs
    }

    /// <summary>
    /// The display model properties window; the host shows it modeless.
    /// </summary>
    public class EnhancedDisplayModelPropertiesDialog
    {
        private readonly IDisplayModel displayModel;
        private readonly EnhancedDisplayModelDialogMode mode;

        public EnhancedDisplayModelPropertiesDialog(Application application, IDisplayModel displayModel, IDisplayModel originalDisplayModel, EnhancedDisplayModelDialogMode mode)
        {
            this.displayModel = displayModel;
            this.mode = mode;
        }

        public override string ToString()
        {
            return string.Format("Display model properties ({0}): {1}", mode, displayModel.Definition.Name);
        }
    }

    /// <summary>
    /// Asks what to draw when no display model is loaded: Ok imports the current layer settings
    /// into a new default display model, Keep draws with what is loaded.
    /// </summary>
    public static class DialogDefaultDisplayModel
    {
        public enum Result
        {
            Cancel,
            Ok,
            Keep
        }

        public static Result Show(Workspace workspace)
        {
            var answer = HostConsole.Ask("No display model is loaded. Create the default display model? [Ok/Keep/Cancel]");
            Result result;
            return answer != null && Enum.TryParse(answer.Trim(), true, out result) ? result : Result.Cancel;
        }
    }
}

namespace Autodesk.Map.IM.Display.GUI.ForWebShow
{
    /// <summary>
    /// Lets the user map display models to the published map definitions.
    /// </summary>
    public class ConfigDialog
    {
        public ConfigDialog(Application application, List<string> mapDefinitions)
        {
            HostConsole.Ask("Map definitions: " + string.Join(", ", mapDefinitions));
        }
    }
}
