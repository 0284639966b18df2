// Stand-in for Autodesk Revit's RevitAPIUI.dll (external applications and commands, UIApplication,
// UIControlledApplication): own code written from the add-in's callers.
// UIControlledApplication records the tabs, panels and items an add-in creates and the panes it registers;
// its events are plain C# events a host or a test raises through the stand-in-only Raise* methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
        public View View { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        public AddInId ActiveAddInId => Application?.ActiveAddInId;
        // No main window in the stand-in.
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (id == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("id");
            if (!DockablePane.Registered.TryGetValue(id.Guid, out var pane))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("No dockable pane with this id is registered.");
            return pane;
        }

        // Revit runs a posted command after the current API call returns; the stand-in has no command
        // loop, so it queues them (stand-in only: PostedCommands) for a host or test to read.
        public void PostCommand(RevitCommandId commandId) => PostedCommands.Enqueue(commandId);
        public Queue<RevitCommandId> PostedCommands { get; } = new Queue<RevitCommandId>();

        // stand-in only: makes the document the active one, as opening it in Revit's window does.
        public UIDocument OpenAndActivate(Document document)
        {
            ActiveUIDocument = document == null ? null : new UIDocument(document) { App = this };
            return ActiveUIDocument;
        }
    }

    public class UIControlledApplication
    {
        // Panels of the Add-Ins tab (CreateRibbonPanel(string)) go under this name.
        const string AddInsTab = "Add-Ins";
        readonly List<string> _tabs = new List<string>();
        readonly Dictionary<string, List<RibbonPanel>> _panels = new Dictionary<string, List<RibbonPanel>>();
        readonly List<DockablePane> _panes = new List<DockablePane>();

        // stand-in only: Revit makes this for each add-in; a host makes it with the session's Application.
        public UIControlledApplication(Application application)
        {
            Application = application;
            ControlledApplication = new ControlledApplication(application);
        }

        // stand-in only: the session application behind ControlledApplication.
        public Application Application { get; }
        public ControlledApplication ControlledApplication { get; }
        // The host sets the add-in's id on the Application (stand-in-only Application.ActiveAddInId setter).
        public AddInId ActiveAddInId => Application.ActiveAddInId;

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("tabName is empty.");
            if (_tabs.Contains(tabName) || tabName == AddInsTab)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named '" + tabName + "' already exists.");
            _tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
            AdWindowsMirror.Add(tabName, null, null, null);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_panels.ContainsKey(tabName ?? ""))
                throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named '" + tabName + "' exists.");
            return AddPanel(tabName, panelName);
        }

        RibbonPanel AddPanel(string tabName, string panelName)
        {
            if (string.IsNullOrWhiteSpace(panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("panelName is empty.");
            if (!_panels.TryGetValue(tabName, out var list)) _panels[tabName] = list = new List<RibbonPanel>();
            if (list.Any(p => p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A panel named '" + panelName + "' already exists in tab '" + tabName + "'.");
            var panel = new RibbonPanel(tabName, panelName);
            list.Add(panel);
            AdWindowsMirror.Add(tabName, panelName, null, null);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (_panels.TryGetValue(tabName ?? "", out var list)) return list.ToList();
            if (tabName == AddInsTab) return new List<RibbonPanel>();
            throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named '" + tabName + "' exists.");
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (id == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("id");
            if (provider == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("provider");
            if (_panes.Any(p => p.Id.Equals(id)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dockable pane with this id is already registered.");
            var pane = new DockablePane(id, title, provider);
            _panes.Add(pane);
            // One Revit session per process: the newest registration of an id is the one UIApplication finds.
            DockablePane.Registered[id.Guid] = pane;
        }

        // ---- stand-in only: what a host reads and raises ----

        public IReadOnlyList<DockablePane> RegisteredPanes => _panes;

        public void RaiseApplicationInitialized() => ControlledApplication.RaiseApplicationInitialized();

        public void RaiseIdling(UIApplication application) => Idling?.Invoke(application, new IdlingEventArgs());

        public void RaiseViewActivated(UIApplication application, View previous, View current)
        {
            if (current?.Document != null) current.Document.ActiveView = current;
            ViewActivated?.Invoke(application, new ViewActivatedEventArgs(previous, current));
        }

        // The ribbon as text: tab, panels, items with their type, text, command class and assembly.
        public string DescribeRibbon()
        {
            var sb = new StringBuilder();
            foreach (var tab in _panels.Keys)
            {
                sb.AppendLine("Tab: " + tab);
                foreach (var panel in _panels[tab])
                {
                    sb.AppendLine("  Panel: " + panel.Name + (panel.Visible ? "" : " (hidden)"));
                    foreach (var item in panel.GetItems()) Describe(sb, item, "    ");
                }
            }
            return sb.ToString();
        }

        static void Describe(StringBuilder sb, RibbonItem item, string indent)
        {
            sb.Append(indent).Append(item.GetType().Name).Append(' ').Append(item.Name);
            sb.Append(" \"").Append(item.ItemText).Append('"');
            if (item is PushButton pb) sb.Append(" -> ").Append(pb.ClassName).Append(" [").Append(pb.AssemblyName).Append(']');
            if (item is RibbonButton rb && rb.HasImages) sb.Append(" (image)");
            if (!item.Visible) sb.Append(" (hidden)");
            if (!item.Enabled) sb.Append(" (disabled)");
            sb.AppendLine();
            if (item is PulldownButton pd) foreach (var child in pd.GetItems()) Describe(sb, child, indent + "  ");
            if (item is ComboBox cb) foreach (var m in cb.GetItems()) sb.Append(indent).Append("  member ").Append(m.Name).Append(" \"").Append(m.ItemText).AppendLine("\"");
        }
    }
}
