// Stand-in for the host's industry-model application layer: the application with its workspace,
// documents and services, the documents' activation, and the console task dialogs. The public
// methods marked as host actions let a caller play the host.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Sys;
using Autodesk.Map.IM.Forms.Events;

namespace Autodesk.Map.IM.Forms
{
    public class Application
    {
        private static Application active;
        private readonly TBConnection connection;
        private readonly Documents documents = new Documents();
        private readonly ServiceContainer services = new ServiceContainer();

        public Application(TBConnection connection)
        {
            this.connection = connection;
        }

        public static Application Active
        {
            get { return active; }
        }

        public static event EventHandler<ApplicationActivatedEventArgs> ApplicationActivated;

        public event EventHandler WorkspaceOpened;

        public event EventHandler WorkspaceRefreshed;

        public event EventHandler WorkspaceClose;

        public event EventHandler WorkspaceClosed;

        public event EventHandler InitComplete;

        public event EventHandler Unload;

        public TBConnection Connection
        {
            get { return connection; }
        }

        public Documents Documents
        {
            get { return documents; }
        }

        public ServiceContainer Services
        {
            get { return services; }
        }

        public Workspace Workspace { get; private set; }

        public void MsgBox(string text)
        {
            HostConsole.Ask(text);
        }

        public void MessageBox(string text, string caption)
        {
            HostConsole.Ask(caption + ": " + text);
        }

        /// <summary>
        /// Host action: this application becomes the active one.
        /// </summary>
        public void Activate()
        {
            active = this;
            if (ApplicationActivated != null)
            {
                ApplicationActivated(this, new ApplicationActivatedEventArgs(this));
            }
        }

        /// <summary>
        /// Host action: the application is unloaded; it is no longer the active one.
        /// </summary>
        public void Shutdown()
        {
            if (Unload != null)
            {
                Unload(this, EventArgs.Empty);
            }
            if (active == this)
            {
                active = null;
            }
        }

        /// <summary>
        /// Host action: a workspace is opened.
        /// </summary>
        public void OpenWorkspace(Workspace workspace)
        {
            Workspace = workspace;
            Raise(WorkspaceOpened);
        }

        /// <summary>
        /// Host action: the open workspace is refreshed.
        /// </summary>
        public void RefreshWorkspace()
        {
            Raise(WorkspaceRefreshed);
        }

        /// <summary>
        /// Host action: the workspace is closed; WorkspaceClose comes while it is still open.
        /// </summary>
        public void CloseWorkspace()
        {
            Raise(WorkspaceClose);
            Workspace = null;
            Raise(WorkspaceClosed);
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The services an application offers, by type.
    /// </summary>
    public class ServiceContainer
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// Host setup: the application registers a service.
        /// </summary>
        public void AddService(Type serviceType, object service)
        {
            services[serviceType] = service;
        }

        public object GetService(Type serviceType)
        {
            object service;
            services.TryGetValue(serviceType, out service);
            return service;
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }
    }

    /// <summary>
    /// The application's documents; setting Active deactivates the old one and activates the new.
    /// </summary>
    public class Documents : IEnumerable<Document>
    {
        private readonly List<Document> documents = new List<Document>();
        private Document active;

        public Document Active
        {
            get { return active; }
            set
            {
                var old = active;
                active = value;
                if (old != null)
                {
                    old.OnDeActivated();
                }
                if (value != null)
                {
                    value.OnActivated();
                }
            }
        }

        /// <summary>
        /// Host setup: a document is opened in the application.
        /// </summary>
        public void Add(Document document)
        {
            documents.Add(document);
        }

        public IEnumerator<Document> GetEnumerator()
        {
            return documents.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Document
    {
        private readonly TBConnection connection;
        private readonly DialogCollection dialogs = new DialogCollection();

        public Document(TBConnection connection)
        {
            this.connection = connection;
        }

        public event EventHandler Activated;

        public event EventHandler DeActivated;

        public TBConnection Connection
        {
            get { return connection; }
        }

        public DialogCollection Dialogs
        {
            get { return dialogs; }
        }

        internal void OnActivated()
        {
            if (Activated != null)
            {
                Activated(this, EventArgs.Empty);
            }
        }

        internal void OnDeActivated()
        {
            if (DeActivated != null)
            {
                DeActivated(this, EventArgs.Empty);
            }
        }
    }

    public class DialogCollection
    {
        private readonly Dictionary<string, Dialog> dialogs = new Dictionary<string, Dialog>();

        /// <summary>
        /// Host setup: a form of the document.
        /// </summary>
        public void Add(Dialog dialog)
        {
            dialogs[dialog.Name] = dialog;
        }

        public Dialog Item(string name)
        {
            Dialog dialog;
            dialogs.TryGetValue(name, out dialog);
            return dialog;
        }
    }

    /// <summary>
    /// A form over a table; showing it prints the table and its filter.
    /// </summary>
    public class Dialog
    {
        public Dialog(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string Filter { get; set; }

        public void Show()
        {
            Console.WriteLine("Form " + Name + " [" + Filter + "]");
        }
    }
}

namespace Autodesk.Map.IM.Forms.Events
{
    public class ApplicationActivatedEventArgs : EventArgs
    {
        public ApplicationActivatedEventArgs(Application activeApplication)
        {
            ActiveApplication = activeApplication;
        }

        public Application ActiveApplication { get; private set; }
    }
}

namespace Autodesk.Map.IM.Forms.Desktop
{
    [Flags]
    public enum TaskDialogButtons
    {
        Yes = 1,
        No = 2,
        YesNo = Yes | No,
        Close = 4
    }

    public enum TaskDialogIcons
    {
        Default,
        Warning
    }

    public enum TaskDialogResult
    {
        Cancel,
        Yes,
        No,
        Close
    }

    /// <summary>
    /// The host's task dialog on the console: the answer is the name of one of its buttons; any
    /// other answer is asked again, and the end of input cancels.
    /// </summary>
    public static class TaskDialog
    {
        public static TaskDialogResult Show(string instruction, string title, TaskDialogButtons buttons, TaskDialogIcons icon)
        {
            return Show(instruction, title, buttons, icon, null, false);
        }

        public static TaskDialogResult Show(string instruction, string title, TaskDialogButtons buttons, TaskDialogIcons icon, string details, bool expanded)
        {
            var text = title + Environment.NewLine + instruction;
            if (!string.IsNullOrEmpty(details))
            {
                text += Environment.NewLine + details;
            }
            var names = new List<string>();
            foreach (var button in new[] { TaskDialogButtons.Yes, TaskDialogButtons.No, TaskDialogButtons.Close })
            {
                if ((buttons & button) == button)
                {
                    names.Add(button.ToString());
                }
            }
            text += Environment.NewLine + "[" + string.Join("/", names) + "]";
            while (true)
            {
                var answer = HostConsole.Ask(text);
                if (answer == null)
                {
                    return TaskDialogResult.Cancel;
                }
                var name = names.Find(n => string.Equals(n, answer.Trim(), StringComparison.OrdinalIgnoreCase));
                if (name != null)
                {
                    return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), name);
                }
            }
        }
    }
}

namespace Autodesk.Map.IM.Forms.UserControls.Utils
{
    /// <summary>
    /// Shows the wait cursor while it lives; the console has no cursor to change.
    /// </summary>
    public sealed class OverrideCursorWait : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
