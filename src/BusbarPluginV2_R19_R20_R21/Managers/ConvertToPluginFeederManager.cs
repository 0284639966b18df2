/*
 * Replaces picked straight busbar modules in the open Revit model with a plug-in feeder family
 * instance the user chooses. Convert runs every step. It picks and filters elements, resolves the
 * product group and its feeder names from the plugin data store, and asks for one feeder. It then
 * snapshots each module's position, directions, connector points and parameters into
 * ExchangeElementProperties, places the feeders, deletes the originals, rotates each feeder to
 * match and copies the parameters back. Feeders sharing a line id are then reconnected through
 * coincident connectors, and TransitionAngleManager.RemoveTransitions runs for the last placed
 * feeder. The feeder .rfa comes from a per-version, per-group local folder and is downloaded as a
 * zip when it is absent or stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// One-way tool: replace chosen busbar module(s) (curve-based families, &gt; 1 m) with a
    /// "Plug-In Feeder" family chosen by the user based on the active busbar product group.
    /// The module's routing / neutral / electrical orientation is carried over; the replacement
    /// family is downloaded on demand, then kept as a local .rfa until its last-modified date changes.
    /// </summary>
    public class ConvertToPluginFeederManager
    {
        /// <summary>Modules must be longer than 1 m.</summary>
        private const double MinModuleLengthFt = 3.2808398950131235;

        /// <summary>
        /// Family-name patterns treated as "Plug-In Feeder" products.
        /// A product qualifies when its name contains one of these.
        /// </summary>
        private static readonly string[] FeederNamePatterns =
            { "PlugIn Feeder", "Plug-In Feeder", "Plug In Feeder", "Plugin Feeder" };

        /// <summary>
        /// Family-name fragments signalling an element that is NOT a straight curve module we can
        /// mirror with a plug-in feeder: T feeders, vertical / horizontal bends, combineds,
        /// panel / connection pieces. We only want a plain curve (straight) busbar module.
        /// </summary>
        private static readonly string[] NonReplaceableFamilyHints =
            { "Feeder T", "Panel", "Connection", "Elbow", "Vertical ", "Offset", "Horizontal", "Combined" };

        private readonly Document _doc;
        private readonly UIDocument _uidoc;

        /// <summary>
        /// Holds the picked elements and is narrowed in place by FilterReplaceableElements; after
        /// that, every entry is a FamilyInstance that passed the length, family-name and plugin
        /// checks.
        /// </summary>
        private readonly List<Element> _chosenElements = new List<Element>();
        /// <summary>
        /// Holds one snapshot per surviving module, filled by CaptureReferenceParameters; every
        /// later step reads from these because the original element is deleted before alignment.
        /// </summary>
        private readonly List<ExchangeElementProperties> _exchangeElementsProperties = new List<ExchangeElementProperties>();
        /// <summary>
        /// Holds the last feeder created by CreateFeeders; it stays null when no symbol could be
        /// loaded, and then the transition step is skipped.
        /// </summary>
        private Element _newElementSample;
        /// <summary>
        /// Holds the feeder family name returned by the picker, which is copied into each snapshot.
        /// </summary>
        private string _selectedFeederName = string.Empty;

        public ConvertToPluginFeederManager(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
        }

        /// <summary>
        /// Runs the steps in a fixed order and returns false at the first one that yields nothing:
        /// a cancelled pick, no valid module, no group, no feeder names or a dismissed picker. It
        /// creates, deletes and rotates elements, so it must be called while a Revit transaction is
        /// open.
        /// </summary>
        public bool Convert()
        {
            // 1) pick the busbar module(s) to replace
            if (!PickBusbarElements()) return false;
            // Filtering runs before the group lookup because ResolveGroupFromElement falls back to
            // the first surviving module when no group is active.
            FilterReplaceableElements();
            if (_chosenElements.Count == 0)
            {
                VELVERENDialog.ShowInfo(
                    "None of the selected elements are valid busbar modules to replace (must be a busbar plugin family instance longer than 1 m, and not a feeder / elbow / panel / connection / offset / combined module).",
                    "Convert to Plug-In Feeder");
                return false;
            }

            // 2) active product group + its regular (feeder) plugin products → family chooser
            var group = ActiveProductGroupContext.ActiveGroup ?? ResolveGroupFromElement(_chosenElements[0]);
            if (group == null)
            {
                VELVERENDialog.ShowWarning(
                    "Could not determine the active product group. Please select a busbar product group from the ribbon and try again.",
                    "Convert to Plug-In Feeder");
                return false;
            }

            var feederNames = GetPluginFeederNames(group);
            if (feederNames.Count == 0)
            {
                VELVERENDialog.ShowWarning(
                    "No Plug-In Feeder products are registered for product group \"" + group.ProductGroupName + "\".",
                    "Convert to Plug-In Feeder");
                return false;
            }

            _selectedFeederName = VELVERENListPickerDialog.Show(
                feederNames,
                "Select Plug-In Feeder",
                "Choose the Plug-In Feeder family to drop in for product group \"" + group.ProductGroupName + "\".");
            // A null or empty result means the picker was dismissed without a choice.
            if (string.IsNullOrEmpty(_selectedFeederName)) return false;

            // 3) capture reference parameters of each selected module
            CaptureReferenceParameters(group.ProductGroupName);
            if (_exchangeElementsProperties.Count == 0) return false;

            // 4) build feeders, connect, normalise orientation
            CreateFeeders();
            // Connection runs only after every feeder is placed, so new feeders can join each
            // other as well as the neighbouring modules.
            ConnectInstances();

            if (_newElementSample != null)
            {
                var transitionManager = new TransitionAngleManager(_doc, _uidoc, _newElementSample, false);
                transitionManager.RemoveTransitions();
            }

            CursorBadge.Report(100);
            return true;
        }

        /// <summary>
        /// Clears and refills _chosenElements from a multi-pick. Pressing Esc raises
        /// OperationCanceledException, which becomes false instead of propagating.
        /// </summary>
        private bool PickBusbarElements()
        {
            try
            {
                var references = _uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    "Pick the busbar modules to replace with a Plug-In Feeder");

                _chosenElements.Clear();
                // GetElement turns each picked reference into its element; the earlier clear keeps
                // picks from a previous call from remaining.
                _chosenElements.AddRange(references.Select(r => _doc.GetElement(r)));
                return _chosenElements.Count > 0;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps an element only if it passes, in order, the FamilyInstance check, the length
        /// check, the family-name exclusion and RevitHelper.IsValidElement, then swaps the
        /// survivors into the readonly list.
        /// </summary>
        private void FilterReplaceableElements()
        {
            var valid = new List<Element>();
            foreach (var element in _chosenElements)
            {
                if (!(element is FamilyInstance instance)) continue;

                // Must be longer than 1 m.
                var points = RevitHelper.GetConnectorPoints(element);
                if (points.Count < 2) continue;
                // Length is the straight distance between the first and last connector origins, in
                // Revit's internal feet. For example, a 1.5 m module spans about 4.92 ft and
                // passes, while exactly 1 m (3.2808 ft) fails because the comparison is strict.
                var length = Line.CreateBound(points.First(), points.Last()).Length;
                if (length <= MinModuleLengthFt) continue;

                // Exclude feeders / bends / combined / panel / connection pieces.
                var fam = instance.Symbol?.FamilyName ?? string.Empty;
                // Matching is a case-insensitive substring test, so a family named "busbar ELBOW
                // 90" is dropped. "Vertical " carries a trailing space, so it matches only names
                // with a space after that word.
                if (NonReplaceableFamilyHints.Any(h => fam.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0)) continue;

                // Must be a recognised busbar plugin element with our plugin parameters.
                if (!RevitHelper.IsValidElement(element)) continue;

                valid.Add(element);
            }

            _chosenElements.Clear();
            _chosenElements.AddRange(valid);
        }

        /// <summary>
        /// Names of the active plugin products flagged as Plug-In Feeder (by family-name pattern or by their
        /// product categorization) for the given group.
        /// </summary>
        private static List<string> GetPluginFeederNames(BusbarMainProductGroup group)
        {
            // Builds the picker list for one group from the products of that group with status 1,
            // minus tolerance/cover entries. A product qualifies when either its own name or its
            // categorization name contains a feeder pattern. The two sets are merged, blanks are
            // dropped, and the result is deduplicated and sorted case-insensitively, so a name
            // found both ways appears once.
            if (group == null) return new List<string>();

            var products = PluginDataStore.Products
                .Where(p => p.ProductsGroupId == group.Id && p.Status == 1)
                .Where(p => !IsToleranceCoverProduct(p))  // skip tolerance / cover entries
                .ToList();

            var byName = products
                .Where(p => MatchesAnyPattern(p.ProductName))
                .Select(p => p.ProductName)
                .ToList();

            var byCategory = products
                .Where(p => p.ProductCategorizationId.HasValue)
                .Where(p =>
                {
                    // Each product's categorization is found with a linear scan; when none
                    // matches, the name is null and MatchesAnyPattern rejects it.
                    var cat = PluginDataStore.ProductCategorizations
                        .FirstOrDefault(c => c.Id == p.ProductCategorizationId.Value);
                    return MatchesAnyPattern(cat?.Name);
                })
                .Select(p => p.ProductName)
                .ToList();

            return byName.Concat(byCategory)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// True for the tolerance / cover product entries that should
        /// not appear in the plug-in feeder picker.
        /// </summary>
        private static bool IsToleranceCoverProduct(BusbarPluginProduct p)
        {
            // Either flag marks a tolerance/cover entry: any positive AuthorisedFamily, or a split
            // method of exactly 1. A null split method counts as 0 and does not exclude the
            // product.
            if (p.AuthorisedFamily.HasValue && p.AuthorisedFamily.Value > 0) return true;
            return p.UsuableAuthorisedSplitMethod.GetValueOrDefault() == 1;
        }

        private static bool MatchesAnyPattern(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Containment is case-insensitive, so "PLUGIN FEEDER 630A" matches the "Plugin Feeder"
            // pattern.
            return FeederNamePatterns.Any(p => text.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static BusbarMainProductGroup ResolveGroupFromElement(Element element)
        {
            // Reads the group name stored on the element and looks it up by exact, case-sensitive
            // name; the result is null when the parameter is empty or no group matches.
            var groupName = element.Read<string>(BusbarParameter.GProductGroup);
            if (string.IsNullOrEmpty(groupName)) return null;
            return PluginDataStore.MainProductGroups
                .FirstOrDefault(g => g.ProductGroupName == groupName);
        }

        private void CaptureReferenceParameters(string activeGroupName)
        {
            foreach (var element in _chosenElements)
            {
                // The module's own group wins; the active group name is used only when the module
                // carries none.
                var groupName = element.Read<string>(BusbarParameter.GProductGroup);
                if (string.IsNullOrEmpty(groupName)) groupName = activeGroupName;

                // The snapshot is taken before any deletion. The midpoint becomes the feeder's
                // insertion point, and the connector points later define both the target routing
                // direction and the neutral rotation axis. SpecialEditionA is forced to 1 rather
                // than copied. X2 gets no value, so ApplyReferenceParameters leaves it untouched
                // because its parse guard skips null values.
                var exchange = new ExchangeElementProperties
                {
                    refelement = element,
                    refElementLevel = _doc.GetElement(element.LevelId) as Level,
                    refElementLocation = RevitHelper.MidPoint(element),
                    refElementNeutralDirection = RevitHelper.GetNeutralDirection(element),
                    refElementElectricalDirection = GetElectricalDirection(element),
                    refElementConnectorPoints = RevitHelper.GetConnectorPoints(element),
                    connectedElements = RevitHelper.GetConnectedElements(element),
                    productGroupName = groupName,
                    newFeederName = _selectedFeederName,
                    newFeederSymbolName = "Standard",
                    refElementParameters = new List<ParameterStructure>
                    {
                        new ParameterStructure { Name = BusbarParameter.LineId.ApiName(),          StorageType = StorageType.String,  Value = element.Read<string>(BusbarParameter.LineId) },
                        new ParameterStructure { Name = BusbarParameter.ElNominalCurrentCode.ApiName(), StorageType = StorageType.Integer, Value = element.Read<int>(BusbarParameter.ElNominalCurrentCode) },
                        new ParameterStructure { Name = BusbarParameter.ElBusbarMaterial.ApiName(), StorageType = StorageType.Integer,       Value = element.Read<int>(BusbarParameter.ElBusbarMaterial) },
                        new ParameterStructure { Name = BusbarParameter.ElIpRate.ApiName(),         StorageType = StorageType.Integer,       Value = element.Read<int>(BusbarParameter.ElIpRate) },
                        new ParameterStructure { Name = BusbarParameter.ElNominalCurrent.ApiName(), StorageType = StorageType.Double,        Value = element.Read<double>(BusbarParameter.ElNominalCurrent) },
                        new ParameterStructure { Name = BusbarParameter.ElBarCount.ApiName(),      StorageType = StorageType.Double,        Value = element.Read<double>(BusbarParameter.ElBarCount) },
                        new ParameterStructure { Name = BusbarParameter.LineName.ApiName(),        StorageType = StorageType.String,        Value = element.Read<string>(BusbarParameter.LineName) },
                        new ParameterStructure { Name = BusbarParameter.DWidth.ApiName(),          StorageType = StorageType.Double,        Value = element.Read<double>(BusbarParameter.DWidth) },
                        new ParameterStructure { Name = BusbarParameter.DHeight.ApiName(),         StorageType = StorageType.Double,        Value = element.Read<double>(BusbarParameter.DHeight) },
                        new ParameterStructure { Name = BusbarParameter.Position.ApiName(),        StorageType = StorageType.String,        Value = element.Read<string>(BusbarParameter.Position) },
                        new ParameterStructure { Name = BusbarParameter.Straight.ApiName(),        StorageType = StorageType.Integer,       Value = element.Read<int>(BusbarParameter.Straight) },
                        new ParameterStructure { Name = BusbarParameter.SpecialEditionA.ApiName(), StorageType = StorageType.Integer,       Value = 1 },
                        new ParameterStructure { Name = BusbarParameter.ACustom.ApiName(),         StorageType = StorageType.Double,        Value = element.Read<double>(BusbarParameter.ACustom) },
                        new ParameterStructure { Name = "X2",                                       StorageType = StorageType.Double }
                    }
                };

                _exchangeElementsProperties.Add(exchange);
            }
        }

        /// <summary>
        /// For each snapshot, loads the feeder symbol, activates it and places an instance at the
        /// module midpoint on the module's level. It then deletes the module, aligns the feeder and
        /// copies the parameters. When no symbol loads, that snapshot is skipped and its module
        /// stays in the model.
        /// </summary>
        private void CreateFeeders()
        {
            var index = 0;
            foreach (var props in _exchangeElementsProperties)
            {
                // Passes the share of snapshots already started within the 5 to 70 band; with 4
                // snapshots the fractions are 0, 0.25, 0.5 and 0.75.
                CursorBadge.Report(5, 70, (double)index++ / _exchangeElementsProperties.Count);
                var symbol = LoadFeederSymbol(props.newFeederName, props.newFeederSymbolName, props.productGroupName);
                if (symbol == null) continue;

                // Revit needs an active symbol before it can place an instance of it; the
                // regenerate makes the activation take effect.
                if (!symbol.IsActive) symbol.Activate();
                _doc.Regenerate();

                props.familySymbol = symbol;
                var newInstance = _doc.Create.NewFamilyInstance(props.refElementLocation, symbol, props.refElementLevel, StructuralType.NonStructural);
                _newElementSample = newInstance;
                _doc.Regenerate();

                // The module is deleted before alignment, so the align steps work only from the
                // captured points and directions.
                _doc.Delete(props.refelement.Id);
                _doc.Regenerate();

                // Order matters: routing is fixed first, the neutral rotation then turns about the
                // module's own axis without changing routing, and the electrical flip comes last.
                AlignRoutingDirection(newInstance, props);
                AlignNeutralDirection(newInstance, props);
                AlignElectricalDirection(newInstance, props);
                ApplyReferenceParameters(newInstance, props);
            }
        }

        /// <summary>
        /// AngleTo returns an unsigned angle from 0 to π, so the first rotation may turn the wrong
        /// way. If neither end-to-end direction then matches the target, the feeder is rotated by
        /// −2×angle. For example, with the target 30° clockwise, a +30° turn leaves it 60° off, and
        /// −60° then lands on the target.
        /// </summary>
        private void AlignRoutingDirection(FamilyInstance instance, ExchangeElementProperties props)
        {
            var elementDirections = ElementDirections(instance);
            var correctDirection = Line.CreateBound(props.refElementConnectorPoints.First(), props.refElementConnectorPoints.Last()).Direction;
            var axis = BuildVerticalRotationAxis(props);

            var angle = elementDirections.FirstOrDefault().AngleTo(correctDirection);
            ElementTransformUtils.RotateElement(_doc, instance.Id, axis, angle);
            _doc.Regenerate();

            if (ElementDirections(instance).Any(d => d.IsAlmostEqualTo(correctDirection))) return;

            ElementTransformUtils.RotateElement(_doc, instance.Id, axis, -2.0 * angle);
            _doc.Regenerate();
        }

        /// <summary>
        /// Rotates about the line through the captured end connectors, so the routing already set
        /// is kept while the neutral side turns to match. It uses the same unsigned-angle retry as
        /// AlignRoutingDirection.
        /// </summary>
        private void AlignNeutralDirection(FamilyInstance instance, ExchangeElementProperties props)
        {
            var instanceNeutralDirection = RevitHelper.GetNeutralDirection(instance);
            var axis = Line.CreateBound(props.refElementConnectorPoints.First(), props.refElementConnectorPoints.Last());
            var angle = instanceNeutralDirection.AngleTo(props.refElementNeutralDirection);

            ElementTransformUtils.RotateElement(_doc, instance.Id, axis, angle);
            _doc.Regenerate();

            if (RevitHelper.GetNeutralDirection(instance).IsAlmostEqualTo(props.refElementNeutralDirection)) return;

            ElementTransformUtils.RotateElement(_doc, instance.Id, axis, -2.0 * angle);
            _doc.Regenerate();
        }

        /// <summary>
        /// Does nothing when any marker-face normal of the feeder already equals the captured one;
        /// otherwise a half turn about the vertical axis swaps which way the feeder faces.
        /// </summary>
        private void AlignElectricalDirection(FamilyInstance instance, ExchangeElementProperties props)
        {
            if (GetElectricalDirections(instance).Any(d => d.IsAlmostEqualTo(props.refElementElectricalDirection))) return;

            var axis = BuildVerticalRotationAxis(props);
            ElementTransformUtils.RotateElement(_doc, instance.Id, axis, Math.PI);
            _doc.Regenerate();
        }

        /// <summary>
        /// The axis starts at the captured midpoint and is 2 ft long. Its direction is Y when
        /// IsGoingUp reports true for the end points, otherwise Z. Only the direction matters to
        /// the rotation; the length just has to be long enough for Line.CreateBound.
        /// </summary>
        private static Line BuildVerticalRotationAxis(ExchangeElementProperties props)
        {
            var location = props.refElementLocation;
            var direction = RevitHelper.IsGoingUp(props.refElementConnectorPoints.First(), props.refElementConnectorPoints.Last())
                ? new XYZ(0, 2, 0)
                : new XYZ(0, 0, 2);
            return Line.CreateBound(location, location + direction);
        }

        /// <summary>
        /// Writes each captured value onto the feeder by parameter name and skips absent or
        /// read-only parameters. Integers and doubles are re-parsed from their string form, so null
        /// values are skipped, while a null string is written as empty. An exception on one
        /// parameter is swallowed so the rest still apply.
        /// </summary>
        private void ApplyReferenceParameters(FamilyInstance instance, ExchangeElementProperties props)
        {
            foreach (var paramValue in props.refElementParameters)
            {
                try
                {
                    var parameter = instance.LookupParameter(paramValue.Name);
                    if (parameter == null || parameter.IsReadOnly) continue;

                    if (paramValue.StorageType == StorageType.String) parameter.Set(paramValue.Value?.ToString() ?? string.Empty);
                    else if (paramValue.StorageType == StorageType.Integer && paramValue.Value != null && int.TryParse(paramValue.Value.ToString(), out var i)) parameter.Set(i);
                    else if (paramValue.StorageType == StorageType.Double)
                    {
                        // For "A custom" the stored value is ignored and the straight span between
                        // the captured end connectors is written instead, so the feeder takes the
                        // replaced module's length in feet.
                        if (paramValue.Name == "A custom")
                        {
                            var pts = props.refElementConnectorPoints;
                            var length = Line.CreateBound(pts.First(), pts.Last()).Length;
                            parameter.Set(length);
                        }
                        else if (paramValue.Value != null && double.TryParse(paramValue.Value.ToString(), out var d)) parameter.Set(d);
                    }
                }
                catch { /* best-effort, skip parameters that don't exist / aren't writable */ }
            }
            // A single regenerate follows all the writes rather than one per parameter.
            _doc.Regenerate();
        }

        /// <summary>
        /// Collects every distinct, non-empty LineId from the replaced modules. For each id, it
        /// gathers all family instances with that id whose group passes
        /// RevitHelper.IsProductGroupOurs. Each instance then links its first free connector to a
        /// free connector of another instance at the same origin. At most one new connection is
        /// made per instance, because every loop breaks after the first success.
        /// </summary>
        private void ConnectInstances()
        {
            _doc.Regenerate();
            var ids = _exchangeElementsProperties
                .SelectMany(p => p.refElementParameters)
                .Where(p => p.Name == BusbarParameter.LineId.ApiName() && p.Value != null)
                .Select(p => p.Value.ToString())
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct()
                .ToList();

            foreach (var lineId in ids)
            {
                var allInstances = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi =>
                    {
                        var id = fi.Read<string>(BusbarParameter.LineId);
                        var group = fi.Read<string>(BusbarParameter.GProductGroup);
                        return !String.IsNullOrEmpty(id) && id == lineId && RevitHelper.IsProductGroupOurs(group);
                    })
                    .ToList();

                _doc.Regenerate();

                var batchIndexProcess = 0;
                foreach (var model in allInstances)
                {
                    var passed = ids.IndexOf(lineId);
                    // The overall fraction is (finished ids + share of this id done) / id count.
                    // For example, with 2 ids, on the second id and the third of 4 instances, it
                    // is (1 + 2/4) / 2 = 0.75 within the 70 to 95 band.
                    CursorBadge.Report(70, 95, (passed + (double)batchIndexProcess++ / allInstances.Count) / ids.Count);
                    var modelConnectors = RevitHelper.GetConnectors(model);
                    var subBreak = false;

                    foreach (var modelSub in allInstances)
                    {
                        if (model.Id == modelSub.Id) continue;
                        var subConnectors = RevitHelper.GetConnectors(modelSub);

                        foreach (var modConn in modelConnectors)
                        {
                            // Connectors already connected are skipped on both sides, so existing
                            // links are left as they are.
                            if (modConn.IsConnected) continue;
                            foreach (var subConn in subConnectors)
                            {
                                if (subConn.IsConnected) continue;
                                // Two connectors count as coincident when the distance between
                                // their origins sanitizes to 0.
                                if (Sanitize(modConn.Origin.DistanceTo(subConn.Origin)) != 0) continue;
                                try
                                {
                                    // When ConnectTo throws, the remaining partners for this
                                    // connector are abandoned and the loop moves to the model's
                                    // next connector.
                                    modConn.ConnectTo(subConn);
                                    subBreak = true;
                                    break;
                                }
                                catch { break; }
                            }
                            if (subBreak) break;
                        }
                        if (subBreak) break;
                    }
                    _doc.Regenerate();
                }
            }
        }

        /// <summary>
        /// Loads the chosen plug-in feeder family into the project, resolving its .rfa from the
        /// local data folder (downloading when absent/stale).
        /// </summary>
        private FamilySymbol LoadFeederSymbol(string familyName, string symbolName, string productGroupName)
        {
            // Finds a symbol of this family already in the project by exact family name and takes
            // the first type found.
            var existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == familyName);

            // Resolve the on-disk RFA for this product (download if missing/stale).
            var rfaPath = BuildLocalRfaPath(familyName, productGroupName);
            var product = PluginDataStore.Products.FirstOrDefault(
                p => string.Equals(p.ProductName, familyName, StringComparison.OrdinalIgnoreCase));

            // Attempts a download when the file is missing or when FamilyFileResolver.IsStale
            // reports a known product out of date. If the download fails, the project's copy is
            // used first and a stale local file second; only when neither exists is a warning
            // shown and null returned.
            if (!File.Exists(rfaPath) || (product != null && FamilyFileResolver.IsStale(rfaPath, product)))
            {
                if (!TryDownloadFamily(familyName, productGroupName, rfaPath))
                {
                    if (existing != null) return existing; // fall back to whatever is already in the project
                    if (!File.Exists(rfaPath))
                    {
                        VELVERENDialog.ShowWarning(
                            "The Plug-In Feeder family \"" + familyName + "\" could not be downloaded.",
                            "Convert to Plug-In Feeder");
                        return null;
                    }
                }
            }

            // A family already loaded in the project is returned even after a fresh download, so
            // the new file is not loaded over it.
            if (existing != null) return existing;

            try
            {
                // Loads only the named type (the snapshot's "Standard") from the file; any failure
                // yields null and that module is skipped.
                _doc.LoadFamilySymbol(rfaPath, symbolName, out var symbol);
                return symbol;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The path runs through common application data, the Revit add-in folder for the running
        /// Revit version, the plugin folder and the group name, then to Families/&lt;family
        /// name&gt;.rfa. Each Revit version and product group therefore keeps its own copy.
        /// </summary>
        private static string BuildLocalRfaPath(string familyName, string productGroupName)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version,
                "VELVEREN Busbar V2", productGroupName, "Families",
                familyName + ".rfa");
        }

        /// <summary>
        /// Tries the product's own FileUrl first when the product is known and has one. Failing
        /// that, it uses the service URL registered under FAMILY_ZIP_URL with the family name and
        /// ".zip" appended.
        /// </summary>
        private bool TryDownloadFamily(string familyName, string productGroupName, string rfaPath)
        {
            var product = PluginDataStore.Products.FirstOrDefault(
                p => string.Equals(p.ProductName, familyName, StringComparison.OrdinalIgnoreCase));
            if (product != null && !string.IsNullOrWhiteSpace(product.FileUrl))
            {
                if (DownloadAndExtract(product.FileUrl, rfaPath)) return true;
            }

            var fallback = Services.ServiceUrls.Get("FAMILY_ZIP_URL", "https://families.example/busbar/structures/families/all_families/") + familyName + ".zip";
            return DownloadAndExtract(fallback, rfaPath);
        }

        /// <summary>Downloads a family zip, extracts the .rfa into <paramref name="rfaPath"/>, stamps LastWriteTimeUtc.</summary>
        private static bool DownloadAndExtract(string zipUrl, string rfaPath)
        {
            // The temp zip name joins the target file name with 6 hex characters of a new GUID, so
            // separate calls do not share one temp file.
            var tempZip = Path.Combine(Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(rfaPath) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");

            try
            {
                // Creates the family folder first so that extraction can write into it.
                Directory.CreateDirectory(Path.GetDirectoryName(rfaPath));

                // A form POST carrying a key is tried first. A non-success status falls back to a
                // plain GET of the same URL, and a second failure returns false.
                var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("key", "<API_KEY>") });
                var response = _http.PostAsync(zipUrl, content).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                    response = _http.GetAsync(zipUrl).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode) return false;

                // Reads Last-Modified from the response headers before writing, and later stamps
                // it on the extracted file.
                var serverLastModified = response.Content.Headers.LastModified;
                File.WriteAllBytes(tempZip, response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());

                using (var archive = ZipFile.OpenRead(tempZip))
                {
                    var rfaName = Path.GetFileName(rfaPath);
                    // Prefers an entry whose name equals the target file name, ignoring case, and
                    // otherwise takes the first .rfa; an archive with no .rfa returns false.
                    var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals(rfaName, StringComparison.OrdinalIgnoreCase))
                             ?? archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));

                    if (entry != null)
                    {
                        // Overwrites any file already at rfaPath.
                        entry.ExtractToFile(rfaPath, true);
                        FamilyFileResolver.StampLastModified(rfaPath, serverLastModified);
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // Any exception, including a timeout of the 60 s client, is reported as false.
                return false;
            }
            finally
            {
                // Removes the temp file on every path; a failed delete is ignored so it cannot
                // change the result.
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            }
        }

        // ---------------------------------------------------------------- geometry helpers

        private static List<XYZ> ElementDirections(FamilyInstance instance)
        {
            // Returns both end-to-end directions between the first and last connectors, so routing
            // alignment accepts the feeder either way round. With fewer than two connectors,
            // BasisX is the only direction returned.
            var connectors = RevitHelper.GetConnectors(instance);
            if (connectors.Count < 2) return new List<XYZ> { XYZ.BasisX };
            return new List<XYZ>
            {
                Line.CreateBound(connectors.First().Origin, connectors.Last().Origin).Direction,
                Line.CreateBound(connectors.Last().Origin, connectors.First().Origin).Direction
            };
        }

        /// <summary>
        /// Returns the first marker normal, or XYZ.Zero when the element has no marker face.
        /// </summary>
        private static XYZ GetElectricalDirection(Element element)
        {
            var dirs = GetElectricalDirections(element);
            return dirs.Count > 0 ? dirs[0] : XYZ.Zero;
        }

        /// <summary>
        /// Reads geometry with default Options and scans only solids inside GeometryInstance
        /// objects. It collects the normals of planar faces whose area, rounded to 12 decimals,
        /// equals the fixed value below; the list may hold several normals or none.
        /// </summary>
        private static List<XYZ> GetElectricalDirections(Element element)
        {
            var results = new List<XYZ>();
            if (element == null) return results;

            var opts = new Options();
            var geometry = element.get_Geometry(opts);
            if (geometry == null) return results;

            foreach (var obj in geometry)
            {
                if (!(obj is GeometryInstance gi)) continue;
                foreach (var go in gi.GetInstanceGeometry())
                {
                    if (!(go is Solid solid)) continue;
                    foreach (Face face in solid.Faces)
                    {
                        // The electrical marker face is identified by its area.
                        if (Math.Round(face.Area, 12) != Math.Round(1.217206821997e-3, 12)) continue;
                        if (!(face is PlanarFace pf)) continue;
                        results.Add(pf.FaceNormal);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Distances under 0.0001 ft count as zero, as do values whose default string form uses
        /// exponent notation, such as 1E-05.
        /// </summary>
        private static double Sanitize(double input)
        {
            if (input.ToString().Contains("E")) return 0;
            if (Math.Abs(input) < 0.0001) return 0;
            return input;
        }

        /// <summary>
        /// One client with a 60 s timeout is shared by all instances and calls; being static, it is
        /// created once per app domain.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }
}
