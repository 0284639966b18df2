using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2.Tests.Support;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// One test per line job whose manager runs without WPF, on a line of the shipped KXII straights.
    /// Where the job's entry method names VELVERENDialog (Rotate, Switch, Join, the isometric view's
    /// command), the deepest WPF-free method is called, by reflection when it is private.
    /// </summary>
    [Collection("PluginServer")]
    public class LineJobsTests
    {
        // A project on the shipped catalogue with shipped KXII straights placed end to end along X as the add-in loads
        // them (centred on their origins, one module length apart), on one line, connected in a row unless asked not to.
        internal static (Document doc, List<FamilyInstance> line) Line(int count = 3, bool connected = true)
        {
            PluginServerHost.Shipped();
            var doc = new Application().NewProjectDocument(null);
            var line = new List<FamilyInstance> { DataJobsTests.PlaceShipped(doc, "KXII_Straight", XYZ.Zero) };
            double length = Length(line[0]);
            for (int i = 1; i < count; i++) line.Add(DataJobsTests.PlaceShipped(doc, "KXII_Straight", i * length * XYZ.BasisX));
            StandInDocuments.InTransaction(doc, () =>
            {
                for (int i = 0; i < count; i++)
                {
                    line[i].LookupParameter("LineId").Set("Line-1");
                    line[i].LookupParameter("Line Name").Set("Feeder A");
                    if (connected && i > 0) RevitHelper.ConnectElements(line[i - 1], line[i]);
                }
                return line;
            });
            return (doc, line);
        }

        // A straight's length, between its two connectors.
        internal static double Length(Element straight)
        {
            var ends = StandInDocuments.Connectors(straight).Select(c => c.Origin.X).ToList();
            return ends.Max() - ends.Min();
        }

        // Another maker's module (a test-written 1 ft straight of a group not in the catalogue) centred at x.
        private static FamilyInstance Foreign(Document doc, double x) =>
            StandInDocuments.InTransaction(doc, () => TestLine.Place(doc, TestLine.Load(doc, "OTHER-STD", "OTHERGRP"), x));

        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args);

        [Fact]
        public void rotate_accepts_our_modules_only()   // Rotate names VELVERENDialog: IsValidForRotate
        {
            var (doc, line) = Line(1);
            var foreign = Foreign(doc, 5);
            var manager = new BusbarRotateManager(doc, null);
            Assert.True((bool)Call(manager, "IsValidForRotate", line[0]));
            Assert.False((bool)Call(manager, "IsValidForRotate", foreign));
        }

        // The walk (StartChanges) names VELVERENDialog: the line's bags are read, the walk's part numbers given
        // (from the far end, a tee-less walk order) and its transaction committed, then the numbering restarts it.
        // Neutral_Direction is also the step Rotate runs after its quarter turn.
        [Theory]
        [InlineData(DirectionModifyWorkingFor.Electrical_Direction)]
        [InlineData(DirectionModifyWorkingFor.Neutral_Direction)]
        public void switch_direction_numbers_the_line_after_the_walk_committed(DirectionModifyWorkingFor mode)
        {
            var (doc, line) = Line();
            StandInDocuments.InTransaction(doc, () => line[2].LookupParameter("Ref").Set("ELB"));
            var manager = new BusbarDirectionManager(doc, null, mode, line[0], true);
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(BusbarDirectionManager).GetField("LineElements", flags).SetValue(manager, line[0].GetAllConnectedElements(true));
            Call(manager, "GetInformations");
            var bags = (List<BusbarDirectionInfoBag>)typeof(BusbarDirectionManager).GetField("LineElementInformations", flags).GetValue(manager);
            foreach (var bag in bags) bag.Part_Number = (3 - line.FindIndex(e => e.Id == bag.ElementId)).ToString();
            var walk = new Transaction(doc, "Make Directional Changes");
            walk.Start();
            walk.Commit();

            Call(manager, "SettingParametersIntoLine", walk);

            // Positions are numbered in part-number order: the ELB (part 1) first, then the two alike straights.
            Assert.Equal(new[] { "2", "2", "1" }, line.Select(e => e.LookupParameter("Position").AsString()));
            string lineId = line[0].LookupParameter("LineId").AsString();
            Assert.True(Guid.TryParse(lineId, out _));
            Assert.All(line, e => Assert.Equal(lineId, e.LookupParameter("LineId").AsString()));
            Assert.Equal(TransactionStatus.Committed, walk.GetStatus());
        }

        [Fact]
        public void connect_joins_two_modules_and_stamps_one_line_id()
        {
            var (doc, line) = Line(2, connected: false);
            var tx = new Transaction(doc, "connect");
            tx.Start();
            ElementTransformUtils.MoveElement(doc, line[1].Id, new XYZ(1, 0.5, 0.25));   // apart: Connect aligns it back
            Assert.True(BusbarElementConnectionManager.Connect(doc, line[0], line[1]));
            BusbarElementConnectionManager.SyncLineId(doc, line[0]);
            tx.Commit();

            Assert.True(line[1].GetTransform().Origin.IsAlmostEqualTo(new XYZ(Length(line[0]), 0, 0)));
            Assert.Equal(line[1].Id, line[0].GetDirectlyConnectedElements().Single().Id);
            string id = line[0].LookupParameter("LineId").AsString();
            Assert.StartsWith("Line-", id);
            Assert.Equal(id, line[1].LookupParameter("LineId").AsString());
        }

        [Fact]   // a route duct is not a family instance: AlignElements only slides it onto the module's end
        public void connect_slides_a_route_duct_onto_the_module_end()
        {
            var (doc, line) = Line(1);
            var tx = new Transaction(doc, "connect");
            tx.Start();
            var type = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().First().Duplicate("E-LINE KXII");
            var system = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).FirstElementId();
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
            double end = Length(line[0]) / 2;
            var duct = Duct.Create(doc, system, type.Id, level, new XYZ(end + 1, 0.5, 0.25), new XYZ(end + 5, 0.5, 0.25));
            Assert.True(BusbarElementConnectionManager.Connect(doc, line[0], duct));
            tx.Commit();

            var curve = ((LocationCurve)duct.Location).Curve;
            Assert.True(curve.GetEndPoint(0).IsAlmostEqualTo(new XYZ(end, 0, 0)));
            Assert.True(curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(end + 4, 0, 0)));
            Assert.Equal(duct.Id, line[0].GetDirectlyConnectedElements().Single().Id);
        }

        [Fact]
        public void disconnect_frees_every_neighbour()
        {
            var (doc, line) = Line();
            var tx = new Transaction(doc, "disconnect");
            tx.Start();
            BusbarElementConnectionManager.DisconnectAllNeighbors(line[1]);
            tx.Commit();

            Assert.Empty(line[1].GetDirectlyConnectedElements());
            Assert.Equal(2, line[1].GetOpenConnectors().Count);
            Assert.Equal(2, line[0].GetOpenConnectors().Count);
        }

        [Fact]
        public void switch_swaps_two_modules_and_reconnects_the_run()   // Switch picks with dialogs: CollectInformation + MakeSwitch
        {
            var (doc, line) = Line();
            var manager = new BusbarElementSwitchManager(doc, null);
            var picks = (List<BusbarDirectionInfoBag>)typeof(BusbarElementSwitchManager)
                .GetField("_switchElements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            picks.Add(new BusbarDirectionInfoBag { Element = line[0] });
            picks.Add(new BusbarDirectionInfoBag { Element = line[2] });
            var tx = new Transaction(doc, "switch");
            tx.Start();
            Call(manager, "CollectInformation");
            Call(manager, "MakeSwitch");
            tx.Commit();

            Assert.True(line[0].GetTransform().Origin.IsAlmostEqualTo(new XYZ(2 * Length(line[0]), 0, 0)));
            Assert.True(line[2].GetTransform().Origin.IsAlmostEqualTo(XYZ.Zero));
            Assert.Equal(3, line[2].GetAllConnectedElements().Count);
        }

        [Fact]
        public void join_spans_the_outer_ends_of_the_line_in_its_product_group()   // Join names VELVERENDialog
        {
            var (doc, line) = Line();
            var manager = new BusbarJoinManager(doc, null);
            var first = new BusbarDirectionInfoBag { Element = line[0], ElementId = line[0].Id };
            var last = new BusbarDirectionInfoBag { Element = line[2], ElementId = line[2].Id };

            Assert.Equal("E-LINE KXII", manager.GetDuctTypeName(first));
            var ends = (List<XYZ>)Call(manager, "EndPointOfProducts", first, last);
            double length = Length(line[0]);
            Assert.True(ends[0].IsAlmostEqualTo(new XYZ(-0.5 * length, 0, 0)));
            Assert.True(ends[1].IsAlmostEqualTo(new XYZ(2.5 * length, 0, 0)));
            var single = (List<XYZ>)Call(manager, "EndPointOfProducts", first, first);   // a one-piece run: its own two ends
            Assert.Equal(new[] { -0.5 * length, 0.5 * length }, single.Select(p => Math.Round(p.X, 9)).OrderBy(x => x));
        }

        [Fact]
        public void isometric_box_covers_the_whole_line()   // the command names VELVERENDialog: UnionBoundingBox
        {
            var (_, line) = Line();
            var elements = line[1].GetAllConnectedElements();
            var box = (BoundingBoxXYZ)typeof(BusbarPluginV2_R19_R20_R21.Commands.CreateIsometricViewCommand)
                .GetMethod("UnionBoundingBox", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { elements });

            Assert.Equal(3, elements.Count);
            Assert.True(box.Min.IsAlmostEqualTo(line[0].get_BoundingBox(null).Min));
            Assert.True(box.Max.IsAlmostEqualTo(line[2].get_BoundingBox(null).Max));
        }

        [Fact]
        public void route_row_sums_the_line_length()
        {
            var (doc, line) = Line();
            var collector = new BusbarQuantityCollector(doc);
            var rows = collector.BuildRouteRows(collector.GetLineElements(line[0]));

            Assert.Equal(3, collector.GetLineElements(line[2]).Count);
            var row = Assert.Single(rows);
            Assert.Equal("9.000", row.Get("TotalLength"));   // three 3 m straights, in metres
            Assert.Equal(("Feeder A", "E-LINE KXII", "800A"), (row.Get("LineName"), row.Get("MainProductGroup"), row.Get("Amper")));   // each told once
        }

        [Fact]
        public void tap_off_load_drops_the_voltage_from_the_source_up_to_its_module()
        {
            var (doc, line) = Line();
            // As VoltageDropEventHandler calls it: 10 kW at cos φ 0.95 on the middle module, I = P / (√3 U cos φ).
            double amps = 10000 / (Math.Sqrt(3) * 400 * 0.95);
            var result = VoltageDropManager.Calculate(doc, line[0], 400, new Dictionary<long, double> { [line[1].Id.IntegerValue] = amps }, 0.95, 0.31);

            Assert.True(result.Success, result.Error);
            var rows = result.Rows;   // from the source end, the loaded module second
            Assert.Equal(new[] { amps, amps, 0 }, rows.Select(r => r.SectionCurrentA));
            Assert.Equal(line[1].Id, rows[1].Id);
            // Each loaded 3 m straight of the shipped 800 A rating (the add-in's R 0.097, X 0.028 Ω/km for it):
            // ΔU = √3 · l · I · (R cos φ + X sin φ) / 1000.
            double drop = Math.Sqrt(3) * 3 * amps * (0.097 * 0.95 + 0.028 * 0.31) / 1000;
            Assert.Equal(new[] { drop, drop, 0 }, rows.Select(r => r.DropV), (a, b) => Math.Abs(a - b) < 1e-9);
            Assert.Equal(rows[0].EndVoltageV, rows[1].InputVoltageV, 9);
            Assert.Equal(2 * drop, result.TotalDropV, 6);
        }
    }
}
