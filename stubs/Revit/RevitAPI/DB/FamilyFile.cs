// Stand-in for Autodesk Revit's RevitAPI.dll (family files): own code written from the add-in's callers.
// A stand-in family file is JSON text (any extension, normally .rfa):
// {"FamilyName":"X","Category":"OST_DuctFitting",
//  "Parameters":[{"Name":"Ref","StorageType":"String","IsInstance":true,"Value":"","Guid":null,"ParameterType":"Text"}],
//  "Types":[{"Name":"T1","Parameters":{"Ref":"R-1","A":1.5}}],
//  "Connectors":[{"Origin":[0,0,0],"Direction":[-1,0,0],"Shape":"Rectangular","Width":0.3,"Height":0.1,"Radius":0,"Domain":"DomainHvac"}],
//  "Faces":[{"Origin":[0.5,0,0.05],"Normal":[0,0,1],"Area":0.000845}]}
// Lengths in feet (Revit's internal unit). Document.LoadFamily reads it; a family document saves it back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    internal class FamilyParamData
    {
        public string Name; public StorageType StorageType = StorageType.String; public bool IsInstance;
        public object Value; public Guid? Guid; public ParameterType ParameterType = ParameterType.Invalid;
        public ParameterType EffectiveType => ParameterType != ParameterType.Invalid ? ParameterType
            : StorageType == StorageType.String ? ParameterType.Text : StorageType == StorageType.Integer ? ParameterType.Integer
            : StorageType == StorageType.ElementId ? ParameterType.FamilyType : ParameterType.Number;
    }
    internal class FamilyTypeData { public string Name; public Dictionary<string, object> Values = new Dictionary<string, object>(); }
    internal class ConnectorData
    {
        public XYZ Origin = XYZ.Zero; public XYZ Direction = XYZ.BasisX; public ConnectorProfileType Shape = ConnectorProfileType.Rectangular;
        public double Width, Height, Radius; public Domain Domain = Domain.DomainHvac;
    }
    internal class FaceData { public XYZ Origin = XYZ.Zero; public XYZ Normal = XYZ.BasisZ; public double Area; }

    internal class FamilyData
    {
        public string FamilyName = ""; public BuiltInCategory Category = BuiltInCategory.OST_GenericModel;
        public List<FamilyParamData> Parameters = new List<FamilyParamData>();
        public List<FamilyTypeData> Types = new List<FamilyTypeData>();
        public List<ConnectorData> Connectors = new List<ConnectorData>();
        public List<FaceData> Faces = new List<FaceData>();
        public string SourcePath;

        internal static IEnumerable<GeometryObject> Solids(FamilyData data, Transform t, Element owner = null)
        {
            if (data == null || data.Faces.Count == 0) yield break;
            var faces = data.Faces.Select((f, i) => (Face)new PlanarFace(t.OfPoint(f.Origin), t.OfVector(f.Normal), f.Area) { Id = i }).ToList();
            if (owner != null) foreach (var f in faces) f.Reference = new Reference(owner.Id, null, f);
            yield return new Solid(faces);
        }

        internal static FamilyData Read(string path)
        {
            var root = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Not a family file: " + path);
            var d = new FamilyData { SourcePath = path };
            d.FamilyName = Str(root, "FamilyName") ?? Path.GetFileNameWithoutExtension(path);
            if (Enum.TryParse(Str(root, "Category") ?? "", out BuiltInCategory bic)) d.Category = bic;
            foreach (var o in List(root, "Parameters").OfType<Dictionary<string, object>>())
            {
                var p = new FamilyParamData { Name = Str(o, "Name"), IsInstance = o.TryGetValue("IsInstance", out var ii) && ii is bool b && b };
                if (Enum.TryParse(Str(o, "StorageType") ?? "String", out StorageType st)) p.StorageType = st;
                if (Enum.TryParse(Str(o, "ParameterType") ?? "", out ParameterType pt)) p.ParameterType = pt;
                if (System.Guid.TryParse(Str(o, "Guid") ?? "", out var g)) p.Guid = g;
                o.TryGetValue("Value", out var v); p.Value = Convert(v, p.StorageType);
                d.Parameters.Add(p);
            }
            foreach (var o in List(root, "Types").OfType<Dictionary<string, object>>())
            {
                var t = new FamilyTypeData { Name = Str(o, "Name") ?? "" };
                if (o.TryGetValue("Parameters", out var pv) && pv is Dictionary<string, object> vals)
                    foreach (var kv in vals)
                    {
                        var def = d.Parameters.FirstOrDefault(p => p.Name == kv.Key);
                        if (def == null)
                        {
                            def = new FamilyParamData { Name = kv.Key, StorageType = kv.Value is string ? StorageType.String : kv.Value is bool ? StorageType.Integer : StorageType.Double };
                            d.Parameters.Add(def);
                        }
                        t.Values[kv.Key] = Convert(kv.Value, def.StorageType);
                    }
                d.Types.Add(t);
            }
            if (d.Types.Count == 0) d.Types.Add(new FamilyTypeData { Name = d.FamilyName });
            foreach (var o in List(root, "Connectors").OfType<Dictionary<string, object>>())
            {
                var c = new ConnectorData { Origin = Vec(o, "Origin") ?? XYZ.Zero, Direction = (Vec(o, "Direction") ?? XYZ.BasisX).Normalize(),
                    Width = Num(o, "Width"), Height = Num(o, "Height"), Radius = Num(o, "Radius") };
                if (Enum.TryParse(Str(o, "Shape") ?? "", out ConnectorProfileType sh)) c.Shape = sh;
                if (Enum.TryParse(Str(o, "Domain") ?? "", out Domain dm)) c.Domain = dm;
                d.Connectors.Add(c);
            }
            foreach (var o in List(root, "Faces").OfType<Dictionary<string, object>>())
                d.Faces.Add(new FaceData { Origin = Vec(o, "Origin") ?? XYZ.Zero, Normal = (Vec(o, "Normal") ?? XYZ.BasisZ).Normalize(), Area = Num(o, "Area") });
            return d;
        }

        internal string ToJson()
        {
            object V(XYZ p) => new List<object> { p.X, p.Y, p.Z };
            var root = new Dictionary<string, object>
            {
                ["FamilyName"] = FamilyName, ["Category"] = Category.ToString(),
                ["Parameters"] = Parameters.Select(p => (object)new Dictionary<string, object> { ["Name"] = p.Name, ["StorageType"] = p.StorageType.ToString(),
                    ["ParameterType"] = p.EffectiveType.ToString(), ["IsInstance"] = p.IsInstance, ["Value"] = Plain(p.Value), ["Guid"] = p.Guid?.ToString() }).ToList(),
                ["Types"] = Types.Select(t => (object)new Dictionary<string, object> { ["Name"] = t.Name,
                    ["Parameters"] = t.Values.ToDictionary(kv => kv.Key, kv => Plain(kv.Value)) }).ToList(),
                ["Connectors"] = Connectors.Select(c => (object)new Dictionary<string, object> { ["Origin"] = V(c.Origin), ["Direction"] = V(c.Direction),
                    ["Shape"] = c.Shape.ToString(), ["Width"] = c.Width, ["Height"] = c.Height, ["Radius"] = c.Radius, ["Domain"] = c.Domain.ToString() }).ToList(),
                ["Faces"] = Faces.Select(f => (object)new Dictionary<string, object> { ["Origin"] = V(f.Origin), ["Normal"] = V(f.Normal), ["Area"] = f.Area }).ToList(),
            };
            return Json.Write(root);
        }

        static object Plain(object v) => v is ElementId id ? (object)id.IntegerValue : v;

        internal static object Convert(object v, StorageType st)
        {
            if (v == null) return st == StorageType.Integer ? (object)0 : null;
            switch (st)
            {
                case StorageType.String: return v is string s ? s : System.Convert.ToString(v, CultureInfo.InvariantCulture);
                case StorageType.Integer: return v is bool b ? (b ? 1 : 0) : v is string si ? (int.TryParse(si, out var i) ? i : 0) : System.Convert.ToInt32(v, CultureInfo.InvariantCulture);
                case StorageType.Double: return v is string sd ? (double.TryParse(sd, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd) ? dd : 0.0) : System.Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case StorageType.ElementId: return v is ElementId e ? e : new ElementId(System.Convert.ToInt32(v, CultureInfo.InvariantCulture));
            }
            return v;
        }

        static string Str(Dictionary<string, object> o, string k) => o.TryGetValue(k, out var v) ? v as string : null;
        static double Num(Dictionary<string, object> o, string k) => o.TryGetValue(k, out var v) && v is double d ? d : 0;
        static List<object> List(Dictionary<string, object> o, string k) => o.TryGetValue(k, out var v) && v is List<object> l ? l : new List<object>();
        static XYZ Vec(Dictionary<string, object> o, string k) =>
            o.TryGetValue(k, out var v) && v is List<object> l && l.Count == 3 ? new XYZ((double)l[0], (double)l[1], (double)l[2]) : null;
    }

    internal static class FamilyFile
    {
        // Saves a family document's data (its FamilyManager types/parameters) as a stand-in family file.
        internal static void Save(Document familyDoc, string path)
        {
            // Revit writes a family as a binary .rfa, but this writes JSON text that only this
            // stub's FamilyData.Read can load again. If the document has no FamilyManager, nothing
            // is written and no error is raised.
            var data = familyDoc.FamilyManager?.ToData();
            if (data != null) File.WriteAllText(path, data.ToJson());
        }
    }

    // Minimal JSON reader/writer: objects -> Dictionary<string, object>, arrays -> List<object>, numbers -> double.
    internal static class Json
    {
        internal static object Parse(string s) { int i = 0; var v = Value(s, ref i); return v; }

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(); i++;
                Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i); var k = (string)Value(s, ref i); Ws(s, ref i); i++; // ':'
                    d[k] = Value(s, ref i); Ws(s, ref i);
                    if (s[i++] == '}') return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>(); i++;
                Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i)); Ws(s, ref i);
                    if (s[i++] == ']') return l;
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder(); i++;
                while (s[i] != '"')
                {
                    if (s[i] == '\\')
                    {
                        i++;
                        switch (s[i])
                        {
                            case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break; case 'r': sb.Append('\r'); break;
                            case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break;
                            case 'u': sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; break;
                            default: sb.Append(s[i]); break;
                        }
                        i++;
                    }
                    else sb.Append(s[i++]);
                }
                i++;
                return sb.ToString();
            }
            if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal static string Write(object v)
        {
            switch (v)
            {
                case null: return "null";
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"";
                case bool b: return b ? "true" : "false";
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case int n: return n.ToString(CultureInfo.InvariantCulture);
                case Dictionary<string, object> o: return "{" + string.Join(",", o.Select(kv => Write(kv.Key) + ":" + Write(kv.Value))) + "}";
                case System.Collections.IEnumerable l: return "[" + string.Join(",", l.Cast<object>().Select(Write)) + "]";
                default: return Write(System.Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }
    }
}
