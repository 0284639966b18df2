/*
 * Turns connected busbar family instances in a Revit document into JSON strings keyed by line
 * name, and parses such JSON back into element records. ExtractLines picks one instance per
 * line-id value, walks its connections, builds one record per connected instance through
 * BuildElementData (which uses NearElements and ReadParameters), and serializes each line's list.
 * Serialization and Deserialize share one settings object holding an XYZ converter. Most steps
 * catch and drop their own exceptions, so a failing element, parameter or line is left out rather
 * than stopping the export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Models;
using Newtonsoft.Json;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Helpers;

namespace BusbarPluginV2_R27.Managers
{
    public static class BusbarLineSerializer
    {
        /// <summary>
        /// Built once and reused by both directions so XYZ values are written and read by the same
        /// converter.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = MakeSettings();

        private static JsonSerializerSettings MakeSettings() => new JsonSerializerSettings
        {
            Converters = { new XYZJsonConverter() }
        };

        public static Dictionary<string, string> ExtractLines(Document doc)
        {
            var result = new Dictionary<string, string>();
            if (doc == null) return result;

            double unitFactor;
            // If the unit lookup throws, the fixed factor 304.8 is used instead.
            try { unitFactor = new RevitUnitType(doc).UnitFactor; }
            catch { unitFactor = 304.8; }

            string lineIdParamName = BusbarParameter.LineId.ApiName();
            string lineNameParamName = BusbarParameter.LineName.ApiName();

            var allInstances = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(fi => {
                    // Instances whose line-id parameter is missing, empty or throws on read are
                    // excluded here.
                    try { return !string.IsNullOrEmpty(fi.LookupParameter(lineIdParamName)?.AsString()); }
                    catch { return false; }
                })
                .ToList();

            var seenLineIds = new HashSet<string>();
            var representativeElements = new List<FamilyInstance>();
            foreach (var fi in allInstances)
            {
                string lineId;
                try { lineId = fi.LookupParameter(lineIdParamName)?.AsString(); }
                catch { continue; }
                // HashSet.Add returns false for a repeated id, so only the first instance found
                // for each line id (in collector order) represents that line.
                if (seenLineIds.Add(lineId))
                    representativeElements.Add(fi);
            }

            var usedKeys = new HashSet<string>();

            foreach (var rep in representativeElements)
            {
                try
                {
                    List<Element> connectedElements;
                    // If the connection walk throws, the line is exported with just its
                    // representative element.
                    try { connectedElements = RevitHelper.GetAllConnectedElements(rep, false); }
                    catch { connectedElements = new List<Element> { rep }; }

                    var elementDataList = connectedElements
                        .OfType<FamilyInstance>()
                        .Select(fi => BuildElementData(fi, unitFactor))
                        .Where(d => d != null)
                        .ToList();

                    if (elementDataList.Count == 0) continue;

                    string lineName;
                    try { lineName = rep.LookupParameter(lineNameParamName)?.AsString(); }
                    catch { lineName = null; }
                    // A line with records but no name is skipped entirely.
                    if (string.IsNullOrEmpty(lineName)) continue;
                    // A repeated name gets a fresh Guid suffix, e.g. two lines named "A" become
                    // "A" and "A - <guid>", so keys stay unique but differ between runs.
                    if (!usedKeys.Add(lineName))
                    {
                        lineName = lineName + " - " + Guid.NewGuid().ToString();
                    }

                    result[lineName] = JsonConvert.SerializeObject(elementDataList, JsonSettings);
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Returns null on any exception; ExtractLines filters those nulls out.
        /// </summary>
        private static ProjectSaverElementData BuildElementData(FamilyInstance fi, double unitFactor)
        {
            try
            {
                var data = new ProjectSaverElementData
                {
                    Id = (int)fi.Id.Value,
                    ProductName = fi.Symbol?.FamilyName,
                    ConnectedElements = NearElements(fi)
                };

                var connSet = RevitHelper.GetConnectorSet(fi);
                if (connSet != null)
                {
                    foreach (Connector c in connSet)
                    {
                        // Connector id 1 is stored as start and 2 as end; every other id
                        // overwrites MiddlePosition, so the last such connector wins.
                        if (c.Id == 1) data.StartPosition = c.Origin;
                        else if (c.Id == 2) data.EndPosition = c.Origin;
                        else data.MiddlePosition = c.Origin;
                    }
                }

                // Only point-based instances get a Position; others keep the default value.
                if (fi.Location is LocationPoint loc) data.Position = loc.Point;

                var pt = fi.GetTransform();
                data.BasisX = pt.BasisX;
                data.BasisY = pt.BasisY;
                data.BasisZ = pt.BasisZ;

                // A null LevelId is stored as -1.
                data.LevelId = fi.LevelId != null ? (int)fi.LevelId.Value : -1;
                data.Parameters = ReadParameters(fi, unitFactor);

                return data;
            }
            catch { return null; }
        }

        private static Dictionary<string, string> ReadParameters(Element fi, double unitFactor)
        {
            var dict = new Dictionary<string, string>();

            foreach (Parameter p in fi.Parameters)
            {
                string name = p?.Definition?.Name;
                if (string.IsNullOrEmpty(name)) continue;
                // Family and type name parameters are skipped, and the first parameter seen with a
                // given name wins.
                if (name == "Family and Type" || name == "Family" || name == "Type") continue;
                if (dict.ContainsKey(name)) continue;

                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Double:
                            // Every double is scaled by unitFactor and written in invariant
                            // culture, e.g. 2.0 with factor 304.8 becomes "609.6".
                            dict[name] = (p.AsDouble() * unitFactor).ToString(CultureInfo.InvariantCulture);
                            break;
                        case StorageType.Integer:
                            dict[name] = p.AsInteger().ToString();
                            break;
                        case StorageType.String:
                            dict[name] = p.AsString();
                            break;
                        case StorageType.ElementId:
                            // A null id is stored as a null string.
                            dict[name] = p.AsElementId() != null
                                ? ((int)p.AsElementId().Value).ToString()
                                : null;
                            break;
                        default:
                            dict[name] = p.AsValueString();
                            break;
                    }
                }
                catch { }
            }

            return dict;
        }

        /// <summary>
        /// Collects the ids of owners of connectors linked to any of this element's connectors,
        /// excluding the element itself, with duplicates removed.
        /// </summary>
        private static List<int> NearElements(Element element)
        {
            var list = new List<int>();
            var cs = RevitHelper.GetConnectorSet(element);
            if (cs == null) return list;

            foreach (Connector c in cs)
            {
                if (!c.IsConnected) continue;
                var iter = c.AllRefs.ForwardIterator();
                while (iter.MoveNext())
                {
                    var other = iter.Current as Connector;
                    if (other == null) continue;
                    var ownerId = other.Owner?.Id;
                    // References back to the element's own connectors are skipped.
                    if (ownerId == null || ownerId == element.Id) continue;
                    list.Add((int)ownerId.Value);
                }
            }
            return list.Distinct().ToList();
        }

        /// <summary>
        /// Never returns null: blank input, invalid JSON or a JSON null all yield an empty list.
        /// </summary>
        public static List<ProjectSaverElementData> Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<ProjectSaverElementData>();
            try
            {
                return JsonConvert.DeserializeObject<List<ProjectSaverElementData>>(json, JsonSettings)
                       ?? new List<ProjectSaverElementData>();
            }
            catch { return new List<ProjectSaverElementData>(); }
        }
    }
}
