/*
 * Plans how reduction fittings split a converted busbar route into sections and carries each
 * section's choice onto the placed reductions. Build picks out the selected reduction fittings and
 * orients each one by port cross-section. It then groups the remaining selected elements into
 * connected sections bounded by reductions, and links each reduction to the section on its input
 * and on its output side. Each section holds one CombinationEntry that is shared by its elements
 * and by the reduction sides that point to it. Validate needs every reduction confirmed, and
 * checks it against the reduction catalog. CombinationFor, Apply and Verify then read those shared
 * section combinations.
 */
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Data;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    internal sealed class OffsetOutOfRangeException : System.InvalidOperationException
    {
        internal OffsetOutOfRangeException(string message) : base(message) { }
    }

    /// <summary>
    /// Holds the section map and the reduction map built from one selection; Segment objects are
    /// shared by reference between both maps.
    /// </summary>
    internal sealed class ConvertedRouteReductionPlan
    {
        /// <summary>
        /// A connected run of selected non-reduction elements; Number is a display index, and
        /// Combination starts as the initial entry passed to Build.
        /// </summary>
        internal sealed class Segment
        {
            public int Number;
            public CombinationEntry Combination;
            public System.Collections.Generic.List<long> Elements = new System.Collections.Generic.List<long>();
        }

        /// <summary>
        /// One reduction fitting, keyed by its element id; InputPort is the connector with the
        /// larger cross-section and OutputPort the smaller.
        /// </summary>
        internal sealed class Reduction
        {
            public long Id { get; set; }
            public int InputPort, OutputPort;
            public string Group;
            public Segment Input, Output;
            public bool Confirmed;

            public string InputDescription => Describe(Input);
            public string OutputDescription => Describe(Output);
            public string Status => Confirmed ? "Configured" : "Choose input / output";

            /// <summary>
            /// Produces the two-line text for a side, for example "Section 2 (5 elements)" above
            /// the material, amperage and busbar code of that section's combination.
            /// </summary>
            private static string Describe(Segment s) =>
                string.Format("Section {0} ({1} elements)\n{2} · {3} A / {4}",
                    s.Number, s.Elements.Count, s.Combination.Material, s.Combination.Amper, s.Combination.BusbarCode);
        }

        /// <summary>
        /// Maps each selected non-reduction element id to its section; it stays empty when the
        /// selection contains no reduction.
        /// </summary>
        internal System.Collections.Generic.Dictionary<long, Segment> Elements { get; } = new System.Collections.Generic.Dictionary<long, Segment>();
        internal System.Collections.Generic.Dictionary<long, Reduction> Reductions { get; } = new System.Collections.Generic.Dictionary<long, Reduction>();

        /// <summary>
        /// A product counts as a reduction if its trimmed description equals "Reduction" or its
        /// name contains "_RD_Reduction", both ignoring case.
        /// </summary>
        internal static bool IsReductionProduct(int id)
        {
            return PluginDataStore.Products.Any(p => p.Id == id && (
                string.Equals(p.ProductDescription?.Trim(), "Reduction", System.StringComparison.OrdinalIgnoreCase) ||
                (p.ProductName ?? "").IndexOf("_RD_Reduction", System.StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Throws InvalidOperationException when a reduction cannot be oriented or cleanly
        /// separates no two sections, so a returned plan always has Input and Output set on every
        /// reduction.
        /// </summary>
        internal static ConvertedRouteReductionPlan Build(Document doc, System.Collections.Generic.List<RefTypeRow> rows, CombinationEntry initial)
        {
            var plan = new ConvertedRouteReductionPlan();
            // All element ids of the selection; section flooding and port resolution ignore
            // anything outside this set.
            var ids = new System.Collections.Generic.HashSet<long>(rows.SelectMany(r => r.ElementIds).Select(id => (long)id.IntegerValue));
            foreach (var row in rows.Where(r => r.Kind == RefElementKind.Fitting && r.SelectedOption != null &&
                                                 !r.SelectedOption.IsProductGroup && IsReductionProduct(r.SelectedOption.Id)))
            {
                // First cannot fail here, because the row filter already found this product id
                // through IsReductionProduct.
                var product = PluginDataStore.Products.First(p => p.Id == row.SelectedOption.Id);
                // Group stays null when the product's group is not listed, and Validate then
                // rejects any combination with a group name.
                var group = PluginDataStore.MainProductGroups.FirstOrDefault(g => g.Id == product.ProductsGroupId)?.ProductGroupName;
                foreach (var id in row.ElementIds)
                {
                    var ports = ConvertedRouteOrientation.Ports(doc.GetElement(id));
                    if (ports.Count != 2 || ports.Any(c => c.Shape != ConnectorProfileType.Rectangular))
                        throw new System.InvalidOperationException(string.Format("Reduction {0} must have two rectangular routing ports.", id.IntegerValue));
                    // Sorts the two ports by width times height so the larger one becomes the
                    // input; for example 0.5×0.2=0.1 against 0.4×0.2=0.08 makes the first port the
                    // input.
                    ports = ports.OrderByDescending(c => c.Width * c.Height).ToList();
                    // Areas closer than 1e-8 give no larger side, so the reduction is rejected
                    // instead of being oriented arbitrarily.
                    if (System.Math.Abs(ports[0].Width * ports[0].Height - ports[1].Width * ports[1].Height) < 1e-8)
                        throw new System.InvalidOperationException(string.Format("Reduction {0} has equal reference sections; input/output cannot be determined safely.", id.IntegerValue));
                    plan.Reductions[id.IntegerValue] = new Reduction
                    {
                        Id = id.IntegerValue,
                        InputPort = ports[0].Id,
                        OutputPort = ports[1].Id,
                        Group = group
                    };
                }
            }
            // Without reductions no sections are built, and CombinationFor then returns the
            // fallback for every id.
            if (plan.Reductions.Count == 0) return plan;

            int number = 0;
            // Walking ids in ascending order makes section numbers repeatable: each section is
            // numbered by its lowest unvisited element id.
            foreach (var start in ids.OrderBy(x => x))
            {
                // Reductions act as walls between sections, and already placed elements belong to
                // a section found earlier.
                if (plan.Reductions.ContainsKey(start) || plan.Elements.ContainsKey(start)) continue;
                var segment = new Segment { Number = ++number, Combination = initial };
                var queue = new System.Collections.Generic.Queue<long>();
                queue.Enqueue(start);
                // Breadth-first flood fill over physical connections; the check after dequeue
                // stops at reductions, at elements outside the selection and at elements already
                // placed.
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    if (!ids.Contains(current) || plan.Reductions.ContainsKey(current) || plan.Elements.ContainsKey(current)) continue;
                    plan.Elements[current] = segment;
                    segment.Elements.Add(current);
                    // The checked cast throws OverflowException for an id beyond the int range
                    // instead of silently wrapping.
                    foreach (var port in ConvertedRouteOrientation.Ports(doc.GetElement(new ElementId(checked((int)current)))))
                        foreach (Connector other in port.AllRefs)
                            if (other.Owner.Id.IntegerValue != current && other.ConnectorType == ConnectorType.End && port.IsConnectedTo(other))
                                queue.Enqueue(other.Owner.Id.IntegerValue);
                }
            }

            foreach (var reduction in plan.Reductions.Values)
            {
                var ports = ConvertedRouteOrientation.Ports(doc.GetElement(new ElementId(checked((int)reduction.Id))));
                // Finds the section on one port of the reduction; a port with no selected
                // neighbour gets a fresh empty section that is numbered after the existing ones
                // and is not added to Elements.
                Segment Resolve(int portId)
                {
                    var port = ports.Single(p => p.Id == portId);
                    var others = port.AllRefs.Cast<Connector>().Where(c => c.Owner.Id.IntegerValue != reduction.Id && c.ConnectorType == ConnectorType.End && port.IsConnectedTo(c) && ids.Contains(c.Owner.Id.IntegerValue)).ToList();
                    // Two reductions touching directly would leave no section between them to hold
                    // a combination.
                    if (others.Any(c => plan.Reductions.ContainsKey(c.Owner.Id.IntegerValue)))
                        throw new System.InvalidOperationException(string.Format("Adjacent reductions at {0} require a separate intermediate-section mapping.", reduction.Id));
                    // The Elements lookup cannot miss here: each selected non-reduction neighbour
                    // was placed by the flood fill, and reductions were rejected just above.
                    var segments = others.Select(c => plan.Elements[c.Owner.Id.IntegerValue]).Distinct().ToList();
                    if (segments.Count > 1) throw new System.InvalidOperationException(string.Format("Ambiguous reduction branch at {0}:{1}.", reduction.Id, portId));
                    return segments.FirstOrDefault() ?? new Segment { Number = ++number, Combination = initial };
                }
                reduction.Input = Resolve(reduction.InputPort);
                reduction.Output = Resolve(reduction.OutputPort);
                // The same section on both ports means the route loops around the reduction, so
                // one combination would have to serve both amperages.
                if (ReferenceEquals(reduction.Input, reduction.Output))
                    throw new System.InvalidOperationException(string.Format("Reduction {0} is bypassed by a connected loop; one section cannot use two combinations.", reduction.Id));
            }
            return plan;
        }

        /// <summary>
        /// Throws on the first reduction that is unconfirmed, mixes group, material, conductor or
        /// IP across its sides, has no active catalog row, or lacks section dimensions.
        /// </summary>
        internal void Validate()
        {
            foreach (var reduction in Reductions.Values)
            {
                var a = reduction.Input.Combination;
                var b = reduction.Output.Combination;
                if (!reduction.Confirmed) throw new System.InvalidOperationException(string.Format("Configure reduction {0} before continuing.", reduction.Id));
                if (a.ProductGroupName != reduction.Group || b.ProductGroupName != reduction.Group ||
                    a.Material != b.Material || a.Conductor != b.Conductor || a.ProtectionDegree != b.ProtectionDegree)
                    throw new System.InvalidOperationException(string.Format("Reduction {0}: group, material, conductor and IP must agree on both sides.", reduction.Id));
                var group = PluginDataStore.MainProductGroups.First(g => g.ProductGroupName == reduction.Group);
                var m = PluginDataStore.ProductMaterialTypes.FirstOrDefault(x => x.Name == a.Material);
                // Looks for an active catalog row (Status 1) for this group and material whose
                // input and output rate and code match the two sides; numbers are compared as
                // invariant-culture text, so "630" must match exactly.
                if (!PluginDataStore.ReductionTable.Any(t => t.Status == 1 && t.MainProductGroupId == group.Id && t.MaterialId == m?.Id &&
                    t.InputAmperRate.ToString(System.Globalization.CultureInfo.InvariantCulture) == a.Amper &&
                    t.InputAmperCode.ToString(System.Globalization.CultureInfo.InvariantCulture) == a.BusbarCode &&
                    t.OutputAmperRate.ToString(System.Globalization.CultureInfo.InvariantCulture) == b.Amper &&
                    t.OutputAmperCode.ToString(System.Globalization.CultureInfo.InvariantCulture) == b.BusbarCode))
                    throw new System.InvalidOperationException(string.Format("Reduction {0}: {1} A / {2} -> {3} A / {4} is not in the reduction catalog. Check shared section choices.",
                        reduction.Id, a.Amper, a.BusbarCode, b.Amper, b.BusbarCode));
                if (string.IsNullOrWhiteSpace(a.Width) || string.IsNullOrWhiteSpace(a.Height) || string.IsNullOrWhiteSpace(b.Width) || string.IsNullOrWhiteSpace(b.Height))
                    throw new System.InvalidOperationException(string.Format("Reduction {0}: catalog section dimensions are missing.", reduction.Id));
            }
        }

        /// <summary>
        /// A reduction id gets its input-side combination, a section element gets its section's,
        /// and any other id gets the fallback.
        /// </summary>
        internal CombinationEntry CombinationFor(long id, CombinationEntry fallback)
        {
            Reduction r; if (Reductions.TryGetValue(id, out r)) return r.Input.Combination;
            Segment s; return Elements.TryGetValue(id, out s) ? s.Combination : fallback;
        }

        /// <summary>
        /// Does nothing for ids that are not planned reductions; otherwise it writes catalog
        /// parameters on the placed instance and throws if they do not hold after regeneration.
        /// </summary>
        internal void Apply(Document doc, FamilyInstance instance, long referenceId)
        {
            Reduction reduction;
            if (!Reductions.TryGetValue(referenceId, out reduction)) return;
            var input = reduction.Input.Combination;
            var output = reduction.Output.Combination;
            var material = PluginDataStore.ProductMaterialTypes.First(m => m.Name == input.Material);
            var group = PluginDataStore.MainProductGroups.First(g => g.ProductGroupName == input.ProductGroupName);
            // Configurations and ConductorCodes are parallel comma lists: with names "X,Y" and
            // codes "4,5", conductor "Y" gives 5, while a conductor not in the list such as "7" is
            // parsed directly as 7.
            string[] names = (group.Configurations ?? "").Split(',');
            string[] codes = (group.ConductorCodes ?? "").Split(',');
            int conductorIndex = System.Array.FindIndex(names, name => name.Trim() == input.Conductor);
            int conductor;
            if (!int.TryParse(conductorIndex >= 0 && conductorIndex < codes.Length ? codes[conductorIndex].Trim() : input.Conductor, out conductor))
                throw new System.InvalidOperationException(string.Format("Reduction {0}: unknown conductor code '{1}'.", referenceId, input.Conductor));
            // IP rate keeps only the digits of the protection degree, so "IP55" becomes "55".
            var values = new System.Collections.Generic.Dictionary<string, string>
            {
                ["EL_BusbarMaterial"] = material.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["EL_IPRate"] = new string(input.ProtectionDegree.Where(char.IsDigit).ToArray()),
                ["EL_BarCount"] = conductor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["EL_NominalCurrent"] = input.Amper,
                ["EL_NominalCurrentCode"] = input.BusbarCode,
                ["NominalCurrent_Output"] = output.Amper,
                ["NominalCurrentCode_Output"] = output.BusbarCode
            };
            foreach (var pair in values) InsertReducerEventHandler.StampParameter(instance, pair.Key, pair.Value);
            // Regeneration comes before reading back so the checks see the document state after
            // the stamped values take effect.
            doc.Regenerate();
            // int.Parse throws FormatException if an amperage or code is not an integer string.
            InsertReducerEventHandler.VerifyParameter(instance, "EL_NominalCurrent", int.Parse(input.Amper, System.Globalization.CultureInfo.InvariantCulture));
            InsertReducerEventHandler.VerifyParameter(instance, "EL_NominalCurrentCode", int.Parse(input.BusbarCode, System.Globalization.CultureInfo.InvariantCulture));
            InsertReducerEventHandler.VerifyParameter(instance, "NominalCurrent_Output", int.Parse(output.Amper, System.Globalization.CultureInfo.InvariantCulture));
            InsertReducerEventHandler.VerifyParameter(instance, "NominalCurrentCode_Output", int.Parse(output.BusbarCode, System.Globalization.CultureInfo.InvariantCulture));
            var refValue = instance.LookupParameter("Ref")?.AsString();
            // An empty Ref, or one containing "Not Found" in any case, means the family found no
            // entry for this input/output pair.
            if (string.IsNullOrWhiteSpace(refValue) || refValue.IndexOf("Not Found", System.StringComparison.OrdinalIgnoreCase) >= 0)
                throw new System.InvalidOperationException(string.Format("Reduction {0}: family lookup failed for {1}/{2} -> {3}/{4}; Ref='{5}'.",
                    referenceId, input.Amper, input.BusbarCode, output.Amper, output.BusbarCode, refValue));
        }

        /// <summary>
        /// Repeats the parameter and Ref checks on the elements that replaced each reduction, found
        /// through result.Replacements by the original reduction id.
        /// </summary>
        internal void Verify(Document doc, ConversionResult result)
        {
            foreach (var reduction in Reductions.Values)
            {
                Element e = doc.GetElement(new ElementId(checked((int)result.Replacements[reduction.Id])));
                var f = e as FamilyInstance;
                // A replacement that is not a family instance counts as missing.
                if (f == null) throw new System.InvalidOperationException("Converted reduction is missing: " + reduction.Id);
                InsertReducerEventHandler.VerifyParameter(f, "EL_NominalCurrent", int.Parse(reduction.Input.Combination.Amper, System.Globalization.CultureInfo.InvariantCulture));
                InsertReducerEventHandler.VerifyParameter(f, "EL_NominalCurrentCode", int.Parse(reduction.Input.Combination.BusbarCode, System.Globalization.CultureInfo.InvariantCulture));
                InsertReducerEventHandler.VerifyParameter(f, "NominalCurrent_Output", int.Parse(reduction.Output.Combination.Amper, System.Globalization.CultureInfo.InvariantCulture));
                InsertReducerEventHandler.VerifyParameter(f, "NominalCurrentCode_Output", int.Parse(reduction.Output.Combination.BusbarCode, System.Globalization.CultureInfo.InvariantCulture));
                var refValue = f.LookupParameter("Ref")?.AsString();
                if (string.IsNullOrWhiteSpace(refValue) || refValue.IndexOf("Not Found", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new System.InvalidOperationException("Reduction catalog Ref invalid after connection: " + reduction.Id);
            }
        }
    }
}
