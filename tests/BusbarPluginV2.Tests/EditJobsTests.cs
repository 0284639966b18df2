/*
 * Tests the two ways the add-in changes a placed line: the edit combination job's per-element
 * steps, and the BOM list's bulk property edit. Private EditBusbarManager members are reached by
 * reflection: ReadCurrentValuesFromSegment gives the form's pre-fill, and the private fields
 * _combo and Line_Id stand in for what the form returns before ApplyComboToElement or
 * ApplyReductionParameters runs inside a transaction. Each test reads the values back from the
 * elements' parameters, through ReadCurrentValues or LookupParameter. The bulk test follows the
 * quantity form's order: collect, build rows, read properties, commit the draft, then write in a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using BusbarPluginV2.Tests.Support;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// Jobs that change a placed line, on the shipped server data: editing a line's modules, the per-element step of
    /// EditBusbarManager.Edit (Edit opens the combination form); bulk property editing, the BOM list's property edit
    /// (BusbarElementPropertyService, as the quantity form calls it on its row's elements).
    /// </summary>
    [Collection("PluginServer")]
    public class EditJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the class after each test, so every test ends signed out and the static
        /// sign-in state never carries into the next test of the collection.
        /// </summary>
        public void Dispose() => RoutingJobsTests.SignOut();

        [Fact]
        public void edit_writes_the_new_combination_and_one_new_line_id_on_every_module()   // Edit names VELVERENDialog: its per-element step
        {
            BusbarMainProductGroup group = RoutingJobsTests.Shipped();
            var (doc, line) = LineJobsTests.Line(2);
            var manager = new EditBusbarManager(doc, null);
            EditBusbarManager.Selected = line[0];
            // Reads the line as the form would pre-fill it, from every element connected to the
            // first module rather than from that module alone.
            CombinationEntry now = (CombinationEntry)typeof(EditBusbarManager).GetMethod("ReadCurrentValuesFromSegment", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(manager, new object[] { RevitHelper.GetAllConnectedElements(line[0]) });
            Assert.Equal(("E-LINE KXII", "Feeder A"), (now.ProductGroupName, now.LineName));   // the form's pre-fill

            // The form returns the edited combination; the transaction applies it to the line.
            CombinationEntry edited = RoutingJobsTests.Combination(group, "Feeder B", spec: 1, conductor: 1);
            // These two private fields are what the form would have set: the edited combination to
            // apply and the line id to write on each module.
            typeof(EditBusbarManager).GetField("_combo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, edited);
            typeof(EditBusbarManager).GetField("Line_Id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, "Line-2");
            StandInDocuments.InTransaction(doc, () =>
            {
                // Applies to every connected element, so the whole line, not just the listed
                // modules, gets the combination and the id.
                foreach (Element e in RevitHelper.GetAllConnectedElements(line[0]))
                    typeof(EditBusbarManager).GetMethod("ApplyComboToElement", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { e });
                return 0;
            });

            foreach (FamilyInstance fi in line)
            {
                CombinationEntry read = manager.ReadCurrentValues(fi);
                Assert.Equal(("Feeder B", "Copper", "1000", "6"), (read.LineName, read.Material, read.Amper, read.Conductor));
                Assert.Equal("Line-2", fi.LookupParameter("LineId").AsString());
                // Width and the conductor's height (mm), the height on the side nearer the catalogue height.
                var sizes = new[] { "D_Width", "D_Height" }.Select(n => Math.Round(fi.LookupParameter(n).AsDouble() * 304.8, 3)).OrderBy(v => v);
                // Both pairs are sorted before comparing, so the check holds whichever of D_Width
                // or D_Height ends up carrying the catalogue height.
                Assert.Equal(new[] { double.Parse(edited.Width), double.Parse(edited.Height) }.OrderBy(v => v), sizes);
            }

            // Back to the first conductor: its height goes on the parameter that holds the height now.
            string heightParameter = Math.Abs(line[0].LookupParameter("D_Width").AsDouble() * 304.8 - double.Parse(edited.Height)) < 1e-6 ? "D_Width" : "D_Height";
            // The height parameter was found above by matching D_Width to the first edit's height
            // within 1e-6 mm. After switching back to conductor 0, the new height must land on
            // that same parameter, checked to 6 places below.
            edited = RoutingJobsTests.Combination(group, "Feeder B", spec: 1, conductor: 0);
            typeof(EditBusbarManager).GetField("_combo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, edited);
            StandInDocuments.InTransaction(doc, () =>
            {
                foreach (Element e in line)
                    typeof(EditBusbarManager).GetMethod("ApplyComboToElement", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { e });
                return 0;
            });
            Assert.All(line, fi => Assert.Equal(double.Parse(edited.Height), fi.LookupParameter(heightParameter).AsDouble() * 304.8, 6));
        }

        [Fact]
        public void two_segment_edit_gives_the_reduction_the_lines_new_conductor_and_material()   // the per-element step for a Reduction
        {
            BusbarMainProductGroup group = RoutingJobsTests.Shipped();
            var (doc, _) = LineJobsTests.Line(1);
            FamilyInstance reduction = DataJobsTests.PlaceShipped(doc, "KXII_Reduction", 10 * XYZ.BasisX);
            // Both combinations are equal and use conductor 1, so the reduction should read back
            // the line's Copper and conductor 6.
            var combos = new List<CombinationEntry> { RoutingJobsTests.Combination(group, "Feeder B", spec: 1, conductor: 1), RoutingJobsTests.Combination(group, "Feeder B", spec: 1, conductor: 1) };
            StandInDocuments.InTransaction(doc, () => typeof(EditBusbarManager).GetMethod("ApplyReductionParameters", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new EditBusbarManager(doc, null), new object[] { reduction, combos }));

            // A fresh manager reads the values, so they must come from the reduction's parameters
            // and not from state in the manager that wrote them.
            CombinationEntry read = new EditBusbarManager(doc, null).ReadCurrentValues(reduction);
            Assert.Equal(("Copper", "6"), (read.Material, read.Conductor));
        }

        [Fact]
        public void bulk_edit_writes_the_value_to_every_element_of_the_row()
        {
            RoutingJobsTests.Shipped();
            var (doc, _) = LineJobsTests.Line(2);
            var collector = new BusbarQuantityCollector(doc);
            // The two elements of Line(2) share their values and fold into one product row.
            BusbarQuantityRow row = Assert.Single(collector.BuildProductRows(collector.GetAllBusbarElements()));
            Assert.Equal(2, row.SourceElementIds.Count);

            // Properties tab: the first element's properties; the edited Line Name is committed.
            BusbarPropertyEntry entry = BusbarElementPropertyService.ReadProperties(doc, doc.GetElement(row.SourceElementIds[0]))
                .Single(e => e.ParameterName == "Line Name");
            Assert.Equal("Feeder A", entry.Value);
            entry.DraftValue = "Feeder B";
            // The draft only becomes the entry's value once committed, and WriteValue is called
            // after the commit, as the Properties tab does it.
            entry.Commit();
            // Parameter writes need an open transaction, so the write sits between Start and
            // Commit.
            using (var tx = new Transaction(doc, "VELVEREN - Edit '" + entry.ParameterName + "'"))
            {
                tx.Start();
                BusbarElementPropertyService.WriteValue(doc, row.SourceElementIds.Select(doc.GetElement), entry);
                tx.Commit();
            }

            Assert.All(row.SourceElementIds, id => Assert.Equal("Feeder B", doc.GetElement(id).LookupParameter("Line Name").AsString()));
            // Rebuilding the row from the same ids shows the new value also reaches the row's
            // LineName column.
            Assert.Equal("Feeder B", Assert.Single(collector.BuildProductRows(row.SourceElementIds.Select(doc.GetElement))).Values["LineName"]);
        }
    }
}
