/*
 * Snapshots every busbar line in a Revit document as JSON text and parses that text back.
 * ExtractLines keeps one root instance for each distinct LineId value. It gathers each root's
 * connected elements and turns each FamilyInstance among them into a ProjectSaverElementData
 * through BuildElementData, which calls NearElements and ReadParameters. It then serialises each
 * line's list under the root's LineName. Deserialize reads that output with the same shared
 * settings, so the XYZ converter applies in both directions. Exceptions are caught per parameter,
 * per element and per line, so a bad item is dropped and the rest of the document is still
 * extracted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public static class BusbarLineSerializer
    {
        /// <summary>
        /// Built once and shared by ExtractLines and Deserialize, so both sides use the same
        /// converters.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = MakeSettings();

        private static JsonSerializerSettings MakeSettings()
        {
            return new JsonSerializerSettings
            {
                Converters = { new XYZJsonConverter() }
            };
        }

        /// <summary>
        /// Scans the document for every busbar line (family instances carrying a
        /// non-empty LineId) and returns a dictionary keyed by the line's display
        /// name with a JSON-serialised list of nested connected elements as values.
        /// </summary>
        public static Dictionary<string, string> ExtractLines(Document doc)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // A null document yields an empty dictionary rather than an exception.
            if (doc == null) return result;

            double unitFactor;
            // If RevitUnitType throws, the fixed fallback factor 304.8 is used; the factor only
            // scales Double parameters in ReadParameters.
            try { unitFactor = new RevitUnitType(doc).UnitFactor; }
            catch { unitFactor = 304.8; }

            var lineIdParamName = BusbarParameter.LineId.ApiName();
            var lineNameParam = BusbarParameter.LineName.ApiName();

            /* ── 1. Collect every family instance that owns a LineId. ──────────
               Each busbar line is built from several FamilyInstances that share a
               common LineId; we dedup to one root element per line. */
            List<FamilyInstance> allWithLineId = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(fi =>
                {
                    // Instances whose LineId parameter is missing, empty or throws on read are
                    // left out.
                    try { return !string.IsNullOrEmpty(fi.LookupParameter(lineIdParamName)?.AsString()); }
                    catch { return false; }
                })
                .ToList();

            // Holds the LineId values already seen; the first instance in collector order for each
            // LineId becomes that line's root. Example: three instances with LineId "A" and one
            // with "B" give two roots.
            var roots = new HashSet<string>();
            var rootInstances = new List<FamilyInstance>();
            foreach (FamilyInstance fi in allWithLineId)
            {
                string lineId;
                try { lineId = fi.LookupParameter(lineIdParamName)?.AsString(); }
                catch { continue; }
                if (roots.Add(lineId)) rootInstances.Add(fi);
            }

            /* ── 2. DFS over each root's connected elements, capture state. ──── */
            var usedNames = new HashSet<string>();

            foreach (FamilyInstance rootFi in rootInstances)
            {
                try
                {
                    List<Element> connected;
                    // If the connected-element walk throws, the line falls back to just its root
                    // instance.
                    try { connected = RevitHelper.GetAllConnectedElements(rootFi, false); }
                    catch { connected = new List<Element> { rootFi }; }

                    // Non-FamilyInstance elements are ignored, and elements whose snapshot failed
                    // (null) are dropped.
                    List<ProjectSaverElementData> dataList = connected
                        .OfType<FamilyInstance>()
                        .Select(fi => BuildElementData(fi, unitFactor))
                        .Where(d => d != null)
                        .ToList();

                    // A line with no usable snapshots produces no entry.
                    if (dataList.Count == 0) continue;

                    string lineName;
                    try { lineName = rootFi.LookupParameter(lineNameParam)?.AsString(); }
                    catch { lineName = null; }
                    // The name is read from the root only; a root without a LineName is skipped
                    // even though its data was built.
                    if (string.IsNullOrEmpty(lineName)) continue;

                    // Disambiguate duplicate names.
                    if (!usedNames.Add(lineName))
                        lineName = lineName + " - " + Guid.NewGuid().ToString();

                    result[lineName] = JsonConvert.SerializeObject(dataList, JsonSettings);
                }
                catch { /* skip a malformed line — don't abort the whole project file */ }
            }

            return result;
        }

        /* ==================================================================
           Per-element snapshot: connector origins, location point, transform
           basis, level and parameters.
           ================================================================== */
        private static ProjectSaverElementData BuildElementData(FamilyInstance fi, double unitFactor)
        {
            // Any exception while reading the instance makes the whole snapshot null, which
            // ExtractLines filters out.
            try
            {
                ProjectSaverElementData data = new ProjectSaverElementData
                {
                    Id = fi.Id.IntegerValue,
                    ProductName = fi.Symbol?.FamilyName,
                    ConnectedElements = NearElements(fi)
                };

                ConnectorSet conns = RevitHelper.GetConnectorSet(fi);
                if (conns != null)
                {
                    foreach (Connector c in conns)
                    {
                        // Connector Id 1 is stored as the start and Id 2 as the end. Any other
                        // connector overwrites MiddlePosition, so with several such connectors the
                        // last one enumerated is kept.
                        if (c.Id == 1) data.StartPosition = c.Origin;
                        else if (c.Id == 2) data.EndPosition = c.Origin;
                        else data.MiddlePosition = c.Origin;
                    }
                }

                LocationPoint lp = fi.Location as LocationPoint;
                // Instances that are not point-based leave Position unset.
                if (lp != null) data.Position = lp.Point;

                Transform t = fi.GetTransform();
                data.BasisX = t.BasisX;
                data.BasisY = t.BasisY;
                data.BasisZ = t.BasisZ;

                // -1 marks an instance whose LevelId is null.
                data.LevelId = fi.LevelId?.IntegerValue ?? -1;
                data.Parameters = ReadParameters(fi, unitFactor);
                return data;
            }
            catch
            {
                return null;
            }
        }

        private static Dictionary<string, string> ReadParameters(FamilyInstance fi, double unitFactor)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (Parameter p in fi.Parameters)
            {
                string name = p?.Definition?.Name;
                // Family/type name entries are excluded, and when two parameters share a name only
                // the first one enumerated is kept.
                if (string.IsNullOrEmpty(name) || name == "Family and Type"
                    || name == "Family" || name == "Type" || dict.ContainsKey(name)) continue;

                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Double:
                            // Internal values are scaled by the project's unit factor.
                            dict[name] = (p.AsDouble() * unitFactor).ToString(CultureInfo.InvariantCulture);
                            break;
                        case StorageType.Integer:
                            dict[name] = p.AsInteger().ToString();
                            break;
                        case StorageType.String:
                            dict[name] = p.AsString();
                            break;
                        case StorageType.ElementId:
                            // Stores the referenced element's integer id as text.
                            dict[name] = p.AsElementId()?.IntegerValue.ToString();
                            break;
                        default:
                            // Any other storage type falls back to the display string.
                            dict[name] = p.AsValueString();
                            break;
                    }
                }
                catch { /* skip unreadable params instead of aborting */ }
            }
            return dict;
        }

        /// <summary>
        /// Captures the IDs of the elements touching this instance via its connectors.
        /// </summary>
        private static List<int> NearElements(Element element)
        {
            List<int> ids = new List<int>();
            ConnectorSet conns = RevitHelper.GetConnectorSet(element);
            if (conns == null) return ids;

            foreach (Connector conn in conns)
            {
                // Unconnected connectors have no references to walk.
                if (!conn.IsConnected) continue;
                // AllRefs lists the connectors this one is joined to; their owners are the
                // neighbouring elements.
                ConnectorSetIterator iter = conn.AllRefs.ForwardIterator();
                while (iter.MoveNext())
                {
                    Connector other = iter.Current as Connector;
                    if (other == null) continue;
                    var owner = other.Owner?.Id;
                    // References back to the element itself are skipped.
                    if (owner == null || owner == element.Id) continue;
                    ids.Add(owner.IntegerValue);
                }
            }
            // An element joined through two connectors would be added twice, so duplicates are
            // removed here.
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// Parses a JSON blob produced by ExtractLines back into a typed list.
        /// Empty / malformed input returns an empty list so the caller can guard
        /// with a single Count check.
        /// </summary>
        public static List<ProjectSaverElementData> Deserialize(string json)
        {
            // Null or whitespace input gives an empty list without calling the parser.
            if (string.IsNullOrWhiteSpace(json)) return new List<ProjectSaverElementData>();
            try
            {
                // A JSON "null" deserialises to null, which is also turned into an empty list.
                return JsonConvert.DeserializeObject<List<ProjectSaverElementData>>(json, JsonSettings)
                       ?? new List<ProjectSaverElementData>();
            }
            catch { return new List<ProjectSaverElementData>(); }
        }
    }
}
