/*
 * Captures a placed element for saving: id, product name, connected element ids, Revit XYZ
 * positions and basis vectors, level id and a string parameter map. CreatedElementData pairs that
 * snapshot with the live FamilyInstance, which is left out of JSON.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class ProjectSaverElementData
    {
        public int Id { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// Both collections start empty rather than null, so callers can add to them without
        /// creating them first.
        /// </summary>
        public List<int> ConnectedElements { get; set; } = new List<int>();
        public XYZ StartPosition { get; set; }
        public XYZ EndPosition { get; set; }
        public XYZ MiddlePosition { get; set; }
        public XYZ Position { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public int LevelId { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }

    public class CreatedElementData
    {
        /// <summary>
        /// Excluded from JSON, so a deserialized CreatedElementData always has a null
        /// FamilyInstance; only Data comes back.
        /// </summary>
        [JsonIgnore]
        public FamilyInstance FamilyInstance { get; set; }
        public ProjectSaverElementData Data { get; set; }
    }
}
