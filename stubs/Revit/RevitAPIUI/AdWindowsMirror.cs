// Stand-in for Autodesk Revit's RevitAPIUI.dll (internal): Revit builds its AdWindows ribbon from the add-ins'
// tabs, panels and items. This copies them into the AdWindows stand-in (Autodesk.Windows.ComponentManager.Ribbon)
// through its stand-in-only ComponentManager.AddCustomItem, found by name so this assembly needs no reference to it.
// Best-effort: without AdWindows or WPF (Linux) the mirror stays off and the recording above still works.
using System;
using System.Reflection;

namespace Autodesk.Revit.UI
{
    internal static class AdWindowsMirror
    {
        static MethodInfo _add;
        static bool _off;

        // Makes sure the tab (and panel, when given) exist and adds the item when itemId is given;
        // returns the item, else the panel, else the tab.
        internal static object Add(string tabName, string panelName, string itemId, string text)
        {
            if (_off) return null;
            try
            {
                if (_add == null)
                    _add = Type.GetType("Autodesk.Windows.ComponentManager, AdWindows", true).GetMethod("AddCustomItem");
                return _add.Invoke(null, new object[] { tabName, panelName, itemId, text });
            }
            catch (Exception) { _off = true; return null; }
        }

        internal static void Set(object target, string property, object value)
        {
            if (target == null) return;
            try { target.GetType().GetProperty(property)?.SetValue(target, value, null); }
            catch (Exception) { }
        }

        // Sets a property of the mirrored panel (the AdWindows RibbonPanel of that tab and name).
        internal static void SetPanel(string tabName, string panelName, string property, object value)
        {
            Set(Add(tabName, panelName, null, null), property, value);
        }
    }
}
