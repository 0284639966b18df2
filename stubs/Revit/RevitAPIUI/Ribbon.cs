// Stand-in for Autodesk Revit's RevitAPIUI.dll (ribbon panels, items and item data): own code written from the
// add-in's callers. Items keep what the add-in gives them (names, texts, command class and assembly, images,
// tooltips, visibility) and are mirrored into the AdWindows stand-in's ribbon, as Revit builds its own ribbon.
// Image properties are WPF ImageSource as in Revit; nothing here reads them, so the record paths run without WPF.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType { None = 0, ChmFile = 2 }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; set; }
        public string HelpPath { get; set; }
    }

    // ---- item data ----

    public abstract class RibbonItemData
    {
        ContextualHelp _help;
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        /// <summary>
        /// The tooltip image is only stored on the data and never reaches the item or the AdWindows
        /// ribbon, whereas Revit shows it in the item's tooltip.
        /// </summary>
        public ImageSource ToolTipImage { get => (ImageSource)ToolTipImageValue; set => ToolTipImageValue = value; }
        internal object ToolTipImageValue;
        /// <summary>
        /// The help is only kept on the data and is not passed to the item, so pressing F1 over the
        /// item opens nothing, unlike in Revit.
        /// </summary>
        public void SetContextualHelp(ContextualHelp contextualHelp) { _help = contextualHelp; }
        public ContextualHelp GetContextualHelp() => _help;
        internal abstract RibbonItem CreateItem(RibbonPanel panel, string commandPath);
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public ImageSource Image { get => (ImageSource)ImageValue; set => ImageValue = value; }
        public ImageSource LargeImage { get => (ImageSource)LargeImageValue; set => LargeImageValue = value; }
        internal object ImageValue, LargeImageValue;
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        internal override RibbonItem CreateItem(RibbonPanel panel, string commandPath) => new PushButton(this, panel, commandPath);
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem CreateItem(RibbonPanel panel, string commandPath) => new PulldownButton(this, panel, commandPath);
    }

    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem CreateItem(RibbonPanel panel, string commandPath) => new SplitButton(this, panel, commandPath);
    }

    public class ComboBoxData : RibbonItemData
    {
        public ComboBoxData(string name) : base(name) { }
        internal override RibbonItem CreateItem(RibbonPanel panel, string commandPath) => new ComboBox(this, panel, commandPath);
    }

    public class ComboBoxMemberData : RibbonItemData
    {
        public ComboBoxMemberData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public string GroupName { get; set; }
        public ImageSource Image { get => (ImageSource)ImageValue; set => ImageValue = value; }
        internal object ImageValue;
        internal override RibbonItem CreateItem(RibbonPanel panel, string commandPath) => new ComboBoxMember(this, panel, commandPath);
    }

    // ---- panel ----

    public class RibbonPanel
    {
        readonly List<RibbonItem> _items = new List<RibbonItem>();
        bool _visible = true, _enabled = true;

        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; Title = name; }

        internal string TabName { get; }
        public string Name { get; }
        /// <summary>
        /// Setting Title only stores it and is not mirrored into the AdWindows ribbon, whereas
        /// Revit shows the new title on the panel.
        /// </summary>
        public string Title { get; set; }
        public bool Visible { get => _visible; set { _visible = value; AdWindowsMirror.SetPanel(TabName, Name, "IsVisible", value); } }
        public bool Enabled { get => _enabled; set { _enabled = value; AdWindowsMirror.SetPanel(TabName, Name, "IsEnabled", value); } }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("itemData");
            if (itemData is ComboBoxMemberData) throw new Autodesk.Revit.Exceptions.ArgumentException("A combo box member cannot be added to a panel.");
            if (string.IsNullOrEmpty(itemData.Name) || _items.Any(i => i.Name == itemData.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The item name is empty or already used in this panel.");
            var item = itemData.CreateItem(this, "CustomCtrl_%CustomCtrl_%" + TabName + "%" + Name + "%" + itemData.Name);
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// Each item is added to the panel on its own with no stacking, while Revit places the two
        /// or three items in one column.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2)
            => new List<RibbonItem> { AddItem(item1), AddItem(item2) };

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
            => new List<RibbonItem> { AddItem(item1), AddItem(item2), AddItem(item3) };

        /// <summary>
        /// Adds nothing, unlike Revit, which puts a separator on the panel.
        /// </summary>
        public void AddSeparator() { }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    // ---- items ----

    public abstract class RibbonItem
    {
        string _text;
        bool _enabled = true, _visible = true;
        // The matching AdWindows stand-in item (null where it could not be made, e.g. without WPF).
        readonly object _native;

        internal RibbonItem(RibbonItemData data, RibbonPanel panel, string commandPath, string text)
        {
            Name = data.Name;
            _text = text;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
            CommandPath = commandPath;
            // Revit knows a command id for every command item the add-in adds.
            if (!(this is ComboBox) && !(this is ComboBoxMember)) RevitCommandId.Register(commandPath);
            if (panel != null && commandPath != null) _native = AdWindowsMirror.Add(panel.TabName, panel.Name, commandPath, text);
        }

        internal string CommandPath { get; }
        public string Name { get; }
        public string ItemText { get => _text; set { _text = value; AdWindowsMirror.Set(_native, "Text", value); } }
        /// <summary>
        /// ToolTip and LongDescription are only stored and are not mirrored to the AdWindows item,
        /// while Revit updates the shown tooltip when they are set.
        /// </summary>
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get => _enabled; set { _enabled = value; AdWindowsMirror.Set(_native, "IsEnabled", value); } }
        public bool Visible { get => _visible; set { _visible = value; AdWindowsMirror.Set(_native, "IsVisible", value); } }

        // Revit's own accessor for the ribbon control item behind this item (found by reflection).
        object getRibbonItem() => _native;
    }

    public abstract class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data, RibbonPanel panel, string commandPath) : base(data, panel, commandPath, data.Text)
        { ImageValue = data.ImageValue; LargeImageValue = data.LargeImageValue; }
        public ImageSource Image { get => (ImageSource)ImageValue; set => ImageValue = value; }
        public ImageSource LargeImage { get => (ImageSource)LargeImageValue; set => LargeImageValue = value; }
        internal object ImageValue, LargeImageValue;
        // stand-in only: whether either image is set (read without touching WPF).
        public bool HasImages => ImageValue != null || LargeImageValue != null;
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data, RibbonPanel panel, string commandPath) : base(data, panel, commandPath)
        { AssemblyName = data.AssemblyName; ClassName = data.ClassName; AvailabilityClassName = data.AvailabilityClassName; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButton : RibbonButton
    {
        readonly List<PushButton> _buttons = new List<PushButton>();
        internal PulldownButton(PulldownButtonData data, RibbonPanel panel, string commandPath) : base(data, panel, commandPath) { }

        // Items inside a group get Revit's group address (one more prefix, the group name before the item name).
        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (buttonData == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("buttonData");
            // No panel is passed, so buttons added here get no AdWindows item and never show in
            // the mirrored ribbon, unlike the entries in Revit's pulldown list.
            var button = new PushButton(buttonData, null, "CustomCtrl_%" + CommandPath + "%" + buttonData.Name);
            _buttons.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => _buttons.ToList();
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data, RibbonPanel panel, string commandPath) : base(data, panel, commandPath) { }
    }

    public class ComboBoxMember : RibbonItem
    {
        /// <summary>
        /// Members are made without a panel, so none of them reaches the AdWindows combo box, while
        /// Revit lists them in the drop-down.
        /// </summary>
        internal ComboBoxMember(ComboBoxMemberData data, RibbonPanel panel, string commandPath) : base(data, null, commandPath, data.Text)
        { GroupName = data.GroupName; }
        public string GroupName { get; }
    }

    public class ComboBox : RibbonItem
    {
        readonly List<ComboBoxMember> _members = new List<ComboBoxMember>();
        ComboBoxMember _current;

        internal ComboBox(ComboBoxData data, RibbonPanel panel, string commandPath) : base(data, panel, commandPath, data.Name) { }

        public event EventHandler<ComboBoxCurrentChangedEventArgs> CurrentChanged;

        // The first member added becomes current, as in Revit (no CurrentChanged for that).
        public ComboBoxMember AddItem(ComboBoxMemberData memberData)
        {
            if (memberData == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("memberData");
            var member = new ComboBoxMember(memberData, null, CommandPath + "%" + memberData.Name);
            _members.Add(member);
            if (_current == null) _current = member;
            return member;
        }

        public IList<ComboBoxMember> GetItems() => _members.ToList();

        public ComboBoxMember Current
        {
            get => _current;
            set
            {
                if (value != null && !_members.Contains(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The member does not belong to this combo box.");
                if (value == _current) return;
                var old = _current;
                _current = value;
                CurrentChanged?.Invoke(this, new ComboBoxCurrentChangedEventArgs(old, value));
            }
        }
    }

    public class RevitCommandId
    {
        static readonly Dictionary<string, RevitCommandId> Known = new Dictionary<string, RevitCommandId>();
        static int _nextId = 1;

        RevitCommandId(string name, int id) { Name = name; Id = id; }
        public string Name { get; }
        public int Id { get; }

        // Null when no command has this name (the stand-in knows the add-ins' ribbon commands).
        public static RevitCommandId LookupCommandId(string name)
        {
            lock (Known) return name != null && Known.TryGetValue(name, out var id) ? id : null;
        }

        public static RevitCommandId LookupPostableCommandId(PostableCommand command)
        {
            Register("ID_" + command);
            return LookupCommandId("ID_" + command);
        }

        internal static void Register(string name)
        {
            if (name == null) return;
            lock (Known) if (!Known.ContainsKey(name)) Known[name] = new RevitCommandId(name, _nextId++);
        }
    }

    // The Revit commands the add-in posts (a subset of the real enum).
    public enum PostableCommand { CreateSimilar }
}
