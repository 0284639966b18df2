using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    /// <summary>
    /// Lets the user pick only our busbar family instances that still have an open connector.
    /// </summary>
    public class VELVERENElementSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // An element whose check throws is treated as not pickable.
            try { return elem is FamilyInstance && RevitHelper.IsOurElementByNameOrGroup(elem) && RevitHelper.GetOpenConnectors(elem).Count > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Only whole elements can be picked, never faces or edges.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
