/*
 * Builds small busbar lines in a new project document and checks how RevitHelper and its extension
 * methods walk connections, find open connectors, locate faces by area and read or write
 * parameters. TestLine resets PluginDataStore to one product group with two products, writes a
 * family as JSON to a temporary .rfa file, loads it, activates its first symbol and places
 * instances. Placing and connecting need an open transaction, so each test starts one, builds,
 * commits and only then asserts. Branch builds the tee layout that the walk test uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// A stand-in project with busbar modules of group TSTGRP: straights (1 ft, connectors at
    /// x = ±0.5, neutral face on top, electrical face on +Y) and a tee with a +Y branch.
    /// </summary>
    internal static class TestLine
    {
        public const string Group = "TSTGRP";
        /// <summary>
        /// FamilyJson writes Neutral as the area of the top face and Electrical as the area of the
        /// +Y face, so a caller picks a face by passing one of these areas.
        /// </summary>
        public const double Electrical = 0.001217206821997, Neutral = 0.000845282515275903;

        /// <summary>
        /// Every connector gets the same rectangular 0.3 × 0.1 profile and domain, so any two
        /// connectors that meet can be joined; only position and direction vary.
        /// </summary>
        private static string Conn(double x, double y, double dx, double dy) =>
            "{\"Origin\":[" + x + "," + y + ",0],\"Direction\":[" + dx + "," + dy + ",0],\"Shape\":\"Rectangular\",\"Width\":0.3,\"Height\":0.1,\"Domain\":\"DomainHvac\"}";

        /// <summary>
        /// G_ProductGroup carries the group name that decides whether a module belongs to the
        /// registered line. The other parameters cover each storage type (String, Double, Integer,
        /// ElementId) and include one type parameter (Weight) for the parameter test.
        /// </summary>
        private static string FamilyJson(string name, string group, string conns) =>
            "{\"FamilyName\":\"" + name + "\",\"Category\":\"OST_DuctFitting\",\"Parameters\":[" +
            "{\"Name\":\"G_ProductGroup\",\"StorageType\":\"String\",\"IsInstance\":true,\"Value\":\"" + group + "\"}," +
            "{\"Name\":\"Ref\",\"StorageType\":\"String\",\"IsInstance\":true,\"Value\":\"STD\"}," +
            "{\"Name\":\"G_Mark\",\"StorageType\":\"String\",\"IsInstance\":true,\"Value\":\"STD\"}," +
            "{\"Name\":\"VELVEREN_PCN\",\"StorageType\":\"String\",\"IsInstance\":true,\"Value\":\"\"}," +
            "{\"Name\":\"Position\",\"StorageType\":\"String\",\"IsInstance\":true,\"Value\":\"\"}," +
            "{\"Name\":\"LineId\",\"StorageType\":\"String\",\"IsInstance\":true,\"Value\":\"\"}," +
            "{\"Name\":\"Line Name\",\"StorageType\":\"String\",\"IsInstance\":true,\"Value\":\"\"}," +
            "{\"Name\":\"EL_NominalCurrent\",\"StorageType\":\"Double\",\"IsInstance\":true,\"Value\":1000}," +
            "{\"Name\":\"Count\",\"StorageType\":\"Integer\",\"IsInstance\":true,\"Value\":0}," +
            "{\"Name\":\"Host\",\"StorageType\":\"ElementId\",\"IsInstance\":true,\"Value\":null}," +
            "{\"Name\":\"Weight\",\"StorageType\":\"Double\",\"IsInstance\":false,\"Value\":2.5}]," +
            "\"Types\":[{\"Name\":\"Standard\",\"Parameters\":{}}],\"Connectors\":[" + conns + "]," +
            "\"Faces\":[{\"Origin\":[0,0,0.05],\"Normal\":[0,0,1],\"Area\":" + Neutral + "}," +
            "{\"Origin\":[0,0.15,0],\"Normal\":[0,1,0],\"Area\":" + Electrical + "}]}";

        public static Document NewDocument()
        {
            // The store is replaced, not merged, so every test starts from this single group; a
            // family loaded with any other group name is not registered.
            PluginDataStore.MainProductGroups = new List<BusbarMainProductGroup> { new BusbarMainProductGroup { Id = 1, ProductGroupName = Group } };
            PluginDataStore.Products = new List<BusbarPluginProduct>
            {
                new BusbarPluginProduct { Id = 1, ProductName = "TST-STD", ProductsGroupId = 1 },
                new BusbarPluginProduct { Id = 2, ProductName = "TST-TEE", ProductsGroupId = 1 }
            };
            // Tests share no document; each one gets a fresh project from a null template.
            return new Application().NewProjectDocument(null);
        }

        public static FamilySymbol Load(Document doc, string name, string group = Group, bool tee = false)
        {
            // Both ends lie on the X axis and face outward, so straights placed 1 ft apart have
            // coinciding connectors; a tee adds a third connector at (0, 0.5) facing +Y.
            string conns = Conn(-0.5, 0, -1, 0) + "," + Conn(0.5, 0, 1, 0) + (tee ? "," + Conn(0, 0.5, 0, 1) : "");
            // A new Guid per load keeps file names unique, so loading the same family twice in one
            // run never reuses a file; the files are left in the temp folder.
            string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".rfa");
            File.WriteAllText(path, FamilyJson(name, group, conns));
            doc.LoadFamily(path, out Family family);
            var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
            // The symbol must be active before NewFamilyInstance can place it.
            symbol.Activate();
            return symbol;
        }

        /// <summary>
        /// The rotation axis is vertical through the insertion point, and degrees become radians:
        /// 90 gives π/2, which swings a straight's ends from x ± 0.5 to y ± 0.5.
        /// </summary>
        public static FamilyInstance Place(Document doc, FamilySymbol symbol, double x, double y = 0, double turnDeg = 0)
        {
            var fi = doc.Create.NewFamilyInstance(new XYZ(x, y, 0), symbol, StructuralType.NonStructural);
            if (turnDeg != 0)
                ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(new XYZ(x, y, 0), new XYZ(x, y, 1)), turnDeg * Math.PI / 180);
            return fi;
        }

        /// <summary>Straights at x = 0, 1, 2 connected in a row (in an open transaction).</summary>
        public static List<FamilyInstance> Straights(Document doc, int count = 3)
        {
            var std = Load(doc, "TST-STD");
            var line = Enumerable.Range(0, count).Select(i => Place(doc, std, i)).ToList();
            // Each module is joined only to the one before it: with count 3 the pairs are (0, 1)
            // and (1, 2), meeting at x = 0.5 and x = 1.5.
            for (int i = 1; i < count; i++) RevitHelper.ConnectElements(line[i - 1], line[i]);
            return line;
        }
    }

    public class RevitHelperTests
    {
        // S1 - T - S3 along X, and B (turned 90°) on the tee's branch.
        private static (Document doc, FamilyInstance s1, FamilyInstance t, FamilyInstance s3, FamilyInstance b) Branch()
        {
            // One transaction covers loading, placing and connecting; it is committed before the
            // tuple is returned.
            var doc = TestLine.NewDocument();
            var tx = new Transaction(doc, "build");
            tx.Start();
            var std = TestLine.Load(doc, "TST-STD");
            var tee = TestLine.Load(doc, "TST-TEE", tee: true);
            var s1 = TestLine.Place(doc, std, 0);
            var t = TestLine.Place(doc, tee, 1);
            var s3 = TestLine.Place(doc, std, 2);
            // B sits at (1, 1) turned 90°, so its ends are at (1, 0.5) and (1, 1.5); the lower end
            // meets the tee's branch connector at (1, 0.5).
            var b = TestLine.Place(doc, std, 1, 1, 90);
            RevitHelper.ConnectElements(s1, t);
            RevitHelper.ConnectElements(t, s3);
            RevitHelper.ConnectElements(t, b);
            tx.Commit();
            return (doc, s1, t, s3, b);
        }

        /// <summary>
        /// Sorting the ids makes comparisons independent of the order the walk visits elements.
        /// </summary>
        private static long[] Ids(IEnumerable<Element> els) => els.Select(e => (long)e.Id.IntegerValue).OrderBy(i => i).ToArray();

        [Fact]
        public void Line_walk_reaches_every_module_from_either_end_and_one_ring_is_direct_neighbours()
        {
            var (_, s1, t, s3, b) = Branch();
            var all = Ids(new Element[] { s1, t, s3, b });

            // Starting at S1, the walk passes through T into both S3 and the branch B, and by
            // default it includes the starting element.
            Assert.Equal(all, Ids(s1.GetAllConnectedElements()));
            Assert.Equal(all, Ids(b.GetAllConnectedElements(true)));
            // With includeStarter off, the result holds the neighbours but not the element the
            // walk began from.
            Assert.DoesNotContain(s1.GetAllConnectedElements(includeStarter: false), e => e.Id == s1.Id);
            // Direct neighbours go one connection deep: T touches all three others, while S1
            // touches only T.
            Assert.Equal(Ids(new Element[] { s1, s3, b }), Ids(t.GetDirectlyConnectedElements()));
            Assert.Equal(Ids(new Element[] { t }), Ids(s1.GetDirectlyConnectedElements()));
            Assert.True(RevitHelper.IsElementTModule(t));
        }

        [Fact]
        public void Walk_stops_at_foreign_modules_unless_asked_to_include_them()
        {
            var doc = TestLine.NewDocument();
            var tx = new Transaction(doc, "build");
            tx.Start();
            var line = TestLine.Straights(doc, 2);
            // The foreign straight has group OTHERGRP, which is not in the store, and it is joined
            // to the end of a two-module line at x = 2.
            var foreign = TestLine.Place(doc, TestLine.Load(doc, "OTHER-STD", "OTHERGRP"), 2);
            RevitHelper.ConnectElements(line[1], foreign);
            tx.Commit();

            // The default walk stops at the foreign module (2 elements). includeNonBusbar adds it
            // (3). Starting from the foreign module returns nothing at all.
            Assert.Equal(2, line[0].GetAllConnectedElements().Count);
            Assert.Equal(3, line[0].GetAllConnectedElements(includeNonBusbar: true).Count);
            Assert.Empty(foreign.GetAllConnectedElements());
        }

        [Fact]
        public void Open_connectors_are_the_two_ends_of_a_straight_line()
        {
            var doc = TestLine.NewDocument();
            var tx = new Transaction(doc, "build");
            tx.Start();
            var line = TestLine.Straights(doc);
            tx.Commit();

            // In a row of three, only the outer connectors are unconnected. Origins are rounded to
            // 6 places so that floating error in the placement transform cannot break the
            // equality.
            var ends = line.SelectMany(m => m.GetOpenConnectors()).Select(c => c.Origin.X).OrderBy(x => x).ToList();
            Assert.Equal(new[] { -0.5, 2.5 }, ends.Select(x => Math.Round(x, 6)));
            Assert.Empty(line[1].GetOpenConnectors());
        }

        [Fact]
        public void Marked_face_normal_and_centre_follow_the_rotated_instance()
        {
            var doc = TestLine.NewDocument();
            var tx = new Transaction(doc, "build");
            tx.Start();
            // Turned 90°, the +Y electrical face points to -X. Its centre (0, 0.15, 0) rotates to
            // (-0.15, 0, 0), and adding the insertion point (3, 0, 0) gives the expected (2.85, 0,
            // 0) when the centre flag is set.
            var fi = TestLine.Place(doc, TestLine.Load(doc, "TST-STD"), 3, 0, 90);
            tx.Commit();

            Connector c = fi.GetConnectors().First();
            Assert.True(fi.GetFaceDirectionByArea(TestLine.Electrical, null, c).IsAlmostEqualTo(new XYZ(-1, 0, 0)));
            Assert.True(fi.GetFaceDirectionByArea(TestLine.Electrical, null, c, true).IsAlmostEqualTo(new XYZ(2.85, 0, 0)));
            // An area of 0.5 matches neither face, yet the result is the top face's +Z, so the
            // second area is what selects the neutral face in this call.
            Assert.True(fi.GetFaceDirectionByArea(0.5, TestLine.Neutral, c).IsAlmostEqualTo(XYZ.BasisZ));
            Assert.True(fi.GetNeutralDirection().IsAlmostEqualTo(XYZ.BasisZ));
        }

        [Fact]
        public void Parameters_are_read_and_written_by_storage_type_on_instance_and_type()
        {
            var doc = TestLine.NewDocument();
            var tx = new Transaction(doc, "build");
            tx.Start();
            var fi = TestLine.Place(doc, TestLine.Load(doc, "TST-STD"), 0);

            // Values are converted to each parameter's storage type: "7" becomes the Integer 7,
            // 630 becomes a Double, and 12.5 is stored as the String "12.5". The return is 1 when
            // a parameter was found and set.
            Assert.Equal(1, RevitHelper.SetParameterValue(fi, "Count", "7"));
            Assert.Equal(1, RevitHelper.SetParameterValue(fi, "EL_NominalCurrent", 630));
            Assert.Equal(1, RevitHelper.SetParameterValue(fi, "Ref", 12.5));
            Assert.Equal(1, RevitHelper.SetParameterValue(fi, "Host", fi.GetTypeId()));
            // Weight exists only on the type, so the setter must fall back to the element's type
            // to find it.
            Assert.Equal(1, RevitHelper.SetParameterValue(fi, "Weight", "3.5"));   // type parameter
            // An unknown name changes nothing and returns 0 rather than throwing.
            Assert.Equal(0, RevitHelper.SetParameterValue(fi, "Missing", 1));
            tx.Commit();

            // Values are read back after the commit, converted to the requested type.
            Assert.Equal(7, doc.GetParameterValue<int>(fi, "Count"));
            Assert.Equal(630.0, doc.GetParameterValue<double>(fi, "EL_NominalCurrent"));
            Assert.Equal("12.5", doc.GetParameterValue<string>(fi, "Ref"));
            Assert.Equal(fi.GetTypeId(), doc.GetParameterValue<ElementId>(fi, "Host"));
            // A null document still resolves the type parameter through the instance.
            Assert.Equal(3.5, RevitHelper.GetParameterValue<double>(null, fi, "Weight"));
            // An Integer parameter read as string gives its plain text "7".
            Assert.Equal("7", doc.GetParameterValue<string>(fi, "Count"));
            // A missing parameter read as int gives the type's default, 0.
            Assert.Equal(0, doc.GetParameterValue<int>(fi, "Missing"));
        }
    }
}
