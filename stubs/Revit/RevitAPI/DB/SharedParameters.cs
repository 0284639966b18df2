// Stand-in for Autodesk Revit's RevitAPI.dll (shared parameter files: DefinitionFile, DefinitionGroups, Definitions):
// own code written from the add-in's callers. The file is a real text file in Revit's tab-separated format
// (*META / *GROUP / *PARAM lines); creating a group or a definition writes it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        internal DefinitionFile(string path) { Filename = path; Groups = new DefinitionGroups(this); }
        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        static readonly Dictionary<ParameterType, string> TypeNames = new Dictionary<ParameterType, string>
        {
            { ParameterType.Text, "TEXT" }, { ParameterType.Integer, "INTEGER" }, { ParameterType.Number, "NUMBER" },
            { ParameterType.Length, "LENGTH" }, { ParameterType.Area, "AREA" }, { ParameterType.Volume, "VOLUME" },
            { ParameterType.Angle, "ANGLE" }, { ParameterType.URL, "URL" }, { ParameterType.Material, "MATERIAL" },
            { ParameterType.YesNo, "YESNO" }, { ParameterType.MultilineText, "MULTILINETEXT" }, { ParameterType.Image, "IMAGE" },
            { ParameterType.FamilyType, "FAMILYTYPE" }, { ParameterType.Currency, "CURRENCY" },
            { ParameterType.ElectricalCurrent, "ELECTRICAL_CURRENT" }, { ParameterType.ElectricalPotential, "ELECTRICAL_POTENTIAL" },
            { ParameterType.ElectricalPower, "ELECTRICAL_POWER" }, { ParameterType.HVACAirflow, "HVAC_AIR_FLOW" }, { ParameterType.PipingFlow, "PIPING_FLOW" },
        };

        internal static DefinitionFile Load(string path)
        {
            var f = new DefinitionFile(path);
            var groupsById = new Dictionary<string, DefinitionGroup>();
            foreach (var raw in File.ReadAllLines(path))
            {
                if (raw.StartsWith("#") || raw.StartsWith("*") || raw.Trim().Length == 0) continue;
                var c = raw.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3)
                {
                    var g = new DefinitionGroup(f, c[2], int.Parse(c[1]));
                    f.Groups.List.Add(g); groupsById[c[1]] = g;
                }
                else if (c[0] == "PARAM" && c.Length >= 6)
                {
                    if (!groupsById.TryGetValue(c[5], out var g)) continue;
                    var type = TypeNames.FirstOrDefault(kv => kv.Value == c[3]).Key;
                    var def = new ExternalDefinition
                    {
                        GUID = Guid.Parse(c[1]), Name = c[2], ParameterType = TypeNames.ContainsValue(c[3]) ? type : ParameterType.Text, OwnerGroup = g,
                        Visible = c.Length <= 6 || c[6] != "0", Description = c.Length > 7 ? c[7] : "", UserModifiable = c.Length <= 8 || c[8] != "0",
                    };
                    g.Definitions.List.Add(def);
                }
            }
            return f;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            sb.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n");
            sb.Append("*GROUP\tID\tNAME\r\n");
            foreach (var g in Groups.List) sb.Append("GROUP\t").Append(g.Id).Append('\t').Append(g.Name).Append("\r\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n");
            foreach (var g in Groups.List)
                foreach (ExternalDefinition d in g.Definitions.List)
                    sb.Append("PARAM\t").Append(d.GUID.ToString()).Append('\t').Append(d.Name).Append('\t')
                      .Append(TypeNames.TryGetValue(d.ParameterType, out var tn) ? tn : "TEXT").Append("\t\t").Append(g.Id).Append('\t')
                      .Append(d.Visible ? "1" : "0").Append('\t').Append(d.Description ?? "").Append('\t').Append(d.UserModifiable ? "1" : "0").Append("\r\n");
            File.WriteAllText(Filename, sb.ToString(), Encoding.Unicode);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        readonly DefinitionFile _file;
        internal readonly List<DefinitionGroup> List = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        internal DefinitionGroup Get(string name) => List.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup this[string name] => Get(name);
        public DefinitionGroup Create(string name)
        {
            if (Get(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A group with this name already exists.");
            var g = new DefinitionGroup(_file, name, List.Count == 0 ? 1 : List.Max(x => x.Id) + 1);
            List.Add(g);
            _file.Save();
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name, int id) { Name = name; Id = id; Definitions = new Definitions(file, this); }
        internal int Id;
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        readonly DefinitionFile _file;
        readonly DefinitionGroup _group;
        internal readonly List<Definition> List = new List<Definition>();
        internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }
        internal Definition Get(string name) => List.FirstOrDefault(d => d.Name == name);
        public Definition this[string name] => Get(name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (string.IsNullOrEmpty(options.Name) || Get(options.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already used in this group.");
            var guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            if (_file.Groups.List.SelectMany(g => g.Definitions.List).OfType<ExternalDefinition>().Any(d => d.GUID == guid))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A definition with this GUID already exists in the file.");
            var def = new ExternalDefinition { Name = options.Name, ParameterType = options.Type, GUID = guid, OwnerGroup = _group,
                Visible = options.Visible, UserModifiable = options.UserModifiable, Description = options.Description ?? "" };
            List.Add(def);
            _file.Save();
            return def;
        }
        public IEnumerator<Definition> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();
    }
}
