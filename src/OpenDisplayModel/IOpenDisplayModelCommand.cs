/*
 * Defines how a display model file is chosen: an implementation asks the user for a file, returns
 * whether one was accepted, and then exposes its full path and bare file name.
 */
using JetBrains.Annotations;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

using Autodesk.Map.IM.Forms.UserControls.Utils;
using Autodesk.Map.IM.RibbonItems.Properties;

namespace Autodesk.Map.IM.RibbonItems.OpenDisplayModel {
    internal interface IOpenDisplayModelCommand {
        string FullPathName { get; }
        string FileName { get; }

        bool AskForDisplayModelFile();
    }
}
