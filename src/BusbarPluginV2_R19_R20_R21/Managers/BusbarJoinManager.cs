/*
 * Merges runs of consecutive straight busbar pieces on a Revit route into single duct elements.
 * Join opens a transaction group and runs GeneralPreperations first. That stage lets the user pick
 * one element, collects every connected element and runs the end-closer delete. It then checks
 * that every element is a recognised plug-in product and that none is a transition angle, and
 * GetInformations records per-element product group, Ref, connector directions and line-wide
 * parameters. StartChanges then chains X/STD pieces from each run end, creates one duct per chain
 * between its outermost connector points, sizes, orients and tags it, deletes the pieces,
 * reconnects the ducts and copies the line parameters. The shared stopProcess flag, set by any
 * failed step, makes Join roll back the whole group.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Holds the state of one join run: the picked route, per-element information gathered before
    /// any change, and the line parameters to copy. GeneralPreperations and GetInformations fill
    /// the fields and StartChanges reads them, so they only carry meaning once Join's preparation
    /// stage has run.
    /// </summary>
    public class BusbarJoinManager
    {
        Document doc;
        Autodesk.Revit.UI.UIDocument uidoc;
        /// <summary>
        /// The element the route is collected from; after the end-closer delete it is replaced by
        /// the first collected element that is still valid.
        /// </summary>
        Element StarterElement;
        /// <summary>
        /// Set by any preparation or creation step that has to abort; Join checks it after each
        /// stage and rolls back the transaction group when it is true.
        /// </summary>
        bool stopProcess;
        /// <summary>
        /// Every element connected to the starter, in the order RevitHelper.GetAllConnectedElements
        /// returns them; after duct creation, deleted parts are pruned and the rest become
        /// reconnection candidates.
        /// </summary>
        List<Element> LineElements = new List<Element>();
        /// <summary>
        /// One info bag per element of LineElements, built by GetInformations; end-point checks and
        /// chain building look elements up here by ElementId.
        /// </summary>
        List<BusbarDirectionInfoBag> LineElementInformations = new List<BusbarDirectionInfoBag>();
        /// <summary>
        /// Line-wide parameters read from the family instances of the route and written onto every
        /// new duct at the end of StartChanges.
        /// </summary>
        private List<ParameterStructure> controlledParameters = new List<ParameterStructure>();

        /// <summary>
        /// Only stores the documents; no selection, reading or transaction happens until Join is
        /// called.
        /// </summary>
        public BusbarJoinManager(Document document, Autodesk.Revit.UI.UIDocument uIDocument)
        {
            this.doc = document;
            this.uidoc = uIDocument;
        }

        /// <summary>
        /// Interactive first stage of Join: selection, route collection, end-closer removal,
        /// validation and information gathering. Each failure sets stopProcess and returns early,
        /// so later stages never work on a partial route. When the user cancels the pick,
        /// PickObject throws, and the catch treats that like an empty selection.
        /// </summary>
        private void GeneralPreperations()
        {
            VELVERENDialog.ShowInfo("Please Select Busbar Line!", "Information");
            Reference reference = null;

            try
            {
                reference = uidoc.Selection.PickObject(ObjectType.Element, "Please Select the Element for Join Method");
            }
            catch
            {
                stopProcess = true;
                return;
            }

            if (reference == null)
            {
                stopProcess = true;
                return;
            }

            try
            {
                // A GetElement call that throws and one that returns null both abort, so
                // StarterElement is non-null from here on.
                StarterElement = doc.GetElement(reference);
            }
            catch
            {
                stopProcess = true;
                return;
            }

            if (StarterElement == null)
            {
                stopProcess = true;
                return;
            }

            // Collects the whole route from the picked element; a null or empty result aborts
            // because there is nothing to join.
            LineElements = RevitHelper.GetAllConnectedElements(StarterElement, true);

            if (LineElements == null || LineElements.Count == 0)
            {
                stopProcess = true;
                return;
            }

            //IF STARTER ELEMENT IS CHANGE WHILE LOOP
            Element delElement = LineElements.FirstOrDefault();
            if (delElement != null)
            {
                // The end-closer delete runs against the first collected element and can remove
                // elements. That is why the starter is re-chosen from the still-valid elements
                // afterwards and the route is collected a second time.
                EndCloserManager manager = new EndCloserManager(this.doc, this.uidoc, delElement, null);
                manager.Delete();
            }

            StarterElement = null;
            foreach (Element element in LineElements)
            {
                // Deleted elements report IsValidObject as false; the try/catch lets an element
                // that throws on access be skipped like an invalid one.
                try
                {
                    if (element != null && element.IsValidObject)
                    {
                        StarterElement = element;
                        break;
                    }
                }
                catch (Exception)
                {

                }
            }

            // Collected again from the new starter, so LineElements no longer holds elements
            // removed by the end-closer delete.
            LineElements = RevitHelper.GetAllConnectedElements(StarterElement, true);
            // ControlingAllElements sets stopProcess when an element is not recognised as a
            // plug-in product, which leads to the warning below.
            ControlingAllElements();
            if (stopProcess)
            {
                VELVERENDialog.ShowWarning("Inside your busbar routing there is an element which wasn't created from VELVEREN Busbar Plug-In!", "Warning");
                return;
            }

            // Rejects routes that contain a transition angle; that check shows its own message, so
            // no second warning follows.
            ProcessController(LineElements);

            if (stopProcess == false)
            {
                // Information is gathered only for a route that passed both the product check and
                // the transition-angle check.
                GetInformations();
            }
        }

        /// <summary>
        /// Builds LineElementInformations and fills controlledParameters. Family instances get full
        /// data, including per-connector electrical and neutral directions and points. Every other
        /// element, such as an existing duct, gets only its element, id and product group.
        /// FamilySymbolName stays null for non-family elements, so they can never be treated as
        /// X/STD pieces later.
        /// </summary>
        private void GetInformations()
        {
            if (stopProcess)
            {
                return;
            }

            // Recreated on each call so values from an earlier run are not carried over; every
            // entry starts with a null Value and is filled from the first element that supplies
            // one.
            controlledParameters = new List<ParameterStructure>
            {
                new ParameterStructure(){ Name = BusbarParameter.LineId.ApiName(), StorageType = StorageType.String },
                new ParameterStructure(){ Name = BusbarParameter.ElNominalCurrentCode.ApiName(), StorageType = StorageType.Integer },
                new ParameterStructure(){ Name = BusbarParameter.ElBusbarMaterial.ApiName(), StorageType = StorageType.Integer },
                new ParameterStructure(){ Name = BusbarParameter.ElIpRate.ApiName(), StorageType = StorageType.Integer },
                new ParameterStructure(){ Name = BusbarParameter.ElNominalCurrent.ApiName(), StorageType = StorageType.Double },
                new ParameterStructure(){ Name = BusbarParameter.ElBarCount.ApiName(), StorageType = StorageType.Double },
                new ParameterStructure(){ Name = BusbarParameter.LineName.ApiName(), StorageType = StorageType.String },
            };

            // Exactly one info bag is added per route element, in LineElements order, so lookups
            // by ElementId find one entry.
            foreach (Element element in LineElements)
            {
                List<Connector> elementConnectors = RevitHelper.GetConnectors(element);

                BusbarDirectionInfoBag busbarDirectionInfoBag = null;

                if (element is FamilyInstance)
                {
                    // ConnectorCount and EmptyConnectorCount are counted at reading time, before
                    // any join change, so they describe the route as the user picked it.
                    busbarDirectionInfoBag = new BusbarDirectionInfoBag
                    {
                        Element = element,
                        ElementId = element.Id,
                        FamilySymbolName = (element as FamilyInstance).Symbol.FamilyName,
                        Product_Group = ReadElementProductGroup(element),
                        Ref = element.Read<string>(BusbarParameter.Ref),
                        NeutralDirection = RevitHelper.GetNeutralDirection(element),
                        G_Mark = element.Read<string>(BusbarParameter.GMark),
                        ConnectorCount = RevitHelper.GetConnectors(element).Count(),
                        EmptyConnectorCount = RevitHelper.GetOpenConnectors(element).Count()
                    };

                    // Each connector gets four lookups: electrical and neutral face directions,
                    // plus the same two with the trailing true flag, stored as points. The
                    // electrical lookup passes no guide area, while the neutral one passes
                    // NeutralBlend as its guide.
                    foreach (Connector elementConnector in elementConnectors)
                    {
                        // 1. Elektriksel yön (Alan: 0.001217206821997, Guide: null)
                        XYZ electricalDirection = RevitHelper.GetFaceDirectionByArea(
                            element,
                            BusbarDirectionAreas.Electrical,
                            null,
                            elementConnector
                        );

                        // 1P. Elektriksel yön noktası
                        XYZ electricalDirectionPoint = RevitHelper.GetFaceDirectionByArea(
                            element,
                            BusbarDirectionAreas.Electrical,
                            null,
                            elementConnector,
                            true
                        );

                        // 2. Nötr yön (Alan: 0.000845282515275903, Guide: 0.000717594027780672)
                        XYZ neutralDirection = RevitHelper.GetFaceDirectionByArea(
                            element,
                            BusbarDirectionAreas.NeutralMain,
                            BusbarDirectionAreas.NeutralBlend,
                            elementConnector
                        );

                        // 2P. Nötr yön noktası
                        XYZ neutralDirectionPoint = RevitHelper.GetFaceDirectionByArea(
                            element,
                            BusbarDirectionAreas.NeutralMain,
                            BusbarDirectionAreas.NeutralBlend,
                            elementConnector,
                            true
                        );

                        BusbarConnectorInfo busbarConnectorInfo = new BusbarConnectorInfo
                        {
                            Id = elementConnector.Id,
                            ClosestElectricalDirection = electricalDirection,
                            ClosestElectricalDirectionPoint = electricalDirectionPoint,
                            ClosestNeutralDirection = neutralDirection,
                            ClosestNeutralDirectionPoint = neutralDirectionPoint,
                            Connector = elementConnector
                        };
                        // The info keeps the live Connector object, which IsBusbarElementEndPoint
                        // later queries for IsConnected and AllRefs.
                        busbarDirectionInfoBag.BusbarConnectorInfos.Add(busbarConnectorInfo);
                    }

                    // A parameter that already holds a non-null, non-empty value is skipped, so
                    // the first element that supplies a value wins. Example: if the first instance
                    // has an empty LineName and the second has one, the second's value is kept and
                    // later instances no longer affect it.
                    foreach (var parameter in controlledParameters)
                    {
                        if (parameter.Value != null && !(parameter.Value is string strValue && string.IsNullOrEmpty(strValue)))
                            continue;

                        // The storage type chooses the generic read; only double, int and string
                        // reads are handled here, and any other type shows the unsupported-type
                        // warning.
                        Type propertyType = GetTypeByStorageType(parameter.StorageType);

                        if (propertyType == typeof(double))
                        {
                            parameter.Value = doc.GetParameterValue<double>(element, parameter.Name);
                        }
                        else if (propertyType == typeof(int))
                        {
                            parameter.Value = doc.GetParameterValue<int>(element, parameter.Name);
                        }
                        else if (propertyType == typeof(string))
                        {
                            parameter.Value = doc.GetParameterValue<string>(element, parameter.Name);
                        }
                        else
                        {
                            VELVERENDialog.ShowWarning("Unsupported type.", "Type Error");
                        }
                    }
                }
                else
                {
                    busbarDirectionInfoBag = new BusbarDirectionInfoBag
                    {
                        Element = element,
                        ElementId = element.Id,
                    };

                    // Non-family elements take their product group from GetDuctTypeName, which can
                    // fall back to the whole route and throws when the route mixes canonical
                    // groups.
                    busbarDirectionInfoBag.Product_Group = GetDuctTypeName(busbarDirectionInfoBag);
                }

                LineElementInformations.Add(busbarDirectionInfoBag);
            }
        }
        /// <summary>
        /// Maps a Revit storage type to the CLR type that GetInformations uses to pick its generic
        /// read; StorageType.None and any other value throw ArgumentException.
        /// </summary>
        private Type GetTypeByStorageType(StorageType storageType)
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

        // Validates/resolves a LevelId before the join duct is created. Cascades: source's
        // LevelId → Level at target Z → create Level at target Z → active view's level →
        // any existing Level. Returns InvalidElementId only if no Level could be resolved.
        private static ElementId ResolveValidLevelId(Document doc, Element refElement, double? targetElevation)
        {
            if (doc == null)
                return ElementId.InvalidElementId;

            try
            {
                ElementId srcLevel = refElement?.LevelId;
                // The source level is accepted only while its id still resolves to a Level
                // element; a stale or null id falls through to the elevation search.
                if (srcLevel != null && srcLevel != ElementId.InvalidElementId && doc.GetElement(srcLevel) is Level)
                    return srcLevel;
            }
            catch { /* fall through */ }

            if (targetElevation.HasValue)
            {
                Level matched = null;
                try
                {
                    // Elevations are compared with a 1e-3 tolerance in Revit internal units
                    // (feet), and the first level that matches is used.
                    matched = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .FirstOrDefault(l => Math.Abs(l.Elevation - targetElevation.Value) < 1e-3);
                }
                catch { /* fall through */ }

                if (matched != null)
                    return matched.Id;

                try
                {
                    // Creating a Level changes the document, so this branch relies on the
                    // transaction that StartChanges holds open.
                    Level created = Level.Create(doc, targetElevation.Value);
                    if (created != null)
                        return created.Id;
                }
                catch { /* fall through */ }
            }

            try
            {
                ViewPlan activeAsPlan = doc.ActiveView as ViewPlan;
                if (activeAsPlan?.GenLevel != null)
                    return activeAsPlan.GenLevel.Id;
            }
            catch { /* fall through */ }

            try
            {
                // The lowest level is taken as the last resort, so the choice does not depend on
                // collector order.
                Level anyLevel = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .FirstOrDefault();
                if (anyLevel != null)
                    return anyLevel.Id;
            }
            catch { /* fall through */ }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Picks the system type passed to Duct.Create: the first Supply Air type found, otherwise
        /// the first MEP system type of any kind. InvalidElementId makes StartChanges stop before
        /// any duct is created.
        /// </summary>
        private ElementId GetDefaultMechanicalSystemTypeId(Document doc)
        {
            var systemType = new FilteredElementCollector(doc)
                .OfClass(typeof(MEPSystemType))
                .Cast<MEPSystemType>()
                .FirstOrDefault(x => x.SystemClassification == MEPSystemClassification.SupplyAir);

            if (systemType == null)
            {
                systemType = new FilteredElementCollector(doc)
                    .OfClass(typeof(MEPSystemType))
                    .Cast<MEPSystemType>()
                    .FirstOrDefault();
            }

            return systemType?.Id ?? ElementId.InvalidElementId;
        }
        
        // Duct Type (ProductGroup) handling

        // Product group of an element; falls back to the single product group of the whole
        // route (family instances first, then ducts).
        public string GetDuctTypeName(BusbarDirectionInfoBag element)
        {
            // A bag without an element yields null, which GetOrCreateDuctType then rejects with an
            // error.
            if (element?.Element == null)
                return null;

            string fromElement = ReadElementProductGroup(element.Element);
            if (fromElement != null)
                return fromElement;

            // Uses the route already gathered when there is one; otherwise the route is collected
            // from the element itself, so the method also works outside a join run.
            List<Element> routeElements = LineElements.Count > 0
                ? LineElements
                : RevitHelper.GetAllConnectedElements(element.Element, true);
            if (routeElements == null)
                return null;

            // Family instances are consulted before ducts, and each list goes through
            // GetSingleProductGroup, so two different canonical groups among the instances throw
            // instead of one being picked.
            string fromFamilies = GetSingleProductGroup(routeElements.OfType<FamilyInstance>().Select(ReadElementProductGroup));
            if (fromFamilies != null)
                return fromFamilies;

            return GetSingleProductGroup(routeElements.OfType<Duct>().Select(ReadElementProductGroup));
        }

        // Reads a busbar route element's ProductGroup. The API/family parameter is structurally
        // authoritative; the legacy named fallback is only accepted when it matches the
        // approved catalogue, never as a silent fixed value. Plug-in created elements also
        // carry GProductGroup (canonical, approved name) and are read directly.
        private string ReadElementProductGroup(Element element)
        {
            if (element == null || !element.IsValidObject)
                return null;

            // The type element acts as the second parameter host and, for ducts, supplies the type
            // name used as the last fallback.
            Element sourceElementType = doc.GetElement(element.GetTypeId());

            // GProductGroup can live on the instance and/or its family. Use the first present,
            // non-blank value (an element-level blank must not mask a valid type value).
            foreach (Element host in new[] { element, sourceElementType })
            {
                if (host == null) continue;
                // For each host, the first argument is the GProductGroup value read through the
                // plug-in helper when it is a string, and the second is every string parameter
                // found under that API name. A canonical direct value wins; otherwise the named
                // values must agree on one canonical group.
                string fromParameter = SelectParameterProductGroup(
                    host.Get(BusbarParameter.GProductGroup)?.StorageType == StorageType.String
                        ? host.Get(BusbarParameter.GProductGroup).AsString() : null,
                    host.GetParameters(BusbarParameter.GProductGroup.ApiName())
                        .Where(p => p != null && p.StorageType == StorageType.String)
                        .Select(p => p.AsString()));
                if (fromParameter != null)
                    return fromParameter;
            }

            // Without a usable parameter, a family instance is resolved through the product
            // catalogue using its family and symbol names.
            if (element is FamilyInstance fi)
            {
                return ResolveCatalogProductGroup(fi.Symbol?.FamilyName, fi.Symbol?.Name);
            }

            if (element is Duct) // plug-in created ones carry the canonical group in the type name
            {
                return CanonicalProductGroup(sourceElementType?.Name);
            }

            return null;
        }

        // The plug-in catalog's canonical product-group name for a vendor family/symbol, or
        // null when the family is not in the approved catalog.
        private static string ResolveCatalogProductGroup(string familyName, string symbolName)
        {
            if (string.IsNullOrWhiteSpace(familyName))
                return null;

            // Family names are matched against the catalogue's ProductName without regard to case;
            // a null product list counts as empty and yields null.
            var products = (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .Where(p => p != null && string.Equals(p.ProductName, familyName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Prefer the symbol-specific row when it exists (variants of one family).
            var bySymbol = products
                .Where(p => string.Equals(p.ProductSymbolName, symbolName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Example: a family with rows for symbols S1 and S2 in different groups resolves to
            // S1's group when the symbol is S1. For a symbol with no row, both rows remain and
            // GetSingleProductGroup throws on the conflict.
            if (bySymbol.Count > 0)
                products = bySymbol;

            // Each remaining row is mapped to its main product group name through ProductsGroupId;
            // rows with no matching group give null and drop out.
            return GetSingleProductGroup(products.Select(p =>
                (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                    .FirstOrDefault(g => g.Id == p.ProductsGroupId)?.ProductGroupName));
        }

        // Maps a canonical (approved-catalogue) product-group name; null for anything else —
        // location residue ("IPE Platine 3F [1/2]"), empty, or unknown values.
        private static string CanonicalProductGroup(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var groups = PluginDataStore.MainProductGroups;
            if (groups == null)
                return null;

            // Both sides are trimmed and compared without case, and the catalogue's own trimmed
            // spelling is returned. Example: " abc " against a catalogue entry "ABC" returns
            // "ABC"; a null MainProductGroups list or no match returns null.
            return groups.FirstOrDefault(g => g != null && string.Equals(g.ProductGroupName?.Trim(), value.Trim(),
                StringComparison.OrdinalIgnoreCase))?.ProductGroupName?.Trim();
        }

        /// <summary>
        /// Prefers the canonical form of the direct value; only when that is not canonical are the
        /// named values reduced to a single group, and a conflict among them throws.
        /// </summary>
        private static string SelectParameterProductGroup(string canonicalValue, IEnumerable<string> namedValues)
        {
            return CanonicalProductGroup(canonicalValue) ?? GetSingleProductGroup(namedValues);
        }

        // Returns the single canonical product group among the given values. When the selection
        // spans more than one group, it fails loudly instead of silently merging them onto one
        // duct type.
        private static string GetSingleProductGroup(IEnumerable<string> values)
        {
            // Non-canonical values are dropped before counting, so unknown names never cause a
            // conflict. Example: "ABC", "abc", null and an unknown name reduce to the single entry
            // "ABC"; "ABC" with "DEF" throws; an empty or null input returns null.
            var canonical = (values ?? Enumerable.Empty<string>())
                .Select(CanonicalProductGroup)
                .Where(g => g != null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (canonical.Count > 1)
                throw new InvalidOperationException(
                    "The elements being joined contain conflicting product groups: "
                    + string.Join(", ", canonical) + ". Join each product group separately.");

            return canonical.SingleOrDefault();
        }

        /// <summary>
        /// Returns the duct type named exactly after the canonical group, creating it by
        /// duplicating the first rectangular duct type when none exists. Duplicate changes the
        /// document, so this runs inside StartChanges' transaction, and later joins of the same
        /// group find the new type by name.
        /// </summary>
        private DuctType GetOrCreateDuctType(Document doc, string productGroupName)
        {
            // Never reuse a pre-existing differently-named type: an existing "IPE Platine 3F [1/2]"
            // duct file or a Revit default duct type must not be semantically renamed onto a
            // busbar route. An unresolvable group stops the operation instead.
            string name = CanonicalProductGroup(productGroupName);
            if (name == null)
                throw new InvalidOperationException("The product group could not be determined from the selected route. Check its G_ProductGroup parameters before joining.");

            var ductTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(DuctType))
                .Cast<DuctType>()
                .ToList();

            // Names are matched without case; a same-named type that is not rectangular throws
            // rather than falling back to duplication.
            var exactMatch = ductTypes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (exactMatch != null)
            {
                if (exactMatch.Shape != ConnectorProfileType.Rectangular)
                    throw new InvalidOperationException("The duct type '" + name + "' is not rectangular.");
                return exactMatch;
            }

            var baseType = ductTypes.FirstOrDefault(t => t.Shape == ConnectorProfileType.Rectangular);
            if (baseType == null)
                throw new InvalidOperationException("No rectangular duct type is available to create '" + name + "'.");

            var newType = baseType.Duplicate(name) as DuctType;
            if (newType == null)
                throw new InvalidOperationException("Could not create the duct type '" + name + "'.");

            return newType;
        }
        
        // Comments and Workset Checking
        private void CopyCommentsAndWorkset(Element source, Element target)
        {
            // Copies the instance Comments text and, in workshared models, the workset from the
            // first chain element to the new duct. Either step is skipped when the target
            // parameter is missing or read-only.
            if (source == null || target == null) return;
            
            // Comments (Also known as "Comments" parameter, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
            Parameter sourceComments = source.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // An empty source comment is not copied, so a comment already on the target is never
            // cleared.
            if (sourceComments != null && !string.IsNullOrEmpty(sourceComments.AsString()))
            {
                Parameter targetComments = target.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (targetComments != null && !targetComments.IsReadOnly)
                {
                    targetComments.Set(sourceComments.AsString());
                }
            }
            
            // Workset
            if (doc.IsWorkshared)
            {
                WorksetId sourceWs = source.WorksetId;
                if (sourceWs != null && sourceWs != WorksetId.InvalidWorksetId)
                {
                    Parameter targetWs = target.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (targetWs != null && !targetWs.IsReadOnly)
                    {
                        // ELEM_PARTITION_PARAM holds the workset as an integer id, which is why
                        // IntegerValue is written.
                        targetWs.Set(sourceWs.IntegerValue);
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns a normal of the largest face of an element's solids; StartChanges uses it to
        /// compare a new duct's orientation with the first chain element's neutral direction. Every
        /// face within 0.001 of the maximum area is a candidate. With a guide vector, the candidate
        /// at the smallest angle to it wins; without one, the first found is returned. Returns null
        /// when there is no geometry or no qualifying face.
        /// </summary>
        public XYZ GetLargestFaceDirection(Element element, XYZ guideVector = null)
        {
            Options opt = new Options();
            opt.ComputeReferences = true;
            opt.DetailLevel = ViewDetailLevel.Fine;

            GeometryElement geomElem = element.get_Geometry(opt);
            if (geomElem == null) return null;

            double maxArea = -1;
            List<XYZ> candidateNormals = new List<XYZ>();

            // 1. En büyük alanı bul
            foreach (GeometryObject geomObj in geomElem)
            {
                // Only top-level solids with a volume of at least 0.0001 are read, so empty solids
                // and geometry nested inside instances are not measured.
                Solid solid = geomObj as Solid;
                if (solid != null && solid.Volume >= 0.0001)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (face.Area > maxArea)
                        {
                            maxArea = face.Area;
                        }
                    }
                }
            }

            // 2. En büyük alana sahip ve yaklaşık aynı alana sahip tüm faceleri bul (Eş kenar durumu)
            foreach (GeometryObject geomObj in geomElem)
            {
                Solid solid = geomObj as Solid;
                if (solid != null && solid.Volume >= 0.0001)
                {
                    foreach (Face face in solid.Faces)
                    {
                        // Example: with a maximum of 0.5004, a face of 0.5 still counts, because
                        // the difference of 0.0004 is below 0.001.
                        if (Math.Abs(face.Area - maxArea) < 0.001) // Floating point karşılaştırması
                        {
                            XYZ normal = null;

                            // Planar faces use their own normal; other faces are sampled
                            // at the middle of their UV bounding box.
                            PlanarFace pf = face as PlanarFace;
                            if (pf != null)
                            {
                                normal = pf.FaceNormal;
                            }
                            else
                            {
                                BoundingBoxUV bbUV = face.GetBoundingBox();
                                UV centerUV = (bbUV.Min + bbUV.Max) / 2;
                                normal = face.ComputeNormal(centerUV);
                            }

                            if (normal != null)
                            {
                                candidateNormals.Add(normal);
                            }
                        }
                    }
                }
            }

            if (candidateNormals.Count == 0)
                return null;

            // 3. Eğer guideVector verildiyse, elimizdeki birden fazla aday normalden 
            // tam parametremizle (örn: aşağıyı gösterenle) en iyi açı yapanı seçelim
            if (guideVector != null)
            {
                // Example: candidates (0,0,1) and (0,0,-1) with guide (0,0,-1) give angles of π
                // and 0, so (0,0,-1) is returned.
                XYZ bestNormal = candidateNormals[0];
                double minAngle = double.MaxValue;

                foreach (var normal in candidateNormals)
                {
                    double angle = normal.AngleTo(guideVector);
                    if (angle < minAngle)
                    {
                        minAngle = angle;
                        bestNormal = normal;
                    }
                }

                return bestNormal;
            }

            // Yoksa direk ilk adayı dön
            return candidateNormals[0];
        }
        
        /// <summary>
        /// Stops at the first element outside the approved catalogue. Family instances must pass
        /// IsElementOurs, and every other element must be a Duct whose type name passes
        /// IsProductGroupOurs; any other element kind stops the join. Invalid elements are
        /// skipped. An exception is reported but does not stop the check.
        /// </summary>
        private void ControlingAllElements()
        {
            foreach (Element element in LineElements)
            {
                if (element != null && element.IsValidObject)
                {
                    try
                    {
                        if (element is FamilyInstance)
                        {
                            if (RevitHelper.IsElementOurs(element, true))
                            {
                                continue;
                            }
                            else
                            {
                                stopProcess = true;
                                return;
                            }

                        }
                        else
                        {
                            string productGroup = string.Empty;
                            if (element is Duct duct)
                            {
                                // For a duct, Element.Name is its type name, which must be a
                                // recognised product group for the route to pass.
                                productGroup = duct.Name;
                            }
                            if (!string.IsNullOrEmpty(productGroup))
                            {
                                if (RevitHelper.IsProductGroupOurs(productGroup))
                                {
                                    continue;
                                }
                                else
                                {
                                    stopProcess = true;
                                    return;
                                }
                            }
                            else
                            {
                                stopProcess = true;
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "Join Manager Error",
                            "ControlingAllElements", null, "BBP-RVT-003");
                    }
                }
            }
        }

        /// <summary>
        /// Scans the route for a transition-angle element and stops at the first one found, setting
        /// stopProcess; no element is changed.
        /// </summary>
        private void ProcessController(List<Element> elements)
        {
            for (int i = 0; i < elements.Count(); i++)
            {
                if (RevitHelper.ElementIsTransitionAngle(elements[i]))
                {
                    VELVERENDialog.ShowInfo("Transition Angle element detected. Please remove it before proceeding.", "Information");
                    stopProcess = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true when an X/STD piece ends a joinable run: either one of its connectors is
        /// open, or the first other element joined through an End connector is a known element that
        /// is not X/STD. Non-family elements and pieces with other Ref values return false.
        /// </summary>
        private bool IsBusbarElementEndPoint(BusbarDirectionInfoBag busbarDirectionInfoBag)
        {
            if (busbarDirectionInfoBag.FamilySymbolName != null)
            {
                if (IsBusbarXorSTD(busbarDirectionInfoBag))
                {
                    foreach (var busbarConnectorInfo in busbarDirectionInfoBag.BusbarConnectorInfos)
                    {
                        if (!busbarConnectorInfo.Connector.IsConnected)
                            return true;

                        foreach (Connector connector in busbarConnectorInfo.Connector.AllRefs)
                        {
                            // Only the first End connector owned by another element is examined
                            // per connector. Example: a straight piece joined to an elbow returns
                            // true, while one between two straight pieces with both connectors
                            // joined returns false.
                            if (connector.Owner.Id != busbarDirectionInfoBag.Element.Id && connector.ConnectorType == ConnectorType.End)
                            {
                                Element connectedElement = connector.Owner;

                                // An owner missing from LineElementInformations gives no verdict
                                // for this connector, and checking moves on to the next connector.
                                BusbarDirectionInfoBag connectedInfo = LineElementInformations.FirstOrDefault(x => x.ElementId == connectedElement.Id);

                                if (connectedInfo != null)
                                {
                                    if (!IsBusbarXorSTD(connectedInfo))
                                    {
                                        return true;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Identifies the straight pieces that may be merged: family instances whose Ref,
        /// upper-cased, is X, STD, UX or STD10. Example: "std10" becomes "STD10" and qualifies; an
        /// empty Ref or a non-family element does not.
        /// </summary>
        private bool IsBusbarXorSTD(BusbarDirectionInfoBag busbarDirectionInfoBag)
        {
            if (busbarDirectionInfoBag.FamilySymbolName != null)
            {
                string refVal = busbarDirectionInfoBag.Ref;

                if (!string.IsNullOrEmpty(refVal))
                {
                    string refUpper = refVal.ToUpper();

                    if (new[] { "X", "STD", "UX", "STD10" }.Contains(refUpper))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the two points the joined duct spans. For a one-element chain it returns that
        /// element's connector points as they come. Otherwise it tries every pair of first and last
        /// connector points and keeps the farthest pair. Example: first at (0,0,0),(1,0,0) and last
        /// at (2,0,0),(3,0,0) give (0,0,0) and (3,0,0), at distance 3.
        /// </summary>
        private List<XYZ> EndPointOfProducts(BusbarDirectionInfoBag firstElement, BusbarDirectionInfoBag lastElement)
        {
            List<XYZ> resultList = new List<XYZ>();

            if (firstElement.ElementId == lastElement.ElementId)
            {
                // StartChanges uses only the first two of these points, and an empty list means no
                // duct is created for the chain.
                resultList = RevitHelper.GetConnectorPoints(firstElement.Element);
            }
            else
            {
                List<XYZ> firstConnectors = RevitHelper.GetConnectorPoints(firstElement.Element);
                List<XYZ> lastConnectors = RevitHelper.GetConnectorPoints(lastElement.Element);

                XYZ start = null;
                XYZ end = null;
                double maxDistance = -1;

                if (firstConnectors != null && lastConnectors != null)
                {
                    foreach (XYZ p1 in firstConnectors)
                    {
                        foreach (XYZ p2 in lastConnectors)
                        {
                            double dist = p1.DistanceTo(p2);

                            if (dist > maxDistance)
                            {
                                maxDistance = dist;
                                start = p1;
                                end = p2;
                            }
                        }
                    }
                }

                if (start != null && end != null)
                {
                    resultList.Add(start);
                    resultList.Add(end);
                }
            }
            return resultList;
        }

        /// <summary>
        /// Entry point. Both stages run in one transaction group: a stopProcess after either stage
        /// rolls back every change committed so far, and success assimilates the group into a
        /// single undo step. A RalPreservationException, also thrown when the inner commit fails,
        /// rolls back with a warning; any other exception leaves the using block without the group
        /// being assimilated.
        /// </summary>
        public void Join()
        {
            using (TransactionGroup transactionGroup = new TransactionGroup(doc, "VELVEREN - Join Busbar Route"))
            {
                transactionGroup.Start();
                try
                {
                    GeneralPreperations();

                    if (stopProcess)
                    {
                        transactionGroup.RollBack();
                        return;
                    }

                    CursorBadge.Report(5);
                    // Progress has already reached 5 here; StartChanges reports its own steps up
                    // to 94, and 100 follows only after assimilation.
                    StartChanges();
                    if (stopProcess)
                    {
                        transactionGroup.RollBack();
                        return;
                    }

                    transactionGroup.Assimilate();

                    CursorBadge.Report(100);

                    return;
                }
                catch (RalPreservationException ex)
                {
                    transactionGroup.RollBack();
                    VELVERENDialog.ShowWarning(ex.Message, "RAL — Join cancelled");
                    return;
                }
            }
        }

        /// <summary>
        /// Second stage, run in a single transaction: builds chains of X/STD pieces, creates one
        /// duct per chain, then reconnects and tags the new ducts. Failures within a segment are
        /// reported and that segment is skipped, but a RalPreservationException is rethrown so Join
        /// can cancel everything.
        /// </summary>
        private void StartChanges()
        {
            using (Transaction transaction = new Transaction(doc, "Join Busbar Line Elements"))
            {
                transaction.Start();

                // Regeneration and a view refresh make geometry and connectors reflect the
                // preparation stage before chains are traced.
                doc.Regenerate();
                uidoc.RefreshActiveView();

                List<JoinInformationBag> listOfDuctInformation = new List<JoinInformationBag>();
                // Each element belongs to at most one chain; ids recorded here are skipped both as
                // chain starts and as chain members.
                HashSet<ElementId> processedIds = new HashSet<ElementId>();

                // Value Extraction and Identification
                int idIndex = 0;
                foreach (var info in LineElementInformations)
                {
                    // This loop passes the bounds 8 and 25 together with the fraction of infos
                    // visited so far.
                    CursorBadge.Report(8, 25, (double)idIndex++ / LineElementInformations.Count);
                    // 1. Check IsBusbarElementEndPoint and IsBusbarXorSTD
                    if (processedIds.Contains(info.ElementId)) continue;
                    // Chains start only at X/STD end pieces, so each run is traced from one end
                    // toward the other.
                    if (!IsBusbarElementEndPoint(info) || !IsBusbarXorSTD(info)) continue;

                    JoinInformationBag joinInformationBag = new JoinInformationBag();
                    joinInformationBag.PartElements = new List<BusbarDirectionInfoBag>();
                    joinInformationBag.FirstElement = info;
                    joinInformationBag.PartElements.Add(info);
                    processedIds.Add(info.ElementId);

                    // Find connected existing info (Iterative search instead of recursion)
                    Element currentRevitElement = info.Element;

                    // Walks forward one neighbour at a time; a piece already in this chain or in
                    // another one is never revisited, so the walk always ends. Example: for pieces
                    // A-B-C starting at A, B is added, then C, then no new X/STD neighbour is
                    // found and C becomes LastElement.
                    while (currentRevitElement != null)
                    {
                        var activeElement = currentRevitElement;
                        BusbarDirectionInfoBag nextPart = null;

                        // activeElement'in üzerindeki tüm bağlantıları gez
                        foreach (var connectedElement in RevitHelper.GetDirectlyConnectedElements(activeElement, true))
                        {
                            BusbarDirectionInfoBag connectedInfo = LineElementInformations.FirstOrDefault(x => x.ElementId == connectedElement.Id);

                            if (connectedInfo != null)
                            {
                                bool isXorSTD = IsBusbarXorSTD(connectedInfo);
                                bool alreadyPart = joinInformationBag.PartElements.Any(x => x.ElementId == connectedInfo.ElementId);
                                bool processed = processedIds.Contains(connectedInfo.ElementId);

                                // Zincire eklenebilir bir profilse ve döngüye girmiyorsa, sıradaki parça olarak adayla
                                if (isXorSTD && !alreadyPart && !processed)
                                {
                                    nextPart = connectedInfo;
                                    break; // Zincir tekildir (dallanmaz), o yüzden bulur bulmaz döngüden çık
                                }
                            }
                        }

                        if (nextPart != null)
                        {
                            // Bulunan sıradaki parçayı zincire al ve döngüyü bu yeni parçanın üzerinden devam ettir
                            joinInformationBag.PartElements.Add(nextPart);
                            processedIds.Add(nextPart.ElementId);
                            currentRevitElement = nextPart.Element;
                        }
                        else
                        {
                            // Bağlı olan çocuğumuz kalmadı, bu zincirin son halkası budur.
                            joinInformationBag.LastElement = LineElementInformations.FirstOrDefault(x => x.ElementId == currentRevitElement.Id);
                            currentRevitElement = null; // While döngüsünü kırarak dışarı çıkıyoruz
                        }
                    }

                    listOfDuctInformation.Add(joinInformationBag);
                }

                // Capture per-part RAL exactly once, before any mutation, in part order.
                // Re-reading them later (after parts are deleted) would lose the values.
                var partRalMap = listOfDuctInformation.ToDictionary(
                    part => part,
                    part => RalParameterService.MergeValues(
                        part.PartElements.Select(p => RalParameterService.Read(p.Element))));

                // End points are computed before any deletion, while the first and last elements
                // of every chain still exist.
                foreach (var part in listOfDuctInformation)
                {
                    part.EndPointOfNewDuct = EndPointOfProducts(part.FirstElement, part.LastElement);
                }

                ElementId defaultMechanicalSystemTypeId = GetDefaultMechanicalSystemTypeId(doc);

                // Returning here leaves the transaction uncommitted, and Join rolls back the group
                // because stopProcess is set.
                if (defaultMechanicalSystemTypeId == ElementId.InvalidElementId)
                {
                    stopProcess = true;
                    VELVERENDialog.ShowErrorWithReport(new Exception("No suitable Duct System Type found in project."),
                        "No suitable Duct System Type (Supply Air, etc.) found in the project! Operation stopped.",
                        "Duct System Type Error", "StartChanges - GetDefaultMechanicalSystemTypeId",
                        null, "BBP-NULL-001");
                    return;
                }

                int createIndex = 0;
                foreach (var joinInformationBag in listOfDuctInformation)
                {
                    CursorBadge.Report(30, 75, (double)createIndex++ / listOfDuctInformation.Count);
                    try
                    {
                        // Chains without two end points, or whose points lie closer than 0.01 ft,
                        // are left untouched together with their parts.
                        if (joinInformationBag.EndPointOfNewDuct == null || joinInformationBag.EndPointOfNewDuct.Count < 2)
                        {
                            continue;
                        }

                        XYZ startPoint = joinInformationBag.EndPointOfNewDuct[0];
                        XYZ endPoint = joinInformationBag.EndPointOfNewDuct[1];

                        if (startPoint.DistanceTo(endPoint) < 0.01)
                        {
                            continue;
                        }
                        
                        // Resolve the single, canonical, approved product group across every
                        // grouped part. A selection spanning multiple groups throws instead of
                        // silently collapsing onto one duct type.
                        string groupName = GetSingleProductGroup(
                            joinInformationBag.PartElements.Select(p => p.Product_Group))
                            ?? GetDuctTypeName(joinInformationBag.FirstElement);

                        DuctType ductType = GetOrCreateDuctType(doc, groupName);

                        Element firstEl = joinInformationBag.FirstElement.Element;
                        // Validate the source LevelId, then cascade: existing Level at target
                        // Z → create Level at target Z → active view's level → any Level.
                        ElementId resolvedLevelId = ResolveValidLevelId(doc, firstEl, startPoint.Z);
                        // The level is resolved at the start point's elevation; a segment for
                        // which no level can be found is skipped and its parts are kept.
                        if (resolvedLevelId == null || resolvedLevelId == ElementId.InvalidElementId)
                        {
                            VELVERENDialog.ShowErrorWithReport(
                                new Exception("No Level resolvable for join target."),
                                "Could not resolve a Level for the duct created during Join. The element's LevelId is invalid and no Levels were found in the project. Operation stopped for this segment.",
                                "Join — Level Error", "StartChanges - ResolveValidLevelId",
                                null, "BBP-NULL-001");
                            continue;
                        }

                        // Created between the outermost connector points, so the new duct covers
                        // the full length of the parts it replaces.
                        Duct newDuct = Duct.Create(doc, defaultMechanicalSystemTypeId, ductType.Id, resolvedLevelId, startPoint, endPoint);

                        if (newDuct != null)
                        {
                            // The resolved group is stamped on the duct, so a later
                            // ReadElementProductGroup call finds it through the parameter path.
                            newDuct.Write(BusbarParameter.GProductGroup, groupName);
                        }
                        
                        // Write the part-source RAL exactly once on the replacement duct.
                        if (newDuct != null)
                        {
                            // RAL values come from the map captured before any deletion, keyed by
                            // this chain.
                            RalParameterService.Write(newDuct, partRalMap[joinInformationBag]);

                            CopyCommentsAndWorkset(firstEl, newDuct);

                            // Apply Dimensions
                            double width = 0;
                            double height = 0;

                            // Dimensions come from the first chain element only: DWidth, else
                            // Width, and DHeight, else Height. A missing height copies the width,
                            // so a width of 0.33 with no height parameter gives a 0.33 by 0.33
                            // section.
                            Parameter wParam = firstEl.Get(BusbarParameter.DWidth) ?? firstEl.Get(BusbarParameter.Width);
                            Parameter hParam = firstEl.Get(BusbarParameter.DHeight) ?? firstEl.Get(BusbarParameter.Height);

                            if (wParam != null && wParam.HasValue)
                            {
                                width = wParam.AsDouble();
                                height = hParam != null && hParam.HasValue ? hParam.AsDouble() : width;
                            }
                            else
                            {
                                // Fallback to bounding box if parameter approach fails
                                BoundingBoxXYZ bbox = firstEl.get_BoundingBox(null);
                                // The bounding-box fallback uses world X and Z extents. Example:
                                // extents X 0.05, Y 0.4 and Z 0.2 give width 0.4, since X is below
                                // 0.1, and height 0.2.
                                if (bbox != null)
                                {
                                    width = Math.Abs(bbox.Max.X - bbox.Min.X);
                                    height = Math.Abs(bbox.Max.Z - bbox.Min.Z);
                                    // If the X width is basically 0 the Y width is used instead
                                    if (width < 0.1) width = Math.Abs(bbox.Max.Y - bbox.Min.Y);
                                }
                            }
                            
                            // Set them if we found reasonable dimensions
                            if (width > 0)
                            {
                                // A zero dimension is never written, so the duct keeps whatever
                                // size it was created with in that direction.
                                newDuct.get_Parameter(CommonParameters.WidthId).Set(width);
                            }
                            if (height > 0)
                            {
                                newDuct.get_Parameter(CommonParameters.HeightId).Set(height);
                            }

                            // Apply Vertical Orientation (Up/Down)
                            if (RevitHelper.IsGoingUp(startPoint, endPoint))
                            {
                                // Only rising segments are rotated; regeneration lets the new
                                // duct's geometry exist before its faces are measured.
                                doc.Regenerate(); // Update newDuct geometry
                                
                                XYZ initialNormal = joinInformationBag.FirstElement.NeutralDirection;
                                XYZ currentNormal = GetLargestFaceDirection(newDuct, initialNormal);

                                if (initialNormal != null && currentNormal != null)
                                {
                                    // The duct is turned about its own axis by the angle between
                                    // the first piece's neutral direction and the duct face
                                    // nearest to it.
                                    double angle = initialNormal.AngleTo(currentNormal);

                                    if (Math.Abs(angle) > 0.001)
                                    {
                                        Line axis = Line.CreateBound(startPoint, endPoint);
                                        ElementTransformUtils.RotateElement(doc, newDuct.Id, axis, angle);
                                        doc.Regenerate(); // Update geometry again
                                        
                                        currentNormal = GetLargestFaceDirection(newDuct, initialNormal);
                                        bool isMatch = initialNormal.IsAlmostEqualTo(currentNormal, 0.01);
                                        
                                        if (!isMatch)
                                        {
                                            // AngleTo carries no sign, so the first turn can go
                                            // the wrong way; turning back by twice the angle ends
                                            // at minus the angle. Example: an angle of 0.5 rad, a
                                            // first turn of +0.5, a mismatch, then −1.0 leaves a
                                            // net −0.5.
                                            ElementTransformUtils.RotateElement(doc, newDuct.Id, axis, -2 * angle);
                                            doc.Regenerate();
                                        }
                                    }
                                }
                            }

                            // Finally delete parts
                            if (joinInformationBag.PartElements != null && joinInformationBag.PartElements.Count > 0)
                            {
                                // Parts are deleted only after the duct exists and has been
                                // configured; an exception earlier in this segment leaves them in
                                // place.
                                var partIds = joinInformationBag.PartElements.Select(x => x.ElementId).ToList();
                                doc.Delete(partIds);
                            }

                            // NewDuct stays null for skipped or failed segments, which the
                            // reconnection and parameter loops check.
                            joinInformationBag.NewDuct = newDuct;
                        }
                    }
                    catch (Exception ex)
                    {
                        // RAL preservation failures have to abort the whole join, so they escape
                        // this per-segment handler.
                        if (ex is RalPreservationException) throw;
                        VELVERENDialog.ShowErrorWithReport(ex, $"Duct Creation Issue (ID: {joinInformationBag.FirstElement.ElementId}): {ex.Message}",
                            "Duct Creation Error", "StartChanges - duct creation loop",
                            null, "BBP-RVT-003");
                    }
                }

                doc.Regenerate();

                try
                {
                    // Deleted parts are pruned, so only the surviving route elements remain as
                    // neighbour candidates.
                    LineElements.RemoveAll(x => !x.IsValidObject);

                    int connectIndex = 0;
                    foreach (var box in listOfDuctInformation)
                    {
                        CursorBadge.Report(77, 90, (double)connectIndex++ / listOfDuctInformation.Count);
                        Element el = box.NewDuct;
                        if (el != null)
                        {
                            var connectors = RevitHelper.GetConnectors(el);
                            foreach (Connector myConn in connectors)
                            {
                                // Each open end of a new duct is joined to the first surviving
                                // element with an open connector at the same origin, compared with
                                // the API's default IsAlmostEqualTo tolerance.
                                if (!myConn.IsConnected)
                                {
                                    // Find adjacent element
                                    foreach (Element neighbor in LineElements)
                                    {
                                        if (!neighbor.IsValidObject || neighbor.Id == el.Id) continue;

                                        var neighborConns = RevitHelper.GetConnectors(neighbor);
                                        bool connected = false;
                                        foreach (Connector neighborConn in neighborConns)
                                        {
                                            if (neighborConn.Origin.IsAlmostEqualTo(myConn.Origin) && !neighborConn.IsConnected)
                                            {
                                                try
                                                {
                                                    // A connection that throws is ignored, and the next
                                                    // neighbour connector is tried.
                                                    neighborConn.ConnectTo(myConn);
                                                    connected = true;
                                                    break;
                                                }
                                                catch { /* ignore */ }
                                            }
                                        }
                                        if (connected) break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "Join Manager Error",
                        "StartChanges - connecting ducts", null, "BBP-RVT-003");
                }

                foreach (var end in listOfDuctInformation)
                {
                    Element el = end.NewDuct;
                    if (el != null)
                    {
                        // Every controlled parameter that received a value during GetInformations
                        // is written onto each new duct.
                        foreach (var parameter in controlledParameters)
                        {
                            if (parameter.Value != null)
                            {
                                RevitHelper.SetParameterValue(el, parameter.Name, parameter.Value);
                            }
                        }
                    }
                }

                doc.Regenerate();
                CursorBadge.Report(94);

                // A commit that does not succeed cancels the whole join.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new RalPreservationException(
                        "Join was not committed. No changes were saved.");
                }
            }
        }

        /// <summary>
        /// Debug helper: for each element it draws a pipe from the origin to the element's
        /// midpoint, shows a dialog while the pipe is visible, then deletes it, so the commit
        /// leaves no pipes behind.
        /// </summary>
        private void Logger(List<Element> elements)
        {
            Transaction transaction = new Transaction(doc, "Log Test");
            transaction.Start();
            foreach (Element element in elements)
            {
                Pipe pipe = RevitHelper.CreatePipe(doc, new XYZ(), RevitHelper.MidPoint(element));
                doc.Regenerate();
                VELVERENDialog.ShowInfo("Log...", "Debug Information");
                doc.Delete(pipe.Id);
            }
            transaction.Commit();
        }

        /// <summary>
        /// Debug helper: for every gathered element it draws temporary pipes from each connector
        /// origin to its electrical and neutral points, shows the point list in a dialog, then
        /// deletes those pipes.
        /// </summary>
        private void LogConnectorInformations()
        {
            // Formats a point with two decimals per coordinate, or the text null when there is no
            // point.
            string PointToString(XYZ point)
            {
                if (point == null) return "null";
                return $"({point.X:F2}, {point.Y:F2}, {point.Z:F2})";
            }

            Transaction transaction = new Transaction(doc, "Log Detailed Connector Info");
            transaction.Start();

            try
            {
                foreach (var info in LineElementInformations)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.AppendLine($"Element ID: {info.ElementId}");
                    sb.AppendLine("--------------------------------------------------");

                    List<ElementId> createdPipes = new List<ElementId>();

                    foreach (var connInfo in info.BusbarConnectorInfos)
                    {
                        sb.AppendLine($"Connector ID: {connInfo.Id}");

                        // Connector'ın baktığı taraftaki başlangıç noktası
                        XYZ connectorOrigin = connInfo.Connector.Origin;

                        // 1. Elektriksel Yön Noktası
                        if (connInfo.ClosestElectricalDirectionPoint != null)
                        {
                            sb.AppendLine("  [Electrical Point]: " + PointToString(connInfo.ClosestElectricalDirectionPoint));

                            Pipe pipe = RevitHelper.CreatePipe(doc, connectorOrigin, connInfo.ClosestElectricalDirectionPoint);
                            if (pipe != null) createdPipes.Add(pipe.Id);
                        }
                        else
                        {
                            sb.AppendLine("  [Electrical Point]: NULL (Bulunamadı)");
                        }

                        // 2. Nötr Yön Noktası
                        if (connInfo.ClosestNeutralDirectionPoint != null)
                        {
                            sb.AppendLine("  [Neutral Point]   : " + PointToString(connInfo.ClosestNeutralDirectionPoint));

                            Pipe pipe = RevitHelper.CreatePipe(doc, connectorOrigin, connInfo.ClosestNeutralDirectionPoint);
                            if (pipe != null) createdPipes.Add(pipe.Id);
                        }
                        else
                        {
                            sb.AppendLine("  [Neutral Point]   : NULL (Bulunamadı)");
                        }

                        sb.AppendLine("-");
                    }

                    // Regeneration and a refresh make the temporary pipes visible while the dialog
                    // is open.
                    doc.Regenerate();
                    uidoc.RefreshActiveView();

                    VELVERENDialog.ShowInfo(sb.ToString(), "Connector Info Details");

                    if (createdPipes.Count > 0)
                        doc.Delete(createdPipes);
                }
            }
            catch (Exception ex)
            {
                // A logging error is reported, and the transaction is still committed afterwards.
                VELVERENDialog.ShowErrorWithReport(ex, "Error while logging: " + ex.Message, "Logging Error",
                    "BusbarJoinManager.LogConnectorInformations", null, "BBP-GEN-000");
            }

            transaction.Commit();
        }

        /// <summary>
        /// Debug helper: marks the starter element with a temporary pipe from the origin to its
        /// midpoint while a dialog is shown, then removes it.
        /// </summary>
        private void LogOfStarterElement()
        {
            Transaction transaction = new Transaction(doc, "Log Of Starter Element");
            transaction.Start();
            Pipe pipe = RevitHelper.CreatePipe(doc, new XYZ(), RevitHelper.MidPoint(StarterElement));
            doc.Regenerate();
            VELVERENDialog.ShowInfo("Starter Element", "Starter Info Details");
            doc.Delete(pipe.Id);
            transaction.Commit();
        }
    }
}
