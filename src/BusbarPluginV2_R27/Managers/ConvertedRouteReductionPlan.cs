/*
 * Turns the user's mapping of converted route elements into reduction settings, checks them, and
 * writes them onto the placed reduction fittings. Build finds the mapped reduction fittings and
 * takes the larger rectangular port as input and the smaller as output. It then splits the other
 * mapped elements into connected sections, using the reductions as boundaries, and links each
 * reduction to the section on each side. All elements of a section share one mutable
 * CombinationEntry, which CombinationFor returns. Validate is meant to run after the user has set
 * the combinations and confirmed each reduction. Apply stamps one instance; Verify re-reads every
 * placed reduction through the conversion result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Data;

namespace BusbarPluginV2_R27.Managers
{
    /// <summary>
    /// Derives from InvalidOperationException, so a catch for that base type also catches this one.
    /// </summary>
    internal sealed class OffsetOutOfRangeException : InvalidOperationException
    {
        internal OffsetOutOfRangeException(string message) : base(message) { }
    }

    /// <summary>
    /// Built only through Build; Elements and Reductions are filled there and read by every later
    /// method.
    /// </summary>
    internal sealed class ConvertedRouteReductionPlan
    {
        /// <summary>
        /// Matches a product by Id when its trimmed description equals "Reduction" or its name
        /// contains "_RD_Reduction", both case-insensitive; an Id with no product gives false.
        /// </summary>
        internal static bool IsReductionProduct(int id) => PluginDataStore.Products.Any(p => p.Id == id && (string.Equals(p.ProductDescription?.Trim(), "Reduction", StringComparison.OrdinalIgnoreCase) || (p.ProductName ?? "").IndexOf("_RD_Reduction", StringComparison.OrdinalIgnoreCase) >= 0));

        /// <summary>
        /// Throws InvalidOperationException for any reduction that cannot be resolved to exactly
        /// one input and one output section, so a returned plan always has Input and Output set on
        /// each reduction.
        /// </summary>
        internal static ConvertedRouteReductionPlan Build(Document doc, List<RefTypeRow> rows, CombinationEntry initial)
        {
            var plan = new ConvertedRouteReductionPlan();
            // Every mapped element from every row, not only fittings, so sections can span all
            // rows.
            var ids = new HashSet<long>(rows.SelectMany(r => r.ElementIds).Select(id => id.Value));
            // Product-group selections are skipped because their Id refers to a group, not to a
            // product.
            foreach (var row in rows.Where(r => r.Kind == RefElementKind.Fitting && r.SelectedOption != null && !r.SelectedOption.IsProductGroup && IsReductionProduct(r.SelectedOption.Id)))
            {
                var product = PluginDataStore.Products.First(p => p.Id == row.SelectedOption.Id);
                // Group is null when the product's group is missing, and Validate will then reject
                // the reduction.
                string group = PluginDataStore.MainProductGroups.FirstOrDefault(g => g.Id == product.ProductsGroupId)?.ProductGroupName;
                foreach (var id in row.ElementIds)
                {
                    var ports = ConvertedRouteOrientation.Ports(doc.GetElement(id));
                    if (ports.Count != 2 || ports.Any(c => c.Shape != ConnectorProfileType.Rectangular)) throw new InvalidOperationException($"Reduction {id.Value} must have two rectangular routing ports.");
                    // Sorts by cross-section area: a 200×100 port (20000) becomes the input and a
                    // 100×50 port (5000) the output.
                    ports = ports.OrderByDescending(c => c.Width * c.Height).ToList();
                    // Equal areas would make the order arbitrary, so the element is rejected.
                    if (Math.Abs(ports[0].Width * ports[0].Height - ports[1].Width * ports[1].Height) < 1e-08) throw new InvalidOperationException($"Reduction {id.Value} has equal reference sections; input/output cannot be determined safely.");
                    // Keyed by element Id, so an Id in two rows is stored once and the later row
                    // wins.
                    plan.Reductions[id.Value] = new Reduction { Id = id.Value, InputPort = ports[0].Id, OutputPort = ports[1].Id, Group = group };
                }
            }
            // With no reductions, Elements stays empty and CombinationFor returns the fallback for
            // every Id.
            if (plan.Reductions.Count == 0) return plan;

            // Shared with Side below, so section numbers keep counting upward across both stages.
            int number = 0;
            // Build independent sections; reductions separate neighboring references.
            foreach (var start in ids.OrderBy(x => x))
            {
                // The ascending Id order makes section numbering repeatable for the same set of
                // elements.
                if (plan.Reductions.ContainsKey(start) || plan.Elements.ContainsKey(start)) continue;
                // Every section starts with the initial combination; the user changes it later
                // through the Reduction descriptions.
                var seg = new Segment { Number = ++number, Combination = initial };
                var q = new Queue<long>(); q.Enqueue(start);
                while (q.Count > 0)
                {
                    // Reductions stop the breadth-first fill, which is what splits the route into
                    // separate sections; unmapped elements stop it as well.
                    long xq = q.Dequeue(); if (!ids.Contains(xq) || plan.Reductions.ContainsKey(xq) || plan.Elements.ContainsKey(xq)) continue;
                    plan.Elements[xq] = seg; seg.Elements.Add(xq);
                    // Walks to neighbours through End connectors that are actually connected to
                    // this port.
                    foreach (Connector c in ConvertedRouteOrientation.Ports(doc.GetElement(new ElementId(xq))))
                        foreach (Connector r in c.AllRefs) if (r.Owner.Id.Value != xq && r.ConnectorType == ConnectorType.End && c.IsConnectedTo(r)) q.Enqueue(r.Owner.Id.Value);
                }
            }

            foreach (Reduction r in plan.Reductions.Values)
            {
                var ports = ConvertedRouteOrientation.Ports(doc.GetElement(new ElementId(r.Id)));
                // Finds the single section touching one reduction port among mapped, connected
                // neighbours.
                Segment Side(int portId)
                {
                    var port = ports.Single(p => p.Id == portId);
                    var sides = port.AllRefs.Cast<Connector>().Where(c => c.Owner.Id.Value != r.Id && c.ConnectorType == ConnectorType.End && port.IsConnectedTo(c) && ids.Contains(c.Owner.Id.Value)).ToList();
                    // Two reductions touching directly leave no section between them to hold a
                    // combination.
                    if (sides.Any(c => plan.Reductions.ContainsKey(c.Owner.Id.Value))) throw new InvalidOperationException($"Adjacent reductions at {r.Id} require a separate intermediate-section mapping.");
                    var found = sides.Select(c => plan.Elements[c.Owner.Id.Value]).Distinct().ToList();
                    // A port touching two different sections could not be given a single
                    // combination.
                    if (found.Count > 1) throw new InvalidOperationException($"Ambiguous reduction branch at {r.Id}:{portId}.");
                    var result = found.FirstOrDefault();
                    // An open port gets a new, empty section that is not added to Elements, so it
                    // has a combination but no members.
                    if (result == null) { result = new Segment { Number = ++number, Combination = initial }; }
                    return result;
                }
                r.Input = Side(r.InputPort); r.Output = Side(r.OutputPort);
                // If the flood fill reached both ports, one section would need two different
                // ratings.
                if (ReferenceEquals(r.Input, r.Output)) throw new InvalidOperationException($"Reduction {r.Id} is bypassed by a connected loop; one section cannot use two combinations.");
            }
            return plan;
        }

        /// <summary>
        /// Checks in catalog order: confirmation first, then matching attributes, then the
        /// reduction table entry, then the dimensions.
        /// </summary>
        internal void Validate()
        {
            foreach (Reduction r in Reductions.Values)
            {
                var a = r.Input.Combination; var b = r.Output.Combination;
                if (!r.Confirmed) throw new InvalidOperationException($"Configure reduction {r.Id} before continuing.");
                // Only the current rating and code may differ across a reduction; the group,
                // material, conductor and IP must match on both sides.
                if (a.ProductGroupName != r.Group || b.ProductGroupName != r.Group || a.Material != b.Material || a.Conductor != b.Conductor || a.ProtectionDegree != b.ProtectionDegree)
                    throw new InvalidOperationException($"Reduction {r.Id}: group, material, conductor and IP must agree on both sides.");
                var group = PluginDataStore.MainProductGroups.First(g => g.ProductGroupName == r.Group);
                var material = PluginDataStore.ProductMaterialTypes.FirstOrDefault(m => m.Name == a.Material);
                // Catalog numbers are compared as invariant strings, so Amper "400" matches rate
                // 400 but "0400" does not; a missing material compares null against MaterialId.
                if (!PluginDataStore.ReductionTable.Any(t => t.Status == 1 && t.MainProductGroupId == group.Id && t.MaterialId == material?.Id && t.InputAmperRate.ToString(CultureInfo.InvariantCulture) == a.Amper && t.InputAmperCode.ToString(CultureInfo.InvariantCulture) == a.BusbarCode && t.OutputAmperRate.ToString(CultureInfo.InvariantCulture) == b.Amper && t.OutputAmperCode.ToString(CultureInfo.InvariantCulture) == b.BusbarCode))
                    throw new InvalidOperationException($"Reduction {r.Id}: {a.Amper} A / {a.BusbarCode} -> {b.Amper} A / {b.BusbarCode} is not in the reduction catalog. Check shared section choices.");
                // Section dimensions are needed later to size the connected sections.
                if (string.IsNullOrWhiteSpace(a.Width) || string.IsNullOrWhiteSpace(a.Height) || string.IsNullOrWhiteSpace(b.Width) || string.IsNullOrWhiteSpace(b.Height)) throw new InvalidOperationException($"Reduction {r.Id}: catalog section dimensions are missing.");
            }
        }

        /// <summary>
        /// A reduction reports its input side's combination; unknown Ids fall back to the caller's
        /// value.
        /// </summary>
        internal CombinationEntry CombinationFor(long id, CombinationEntry fallback) => Reductions.TryGetValue(id, out var r) ? r.Input.Combination : Elements.TryGetValue(id, out var s) ? s.Combination : fallback;
        /// <summary>
        /// Does nothing for Ids that are not reductions, so it can be called for every converted
        /// instance.
        /// </summary>
        internal void Apply(Document doc, FamilyInstance instance, long referenceId)
        {
            if (!Reductions.TryGetValue(referenceId, out var r)) return;
            var input = r.Input.Combination; var output = r.Output.Combination;
            var material = PluginDataStore.ProductMaterialTypes.First(m => m.Name == input.Material);
            var group = PluginDataStore.MainProductGroups.First(g => g.ProductGroupName == input.ProductGroupName);
            var confs = (group.Configurations ?? "").Split(',');
            var codes = (group.ConductorCodes ?? "").Split(',');
            // Conductor names and codes are parallel comma lists: with Configurations "3P,3P+N"
            // and ConductorCodes "3,4", conductor "3P+N" gives code 4; with no match, the
            // conductor text itself is parsed.
            int cIndex = Array.FindIndex(confs, name => name.Trim() == input.Conductor);
            if (!int.TryParse(cIndex >= 0 && cIndex < codes.Length ? codes[cIndex].Trim() : input.Conductor, out int conductorCode))
                throw new InvalidOperationException($"Reduction {referenceId}: unknown conductor code '{input.Conductor}'.");

            // EL_IPRate keeps only the digits, so "IP55" becomes "55".
            var values = new Dictionary<string, string>
            {
                ["EL_BusbarMaterial"] = material.Id.ToString(CultureInfo.InvariantCulture),
                ["EL_IPRate"] = new string(input.ProtectionDegree.Where(char.IsDigit).ToArray()),
                ["EL_BarCount"] = conductorCode.ToString(CultureInfo.InvariantCulture),
                ["EL_NominalCurrent"] = input.Amper,
                ["EL_NominalCurrentCode"] = input.BusbarCode,
                ["NominalCurrent_Output"] = output.Amper,
                ["NominalCurrentCode_Output"] = output.BusbarCode
            };
            foreach (var kv in values) InsertReducerEventHandler.StampParameter(instance, kv.Key, kv.Value);
            // Regenerates before reading the values back, so they reflect the updated document.
            doc.Regenerate();
            InsertReducerEventHandler.VerifyParameter(instance, "EL_NominalCurrent", int.Parse(input.Amper, CultureInfo.InvariantCulture));
            InsertReducerEventHandler.VerifyParameter(instance, "EL_NominalCurrentCode", int.Parse(input.BusbarCode, CultureInfo.InvariantCulture));
            InsertReducerEventHandler.VerifyParameter(instance, "NominalCurrent_Output", int.Parse(output.Amper, CultureInfo.InvariantCulture));
            InsertReducerEventHandler.VerifyParameter(instance, "NominalCurrentCode_Output", int.Parse(output.BusbarCode, CultureInfo.InvariantCulture));
            // A blank Ref or one containing "Not Found" means the family found no catalog entry
            // for these values.
            string refText = instance.LookupParameter("Ref")?.AsString();
            if (string.IsNullOrWhiteSpace(refText) || refText.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidOperationException($"Reduction {referenceId}: family lookup failed for {input.Amper}/{input.BusbarCode} -> {output.Amper}/{output.BusbarCode}; Ref='{refText}'.");
        }
        /// <summary>
        /// Repeats Apply's read-back on the final elements, looked up by each reduction's original
        /// Id in result.Replacements.
        /// </summary>
        internal void Verify(Document doc, ConversionResult result)
        {
            foreach (Reduction r in Reductions.Values)
            {
                var placed = doc.GetElement(new ElementId(result.Replacements[r.Id])) as FamilyInstance; if (placed == null) throw new InvalidOperationException("Converted reduction is missing: " + r.Id);
                InsertReducerEventHandler.VerifyParameter(placed, "EL_NominalCurrent", int.Parse(r.Input.Combination.Amper, CultureInfo.InvariantCulture));
                InsertReducerEventHandler.VerifyParameter(placed, "EL_NominalCurrentCode", int.Parse(r.Input.Combination.BusbarCode, CultureInfo.InvariantCulture));
                InsertReducerEventHandler.VerifyParameter(placed, "NominalCurrent_Output", int.Parse(r.Output.Combination.Amper, CultureInfo.InvariantCulture));
                InsertReducerEventHandler.VerifyParameter(placed, "NominalCurrentCode_Output", int.Parse(r.Output.Combination.BusbarCode, CultureInfo.InvariantCulture));
                string refText = placed.LookupParameter("Ref")?.AsString();
                if (string.IsNullOrWhiteSpace(refText) || refText.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidOperationException("Reduction catalog Ref invalid after connection: " + r.Id);
            }
        }

        /// <summary>
        /// Maps each non-reduction mapped element Id to its section.
        /// </summary>
        internal Dictionary<long, Segment> Elements { get; } = new Dictionary<long, Segment>();
        internal Dictionary<long, Reduction> Reductions { get; } = new Dictionary<long, Reduction>();
        /// <summary>
        /// Several elements and reductions point to the same instance, so changing Combination
        /// changes it for all of them.
        /// </summary>
        internal sealed class Segment { public int Number; public CombinationEntry Combination; public List<long> Elements = new List<long>(); }
        internal sealed class Reduction
        {
            /// <summary>
            /// InputPort and OutputPort are connector Ids from the port order in Build.
            /// </summary>
            public long Id { get; set; } public int InputPort; public int OutputPort; public string Group;
            public Segment Input; public Segment Output;
            /// <summary>
            /// The descriptions read the current combinations, so they change whenever a section's
            /// Combination is replaced.
            /// </summary>
            public bool Confirmed; public string InputDescription => Describe(Input); public string OutputDescription => Describe(Output);
            public string Status => Confirmed ? "Configured" : "Choose input / output";
            private static string Describe(Segment s) => $"Section {s.Number} ({s.Elements.Count} elements)\n{s.Combination.Material} · {s.Combination.Amper} A / {s.Combination.BusbarCode}";
        }
    }
}
