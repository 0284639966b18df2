/*
 * Places end closer family instances on the unconnected connectors of a busbar line and can also
 * remove them again. An instance is built from either a starter element, whose connected elements
 * are gathered later, or an explicit element list, plus optional parameters to copy onto each new
 * closer. Create and Delete each open a transaction, fill LineElements if it is empty, and call
 * GetInformations to build one BusbarDirectionInfoBag per element, holding per-connector direction
 * data and the first value found for each controlled parameter. Create then finds a catalog
 * product for the element's product group, loads its "Standard" symbol, places it at each open
 * connector, sets its current direction, moves and rotates it onto the connector, copies the
 * parameters and connects it. EndCloserAligner stores the two connectors that Create joins right
 * after, so that call order must hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.UI;
using System.Text;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Each call to GetInformations appends to LineElementInformations without clearing it, so
    /// calling Create or Delete twice on the same instance processes every element again.
    /// </summary>
    public class EndCloserManager
    {
        private Document doc;
        private UIDocument uidoc;
        private Autodesk.Revit.DB.Element StarterElement;
        /// <summary>
        /// When this list is empty at Create or Delete time, ControlLineElements replaces it with
        /// the elements connected to StarterElement.
        /// </summary>
        List<Autodesk.Revit.DB.Element> LineElements = new List<Autodesk.Revit.DB.Element>();
        List<BusbarDirectionInfoBag> LineElementInformations = new List<BusbarDirectionInfoBag>();
        /// <summary>
        /// A list passed to a constructor is kept by reference, so the Values that GetInformations
        /// fills in are written into the caller's ParameterStructure objects.
        /// </summary>
        List<ParameterStructure> controlledParameters = new List<ParameterStructure>();
        Autodesk.Revit.DB.FamilySymbol endCloserSymbol;
        Autodesk.Revit.DB.FamilyInstance newEndCloser;
        /// <summary>
        /// Set by EndCloserAligner to the busbar connector and the chosen closer connector; Create
        /// reads both right after alignment to join them.
        /// </summary>
        Connector refElementConnector;
        Connector refEndCloserConnector;

        // Lookup descriptions for End Closer / End Feeder Box products
        private const string EndCloserDescription = "End Closer";
        /// <summary>
        /// Both descriptions are matched as case-insensitive substrings of a product's
        /// ProductDescription, not as whole values.
        /// </summary>
        private const string EndFeederBoxDescription = "End Feeder Box";

        /// <summary>
        /// Returns false for a null product or a null description; otherwise true if any given text
        /// occurs anywhere in the description, so "Cu End Closer 400A" matches "End Closer".
        /// </summary>
        private static bool HasDescription(BusbarPluginProduct product, params string[] descriptions)
        {
            if (product?.ProductDescription == null) return false;
            return descriptions.Any(d => product.ProductDescription.IndexOf(d, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// A null catalog is treated as empty. The family name must equal ProductName as a whole
        /// string, ignoring case, and that product must also carry one of the descriptions.
        /// </summary>
        private static bool IsProductWithDescription(string familyName, params string[] descriptions)
        {
            return (PluginDataStore.Products ?? new List<BusbarPluginProduct>()).Any(p =>
                p != null &&
                string.Equals(p.ProductName, familyName, StringComparison.OrdinalIgnoreCase) &&
                HasDescription(p, descriptions));
        }

        /// <summary>
        /// The "End" test is a case-sensitive substring check, so "FeederEnd" passes by name alone
        /// while "endcap" needs the catalog description match to pass.
        /// </summary>
        private static bool IsEndCloserFamily(string familyName)
        {
            return !string.IsNullOrEmpty(familyName) &&
                   (familyName.Contains("End") ||
                    IsProductWithDescription(familyName, EndCloserDescription));
        }

        /// <summary>
        /// Removes hyphens and spaces so that catalog group names and element product groups
        /// written with different spacing compare equal, for example "AB - 12" becomes "AB12"; null
        /// becomes the empty string.
        /// </summary>
        private static string NormalizeGroupName(string name)
        {
            return (name ?? string.Empty).Replace("-", "").Replace(" ", "").Trim();
        }

        /// <summary>
        /// LineElements stays empty here, so ControlLineElements later fills it from the starter.
        /// If parameters is null, the empty list stays in place and GetInformations replaces it
        /// with its default set.
        /// </summary>
        public EndCloserManager(
            Document document,
            UIDocument uIDocument,
            Autodesk.Revit.DB.Element element,
            List<ParameterStructure> parameters = null)
        {
            doc = document;
            uidoc = uIDocument;
            StarterElement = element;

            if (parameters != null)
            {
                controlledParameters = parameters;
            }
        }

        /// <summary>
        /// StarterElement stays null here, and ControlLineElements only falls back to it when the
        /// list is empty, so this list is expected to hold elements.
        /// </summary>
        public EndCloserManager(
            Document document,
            UIDocument uIDocument,
            List<Autodesk.Revit.DB.Element> lineElements,
            List<ParameterStructure> parameters = null)
        {
            doc = document;
            uidoc = uIDocument;
            LineElements = lineElements;

            if (parameters != null)
            {
                controlledParameters = parameters;
            }
        }

        private void ControlLineElements()
        {
            if (LineElements.Count() == 0)
            {
                // The starter itself is excluded, so Delete and Create only act on the elements
                // connected to it and never on the starter.
                LineElements = StarterElement.GetAllConnectedElements(includeStarter: false);
            }
        }

        /// <summary>
        /// Builds one bag per line element. For family instances it gathers identity data, product
        /// group, neutral direction and connector counts, plus electrical and neutral directions
        /// for each connector. It also fills any controlled parameter that still has no value. Any
        /// other element gets only its id and a product group taken from its duct type name.
        /// </summary>
        private void GetInformations()
        {
            // With no parameters supplied, a default set of seven line parameters is used: the
            // line id, the current code, material, IP rate, nominal current, bar count and line
            // name.
            if (controlledParameters == null || controlledParameters.Count == 0)
            {
                controlledParameters = new List<ParameterStructure>()
                {
                    new ParameterStructure()
                    {
                        Name = BusbarParameter.LineId.ApiName(),
                        StorageType = StorageType.String
                    },
                    new ParameterStructure()
                    {
                        Name = BusbarParameter.ElNominalCurrentCode.ApiName(),
                        StorageType = StorageType.Integer
                    },
                    new ParameterStructure()
                    {
                        Name = BusbarParameter.ElBusbarMaterial.ApiName(),
                        StorageType = StorageType.Integer
                    },
                    new ParameterStructure()
                    {
                        Name = BusbarParameter.ElIpRate.ApiName(),
                        StorageType = StorageType.Integer
                    },
                    new ParameterStructure()
                    {
                        Name = BusbarParameter.ElNominalCurrent.ApiName(),
                        StorageType = StorageType.Double
                    },
                    new ParameterStructure()
                    {
                        Name = BusbarParameter.ElBarCount.ApiName(),
                        StorageType = StorageType.Double
                    },
                    new ParameterStructure()
                    {
                        Name = BusbarParameter.LineName.ApiName(),
                        StorageType = StorageType.String
                    },
                };
            }

            foreach (var element in LineElements)
            {
                var connectorsOfElement = element.GetConnectors();
                BusbarDirectionInfoBag bag = null;

                if (element is FamilyInstance)
                {
                    bag = new BusbarDirectionInfoBag()
                    {
                        Element = element,
                        ElementId = element.Id,
                        FamilySymbolName = (element as FamilyInstance).Symbol.FamilyName,
                        Product_Group = element.Read<string>(BusbarParameter.GProductGroup),
                        Ref = element.Read<string>(BusbarParameter.Ref),
                        NeutralDirection = element.GetNeutralDirection(),
                        G_Mark = element.Read<string>(BusbarParameter.GMark),
                        ConnectorCount = element.GetConnectors().Count(),
                        EmptyConnectorCount = element.GetOpenConnectors().Count()
                    };

                    foreach (var connector in connectorsOfElement)
                    {
                        // Electric Current Direction Calculation
                        var electricalBasedDirection = element.GetFaceDirectionByArea(BusbarDirectionAreas.Electrical, null, connector);
                        // The same lookup run with the trailing true flag gives the value kept as
                        // the connector's ...Point field; LogConnectorInformations draws these as
                        // points.
                        var electricalBasedPointAndDirection = element.GetFaceDirectionByArea(BusbarDirectionAreas.Electrical, null, connector, true);

                        // Neutral Current Direction Calculation
                        var neutralBasedDirection = element.GetFaceDirectionByArea(BusbarDirectionAreas.NeutralMain, BusbarDirectionAreas.NeutralBlend, connector);
                        var neutralBasedPointAndDirection = element.GetFaceDirectionByArea(BusbarDirectionAreas.NeutralMain, BusbarDirectionAreas.NeutralBlend, connector, true);
                        var connectorInfo = new BusbarConnectorInfo()
                        {
                            Id = connector.Id,
                            ClosestElectricalDirection = electricalBasedDirection,
                            ClosestElectricalDirectionPoint = electricalBasedPointAndDirection,
                            ClosestNeutralDirection = neutralBasedDirection,
                            ClosestNeutralDirectionPoint = neutralBasedPointAndDirection,
                            Connector = connector
                        };
                        bag.BusbarConnectorInfos.Add(connectorInfo);
                    }

                    // Only parameters whose Value is still null are read, so the first element
                    // giving a value decides it for the whole line, and values supplied by the
                    // caller are never overwritten.
                    foreach (var parameter in controlledParameters)
                    {
                        if (parameter.Value == null)
                        {
                            // An ElementId storage type maps to typeof(ElementId), which falls
                            // through to the warning below; any other unlisted storage type makes
                            // GetTypeByStorageType throw ArgumentException.
                            var type = GetTypeByStorageType(parameter.StorageType);

                            if (type == typeof(double))
                            {
                                parameter.Value = doc.GetParameterValue<double>(element, parameter.Name);
                            }
                            else if (type == typeof(int))
                            {
                                parameter.Value = doc.GetParameterValue<int>(element, parameter.Name);
                            }
                            else if (type == typeof(string))
                            {
                                parameter.Value = doc.GetParameterValue<string>(element, parameter.Name);
                            }
                            else
                            {
                                VELVERENDialog.ShowWarning("Unsupported type.", "Type Error");
                            }
                        }
                    }
                }
                else
                {
                    bag = new BusbarDirectionInfoBag()
                    {
                        Element = element,
                        ElementId = element.Id
                    };

                    // FamilySymbolName stays null for these bags, so
                    // IsBusbarConnectableWithEndCloser and IsEndCloserFamily both return false and
                    // such elements never get a closer and are never deleted.
                    bag.Product_Group = GetDuctTypeName(bag);
                }

                // A bag is added for every element, including those of the non-family branch.
                LineElementInformations.Add(bag);

            }
        }

        // Gerekli kod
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
        // Gerekli kod
        public string GetDuctTypeName(BusbarDirectionInfoBag element)
        {
            if (element.Element is Duct duct)
            {
                // Duct'un tipini al
                ElementId ductTypeId = duct.GetTypeId();
                Autodesk.Revit.DB.Element ductType = doc.GetElement(ductTypeId);

                // Eğer duct tipi varsa, adı al
                if (ductType != null)
                {
                    return ductType.Name; // Duct Type Name
                }
            }
            return "Duct Type Not Found";
        }

        /// <summary>
        /// True when the element has at least one connector that GetOpenConnectors reports as open.
        /// </summary>
        private bool HasBusbarEmptyLeg(Autodesk.Revit.DB.Element element)
        {
            var models = element.GetOpenConnectors().ToList();
            return models.Count() > 0;
        }

        /// <summary>
        /// Excludes elements whose family name contains any of the listed substrings, a
        /// case-sensitive check, or that the catalog describes as an End Closer or End Feeder Box,
        /// so closers are never placed on closers, feeder boxes, panels or transformers.
        /// </summary>
        private bool IsBusbarConnectableWithEndCloser(BusbarDirectionInfoBag element)
        {
            var contains = new string[] { "End", "Closer", "B10", "B11", "Transformer", "Panel" };
            return element.FamilySymbolName != null
                   && !contains.Any(element.FamilySymbolName.Contains)
                   && !IsProductWithDescription(element.FamilySymbolName, EndCloserDescription, EndFeederBoxDescription);
        }

        /// <summary>
        /// Resolves the family name of the closer for an element. It finds the catalog group by
        /// exact name, or else by normalized, case-insensitive name. Within that group it takes an
        /// active product by name, or else an active End Closer by description. It then may swap
        /// that product for a tolerance-cover variant. An empty result is logged and means the leg
        /// stays open.
        /// </summary>
        private string GetEndCloserName(BusbarDirectionInfoBag busbarDirectionInfoBag)
        {
            var group = PluginDataStore.MainProductGroups
                .FirstOrDefault(g => g.ProductGroupName == busbarDirectionInfoBag.Product_Group)
                ?? PluginDataStore.MainProductGroups.FirstOrDefault(g =>
                    !string.IsNullOrEmpty(g.ProductGroupName)
                    && NormalizeGroupName(g.ProductGroupName).Equals(
                        NormalizeGroupName(busbarDirectionInfoBag.Product_Group),
                        StringComparison.OrdinalIgnoreCase));
            if (group == null)
            {
                CrashLog.Write("EndCloser", $"No catalog group for '{busbarDirectionInfoBag.Product_Group}' (element {busbarDirectionInfoBag.ElementId})");
                return string.Empty;
            }

            // First match in catalog order; the name test is case-sensitive and needs either "End"
            // or "Closer" in ProductName.
            var product = PluginDataStore.Products.FirstOrDefault(p => p.ProductsGroupId == group.Id
                                                            && (p.ProductName.Contains("End") ||
                                                                p.ProductName.Contains("Closer"))
                                                            && p.Status == 1);
            // If there is no STATUS=1 End Closer by name, look for an End-Closer-described product
            // of the group whose UsuableAuthorisedSplitMethod is not 1.
            if (product == null)
            {
                // Ordering by Id makes the choice repeatable when several described products
                // qualify: the lowest Id wins.
                product = PluginDataStore.Products
                    .Where(p => p != null && p.ProductsGroupId == group.Id && p.Status == 1
                                && p.UsuableAuthorisedSplitMethod != 1
                                && HasDescription(p, EndCloserDescription))
                    .OrderBy(p => p.Id)
                    .FirstOrDefault();
            }

            // For tolerance cover splits, use the available product (UsuableAuthorisedSplitMethod == 1)
            // whose CustomSplitKxIiiReferenceProductId points to the product found above, if any.
            if (product != null && IsToleranceCoverSplit)
            {
                // Only used when IsToleranceCoverSplit was set before Create; if no linked product
                // exists, the product found above is kept.
                var kxIiiEndCloser = PluginDataStore.Products.FirstOrDefault(p =>
                    p.Status == 1 && p.UsuableAuthorisedSplitMethod == 1 &&
                    p.CustomSplitKxIiiReferenceProductId == product.Id);
                if (kxIiiEndCloser != null)
                {
                    product = kxIiiEndCloser;
                }
            }

            if (product == null)
            {
                CrashLog.Write("EndCloser", $"No End Closer product in group '{group.ProductGroupName}' — leg left open");
            }
            return product?.ProductName ?? string.Empty;
        }

        /// <summary>
        /// Returns S10 when the connector's electrical direction points along its own BasisZ, and
        /// S11 for every other direction, including the opposite one; None only when no connector
        /// info is given.
        /// </summary>
        private EndCloserType DefineEndCloserType(BusbarConnectorInfo connectorInfo)
        {
            var endCloserType = EndCloserType.None;

            if (connectorInfo != null)
            {

                if (connectorInfo.ClosestElectricalDirection.Normalize().IsAlmostEqualTo(connectorInfo.Connector.CoordinateSystem.BasisZ))
                {
                    endCloserType = EndCloserType.S10;
                }
                else
                {
                    endCloserType = EndCloserType.S11;
                }
            }

            return endCloserType;
        }

        private void EndCloserPreperationRegardingType(Autodesk.Revit.DB.Element newEndCloser, EndCloserType endCloserType)
        {
            // S is reset to 0 on every new closer before the direction value is written.
            newEndCloser.Write(BusbarParameter.S, 0);

            // Electric Current Direction
            // 0 = In
            // 1 = Out

            if (endCloserType == EndCloserType.S10)
            {
                newEndCloser.Write(BusbarParameter.ElectricCurrentDirection, 0);
            }
            else if (endCloserType == EndCloserType.S11)
            {
                newEndCloser.Write(BusbarParameter.ElectricCurrentDirection, 1);
            }

            // Regenerating here lets the new parameter values take effect on the geometry before
            // EndCloserAligner reads connector positions.
            doc.Regenerate();
        }

        /// <summary>
        /// Puts the closer onto the busbar connector in four steps. It moves the chosen closer
        /// connector onto the busbar connector's origin. It rotates the closer until its neutral
        /// direction matches the busbar's. It rotates again until the closer connector faces the
        /// busbar connector. It then moves once more, since rotations shift the connector.
        /// </summary>
        private void EndCloserAligner(BusbarConnectorInfo refConnectorInfo, Connector refElmentConnector, FamilyInstance endCloser)
        {
            var refBasisZ = refElmentConnector.CoordinateSystem.BasisZ;
            var refElementConnectorOrigin = refElmentConnector.CoordinateSystem.Origin;
            var refNeutralDirection = refConnectorInfo.ClosestNeutralDirection;

            var endCloserConnectors = endCloser.GetOpenConnectors();
            var endCloserOrigin = endCloser.GetTransform().Origin;

            var endCloserNeutralDirection = endCloser.GetNeutralDirection();

            double max = -1;
            Connector closestConnector = null;
            // For product groups containing "CCR", the connector chosen is the one, among all
            // connectors and not just open ones, that lies farthest from the last neutral
            // direction point of the closer.
            if (refConnectorInfo.Connector.Owner.Read<string>(BusbarParameter.GProductGroup).Contains("CCR"))
            {
                var connectors = endCloser.GetConnectors();
                var neutralDirectionOrigin = endCloser.GetNeutralDirectionsAndPoints().Last(); // 2 direction neutral 1. leg
                var closestNeutralDirection = connectors.OrderByDescending(c => c.Origin.DistanceTo(neutralDirectionOrigin)).FirstOrDefault();

                if (closestNeutralDirection != null)
                    closestConnector = closestNeutralDirection;
            }
            else
            {
                // Find the connector farthest from the end closer origin
                foreach (var endCloserConnector in endCloserConnectors)
                {
                    var distance = endCloserOrigin.DistanceTo(endCloserConnector.Origin);

                    if (distance > max)
                    {
                        max = distance;
                        closestConnector = endCloserConnector;
                    }
                }
            }

            var moveTarget = closestConnector.Origin;

            // Translation that puts the chosen connector onto the busbar connector: a target at
            // (9,0,0) and a busbar connector at (10,0,0) give a move of (1,0,0).
            var vectorToMove = refElementConnectorOrigin - moveTarget;

            ElementTransformUtils.MoveElement(doc, endCloser.Id, vectorToMove);
            doc.Regenerate();

            // The neutral alignment runs before the connector alignment; the connector step then
            // rotates about the connector's own axes, which keeps the neutral match only when that
            // turn leaves the neutral direction unchanged.
            NeutralRotateManager(refNeutralDirection, endCloser);
            ConnectorRotateManager(refBasisZ, closestConnector, endCloser);

            // Move Again because rotation may changed origin
            moveTarget = closestConnector.Origin;
            var vectorToMove2 = refElementConnectorOrigin - moveTarget;
            ElementTransformUtils.MoveElement(doc, endCloser.Id, vectorToMove2);
            doc.Regenerate();
            refElementConnector = refConnectorInfo.Connector;
            refEndCloserConnector = closestConnector;
        }

        /// <summary>
        /// Turns the closer in 1° steps until its connector's BasisZ points opposite to the busbar
        /// connector's direction. It tries the connector's BasisX axis first, then BasisY, then
        /// BasisZ, for up to 360 steps each. Each step regenerates and re-reads the axis, so the
        /// axis follows the element. A dot-product gap of 0.0001 allows about 0.8°, so alignment is
        /// only reached when the needed turn about one axis is close to a whole number of degrees,
        /// for example 90 steps for a right-angle turn about X.
        /// </summary>
        private void ConnectorRotateManager(XYZ refConnectorDirection,
            Connector endCloserConnector, FamilyInstance familyInstance)
        {
            double angle = Math.PI / 180;
            string[] axisOrder = { "BasisX", "BasisY", "BasisZ" };
            for (int i = 0; i < 3; i++)
            {

                // Loop added for several turns
                for (int j = 1; j <= 360; j++)
                {
                    // The dot product of two unit vectors facing each other is -1, so this is the
                    // distance from that ideal; it is checked before every step, so an already
                    // facing connector causes no rotation.
                    double doting = Math.Abs(endCloserConnector.CoordinateSystem.BasisZ.Normalize().DotProduct(refConnectorDirection) - (-1));

                    // Arrangement of end Closer Connector Direction according to Busbar Connector's Direction
                    if (doting < 0.0001)
                    {
                        return;
                    }
                    else
                    {
                        XYZ startPoint;
                        XYZ vector = null;
                        if (i == 0)
                        {
                            vector = endCloserConnector.CoordinateSystem.BasisX;
                        }
                        else if (i == 1)
                        {
                            vector = endCloserConnector.CoordinateSystem.BasisY;
                        }
                        else if (i == 2)
                        {
                            vector = endCloserConnector.CoordinateSystem.BasisZ;
                        }

                        startPoint = endCloserConnector.Origin;
                        Line axis = Line.CreateBound(startPoint, startPoint + vector);
                        ElementTransformUtils.RotateElement(doc, familyInstance.Id, axis, angle);
                        doc.Regenerate();
                    }
                }
            }
        }

        /// <summary>
        /// Turns the closer in 1° steps until its neutral direction is parallel to the reference
        /// neutral direction, so that their dot product is 1. Unlike ConnectorRotateManager, the
        /// three axes are taken once from the starting transform and stay fixed. Each axis line
        /// passes through the instance's current origin, and each axis is tried for up to 360
        /// steps.
        /// </summary>
        private void NeutralRotateManager(XYZ refNeutralDirection, FamilyInstance element)
        {
            refNeutralDirection = refNeutralDirection.Normalize();

            double angle = Math.PI / 180;

            var transform = element.GetTransform();
            XYZ[] vectorsToRotate = { transform.BasisX, transform.BasisY, transform.BasisZ };
            string[] axisOrder = { "BasisX", "BasisY", "BasisZ" };
            for (int i = 0; i < 3; i++)
            {
                XYZ vectorToRotate = vectorsToRotate[i];
                string axisName = axisOrder[i];

                // Loop added for several turns
                for (int j = 1; j <= 360; j++)
                {
                    double doting = Math.Abs(element.GetNeutralDirection().Normalize().DotProduct(refNeutralDirection) -
                                             1);

                    // Arrangement of end Closer Neutral Direction according to Ref Element's Neutral Direction
                    if (doting < 0.0001)
                    {
                        return;
                    }
                    else
                    {
                        XYZ startPoint;
                        XYZ vector = vectorToRotate; // Define the rotation vector

                        startPoint = element.GetTransform().Origin;
                        Line axis = Line.CreateBound(startPoint, startPoint + vector);
                        ElementTransformUtils.RotateElement(doc, element.Id, axis, angle);

                        doc.Regenerate();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole placement in one transaction: gather elements and data, then for each
        /// open connector of each qualifying element place, configure, align, fill in and connect a
        /// closer. A commit that does not succeed raises RalPreservationException.
        /// </summary>
        public void Create()
        {
            using (Transaction transaction = new Transaction(this.doc, "Creation End Closer"))
            {
                transaction.Start();
                doc.Regenerate();
                uidoc.UpdateAllOpenViews();
                ControlLineElements();
                GetInformations();

                foreach (var busbarDirectionInfoBag in LineElementInformations)
                {
                    // Elements without open connectors, or that are themselves closers, feeder
                    // boxes, panels or transformers, are skipped as a whole.
                    if (HasBusbarEmptyLeg(busbarDirectionInfoBag.Element) && IsBusbarConnectableWithEndCloser(busbarDirectionInfoBag))
                    {
                        foreach (var info in busbarDirectionInfoBag.BusbarConnectorInfos)
                        {
                            // IsConnected is read at this point, so a connector joined earlier in
                            // this loop is not given a second closer.
                            if (info.Connector.IsConnected)
                            {
                                continue;
                            }
                            else
                            {
                                // The name is looked up again for every open connector of the same
                                // element, giving the same result each time.
                                var endCloserName = GetEndCloserName(busbarDirectionInfoBag);
                                var type = DefineEndCloserType(info);

                                // Ref element = busbar itself so end cap will be generate accordingly
                                endCloserSymbol = RevitHelper.LoadFamilySymbol(doc, endCloserName, "Standard", busbarDirectionInfoBag.Product_Group);
                                // An empty name was already logged by GetEndCloserName, so only a
                                // named family that failed to load is logged here; either way the
                                // connector is left open.
                                if (endCloserSymbol == null)
                                {
                                    if (!string.IsNullOrEmpty(endCloserName))
                                    {
                                        CrashLog.Write("EndCloser", $"Family '{endCloserName}' (type Standard) not loaded for group '{busbarDirectionInfoBag.Product_Group}' — leg left open");
                                    }
                                    continue;
                                }

                                // Revit requires an active symbol before NewFamilyInstance, and
                                // the regenerate makes the activation take effect.
                                endCloserSymbol.Activate();
                                doc.Regenerate();
                                // Placed at the busbar connector's origin on the busbar's level;
                                // EndCloserAligner then corrects the exact position and
                                // orientation.
                                newEndCloser = doc.Create.NewFamilyInstance(
                                                    info.Connector.Origin,
                                                    endCloserSymbol,
                                                    doc.GetElement(busbarDirectionInfoBag.Element.LevelId),
                                                    StructuralType.NonStructural);
                                // Kept so callers can read the new instances through
                                // CreatedEndClosers once Create returns.
                                createdEndClosers.Add(newEndCloser);
                                doc.Regenerate();

                                // Copy RAL visibility from the busbar to the newly created End Closer
                                Services.RalParameterService.Write(newEndCloser, Services.RalParameterService.Read(busbarDirectionInfoBag.Element));

                                // Direction and S are written before alignment, so the regenerated
                                // geometry reflects them when connectors are picked.
                                EndCloserPreperationRegardingType(newEndCloser, type);

                                EndCloserAligner(info, info.Connector, newEndCloser);

                                // Only parameters that received a value from the line are copied;
                                // SetParameterValue writes them by name onto the new closer.
                                foreach (var parameter in controlledParameters)
                                {
                                    if (parameter.Value != null)
                                    {
                                        RevitHelper.SetParameterValue(newEndCloser, parameter.Name, parameter.Value);
                                    }
                                }

                                doc.Regenerate();

                                try
                                {
                                    // Any failure to connect is ignored, so the closer stays
                                    // placed and aligned but unconnected.
                                    refElementConnector.ConnectTo(refEndCloserConnector);
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                }
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new Services.RalPreservationException("End Closer creation was not committed. No changes were saved.");
                }
            }
        }

        /// <summary>
        /// Deletes every line element whose family name marks it as an end closer, in one
        /// transaction. Elements that are no longer valid are filtered out first. An exception from
        /// the delete is ignored and the transaction is still committed.
        /// </summary>
        public void Delete()
        {
            Transaction transaction = new Transaction(this.doc, "Creation End Closer");
            transaction.Start();

            ControlLineElements();

            GetInformations();

            var endCloserIds = LineElementInformations
                .Where(info => IsEndCloserFamily(info.FamilySymbolName) &&
                               info.Element != null &&
                               info.Element.IsValidObject)
                .Select(info => info.ElementId)
                .ToList();

            try
            {
                if (endCloserIds.Count > 0)
                {
                    doc.Delete(endCloserIds);
                }
            }
            catch
            {

            }
            doc.Regenerate();

            transaction.Commit();

        }

        /// <summary>
        /// Exposes the same list instance that Create appends to, so it keeps growing if Create
        /// runs again.
        /// </summary>
        public IReadOnlyList<FamilyInstance> CreatedEndClosers => createdEndClosers;

        /// <summary>
        /// Must be set before Create to make GetEndCloserName prefer the tolerance-cover variant of
        /// the closer product.
        /// </summary>
        public bool IsToleranceCoverSplit { get; set; }

        private readonly List<FamilyInstance> createdEndClosers = new List<FamilyInstance>();

        // FOR DEBUGGING
        private void Logger(List<Autodesk.Revit.DB.Element> elements)
        {
            Transaction transaction = new Transaction(this.doc, "Log Test");
            transaction.Start();
            foreach (Autodesk.Revit.DB.Element element in elements)
            {
                var refPipe = RevitHelper.CreatePipe(doc, new XYZ(), element.MidPoint());
                doc.Regenerate();
                VELVERENDialog.ShowInfo("Log...", "Debug Information");
                doc.Delete(refPipe.Id);
            }

            transaction.Commit();
        }

        int ReferenceNumberCount = 1;
        int PartNumberCount = 1;
        /// <summary>
        /// Shows, for each bag, the electrical and neutral points stored for every connector.
        /// Temporary pipes run from the connector to those points while the dialog is open and are
        /// deleted afterward. Any exception is shown in an error dialog, and the transaction is
        /// committed anyway.
        /// </summary>
        private void LogConnectorInformations()
        {
            // Formats each coordinate with two decimals, so (1.234, 0, 5) becomes "(1.23, 0.00,
            // 5.00)"; a null point prints "null".
            string PointToString(XYZ point)
            {
                if (point == null) return "null";
                return $"({point.X:F2}, {point.Y:F2}, {point.Z:F2})";
            }
            Transaction transaction = new Transaction(this.doc, "Log Detailed Connector Info");
            transaction.Start();

            try
            {
                foreach (var busbarDirectionInfoBag in LineElementInformations)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine($"Element ID: {busbarDirectionInfoBag.ElementId}");
                    sb.AppendLine("--------------------------------------------------");

                    // GEÇİCİ ÇİZGİLERİ TUTACAĞIMIZ LİSTE
                    List<ElementId> tempLines = new List<ElementId>();

                    foreach (var info in busbarDirectionInfoBag.BusbarConnectorInfos)
                    {
                        sb.AppendLine($"Connector ID: {info.Id}");

                        // Konnektörün kendi merkez noktası (Yolu tanımlamak için gerekli)
                        XYZ connectorOrigin = info.Connector.Origin;

                        // --- Elektriksel Yönü Görselleştir ---
                        if (info.ClosestElectricalDirectionPoint != null)
                        {
                            sb.AppendLine($"  [Electrical Point]: {PointToString(info.ClosestElectricalDirectionPoint)}");

                            // Borunun (Pipe) çizgisini oluştur: Connector -> Electrical Point
                            var pipeElectric = RevitHelper.CreatePipe(doc, connectorOrigin, info.ClosestElectricalDirectionPoint);
                            if (pipeElectric != null) tempLines.Add(pipeElectric.Id);
                        }
                        else
                        {
                            sb.AppendLine($"  [Electrical Point]: NULL (Bulunamadı)");
                        }

                        // --- Nötr Yönü Görselleştir ---
                        if (info.ClosestNeutralDirectionPoint != null)
                        {
                            sb.AppendLine($"  [Neutral Point]   : {PointToString(info.ClosestNeutralDirectionPoint)}");

                            // Borunun (Pipe) çizgisini oluştur: Connector -> Neutral Point
                            var pipeNeutral = RevitHelper.CreatePipe(doc, connectorOrigin, info.ClosestNeutralDirectionPoint);
                            if (pipeNeutral != null) tempLines.Add(pipeNeutral.Id);
                        }
                        else
                        {
                            sb.AppendLine($"  [Neutral Point]   : NULL (Bulunamadı)");
                        }
                        sb.AppendLine($"-");
                    }

                    // Ekranın güncellenmesi (Çizgilerin anında görünmesi için)
                    doc.Regenerate();
                    uidoc.RefreshActiveView();

                    // Kullanıcıya göster
                    VELVERENDialog.ShowInfo(sb.ToString(), "Connector Info Details");

                    // --- TEMİZLİK ---
                    if (tempLines.Count > 0)
                    {
                        doc.Delete(tempLines);
                    }
                }
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, $"Error while logging: {ex.Message}", "Logging Error");
            }

            transaction.Commit();
        }

        /// <summary>
        /// Needs StarterElement, so it only works on instances built with the starter-element
        /// constructor; the temporary pipe from the origin to the starter's midpoint is removed
        /// before commit.
        /// </summary>
        private void LogOfStarterElement()
        {
            Transaction transaction = new Transaction(this.doc, "Log Of Starter Element");
            transaction.Start();
            var refPipe = RevitHelper.CreatePipe(doc, new XYZ(), StarterElement.MidPoint());
            doc.Regenerate();

            VELVERENDialog.ShowInfo($"Starter Element", "Starter Info Details");

            doc.Delete(refPipe.Id);
            transaction.Commit();
        }
    }

}
