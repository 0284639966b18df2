using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Updaters;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    /// <summary>
    /// Shared Revit helpers: connectors and the busbar line walk, marker faces, parameters,
    /// catalogue checks, family loading and small view/edit utilities used by the managers.
    /// </summary>
    public static class RevitHelper
    {
        // ── Connectors ────────────────────────────────────────────────────

        private static ConnectorManager GetConnectorManager(Element element)
        {
            // Any other element kind has no connectors; callers get an empty list.
            if (element is MEPCurve curve) return curve.ConnectorManager;
            if (element is FamilyInstance fi) return fi.MEPModel?.ConnectorManager;
            return null;
        }

        public static ConnectorSet GetConnectorSet(Element element)
        {
            return GetConnectorManager(element)?.Connectors ?? new ConnectorSet();
        }

        public static List<Connector> GetConnectors(this Element element)
        {
            return GetConnectorSet(element).Cast<Connector>().ToList();
        }

        /// <summary>End connectors that are not connected: the open ends of the element.</summary>
        public static List<Connector> GetOpenConnectors(this Element element)
        {
            return GetConnectors(element).Where(c => c.ConnectorType == ConnectorType.End && !c.IsConnected).ToList();
        }

        public static List<XYZ> GetConnectorPoints(Element element)
        {
            return GetConnectors(element).Select(c => c.Origin).ToList();
        }

        /// <summary>Connectors of other elements joined to this one (system connectors are left out).</summary>
        private static IEnumerable<Connector> Partners(Connector connector)
        {
            if (connector == null || !connector.IsConnected) yield break;
            foreach (Connector other in connector.AllRefs)
            {
                if (other?.Owner == null || other.Owner.Id == connector.Owner.Id) continue;
                if (other.ConnectorType != ConnectorType.End && other.ConnectorType != ConnectorType.Curve) continue;
                yield return other;
            }
        }

        public static Connector GetConnectedConnector(Connector connector)
        {
            return Partners(connector).FirstOrDefault();
        }

        public static void DisconnectConnector(Connector connector)
        {
            foreach (Connector other in Partners(connector).ToList())
                connector.DisconnectFrom(other);
        }

        /// <summary>Connects the closest pair of open connectors of the two elements.</summary>
        public static void ConnectElements(Element first, Element second)
        {
            var pair = GetOpenConnectors(first)
                .SelectMany(a => GetOpenConnectors(second).Select(b => new { a, b }))
                .OrderBy(p => p.a.Origin.DistanceTo(p.b.Origin))
                .FirstOrDefault();
            pair?.a.ConnectTo(pair.b);
        }

        public static List<Element> GetConnectedElements(Element element)
        {
            return GetDirectlyConnectedElements(element, true);
        }

        /// <summary>
        /// Neighbours one connection away. Only end connectors count unless allConnectors is set,
        /// which also follows curve (tap) connectors.
        /// </summary>
        public static List<Element> GetDirectlyConnectedElements(this Element element, bool allConnectors = false)
        {
            var result = new List<Element>();
            if (element == null) return result;
            foreach (Connector connector in GetConnectors(element))
            {
                if (!allConnectors && connector.ConnectorType != ConnectorType.End) continue;
                foreach (Connector other in Partners(connector))
                    if (other.Owner.Id != element.Id && result.All(e => e.Id != other.Owner.Id))
                        result.Add(other.Owner);
            }
            return result;
        }

        /// <summary>
        /// The whole line of the element, breadth-first from it. Without includeNonBusbar the walk
        /// keeps to our elements (IsOurElementByNameOrGroup), so it returns nothing for a foreign
        /// start element and stops at foreign neighbours. includeStarter false leaves the start
        /// element out of the result.
        /// </summary>
        public static List<Element> GetAllConnectedElements(this Element element, bool includeNonBusbar = false, bool includeStarter = true)
        {
            var result = new List<Element>();
            if (element == null || (!includeNonBusbar && !IsOurElementByNameOrGroup(element))) return result;

            var seen = new HashSet<ElementId> { element.Id };
            var queue = new Queue<Element>();
            queue.Enqueue(element);
            while (queue.Count > 0)
            {
                Element current = queue.Dequeue();
                result.Add(current);
                foreach (Element next in GetDirectlyConnectedElements(current, true))
                {
                    if (!seen.Add(next.Id)) continue;
                    if (!includeNonBusbar && !IsOurElementByNameOrGroup(next)) continue;
                    queue.Enqueue(next);
                }
            }

            if (!includeStarter) result.RemoveAt(0);
            return result;
        }

        /// <summary>Ids of everything connected to the element, foreign elements included.</summary>
        public static ICollection<ElementId> GetAllConnectedElementIds(Element element)
        {
            return GetAllConnectedElements(element, true).Select(e => e.Id).ToList();
        }

        // ── Marker faces ──────────────────────────────────────────────────

        /// <summary>
        /// Finds the face whose area matches targetArea or fallbackArea and whose centre is
        /// closest to nearConnector, and returns its outward normal, or its centre when
        /// returnPoint is set. XYZ.Zero when there is no such face.
        /// </summary>
        public static XYZ GetFaceDirectionByArea(
            this Element element, double targetArea, double? fallbackArea, Connector nearConnector, bool returnPoint = false)
        {
            if (element == null || nearConnector == null) return XYZ.Zero;

            Options opt = new Options { ComputeReferences = false, IncludeNonVisibleObjects = true };
            GeometryElement geomElem = element.get_Geometry(opt);
            if (geomElem == null) return XYZ.Zero;

            Face bestFace = null;
            double bestDist = double.MaxValue;

            foreach (Solid solid in ExtractSolids(geomElem))
                foreach (Face face in solid.Faces)
                {
                    double a = face.Area;
                    bool ok = Math.Abs(a - targetArea) < 1e-6 ||
                              (fallbackArea.HasValue && Math.Abs(a - fallbackArea.Value) < 1e-6);
                    if (!ok) continue;

                    double dist = FaceCenter(face).DistanceTo(nearConnector.Origin);
                    // Among faces with a matching area, the one whose centre is nearest the
                    // connector wins. An element with several such faces is read at the connector
                    // of interest.
                    if (dist < bestDist) { bestDist = dist; bestFace = face; }
                }

            if (bestFace == null) return XYZ.Zero;
            return returnPoint ? FaceCenter(bestFace) : FaceNormal(bestFace).Normalize();
        }

        internal static IEnumerable<Solid> ExtractSolids(GeometryElement geomElem)
        {
            foreach (GeometryObject geomObj in geomElem)
            {
                // Solids with no faces are skipped. Nested instance geometry is read through
                // GetInstanceGeometry, so its faces are in model coordinates like the connectors.
                if (geomObj is Solid s && s.Faces.Size > 0) { yield return s; continue; }
                if (geomObj is GeometryInstance gi)
                    foreach (GeometryObject so in gi.GetInstanceGeometry())
                        if (so is Solid s2 && s2.Faces.Size > 0) yield return s2;
            }
        }

        internal static XYZ FaceCenter(Face face)
        {
            BoundingBoxUV bb = face.GetBoundingBox();
            // The centre is the midpoint of the face's UV bounds. For a rectangular planar face
            // this is its geometric centre.
            UV mid = new UV((bb.Min.U + bb.Max.U) * 0.5, (bb.Min.V + bb.Max.V) * 0.5);
            return face.Evaluate(mid);
        }

        internal static XYZ FaceNormal(Face face)
        {
            BoundingBoxUV bb = face.GetBoundingBox();
            UV mid = new UV((bb.Min.U + bb.Max.U) * 0.5, (bb.Min.V + bb.Max.V) * 0.5);
            return face.ComputeNormal(mid);
        }

        private static List<Face> NeutralFaces(Element element)
        {
            var faces = new List<Face>();
            GeometryElement geomElem = element?.get_Geometry(new Options { ComputeReferences = false, IncludeNonVisibleObjects = true });
            if (geomElem == null) return faces;
            foreach (Solid solid in ExtractSolids(geomElem))
                foreach (Face face in solid.Faces)
                    if (Math.Abs(face.Area - BusbarDirectionAreas.NeutralMain) < BusbarDirectionAreas.AreaTolerance ||
                        Math.Abs(face.Area - BusbarDirectionAreas.NeutralBlend) < BusbarDirectionAreas.AreaTolerance)
                        faces.Add(face);
            return faces;
        }

        /// <summary>Normal of the first neutral marker face; XYZ.Zero when the element has none.</summary>
        public static XYZ GetNeutralDirection(this Element element)
        {
            Face face = NeutralFaces(element).FirstOrDefault();
            return face == null ? XYZ.Zero : FaceNormal(face).Normalize();
        }

        /// <summary>The normals of all neutral marker faces, followed by their centres.</summary>
        public static IEnumerable<XYZ> GetNeutralDirectionsAndPoints(this Element element)
        {
            var faces = NeutralFaces(element);
            return faces.Select(f => FaceNormal(f).Normalize()).Concat(faces.Select(FaceCenter)).ToList();
        }

        // ── Geometry ──────────────────────────────────────────────────────

        /// <summary>Length axis: the location curve, else first to last connector. Throws when neither exists.</summary>
        public static XYZ MoveDirection(Element element)
        {
            if (element?.Location is LocationCurve lc)
                return (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
            List<XYZ> points = GetConnectorPoints(element);
            if (points.Count < 2) throw new InvalidOperationException("The element has no length axis.");
            return (points.Last() - points.First()).Normalize();
        }

        public static XYZ MidPoint(this Element element)
        {
            if (element.Location is LocationCurve lc)
                return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5;
            List<XYZ> points = GetConnectorPoints(element);
            if (points.Count >= 2) return (points.First() + points.Last()) * 0.5;
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if (box != null) return (box.Min + box.Max) * 0.5;
            return (element.Location as LocationPoint)?.Point ?? XYZ.Zero;
        }

        /// <summary>The point rounded to 4 decimals (adding 0.0 turns -0 into 0 for ToString).</summary>
        public static XYZ ModifyPoint(this XYZ point)
        {
            return new XYZ(Math.Round(point.X, 4) + 0.0, Math.Round(point.Y, 4) + 0.0, Math.Round(point.Z, 4) + 0.0);
        }

        public static double GetDistance(XYZ first, XYZ second) => first.DistanceTo(second);

        /// <summary>True for a riser: the segment climbs more than it runs horizontally.</summary>
        public static bool IsGoingUp(XYZ start, XYZ end)
        {
            XYZ d = end - start;
            return Math.Abs(d.Z) > Math.Sqrt(d.X * d.X + d.Y * d.Y);
        }

        // ── Element checks ────────────────────────────────────────────────

        /// <summary>A family instance or duct made by the plug-in (IsOurElementByNameOrGroup).</summary>
        public static bool IsValidElement(this Element element)
        {
            return element != null && element.IsValidObject && (element is FamilyInstance || element is Duct) && IsOurElementByNameOrGroup(element);
        }

        public static bool IsElementFamilyInstance(this Element element) => element is FamilyInstance;

        public static bool ElementIsTransitionAngle(this Element element)
        {
            return element is FamilyInstance fi && DuctUpdater.IsTransitionAngle(fi);
        }

        /// <summary>A branch (T) module: three or more connectors.</summary>
        public static bool IsElementTModule(Element element) => GetConnectors(element).Count >= 3;

        /// <summary>
        /// strict: the element's G_ProductGroup must be a catalogue group; otherwise the family
        /// or duct type name may decide too (IsOurElementByNameOrGroup).
        /// </summary>
        public static bool IsElementOurs(Element element, bool strict = false)
        {
            if (element == null) return false;
            return strict
                ? IsProductGroupOurs(element.Get(BusbarParameter.GProductGroup)?.AsString())
                : IsOurElementByNameOrGroup(element);
        }

        public static bool IsOurElementByNameOrGroup(this Element element)
        {
            if (element == null) return false;
            if (IsProductGroupOurs(element.Get(BusbarParameter.GProductGroup)?.AsString())) return true;
            if (element is Duct) return IsProductGroupOurs(element.Name);
            string familyName = (element as FamilyInstance)?.Symbol?.FamilyName;
            if (string.IsNullOrEmpty(familyName)) return false;
            return (PluginDataStore.Products ?? new List<Models.BusbarPluginProduct>()).Any(p => p != null &&
                (string.Equals(p.ProductName, familyName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(FamilyFileResolver.ResolveFamilyName(p), familyName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The name (a group name or a duct type name) equals or contains a catalogue product group name.</summary>
        public static bool IsProductGroupOurs(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return (PluginDataStore.MainProductGroups ?? new List<Models.BusbarMainProductGroup>()).Any(g =>
                !string.IsNullOrWhiteSpace(g?.ProductGroupName) &&
                name.IndexOf(g.ProductGroupName, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ── Parameters ────────────────────────────────────────────────────

        private static Parameter FindParameter(Document doc, Element element, string name)
        {
            Parameter p = element.LookupParameter(name);
            if (p != null) return p;
            // A type parameter is read when the instance has none of that name.
            return (doc ?? element.Document).GetElement(element.GetTypeId())?.LookupParameter(name);
        }

        private static object RawValue(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.Double: return p.AsDouble();
                case StorageType.Integer: return p.AsInteger();
                case StorageType.String: return p.AsString();
                case StorageType.ElementId: return p.AsElementId();
                default: return null;
            }
        }

        /// <summary>
        /// The named instance (else type) parameter converted to T; default(T) when it is missing
        /// or does not convert. doc may be null.
        /// </summary>
        public static T GetParameterValue<T>(this Document doc, Element element, string name)
        {
            if (element == null || string.IsNullOrEmpty(name)) return default(T);
            Parameter p = FindParameter(doc, element, name);
            object raw = p == null ? null : RawValue(p);
            if (raw == null) return default(T);
            if (raw is T typed) return typed;
            try { return (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
            catch { return default(T); }
        }

        private static bool SetConverted(Parameter p, object value)
        {
            if (p == null || p.IsReadOnly || value == null) return false;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double: return p.Set(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    case StorageType.Integer: return p.Set(value is bool b ? (b ? 1 : 0) : Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    case StorageType.String: return p.Set(Convert.ToString(value, CultureInfo.InvariantCulture));
                    case StorageType.ElementId: return value is ElementId id && p.Set(id);
                    default: return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the value, converted to each parameter's storage type, to every instance
        /// parameter of that name, or to the type's when the instance has none. Returns how many
        /// were written.
        /// </summary>
        public static int SetParameterValue(Element element, string name, object value)
        {
            if (element == null || string.IsNullOrEmpty(name)) return 0;
            IList<Parameter> parameters = element.GetParameters(name);
            if (parameters.Count == 0)
                parameters = element.Document.GetElement(element.GetTypeId())?.GetParameters(name) ?? new List<Parameter>();
            return parameters.Count(p => SetConverted(p, value));
        }

        private static bool IsEmpty(Parameter p)
        {
            return !p.HasValue || (p.StorageType == StorageType.String && string.IsNullOrEmpty(p.AsString()));
        }

        /// <summary>
        /// Where the element (instance and type) has several parameters of one name, copies the
        /// first filled value into the empty ones of the same storage type. Returns the number filled.
        /// </summary>
        public static int SyncSameNamedParameters(Element element)
        {
            if (element == null) return 0;
            var all = element.Parameters.Cast<Parameter>().ToList();
            Element type = element.Document.GetElement(element.GetTypeId());
            if (type != null) all.AddRange(type.Parameters.Cast<Parameter>());

            int filled = 0;
            foreach (var group in all.Where(p => p?.Definition != null).GroupBy(p => p.Definition.Name))
            {
                Parameter source = group.FirstOrDefault(p => !IsEmpty(p));
                if (source == null) continue;
                foreach (Parameter p in group)
                    if (p != source && IsEmpty(p) && p.StorageType == source.StorageType && SetConverted(p, RawValue(source)))
                        filled++;
            }
            return filled;
        }

        public static IEnumerable<Parameter> GetAllParametersByName(this Element element, string name)
        {
            var result = new List<Parameter>(element.GetParameters(name));
            Element type = element.Document.GetElement(element.GetTypeId());
            if (type != null) result.AddRange(type.GetParameters(name));
            return result;
        }

        public static Type GetTypeByStorageType(StorageType storageType)
        {
            if (storageType == StorageType.Double)
                return typeof(double);
            else if (storageType == StorageType.Integer)
                return typeof(int);
            else if (storageType == StorageType.String)
                return typeof(string);
            else if (storageType == StorageType.ElementId)
                return typeof(ElementId);
            else
                throw new ArgumentException("Unsupported StorageType.");
        }

        // ── Families and levels ───────────────────────────────────────────

        /// <summary>
        /// The symbol of the family, loaded from the group's Families folder (downloaded when
        /// missing or stale) when the document does not have it yet. The named type, else the
        /// first; null when nothing could be loaded.
        /// </summary>
        public static FamilySymbol LoadFamilySymbol(Document doc, string familyName, string symbolName, string productGroup)
        {
            if (doc == null || string.IsNullOrWhiteSpace(familyName)) return null;
            Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));

            if (family == null)
            {
                var product = (PluginDataStore.Products ?? new List<Models.BusbarPluginProduct>()).FirstOrDefault(p => p != null &&
                    (string.Equals(FamilyFileResolver.ResolveFamilyName(p), familyName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(p.ProductName, familyName, StringComparison.OrdinalIgnoreCase)));
                string rfaPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Autodesk", "Revit", "Addins", RevitContext.Revit_Version ?? "",
                    "VELVEREN Busbar V2", productGroup ?? "", "Families", familyName + ".rfa");
                if (product != null && !FamilyFileResolver.EnsureOnDisk(product, rfaPath, out _)) return null;
                if (!File.Exists(rfaPath)) return null;

                if (doc.IsModifiable)
                    doc.LoadFamily(rfaPath, new SilentFamilyLoadOptions(), out family);
                else
                    using (Transaction t = new Transaction(doc, "VELVEREN - Load Family"))
                    {
                        t.Start();
                        doc.LoadFamily(rfaPath, new SilentFamilyLoadOptions(), out family);
                        t.Commit();
                    }
                if (family == null) return null;
            }

            var symbols = family.GetFamilySymbolIds().Select(id => doc.GetElement(id) as FamilySymbol).Where(s => s != null).ToList();
            return symbols.FirstOrDefault(s => string.Equals(s.Name, symbolName, StringComparison.OrdinalIgnoreCase))
                ?? symbols.FirstOrDefault();
        }

        public static List<Level> GetSortedLevels(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        }

        // ── View and edit utilities ───────────────────────────────────────

        /// <summary>Selects the elements and zooms the active view to their box grown by marginMm.</summary>
        public static void FocusOnElements(UIDocument uidoc, IEnumerable<Element> elements, int marginMm)
        {
            try
            {
                var list = (elements ?? Enumerable.Empty<Element>()).Where(e => e != null).ToList();
                if (uidoc == null || list.Count == 0) return;
                uidoc.Selection.SetElementIds(list.Select(e => e.Id).ToList());

                var boxes = list.Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
                UIView uiView = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
                if (boxes.Count == 0 || uiView == null) return;
                double pad = marginMm / 304.8;
                var min = new XYZ(boxes.Min(b => b.Min.X) - pad, boxes.Min(b => b.Min.Y) - pad, boxes.Min(b => b.Min.Z) - pad);
                var max = new XYZ(boxes.Max(b => b.Max.X) + pad, boxes.Max(b => b.Max.Y) + pad, boxes.Max(b => b.Max.Z) + pad);
                uiView.ZoomAndCenterRectangle(min, max);
            }
            catch { }
        }

        public static void SetElementColor(Document doc, Element element, Color color)
        {
            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(color);
            ogs.SetSurfaceForegroundPatternColor(color);
            doc.ActiveView?.SetElementOverrides(element.Id, ogs);
        }

        public static void ResetElementColor(Document doc, Element element)
        {
            doc.ActiveView?.SetElementOverrides(element.Id, new OverrideGraphicSettings());
        }

        public static void OpenElementPin(Element element) => element.Pinned = false;

        public static void CloseElementsPin(List<Element> elements)
        {
            foreach (Element element in elements) element.Pinned = true;
        }

        // A small nudge there and back makes Revit re-evaluate connections and regenerate.
        private static readonly XYZ Nudge = new XYZ(0.01, 0, 0);

        public static void MoveForwardAndBack(Document doc, Element element)
        {
            if (element == null) return;
            ElementTransformUtils.MoveElement(doc, element.Id, Nudge);
            ElementTransformUtils.MoveElement(doc, element.Id, Nudge.Negate());
        }

        public static void MoveForwardAndBack(Document doc, IEnumerable<Element> elements)
        {
            var ids = (elements ?? Enumerable.Empty<Element>()).Where(e => e != null).Select(e => e.Id).ToList();
            if (ids.Count == 0) return;
            ElementTransformUtils.MoveElements(doc, ids, Nudge);
            ElementTransformUtils.MoveElements(doc, ids, Nudge.Negate());
        }

        /// <summary>Debug pipe between two points (first pipe type, piping system type and level).</summary>
        public static Pipe CreatePipe(Document doc, XYZ start, XYZ end)
        {
            ElementId systemTypeId = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
            ElementId pipeTypeId = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).FirstElementId();
            ElementId levelId = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
            return Pipe.Create(doc, systemTypeId, pipeTypeId, levelId, start, end);
        }
    }
}
