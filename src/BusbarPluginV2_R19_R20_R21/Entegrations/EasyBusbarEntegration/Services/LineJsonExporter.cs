/*
 * Exports a connected busbar line as a JSON tree. ExportLine picks a root element, builds the node
 * hierarchy with HierarchyBuilder and turns each family instance node into ElementJsonDatas
 * recursively. Properties are filled from Revit parameters through reflection and
 * ParameterMapping, and a few fields are then derived by dedicated helpers. The root also gets a
 * world matrix, a type and the line name. The tree is renamed to external names with
 * IntegrationJsonNames and serialised without null values, and any failure gives null instead of
 * an exception.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Entegrations.Commands;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services
{
    public class LineJsonExporter
    {
        private readonly Document _doc;
        private readonly double _unitFactor;
        private readonly ParameterMapping _mapping = new ParameterMapping();

        /// <summary>
        /// Properties that ReadParameters never looks up. Several of them are set directly
        /// elsewhere in this class.
        /// </summary>
        private static readonly HashSet<string> SkipProps = new HashSet<string>
        {
            "type", "owner", "lineName", "ProductName", "color",
            "matrixWorld", "children", "rotationAxe"
        };
        /// <summary>
        /// Omitting nulls keeps unset properties out of the output, such as children on leaf nodes
        /// or matrixWorld below the root.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public LineJsonExporter(Document doc, double unitFactor)
        {
            _doc = doc;
            // A zero or negative factor falls back to 304.8, the number of millimetres in a foot.
            _unitFactor = unitFactor > 0 ? unitFactor : 304.8;
        }

        public string ExportLine(Element anyElementOfLine, string lineName)
        {
            try
            {
                Element root = PickRoot(anyElementOfLine);
                if (root == null)
                    return null;

                var builder = new HierarchyBuilder(_doc);
                Node graphRoot = builder.BuildHierarchy(root);
                // A root that is not a family instance produces null data, and so a null export.
                ElementJsonDatas rootData = NodeToData(graphRoot, isRoot: true);
                if (rootData == null)
                    return null;

                rootData.type = "Line";
                rootData.lineName = lineName;

                JToken visibleTree = JToken.FromObject(rootData, JsonSerializer.Create(JsonSettings));
                // Names are mapped using a snapshot of the integration mappings taken at export
                // time.
                var names = new IntegrationJsonNames(PluginDataStore.IntegrationMappings.GetConfigurationSnapshot());
                JToken externalTree = names.ToExternal(visibleTree);
                // The settings do not set Formatting, so the default applies and the JSON is not
                // indented.
                return JsonConvert.SerializeObject(externalTree, JsonSettings.Formatting);
            }
            catch
            {
                // Any exception, including one from hierarchy building or name mapping, is
                // swallowed and reported as null.
                return null;
            }
        }

        /// <summary>
        /// A node that is not a family instance returns null before its children are visited, so
        /// its whole subtree is left out of the parent's children.
        /// </summary>
        private ElementJsonDatas NodeToData(Node node, bool isRoot)
        {
            var fi = node?.Element as FamilyInstance;
            if (fi == null)
                return null;

            var d = new ElementJsonDatas();
            // Parameters are read first so the explicit assignments below override any mapped
            // values for the same properties.
            ReadParameters(fi, d);

            d.ProductName = fi.Symbol?.FamilyName;
            d.MODUL_KODU = SafeParam(fi, ParameterNames.Ref);
            d.ANA_URUN_GRUBU = ProductGroup(fi);
            // Normalises whatever ReadParameters stored in this property.
            d.ILETKEN_CINSI = ConductorType(d.ILETKEN_CINSI);

            if (isRoot)
            {
                d.matrixWorld = TransformToMatrix(fi.GetTransform());
                d.rotationAxe = 0.0;
            }

            if (node.Children != null && node.Children.Count > 0)
            {
                d.children = new List<ElementJsonDatas>();
                foreach (Node child in node.Children)
                {
                    ElementJsonDatas cd = NodeToData(child, isRoot: false);
                    if (cd != null)
                        d.children.Add(cd);
                }
            }

            return d;
        }

        /// <summary>
        /// For each writable property not in SkipProps, looks up the mapped Revit parameter on the
        /// instance and converts its value to the property type. A missing mapping, parameter,
        /// value or conversion leaves the property at its default.
        /// </summary>
        private void ReadParameters(FamilyInstance fi, ElementJsonDatas d)
        {
            PropertyInfo[] props = typeof(ElementJsonDatas).GetProperties();
            for (int i = 0; i < props.Length; i++)
            {
                PropertyInfo prop = props[i];
                if (SkipProps.Contains(prop.Name) || !prop.CanWrite)
                    continue;

                string revitName = _mapping.GetRevitName(prop.Name);
                if (string.IsNullOrEmpty(revitName))
                    continue;

                Parameter param = fi.LookupParameter(revitName);
                if (param == null || !param.HasValue)
                    continue;

                object converted = ReadAs(param, prop.PropertyType);
                if (converted == null)
                    continue;

                // A failing setter is ignored so one bad property does not stop the rest from
                // being read.
                try { prop.SetValue(d, converted); } catch { }
            }
        }

        /// <summary>
        /// Double parameters are scaled by the unit factor: 1.5 ft × 304.8 = 457.2, or 457 for an
        /// int target; angles go from radians to degrees. Combinations with no conversion return
        /// null. Int text uses the current culture and double text uses the invariant culture.
        /// </summary>
        private object ReadAs(Parameter p, Type targetType)
        {
            // Nullable targets such as int? are handled as their underlying type.
            Type nn = Nullable.GetUnderlyingType(targetType) ?? targetType;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        string s = p.AsString();
                        if (nn == typeof(string)) return s;
                        // Blank text gives null for numeric targets but is still returned as is
                        // for string targets.
                        if (string.IsNullOrWhiteSpace(s)) return null;
                        if (nn == typeof(int)) { int i; return int.TryParse(s, out i) ? (object)i : null; }
                        if (nn == typeof(double)) { double dd; return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out dd) ? (object)dd : null; }
                        return null;
                    case StorageType.Integer:
                        int iv = p.AsInteger();
                        if (nn == typeof(string)) return iv.ToString();
                        if (nn == typeof(int)) return iv;
                        if (nn == typeof(double)) return (double)iv;
                        return null;
                    case StorageType.Double:
                        // Angles are kept in radians and written in degrees, as the import reads them.
                        double dv = p.AsDouble() * (p.Definition.ParameterType == ParameterType.Angle ? 180 / Math.PI : _unitFactor);
                        if (nn == typeof(string)) return dv.ToString(CultureInfo.InvariantCulture);
                        if (nn == typeof(int)) return (int)Math.Round(dv);
                        if (nn == typeof(double)) return dv;
                        return null;
                    case StorageType.ElementId:
                        ElementId eid = p.AsElementId();
                        // An ElementId only converts to text; any other target gets null.
                        if (nn == typeof(string)) return eid != null ? eid.ToString() : null;
                        return null;
                }
            }
            catch { }
            // Storage types not handled above, and every caught exception, end here with null.
            return null;
        }

        private static string SafeParam(FamilyInstance fi, string name)
        {
            try { return fi.LookupParameter(name)?.AsString(); } catch { return null; }
        }

        /// <summary>
        /// Prefers the product group parameter with "E-LINE" or "E-Line" removed, so "E-LINE KX"
        /// gives "KX". Next comes the text before the first hyphen of the G mark parameter, so
        /// "AB-12" gives "AB". If neither is usable, the result is "KX".
        /// </summary>
        private static string ProductGroup(FamilyInstance fi)
        {
            string pg = SafeParam(fi, ParameterNames.ProductGroup);
            if (!string.IsNullOrWhiteSpace(pg))
            {
                var cleaned = pg.Replace("E-LINE", "").Replace("E-Line", "").Trim();
                if (!string.IsNullOrWhiteSpace(cleaned))
                    return cleaned;
            }

            string gmark = SafeParam(fi, ParameterNames.GMarkParameter);
            if (!string.IsNullOrWhiteSpace(gmark))
            {
                var head = gmark.Split('-')[0].Trim();
                if (!string.IsNullOrWhiteSpace(head))
                    return head;
            }

            return "KX";
        }

        /// <summary>
        /// Keeps values that already read Al or Cu, in any case and optionally followed by a hyphen
        /// suffix, after trimming. Otherwise "2" becomes Cu and anything else, including null or
        /// empty, becomes Al.
        /// </summary>
        private static string ConductorType(string value)
        {
            string normalized = (value ?? "").Trim();
            if (normalized.Equals("Al", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Cu", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("Al-", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("Cu-", StringComparison.OrdinalIgnoreCase))
                return normalized;
            return normalized == "2" ? "Cu" : "Al";
        }

        /// <summary>
        /// Flattens the transform into 16 values, four per row: the Z basis, the Y basis, the
        /// negated X basis, and then the origin followed by 1. Only the origin is scaled, by
        /// CoordinateFactor rather than the exporter's unit factor, so X = 2 ft becomes 60.96.
        /// </summary>
        private static List<double> TransformToMatrix(Transform t)
        {
            double f = EasyBusbarFactors.CoordinateFactor;
            XYZ xBasis = t.BasisX;
            XYZ yBasis = t.BasisY;
            XYZ zBasis = t.BasisZ;
            XYZ o = t.Origin;

            return new List<double>
            {
                zBasis.X,  zBasis.Y,  zBasis.Z,  0,
                yBasis.X,  yBasis.Y,  yBasis.Z,  0,
                -xBasis.X, -xBasis.Y, -xBasis.Z, 0,
                o.X * f,   o.Y * f,   o.Z * f,   1
            };
        }

        /// <summary>
        /// Returns the first connected element that has an End-type connector among those
        /// LineProps.ElementsEmptyConnectors reports, so the hierarchy starts from that element.
        /// Without one it takes the first connected element. A null or empty list, or an exception,
        /// gives the element that was passed in.
        /// </summary>
        private Element PickRoot(Element any)
        {
            try
            {
                List<Element> all = RevitHelper.GetAllConnectedElements(any, false);
                if (all == null)
                {
                    all = new List<Element>();
                    all.Add(any);
                }
                List<Element> cand = all;
                return cand.FirstOrDefault(e =>
                {
                    try
                    {
                        return LineProps.ElementsEmptyConnectors(e).Any(c => c.ConnectorType == ConnectorType.End);
                    }
                    catch { return false; }
                })
                ?? cand.FirstOrDefault()
                ?? any;
            }
            catch { return any; }
        }
    }
}
