/*
 * Builds quantity rows for busbar family instances in a Revit document, in two forms: route rows
 * that merge busbars into lines and sum their module lengths, and product rows that group elements
 * by column values and keep one child row per instance. An element counts as a busbar when its
 * family name equals a product name from PluginDataStore, and the answer is cached per type id.
 * Route rows read each member's current combination through EditBusbarManager and join differing
 * values into one text per column. Product rows read parameters from the instance, fall back to
 * its type, and format every number with the invariant culture.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Product names and the type cache are set up once per collector, so later changes to
    /// PluginDataStore.Products are not seen by an existing instance.
    /// </summary>
    public class BusbarQuantityCollector
    {
        private readonly Document _doc;
        /// <summary>
        /// UnitFactor from this object scales length values in FormatDouble and ReadDimensionMm.
        /// </summary>
        private readonly RevitUnitType _unit;
        /// <summary>
        /// Ordinal comparison, so a family name must match a product name exactly, including case.
        /// </summary>
        private readonly HashSet<string> _productFamilyNames;
        /// <summary>
        /// Never cleared, so every instance of a type gets the answer computed for the first
        /// instance of that type seen.
        /// </summary>
        private readonly Dictionary<ElementId, bool> _familyTypeOwnership = new Dictionary<ElementId, bool>();

        public BusbarQuantityCollector(Document doc)
        {
            _doc = doc;
            _unit = new RevitUnitType(doc);
            // Products with a null or empty name are skipped and can never match.
            _productFamilyNames = new HashSet<string>(
                PluginDataStore.Products
                    .Where(p => !string.IsNullOrEmpty(p.ProductName))
                    .Select(p => p.ProductName),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Only family instances with a symbol can qualify; MEP curves and other elements always
        /// return false.
        /// </summary>
        private bool IsBusbarElement(Element element)
        {
            if (element is FamilyInstance fi && fi.Symbol != null)
            {
                ElementId typeId = fi.GetTypeId();

                if (_familyTypeOwnership.TryGetValue(typeId, out bool state))
                {
                    return state;
                }

                // Cache miss: the family name decides, and the result is stored so later instances
                // of the same type skip the lookup.
                state = _productFamilyNames.Contains(fi.Symbol.FamilyName);
                _familyTypeOwnership.Add(typeId, state);

                return state;
            }

            return false;
        }

        /// <summary>
        /// Scans every family instance in the document, not just a view or selection.
        /// </summary>
        public List<Element> GetAllBusbarElements()
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);

            return collector.OfClass(typeof(FamilyInstance))
            .Cast<Element>()
            .Where(IsBusbarElement)
            .ToList();
        }

        /// <summary>
        /// Depth-first walk over connections from the seed, returning the seed and every element
        /// reachable from it, busbar or not. A null seed gives an empty list.
        /// </summary>
        public List<Element> GetLineElements(Element seed)
        {
            List<Element> lineElements = new List<Element>();
            HashSet<ElementId> visited = new HashSet<ElementId>();
            Stack<Element> pending = new Stack<Element>();
            pending.Push(seed);

            while (pending.Count > 0)
            {
                Element current = pending.Pop();
                // The visited set keyed by element id stops loops in the connection graph from
                // revisiting elements.
                if (current != null && visited.Add(current.Id))
                {
                    lineElements.Add(current);
                    // Elements without a connector manager are still listed but not expanded, so
                    // the walk stops there.
                    if (HasConnectorManager(current))
                    {
                        List<Element> connectedElements =
                        RevitHelper.GetDirectlyConnectedElements(current, false);
                        // Pushed in reverse so the first connected element is popped first,
                        // keeping the walk in the order the helper returns.
                        for (int index = connectedElements.Count - 1; index >= 0; index--)
                            pending.Push(connectedElements[index]);
                    }
                }
            }

            return lineElements;
        }

        /// <summary>
        /// A family instance needs an MEP model with a connector manager; an MEP curve needs its
        /// own connector manager.
        /// </summary>
        private static bool HasConnectorManager(Element element)
        {
            if (element is FamilyInstance instance)
                return instance.MEPModel?.ConnectorManager != null;
            if (element is MEPCurve curve)
                return curve.ConnectorManager != null;
            return false;
        }

        // -------------------- Bereiche --------------------

        public List<BusbarQuantityRow> BuildRouteRows(IEnumerable<Element> elements)
        {
            // Duplicates with the same UniqueId are reduced to the first, which also keeps the
            // ToDictionary below free of repeated keys.
            List<Element> busbars = elements.Where(IsBusbarElement)
                .GroupBy(e => e.UniqueId).Select(g => g.First()).ToList();

            // Null when the line id parameter is missing; blank values are treated the same as
            // missing below.
            Dictionary<string, string> lineIds = busbars.ToDictionary(e => e.UniqueId,
            e => e.Get(BusbarParameter.LineId)?.AsString());
            // Maps each element reached from a busbar without a line id to the UniqueId of the
            // busbar that started that walk.
            Dictionary<string, string> fallbackKeys = new Dictionary<string, string>();
            foreach (Element busbar in busbars)
            {
                // A busbar already reached by an earlier walk is skipped and keeps that walk's
                // key. For example, with A, B and C connected and none carrying a line id, the
                // walk from A maps all three to A, so they form one group.
                if (string.IsNullOrWhiteSpace(lineIds[busbar.UniqueId])
                && !fallbackKeys.ContainsKey(busbar.UniqueId))
                {
                    foreach (Element lineElement in GetLineElements(busbar))
                        fallbackKeys[lineElement.UniqueId] = busbar.UniqueId;
                }
            }

            // Used here only to read each member's current combination values.
            EditBusbarManager reader = new EditBusbarManager(_doc, null);
            List<BusbarQuantityRow> rows = new List<BusbarQuantityRow>();
            // The "id:" and "connected:" prefixes keep a line id from colliding with a fallback
            // UniqueId of the same text. Every busbar without a line id has a fallback key,
            // because each walk includes its own seed.
            foreach (IGrouping<string, Element> group in busbars.GroupBy(
            e => !string.IsNullOrWhiteSpace(lineIds[e.UniqueId])
            ? "id:" + lineIds[e.UniqueId] : "connected:" + fallbackKeys[e.UniqueId]))
            {
                // Ordering by integer id makes SampleElementId the lowest id and fixes the order
                // in which summarized values appear.
                List<Element> members = group.OrderBy(e => e.Id.IntegerValue).ToList();
                List<CombinationEntry> combinations =
                members.Select(reader.ReadCurrentValues).ToList();

                // Null descriptions count as empty, so members with and without a colour give two
                // distinct entries.
                List<string> ralDescriptions = combinations.Select(c => c.RalDescription ?? string.Empty)
                        .Distinct(StringComparer.Ordinal).ToList();

                // Joins the non-blank values, deduplicated case-insensitively, in first-seen
                // order; for example "400A", "400A", "630A" gives "400A / 630A", and all blank
                // gives an empty string.
                Func<Func<CombinationEntry, string>, string> summarize = select =>
                string.Join(" / ", combinations.Select(select)
                .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase));

                // Sum in Revit internal feet; it is converted to metres only when the row is
                // written.
                double totalFeet = members.Sum(MeasureModuleLengthFeet);

                // A hex colour is set only when the group has exactly one non-empty description
                // and ProductRalCodes has an entry with that exact description; otherwise it is
                // null. TotalLength is metres with three decimals, for example 9.8425 ft gives
                // "3.000".
                rows.Add(new BusbarQuantityRow
                {
                    SampleElementId = members[0].Id,
                    SourceElementIds = members.Select(e => e.UniqueId).ToList(),
                    RalHexColor = ralDescriptions.Count == 1 && ralDescriptions[0].Length > 0
                            ? PluginDataStore.ProductRalCodes?.FirstOrDefault(
                                r => string.Equals(r.Description, ralDescriptions[0], StringComparison.Ordinal))?
                                .HexColor : null,
                    Values = new Dictionary<string, string>
                    {
                            ["LineName"] = summarize(c => c.LineName),
                            ["MainProductGroup"] = summarize(c => c.ProductGroupName),
                            ["Material"] = summarize(c => c.Material),
                            ["Amper"] = summarize(c => FormatAmper(c.Amper)),
                            ["BusbarCode"] = summarize(c => c.BusbarCode),
                            ["Conductor"] = summarize(FormatConductor),
                            ["IPDegree"] = summarize(
                                c => string.IsNullOrEmpty(c.ProtectionDegree)
                                        ? "" : "IP" + c.ProtectionDegree),
                            ["RalCode"] = SummarizeRalDescriptions(ralDescriptions),
                            ["TotalLength"] = UnitUtils.ConvertFromInternalUnits(
                                totalFeet,
                                DisplayUnitType.DUT_METERS).ToString(
                                    "0.000", CultureInfo.InvariantCulture)
                    }
                });
            }
            // Rows are sorted by the summarized line name, ignoring case.
            return rows.OrderBy(r => r.Get("LineName"), StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Null counts as empty; values are deduplicated and sorted ordinally, so for "", "Grey",
        /// "White" the result is "Mixed: Not set / Grey / White", with the empty value first.
        /// </summary>
        internal static string SummarizeRalDescriptions(IEnumerable<string> descriptions)
        {
            List<string> values = descriptions.Select(v => v ?? string.Empty)
                    .Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToList();

            // No values, or only the empty value, both read "Not set".
            if (values.Count == 0 || (values.Count == 1 && values[0].Length == 0)) return "Not set";
            if (values.Count == 1) return values[0];

            return "Mixed: " + string.Join(" / ", values.Select(v => v.Length == 0 ? "Not set" : v));
        }

        /// <summary>
        /// Blank gives an empty string, and text that TryNumber cannot read is returned unchanged.
        /// A number is printed with up to three decimals plus "A", for example 630 gives "630A" and
        /// 12.5 gives "12.5A".
        /// </summary>
        private static string FormatAmper(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            if (!CombinationValueMatcher.TryNumber(value, out double amp)) return value;
            return amp.ToString("0.###", CultureInfo.InvariantCulture) + "A";
        }

        /// <summary>
        /// Looks up the main product group by product group name; its ConductorCodes and
        /// Configurations are parallel comma-separated lists. The configuration at the first index
        /// whose code matches the conductor is returned trimmed, for example codes "P,Q" and
        /// configurations "X,Y" with conductor "Q" give "Y". Entries beyond the shorter list are
        /// ignored. With no match, the raw conductor is returned.
        /// </summary>
        private static string FormatConductor(CombinationEntry combination)
        {
            BusbarMainProductGroup group = PluginDataStore.MainProductGroups?
                    .FirstOrDefault(g => CombinationValueMatcher.Matches(g.ProductGroupName, combination.ProductGroupName, false));
            string[] conductors = (group?.ConductorCodes ?? "").Split(',');
            string[] configurations = (group?.Configurations ?? "").Split(',');
            for (int i = 0; i < Math.Min(conductors.Length, configurations.Length); i++)
            {
                if (!string.IsNullOrWhiteSpace(combination.Conductor)
                    && CombinationValueMatcher.Matches(conductors[i], combination.Conductor, false))
                    return configurations[i].Trim();
            }
            return combination.Conductor;
        }

        /// <summary>
        /// Sums the distances from the instance origin to each of its connectors. For a straight
        /// piece whose origin lies midway between two end connectors, each 1.5 ft away, this gives
        /// its length of 3 ft. Non-instances and instances without connectors give 0.
        /// </summary>
        private static double MeasureModuleLengthFeet(Element element)
        {
            if (!(element is FamilyInstance instance) || !HasConnectorManager(instance)) return 0;
            XYZ centre = instance.GetTransform().Origin;
            return RevitHelper.GetConnectors(element).OrderBy(c => c.Id)
                .Sum(c => centre.DistanceTo(c.Origin));
        }

        // -------------------- Bauteile --------------------

        public List<BusbarQuantityRow> BuildProductRows(
            IEnumerable<Element> elements,
            IEnumerable<string> extraParameterNames = null,
            IEnumerable<string> includedColumnNames = null)
        {
            // Sichtbare Spalten der Mengenliste
            List<BusbarPluginProductListFormParameter> columns = GetVisibleColumns();

            // Vom User gewählte Spalten — Filter per ColumnName.
            if (includedColumnNames != null)
            {
                // Column names are matched ignoring case, and the visible-column order is kept;
                // names that match no visible column are ignored.
                HashSet<string> included = new HashSet<string>(
                    includedColumnNames, StringComparer.OrdinalIgnoreCase);
                columns = columns.Where(c => included.Contains(c.ColumnName)).ToList();
            }

            // Zusätzliche Parameter — werden als Werte mitgeschrieben.
            List<string> extra = extraParameterNames != null
                ? extraParameterNames.ToList()
                : new List<string>();

            // "Count"-Spalte ist eine reine Anzahl (= SourceElementIds.Count) — sie wird
            // NICHT über FormatParameterValue aus der Revit-Instanz geholt: dort liefert ein
            // gleichnamiger Parameter (Modell-Parameter, Type-Parameter, oder ein Shared
            // Parameter "Count" an der Instanz/am Typ) sonst den Elementwert — bei mehreren
            // identischen Elementen also fälschlich 1 — statt in der Gruppe zu zählen.
            BusbarPluginProductListFormParameter countCol = columns.FirstOrDefault(c =>
                string.Equals(c.ColumnName, "Count", StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.ColumnText, "Count", StringComparison.OrdinalIgnoreCase));
            // The count column is removed by reference, so it never enters the group key or the
            // per-element list.
            List<BusbarPluginProductListFormParameter> dataColumns = countCol == null
                ? columns
                : columns.Where(c => !ReferenceEquals(c, countCol)).ToList();

            // Pro-Element-Parameter werden aus dem Gruppenschlüssel herausgenommen,
            // damit jede Instanz ihren eigenen Wert behält.
            List<string> perElementNames = dataColumns
                .Where(c => IsPerElementParameter(c.ParameterName) || IsPerElementParameter(c.ColumnName))
                .Select(c => c.ColumnName)
                .Concat(extra.Where(IsPerElementParameter))
                .ToList();

            // Gruppenschlüssel: alle übrigen Spalten und Zusatzparameter.
            string[] combinedColumns = dataColumns.Select(c => c.ColumnName)
                .Concat(extra)
                .Where(name => !perElementNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                .ToArray();

            // Holds groups in the order they are first met; the dictionary only finds an existing
            // group for a key.
            List<BusbarQuantityRow> rows = new List<BusbarQuantityRow>();
            // Keys are value arrays compared element by element ignoring case, so "ABC" and "abc"
            // fall into the same group.
            Dictionary<string[], BusbarQuantityRow> groups =
                new Dictionary<string[], BusbarQuantityRow>(ProductValuesComparer.Instance);
            foreach (Element element in elements)
            {
                // Null entries are skipped without affecting any group.
                if (element == null) continue;

                // The count column is read here too, but its value is overwritten once all groups
                // are complete.
                Dictionary<string, string> rowValues = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
                foreach (BusbarPluginProductListFormParameter col in columns)
                    rowValues[col.ColumnName] = ResolveColumnValue(element, col);

                // The dictionary ignores case, so an extra parameter with the same name as a
                // column replaces that column's value.
                foreach (string extraName in extra)
                    rowValues[extraName] = FormatParameterValue(element, extraName);

                // Every name in combinedColumns was written to rowValues above, so the lookup
                // cannot miss.
                string[] key = combinedColumns.Select(name => rowValues[name]).ToArray();

                BusbarQuantityRow group;
                if (!groups.TryGetValue(key, out group))
                {
                    // Columns outside the key and the count keep the first element's value until
                    // the second pass.
                    group = new BusbarQuantityRow
                    {
                        // Die Gruppenzeile übernimmt alle Werte der ersten Element-Zeile als Basis.
                        Values = new Dictionary<string, string>(rowValues, StringComparer.OrdinalIgnoreCase),
                        SampleElementId = element.Id
                    };
                    rows.Add(group);
                    groups.Add(key, group);
                }
                group.SourceElementIds.Add(element.UniqueId);
                group.Children.Add(new BusbarQuantityRow
                {
                    Values = rowValues,
                    SampleElementId = element.Id,
                    SourceElementIds = new List<string> { element.UniqueId },
                    Parent = group
                });
            }
            // Runs only after all elements are placed, so counts and per-element values see the
            // complete group.
            foreach (BusbarQuantityRow group in rows)
            {
                if (countCol != null)
                {
                    // Gruppenzeile = Anzahl aller Element-Instanzen in der Gruppe;
                    // jede Kind-Zeile steht für genau eine Instanz.
                    group.Values[countCol.ColumnName] = group.SourceElementIds.Count
                        .ToString(CultureInfo.InvariantCulture);
                    foreach (BusbarQuantityRow child in group.Children)
                        child.Values[countCol.ColumnName] = "1";
                }

                // Pro-Element-Werte erscheinen auf Gruppenebene nur, wenn alle Instanzen
                // denselben Wert haben, sonst bleibt die Zelle leer.
                foreach (string name in perElementNames)
                {
                    // Two distinct values are enough to tell that the instances differ, so at most
                    // two are taken.
                    List<string> distinctValues = group.Children.Select(c => c.Get(name))
                        .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToList();
                    group.Values[name] = distinctValues.Count == 1 ? distinctValues[0] : string.Empty;
                }

                // Kind-Zeilen natürlich sortiert nach dem ersten Pro-Element-Parameter,
                // danach nach Element-Id.
                if (perElementNames.Count > 0)
                {
                    // Only the first per-element name drives the sort; ties fall back to element
                    // id.
                    string orderBy = perElementNames[0];
                    group.Children = group.Children
                        .OrderBy(c => c.Get(orderBy), NaturalStringComparer.Instance)
                        .ThenBy(c => c.SampleElementId.IntegerValue)
                        .ToList();
                }
            }
            return rows;
        }

        /// <summary>
        /// Null or empty names are never per-element; other names must be in the fixed set below,
        /// ignoring case.
        /// </summary>
        internal static bool IsPerElementParameter(string name)
        {
            return !string.IsNullOrEmpty(name) && PerElementParameterNames.Contains(name);
        }

        private static readonly HashSet<string> PerElementParameterNames = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "VELVEREN_PCN" };

        /// <summary>
        /// Natural order: digit runs are compared by numeric value, other characters one at a time
        /// ignoring case, and null or empty strings sort after everything else. For example "A2"
        /// sorts before "A10".
        /// </summary>
        internal sealed class NaturalStringComparer : IComparer<string>
        {
            internal static readonly NaturalStringComparer Instance = new NaturalStringComparer();
            public int Compare(string x, string y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (string.IsNullOrEmpty(x)) return string.IsNullOrEmpty(y) ? 0 : 1;
                if (string.IsNullOrEmpty(y)) return -1;
                int i = 0, j = 0;
                while (i < x.Length && j < y.Length)
                {
                    if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                    {
                        int i0 = i, j0 = j;
                        while (i < x.Length && char.IsDigit(x[i])) i++;
                        while (j < y.Length && char.IsDigit(y[j])) j++;
                        // Leading zeros are stripped so "007" and "7" compare equal and scanning
                        // goes on after the run.
                        string numberX = x.Substring(i0, i - i0).TrimStart('0');
                        string numberY = y.Substring(j0, j - j0).TrimStart('0');
                        // Without leading zeros, a longer digit run is the larger number;
                        // comparing text avoids parsing, so very long runs cannot overflow.
                        if (numberX.Length != numberY.Length) return numberX.Length.CompareTo(numberY.Length);
                        int comparison = string.CompareOrdinal(numberX, numberY); if (comparison != 0) return comparison;
                    }
                    else
                    {
                        int comparison = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                        if (comparison != 0) return comparison;
                        i++; j++;
                    }
                }
                // When one string is a prefix of the other, the one with fewer characters left
                // sorts first, so "AB" comes before "ABC".
                return (x.Length - i).CompareTo(y.Length - j);
            }
        }

        /// <summary>
        /// Compares key arrays element by element ignoring case; the hash uses the same
        /// case-insensitive hashes so equal keys always hash equal.
        /// </summary>
        internal sealed class ProductValuesComparer : IEqualityComparer<string[]>
        {
            internal static readonly ProductValuesComparer Instance = new ProductValuesComparer();
            public bool Equals(string[] left, string[] right)
            {
                if (ReferenceEquals(left, right)) return true;
                if (left == null || right == null || left.Length != right.Length) return false;
                for (int i = 0; i < left.Length; i++)
                {
                    if (!StringComparer.OrdinalIgnoreCase.Equals(left[i], right[i])) return false;
                }
                return true;
            }
            public int GetHashCode(string[] values)
            {
                // Unchecked lets the 17/31 hash wrap on overflow instead of throwing.
                unchecked
                {
                    int hash = 17;
                    foreach (string value in values)
                        hash = hash * 31 + (value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(value));
                    return hash;
                }
            }
        }

        /// <summary>
        /// Only parameters with Status 1 are used, in ColumnIndex order, which fixes both the
        /// columns and their order.
        /// </summary>
        private static List<BusbarPluginProductListFormParameter> GetVisibleColumns()
        {
            return PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1)
                .OrderBy(p => p.ColumnIndex)
                .ToList();
        }

        private string ResolveColumnValue(Element element, BusbarPluginProductListFormParameter col)
        {
            // Checked first, so even the width and height columns are empty without a parameter
            // name.
            if (string.IsNullOrEmpty(col.ParameterName)) return string.Empty;

            // Width and height come from dimension parameters, with a fallback parameter, instead
            // of the configured parameter name.
            if (string.Equals(col.ColumnName, "Busbar_Width", StringComparison.OrdinalIgnoreCase))
                return ReadDimensionMm(element, BusbarParameter.DWidth,
                BusbarParameter.BusductWidth).ToString(CultureInfo.InvariantCulture);
            if (string.Equals(col.ColumnName, "Busbar_Height", StringComparison.OrdinalIgnoreCase))
                return ReadDimensionMm(element, BusbarParameter.DHeight,
                BusbarParameter.BusductHeight).ToString(CultureInfo.InvariantCulture);

            return FormatParameterValue(element, col.ParameterName);
        }

        /// <summary>
        /// Liest den Parameter am Element (Instanz) und, falls dort nicht vorhanden,
        /// an dessen Typ.
        /// </summary>
        public string FormatParameterValue(Element element, string parameterName)
        {
            if (element == null || string.IsNullOrEmpty(parameterName)) return string.Empty;

            // An element can have several parameters with the same name, so the first one with a
            // value is preferred.
            IList<Parameter> candidates = element.GetParameters(parameterName);
            // A string parameter only counts as having a value when its text is not empty.
            Parameter p = candidates.FirstOrDefault(c => c.HasValue
                && (c.StorageType != StorageType.String || !string.IsNullOrEmpty(c.AsString())));
            // If none has a value, the first candidate is used anyway, so an empty instance
            // parameter still wins over the type.
            if (p == null) p = candidates.FirstOrDefault();
            if (p == null)
            {
                ElementId typeId = element.GetTypeId();
                // The type is only consulted when the instance has no parameter of that name at
                // all.
                if (typeId != null && typeId != ElementId.InvalidElementId)
                    p = element.Document.GetElement(typeId)?.LookupParameter(parameterName);
            }
            if (p == null) return string.Empty;

            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString() ?? string.Empty;
                case StorageType.Integer:
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return FormatDouble(p);
                // The display text is preferred; without it the raw id number is returned, for
                // example "-1" for an invalid id.
                case StorageType.ElementId:
                    string valueString = p.AsValueString();
                    return string.IsNullOrEmpty(valueString)
                        ? p.AsElementId().IntegerValue.ToString(CultureInfo.InvariantCulture)
                        : valueString;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only instance parameters are scanned; the names are deduplicated and sorted ignoring
        /// case.
        /// </summary>
        public List<string> GetAvailableSharedParameterNames(IEnumerable<Element> elements)
        {
            SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element e in elements)
            {
                if (e == null) continue;
                foreach (Parameter p in e.Parameters)
                {
                    if (p?.Definition != null && p.IsShared)
                        names.Add(p.Definition.Name);
                }
            }
            return names.ToList();
        }

        /// <summary>
        /// Length values are scaled by UnitFactor and rounded to whole numbers; angles go from
        /// radians to degrees with two decimals, so pi/2 gives "90"; other typed units use the
        /// parameter's display unit with three decimals.
        /// </summary>
        private string FormatDouble(Parameter p)
        {
            double value = p.AsDouble();
            UnitType unitType = UnitType.UT_Undefined;
            // If the unit type cannot be read it stays undefined, and the raw value is used.
            try { unitType = p.Definition.UnitType; } catch { /* unbekannt */ }

            if (IsLengthUnit(unitType))
                return Math.Round(value * _unit.UnitFactor).ToString(CultureInfo.InvariantCulture);
            if (unitType == UnitType.UT_Angle)
                return Math.Round(value * 180.0 / Math.PI, 2).ToString(CultureInfo.InvariantCulture);
            if (unitType != UnitType.UT_Undefined && unitType != UnitType.UT_Number)
            {
                try
                {
                    return Math.Round(UnitUtils.ConvertFromInternalUnits(
                        value, p.DisplayUnitType), 3).ToString(CultureInfo.InvariantCulture);
                }
                catch { /* fällt auf Rohwert zurück */ }
            }
            // Reached for undefined or plain number types, or when display conversion throws.
            return Math.Round(value, 3).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Besides UT_Length, any unit type that accepts millimetres as a display unit counts as a
        /// length; an exception counts as not a length.
        /// </summary>
        private static bool IsLengthUnit(UnitType unitType)
        {
            if (unitType == UnitType.UT_Length) return true;
            if (unitType == UnitType.UT_Undefined || unitType == UnitType.UT_Number) return false;
            try { return UnitUtils.IsValidDisplayUnit(unitType, DisplayUnitType.DUT_MILLIMETERS); }
            catch { return false; }
        }

        /// <summary>
        /// The primary parameter is used if present, otherwise the fallback; a missing or
        /// non-double parameter gives 0, and a value is scaled by UnitFactor and rounded to a whole
        /// number.
        /// </summary>
        private double ReadDimensionMm(
            Element element, BusbarParameter primary, BusbarParameter fallback)
        {
            Parameter p = element.Get(primary) ?? element.Get(fallback);
            if (p == null || p.StorageType != StorageType.Double) return 0;
            return Math.Round(p.AsDouble() * _unit.UnitFactor);
        }
    }
}
