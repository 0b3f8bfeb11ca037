// Stand-in for the host's ribbon library (Autodesk.Windows and its theme manager), the map theme
// reactor and the CAD ribbon's command button: plain classes holding the state src/ sets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    /// <summary>
    /// Setting ToolTip or ShowToolTipOnDisabled raises no PropertyChanged here; only code that
    /// calls NotifyPropertyChanged does. The ribbon library's items notify a bound ribbon when
    /// their properties change.
    /// </summary>
    public class RibbonItem : INotifyPropertyChanged
    {
        public object ToolTip { get; set; }

        public bool ShowToolTipOnDisabled { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A ribbon button; the ribbon hands a click to its command handler with the button as parameter.
    /// </summary>
    public class RibbonButton : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonSplitButton : RibbonButton
    {
        private readonly Collection<RibbonItem> items = new Collection<RibbonItem>();

        public Collection<RibbonItem> Items
        {
            get { return items; }
        }

        /// <summary>
        /// Host action: the ribbon initializes the button once it is shown.
        /// </summary>
        public void Initialize()
        {
            OnInitialized(this, EventArgs.Empty);
        }

        protected virtual void OnInitialized(object sender, EventArgs e)
        {
        }

        protected virtual void OnUninitialized(object sender, EventArgs e)
        {
        }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }

        public object Content { get; set; }

        public object ExpandedContent { get; set; }

        public string Command { get; set; }

        public string HelpTopic { get; set; }

        public bool IsHelpEnabled { get; set; }
    }

    public enum TaskDialogCommonButtons
    {
        None,
        Close,
        Cancel
    }

    public enum TaskDialogIcon
    {
        None,
        Warning
    }

    public class TaskDialogButton
    {
        public TaskDialogButton(int id, string text)
        {
            Id = id;
            Text = text;
        }

        public int Id { get; private set; }

        public string Text { get; private set; }
    }

    /// <summary>
    /// A task dialog on the console: it prints its texts and buttons and returns the id of the
    /// button whose id or text is typed; any other answer or the end of input gives 0 (cancel).
    /// </summary>
    public class TaskDialog
    {
        private readonly List<TaskDialogButton> buttons = new List<TaskDialogButton>();

        public bool AllowDialogCancellation { get; set; }

        public string WindowTitle { get; set; }

        public string MainInstruction { get; set; }

        public string ContentText { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; }

        public TaskDialogIcon MainIcon { get; set; }

        public bool UseCommandLinks { get; set; }

        public List<TaskDialogButton> Buttons
        {
            get { return buttons; }
        }

        public static TaskDialog CreateFromFile(Uri uri, string name, object owner)
        {
            return new TaskDialog { WindowTitle = name, MainInstruction = uri.OriginalString };
        }

        /// <summary>
        /// The owner window handle is ignored and the dialog goes to the console, whereas the
        /// library uses the handle as the dialog's parent window.
        /// </summary>
        public int Show(IntPtr owner)
        {
            return Show();
        }

        public int Show()
        {
            var text = WindowTitle + Environment.NewLine + MainInstruction;
            if (!string.IsNullOrEmpty(ContentText))
            {
                text += Environment.NewLine + ContentText;
            }
            foreach (var button in buttons)
            {
                text += Environment.NewLine + "  " + button.Id + ": " + button.Text;
            }
            if (CommonButtons != TaskDialogCommonButtons.None)
            {
                text += Environment.NewLine + "  " + CommonButtons;
            }
            var answer = HostConsole.Ask(text);
            foreach (var button in buttons)
            {
                if (answer != null && (answer.Trim() == button.Id.ToString() || string.Equals(answer.Trim(), button.Text, StringComparison.OrdinalIgnoreCase)))
                {
                    return button.Id;
                }
            }
            return 0;
        }
    }
}

namespace Autodesk.Windows.Themes
{
    public static class ThemeManager
    {
        private static readonly ThemeImageSources imageSources = new ThemeImageSources();

        public static ThemeImageSources ImageSources
        {
            get { return imageSources; }
        }
    }

    public class ThemeImageSources
    {
        private readonly ThemeImages images = new ThemeImages();

        public ThemeImages Images
        {
            get { return images; }
        }
    }

    /// <summary>
    /// The current theme's images by resource key; a key the theme does not hold gives null.
    /// </summary>
    public class ThemeImages
    {
        /// <summary>
        /// Starts empty, so every key gives null until an image is set. The host's theme supplies
        /// its own images.
        /// </summary>
        private readonly Dictionary<string, object> images = new Dictionary<string, object>();

        public object this[string key]
        {
            get
            {
                object image;
                images.TryGetValue(key, out image);
                return image;
            }
            set { images[key] = value; }
        }
    }
}

namespace AcMapThemeUtilMgd
{
    public interface IThemeChange
    {
    }

    public class AcMapThemeReactor
    {
        private static readonly AcMapThemeReactor instance = new AcMapThemeReactor();
        /// <summary>
        /// Subscribers are only kept in this list; this stub never notifies them of a theme change,
        /// as the host's reactor does.
        /// </summary>
        private readonly List<IThemeChange> subscribers = new List<IThemeChange>();

        public static AcMapThemeReactor Instance
        {
            get { return instance; }
        }

        public void AddSubscriber(IThemeChange subscriber)
        {
            subscribers.Add(subscriber);
        }

        public void RemoveSubscriber(IThemeChange subscriber)
        {
            subscribers.Remove(subscriber);
        }
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    public class RibbonCommandButton : Autodesk.Windows.RibbonButton
    {
        public object SystemVariableValue { get; set; }

        public object Image { get; set; }

        public object LargeImage { get; set; }
    }
}
