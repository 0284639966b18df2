/*
 * Reads one duct element into a RectangularDuctInformation: its name, its id, the origins of its
 * first two connectors as start and end, the unit direction between them, its reference level, its
 * section size and two section orientations. The neutral orientation comes from the first directly
 * connected family instance, taken by ascending id, whose end connector touches one of the duct's
 * end connectors and whose neutral face is perpendicular to the duct. If no neighbour qualifies,
 * it comes from the Y basis of a duct end connector. GetInformationOfDuct drives every step and
 * must set Direction before the orientation search, which tests against it.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public class RectangularDuctInformationCollector
    {
        private Document doc;
        private Element systemDuct;
        private string systemDuctName;
        /// <summary>
        /// Filled by GetConnectorsOfDuct. GetInformationOfDuct reads its first two entries, so the
        /// duct must expose at least two connectors.
        /// </summary>
        private List<Connector> connectors;

        public RectangularDuctInformationCollector(Document doc, Element systemDuct)
        {
            this.doc = doc;
            this.systemDuct = systemDuct;
        }

        public RectangularDuctInformation GetInformationOfDuct()
        {
            GetNameOfSystemDuct();
            GetConnectorsOfDuct();

            RectangularDuctInformation ductInformation = new RectangularDuctInformation();

            // The default empty string stays when the element has no name. STDFeederGenerator
            // later matches this name against product group names.
            if (!string.IsNullOrEmpty(systemDuctName))
            {
                ductInformation.Name = systemDuctName;
            }
                    
            ductInformation.Id = systemDuct.Id;
            ductInformation.StartPoint = connectors[0].Origin;
            ductInformation.EndPoint = connectors[1].Origin;
            // The vector runs from start to end and is normalized. FindClosestDirections and the
            // feeder placement both rely on it being set first.
            ductInformation.Direction = DirectionOfDuct(ductInformation.StartPoint, ductInformation.EndPoint);
            ductInformation.Level = GetRefElementsLevel();

            // This call may throw InvalidOperationException, in which case the caller gets no
            // information object.
            FindClosestDirections(ductInformation);
            GetDimensionProperties(ductInformation);

            return ductInformation;
        }

        private void GetDimensionProperties(RectangularDuctInformation ductInformation)
        {

            // Both values are later copied unchanged onto the DHeight and DWidth parameters of
            // every generated feeder.
            ductInformation.Height = RevitHelper.GetParameterValue<double>(doc, systemDuct, CommonParameters.Height);
            ductInformation.Width = RevitHelper.GetParameterValue<double>(doc, systemDuct, CommonParameters.Width);
        

        }

        private void GetNameOfSystemDuct()
        {
            systemDuctName = systemDuct.Name;
        }

        private void GetConnectorsOfDuct()
        {
            connectors = RevitHelper.GetConnectors(systemDuct);
        }
        private XYZ DirectionOfDuct(XYZ startPoint, XYZ endPoint)
        {
            return (endPoint - startPoint).Normalize();
        }
        private void FindClosestDirections(RectangularDuctInformation ductInformation)
        {
            // Only End-type connectors are kept, sorted by id, so the duct's ends are visited in a
            // fixed order and the first acceptable one wins.
            List<Connector> ductConnectors = RevitHelper.GetConnectors(systemDuct)
                .Where(c => c.ConnectorType == ConnectorType.End)
                .OrderBy(c => c.Id)
                .ToList();

            // Duplicate neighbours are removed by id and the rest sorted by id, so the chosen
            // neighbour is always the lowest-id instance that passes.
            foreach (FamilyInstance element in RevitHelper.GetDirectlyConnectedElements(systemDuct, true)
                .OfType<FamilyInstance>()
                .GroupBy(e => e.Id)
                .Select(g => g.First())
                .OrderBy(e => e.Id.IntegerValue))
            {
                List<Connector> connectorsElement = RevitHelper.GetConnectors(element)
                    .Where(c => c.ConnectorType == ConnectorType.End)
                    .ToList();

                foreach (Connector connectionConnector in ductConnectors)
                {
                    // A neighbour is asked for its face direction only when it is joined to this
                    // particular duct end. That connector is passed along so the helper can pick
                    // the face at that end.
                    if (connectorsElement.Any(c => connectionConnector.IsConnectedTo(c)))
                    {
                        XYZ neutralDirection = RevitHelper.GetFaceDirectionByArea(
                            element,
                            BusbarDirectionAreas.NeutralMain,
                            BusbarDirectionAreas.NeutralBlend,
                            connectionConnector,
                            false);

                        // A neutral face that is parallel or oblique to the duct cannot define the
                        // cross-section, so that neighbour is skipped and the search goes on.
                        if (ValidNeutral(neutralDirection, ductInformation.Direction))
                        {
                            ductInformation.closestNeutralDirection = neutralDirection.Normalize();
                            XYZ electricalDirection = RevitHelper.GetFaceDirectionByArea(
                                element,
                                BusbarDirectionAreas.Electrical,
                                null,
                                connectionConnector,
                                false);
                            // When the neighbour has no usable electrical face, the duct direction
                            // is stored instead.
                            ductInformation.closestElectricalDirection = ValidVector(electricalDirection) ? electricalDirection.Normalize() : ductInformation.Direction;
                            return;
                        }
                    }
                }
            }

            // Fallback used when no connected neighbour yields a perpendicular neutral face,
            // including a duct with no neighbours at all.
            foreach (Connector connector in ductConnectors)
            {
                XYZ neutralDirection = connector.CoordinateSystem.BasisY;
                if (ValidNeutral(neutralDirection, ductInformation.Direction))
                {
                    ductInformation.closestNeutralDirection = neutralDirection.Normalize();
                    ductInformation.closestElectricalDirection = ductInformation.Direction;
                    return;
                }
            }

            // Reached only when neither the neighbours nor the duct's own end connectors give a
            // perpendicular direction.
            throw new InvalidOperationException(
                $"Cannot determine a valid section orientation for duct {systemDuct.Id}. Split was stopped before deleting source ducts.");
        }

        private static bool ValidVector(XYZ value)
        {
            // Rejects null, any NaN or infinite component, and any vector whose length is at most
            // 1e-9, since such a vector cannot be normalized.
            return value != null
                && !double.IsNaN(value.X)
                && !double.IsInfinity(value.X)
                && !double.IsNaN(value.Y)
                && !double.IsInfinity(value.Y)
                && !double.IsNaN(value.Z)
                && !double.IsInfinity(value.Z)
                && value.GetLength() > 1e-9;
        }

        private static bool ValidNeutral(XYZ value, XYZ direction)
        {
            // Both vectors are unit vectors here, so only directions within about a millionth of a
            // radian of 90 degrees to the duct pass. For example, (0,0,1) against a duct along
            // (1,0,0) gives a dot product of 0 and passes.
            return ValidVector(value)
                && ValidVector(direction)
                && Math.Abs(value.Normalize().DotProduct(direction.Normalize())) < 1e-6;
        }

        private Autodesk.Revit.DB.Level GetRefElementsLevel()
        {
            // no default, so that the plugin can use the provided level even if
            // there is no or a wrong provided level
            Autodesk.Revit.DB.Level level = null;

            try
            {
                // The RefLevel parameter is read as display text and compared by exact,
                // case-sensitive name with every level in the document. The first level that
                // matches is used.
                string levelName = systemDuct.LookupParameter(CommonParameters.RefLevel).AsValueString();
                List<Autodesk.Revit.DB.Level> allLevels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .ToList();

                if(!string.IsNullOrEmpty(levelName) )
                {
                    foreach (var current in allLevels)
                    {
                        if (current.Name.Equals(levelName))
                        {
                            level = current;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // A missing parameter or any other failure lands here and yields null instead of
                // an exception.
                level = null;
            }
                

            return level;
        }

    }
}
