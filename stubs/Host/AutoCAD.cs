// Stand-in for the CAD host's application services, editor, runtime and command line: system
// variables are stored and read back, drawings are plain objects, prompts and alerts talk on the
// console, and commands sent to the host are echoed as its command line would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly UIBindings uiBindings = new UIBindings();

        public static UIBindings UIBindings
        {
            get { return uiBindings; }
        }

        public static bool IsQuiescent
        {
            get { return true; }
        }

        public static DocumentCollection DocumentManager
        {
            get { return Core.Application.DocumentManager; }
        }

        public static object GetSystemVariable(string name)
        {
            return Core.Application.GetSystemVariable(name);
        }
    }

    public class UIBindings
    {
        private readonly CommandBindings commands = new CommandBindings();

        public CommandBindings Commands
        {
            get { return commands; }
        }
    }

    /// <summary>
    /// Every macro is a command of the host: running it echoes it on the command line.
    /// </summary>
    public class CommandBindings
    {
        public ICommand this[string macro]
        {
            get { return new MacroCommand(macro); }
        }

        private class MacroCommand : ICommand
        {
            private readonly string macro;

            public MacroCommand(string macro)
            {
                this.macro = macro;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                Console.WriteLine("Command: " + macro);
            }
        }
    }

    /// <summary>
    /// The open drawings and the active one.
    /// </summary>
    public class DocumentCollection
    {
        private readonly List<Document> documents = new List<Document>();

        public Document MdiActiveDocument { get; set; }

        /// <summary>
        /// Host action: a drawing is opened.
        /// </summary>
        public void Add(Document document)
        {
            documents.Add(document);
        }
    }

    /// <summary>
    /// A drawing: its editor (command line) and its user data.
    /// </summary>
    public class Document
    {
        private readonly Editor editor = new Editor();
        private readonly Hashtable userData = new Hashtable();

        public Editor Editor
        {
            get { return editor; }
        }

        public Hashtable UserData
        {
            get { return userData; }
        }

        public bool IsDisposed { get; private set; }

        public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            return new DocumentLock();
        }
    }

    public enum DocumentLockMode
    {
        ProtectedAutoWrite
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static readonly DocumentCollection documentManager = new DocumentCollection();
        private static readonly MainWindow mainWindow = new MainWindow();

        public static DocumentCollection DocumentManager
        {
            get { return documentManager; }
        }

        public static MainWindow MainWindow
        {
            get { return mainWindow; }
        }

        /// <summary>
        /// A variable that was never set reads as null.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            object value;
            systemVariables.TryGetValue(name, out value);
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            systemVariables[name] = value;
        }

        public static void ShowAlertDialog(string message)
        {
            HostConsole.Ask(message);
        }

        public static void ShowModelessWindow(object window)
        {
            Console.WriteLine(window);
        }
    }

    /// <summary>
    /// The host's main window; the console stand-in has no native window, so its handle is zero.
    /// </summary>
    public class MainWindow
    {
        public IntPtr Handle
        {
            get { return IntPtr.Zero; }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel
    }

    public class PromptResult
    {
        public PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; private set; }

        public string StringResult { get; private set; }
    }

    public class PromptFileNameResult : PromptResult
    {
        public PromptFileNameResult(PromptStatus status, string stringResult)
            : base(status, stringResult)
        {
        }
    }

    public class PromptKeywordOptions
    {
        private readonly KeywordCollection keywords = new KeywordCollection();

        public PromptKeywordOptions(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public KeywordCollection Keywords
        {
            get { return keywords; }
        }
    }

    public class KeywordCollection
    {
        private readonly Dictionary<string, string> localToGlobal = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Default { get; set; }

        public void Add(string globalName, string localName)
        {
            localToGlobal[globalName] = globalName;
            localToGlobal[localName] = globalName;
        }

        internal string Find(string answer)
        {
            string globalName;
            return localToGlobal.TryGetValue(answer, out globalName) ? globalName : null;
        }
    }

    /// <summary>
    /// The drawing's command line on the console.
    /// </summary>
    public class Editor
    {
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }

        public PromptFileNameResult GetFileNameForOpen(string message)
        {
            var answer = HostConsole.Ask(message);
            return answer == null
                ? new PromptFileNameResult(PromptStatus.Cancel, null)
                : new PromptFileNameResult(PromptStatus.OK, answer.Trim());
        }

        /// <summary>
        /// An empty answer takes the default keyword; an unknown one is asked again.
        /// </summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var message = options.Message;
            while (true)
            {
                var answer = HostConsole.Ask(message);
                if (answer == null)
                {
                    return new PromptResult(PromptStatus.Cancel, null);
                }
                var keyword = answer.Trim().Length == 0 ? options.Keywords.Default : options.Keywords.Find(answer.Trim());
                if (keyword != null)
                {
                    return new PromptResult(PromptStatus.OK, keyword);
                }
                message = "Invalid option keyword.";
            }
        }

        /// <summary>
        /// The view of the model space as the drawing opened: the plan view of the origin.
        /// </summary>
        public ViewTableRecord GetCurrentView()
        {
            return new ViewTableRecord();
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    using Autodesk.AutoCAD.Geometry;

    public class ViewTableRecord : IDisposable
    {
        public ViewTableRecord()
        {
            Width = 1;
            Height = 1;
            ViewDirection = new Vector3d(0, 0, 1);
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public double ViewTwist { get; set; }

        public Point2d CenterPoint { get; set; }

        public Vector3d ViewDirection { get; set; }

        public Point3d Target { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Session = 1,
        NoUndoMarker = 2
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
        }
    }

    public class Exception : System.Exception
    {
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>
        /// Sends a command string to the host's command line, which echoes it (^C for Ctrl+C).
        /// </summary>
        public static void Do_Cmd(string command, bool echo, bool activate, bool wait, bool undo)
        {
            Console.WriteLine("Command: " + command.Replace("\u0003", "^C").TrimEnd('\n'));
        }
    }
}
