using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// "Create Combination" button. The form registers the chosen combination in the session and
    /// shows the hidden panels itself; the command offers it in the created-combinations combo and
    /// opens the routing pane on it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CreateBusbarCombination : ExternalCommandBase
    {
        private const string ComboName = "createdBusbarCombinations_btn";

        /// <summary>Combination of each combo member, keyed by the member's Name.</summary>
        public static Dictionary<string, CombinationEntry> ComboMemberMap { get; } = new Dictionary<string, CombinationEntry>();

        /// <summary>The combo member created or found for each key of ComboMemberMap.</summary>
        public static Dictionary<string, ComboBoxMember> ComboMemberObjects { get; } = new Dictionary<string, ComboBoxMember>();

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var form = new BusbarCombinationForm();
            try { new WindowInteropHelper(form).Owner = commandData.Application.MainWindowHandle; } catch { }
            if (form.ShowDialog() != true || CombinationSession.LastSelected == null)
                return Result.Cancelled;

            // LastSelected is the registered entry, which may be an earlier equal one.
            AddToCreatedCombinationsComboBox(CombinationSession.LastSelected);
            ShowBusbarRoutingPane.Show(commandData.Application);
            return Result.Succeeded;
        }

        /// <summary>
        /// Combo texts are one line: control characters (line breaks, tabs) become spaces.
        /// </summary>
        public static string SanitizeComboText(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        }

        /// <summary>
        /// Adds the combination to the created-combinations combo (an equal one already there is
        /// reused) and makes it current, which selects it through the combo's CurrentChanged.
        /// </summary>
        public static void AddToCreatedCombinationsComboBox(CombinationEntry entry)
        {
            if (entry == null) return;

            string key = ComboMemberMap.FirstOrDefault(kv => kv.Value.HasSameValues(entry)).Key;
            if (key == null)
            {
                key = "createdCombination_" + (ComboMemberMap.Count + 1);
                ComboMemberMap[key] = entry;
            }

            // Without the combo (not in the server's ribbon data) the entry is only recorded.
            if (!UIContext.ActiveComboBoxes.TryGetValue(ComboName, out ComboBox combo)) return;

            if (!ComboMemberObjects.TryGetValue(key, out ComboBoxMember member) || member == null)
            {
                member = combo.AddItem(new ComboBoxMemberData(key, SanitizeComboText(entry.ToString())));
                ComboMemberObjects[key] = member;
            }

            member.Visible = true;
            combo.Visible = true;
            combo.Current = member;
        }
    }

    /// <summary>
    /// Shows the Busbar Routing pane on the selected combination. It is also opened when a
    /// combination is created and when a route is drawn, so its End routing button is at hand.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ShowBusbarRoutingPane : ExternalCommandBase
    {
        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Show(commandData.Application);
            return Result.Succeeded;
        }

        internal static void Show(UIApplication app)
        {
            DockablePane pane = app.GetDockablePane(BusbarRoutingPane.PaneId);
            if (pane != null && !pane.IsShown()) pane.Show();
            BusbarRoutingPane.Instance.ShowModularDrawing(CombinationSession.LastSelected);
        }
    }

    /// <summary>
    /// "Draw Route" button: opens the routing pane and hands over to DrawRouteHandler, which
    /// starts the route session and Revit's duct tool. The pane's End routing completes the route.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DrawRoute : ExternalCommandBase
    {
        protected override string Validate(ExternalCommandData commandData)
        {
            if (commandData.Application.ActiveUIDocument == null)
                return "No document is open.";
            return null;
        }

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ShowBusbarRoutingPane.Show(commandData.Application);
            // The handler runs once the command has returned, outside this command's context.
            DrawRouteHandler.Event?.Raise();
            return Result.Succeeded;
        }
    }
}
