// Stand-in for Autodesk Revit's RevitAPI.dll (View core): own code written from the add-in's callers.
// The rest of View and the view classes are in the views files (partial class).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        // stand-in only: elements hidden in this view (Element.IsHidden reads it).
        internal readonly HashSet<ElementId> HiddenElementIds = new HashSet<ElementId>();
    }
}
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        // stand-in only: categories hidden in this view (Category.get_Visible reads it).
        internal readonly HashSet<ElementId> HiddenCategoryIds = new HashSet<ElementId>();
    }
}
