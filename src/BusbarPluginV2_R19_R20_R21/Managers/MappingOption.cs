/*
 * A selectable mapping target whose equality depends on Id and IsProductGroup together and ignores
 * DisplayName, so the same id can appear once as a product group and once as a non-group option.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public class MappingOption
    {
        public int Id { get; set; }
        public bool IsProductGroup { get; set; }

        public string DisplayName { get; set; }

        public override string ToString() => DisplayName;     // handy for debugging / logging

        public override bool Equals(object obj) =>
            obj is MappingOption other &&
            other.Id == Id &&
            other.IsProductGroup == IsProductGroup;

        public override int GetHashCode() =>
            Id * 397 ^ IsProductGroup.GetHashCode();
    }
}
