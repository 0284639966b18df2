/*
 * Picks, matches and links connectors of busbar family instances in a Revit document. A set of
 * connectors already taken is kept here, and MarkConnectorAsUsed adds to it. GetUnusedConnector
 * consults that set whenever a parent connector is given. ConnectInstances joins connectors that
 * sit at the same point on different instances, and FindCurrentConnector tries each connector of
 * an instance by moving the instance against a parent connector until neutral and direction
 * vectors agree. Errors are logged through ErrorLogger, and the caller gets null or its own
 * fallback connector rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.Commands;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services
{
    public class ConnectorManager
    {
        private readonly Document doc;
        /// <summary>
        /// Stored by reference when the caller passes a set, so connectors marked here also appear
        /// in the caller's set and the reverse.
        /// </summary>
        private readonly HashSet<Connector> usedConnectors;

        public ConnectorManager(Document doc, HashSet<Connector> usedConnectors = null)
        {
            this.doc = doc;
            this.usedConnectors = usedConnectors ?? new HashSet<Connector>();
        }

        public HashSet<Connector> UsedConnectors => usedConnectors;

        public void MarkConnectorAsUsed(Connector connector)
        {
            if (connector != null)
                usedConnectors.Add(connector);
        }

        /// <summary>
        /// Has two modes. When no parent connector is given, the first connector in set order whose
        /// Z axis matches the vector of an unflagged face entry is returned, and the used set is
        /// ignored. Otherwise the first connector not in the used set is returned. This method
        /// never marks its result as used. It logs and returns null on an empty set, when nothing
        /// matches, or on an exception.
        /// </summary>
        public Connector GetUnusedConnector(ConnectorSet connectors, List<Data> instanceFaceData, Connector rootElement)
        {
            if (connectors == null || connectors.Size == 0)
            {
                ErrorLogger.LogElementError(ErrorCode.ConnectorMatchingFailed,
                    "No connectors found", null, null, null,
                    "ConnectorSet is null or empty");
                return null;
            }

            try
            {
                if (rootElement == null)
                {
                    if (instanceFaceData == null || instanceFaceData.Count == 0)
                    {
                        ErrorLogger.LogElementError(ErrorCode.ConnectorMatchingFailed,
                            "No face data available for root element", null, null, null,
                            $"InstanceFaceData count: {instanceFaceData?.Count ?? 0}");
                        return null;
                    }

                    foreach (Connector c in connectors)
                    {
                        foreach (Data faceData in instanceFaceData)
                        {
                            // Both vectors are normalised before comparison with a tolerance of
                            // 1e-6, so only the direction counts and not the length.
                            if (!faceData.flag && faceData.vector.Normalize().IsAlmostEqualTo(c.CoordinateSystem.BasisZ.Normalize(), 1e-6))
                            {
                                return c;
                            }
                        }
                    }
                }
                else
                {
                    foreach (Connector c in connectors)
                    {
                        if (!usedConnectors.Contains(c))
                        {
                            return c;
                        }
                    }
                }

                ErrorLogger.LogElementError(ErrorCode.ConnectorMatchingFailed,
                    "No unused connector found", null, null, null,
                    $"Connectors count: {connectors.Size}, UsedConnectors count: {usedConnectors.Count}");
                return null;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(ErrorCode.ConnectorMatchingFailed,
                    "Exception in GetUnusedConnector", null, null, ex,
                    $"Connectors count: {connectors.Size}");
                return null;
            }
        }

        /// <summary>
        /// Linear search by connector Id. It returns null for a null or empty set, when no
        /// connector matches, or after logging an exception.
        /// </summary>
        public Connector FindConnectorById(ConnectorSet connectors, int id)
        {
            if (connectors == null || connectors.Size == 0)
            {
                return null;
            }

            try
            {
                foreach (Connector connector in connectors)
                {
                    if (connector.Id == id)
                    {
                        return connector;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(ErrorCode.ConnectorMatchingFailed,
                    "Exception in FindConnectorById", null, null, ex,
                    $"ID: {id}, Connectors count: {connectors.Size}");
            }
            return null;
        }

        /// <summary>
        /// Returns the first connector of the instance whose Id differs from the given one. It
        /// returns null for null input or a single-connector instance. An instance without an MEP
        /// model throws inside the try, and that is logged and also gives null.
        /// </summary>
        public Connector FindOtherConnector(FamilyInstance instance, Connector currentConnector)
        {
            if (instance == null || currentConnector == null)
            {
                return null;
            }

            try
            {
                foreach (Connector connector in instance.MEPModel.ConnectorManager.Connectors)
                {
                    if (connector.Id != currentConnector.Id)
                    {
                        return connector;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(ErrorCode.ConnectorMatchingFailed,
                    "Exception in FindOtherConnector", null, null, ex,
                    $"Element ID: {instance?.Id.IntegerValue}, Connector ID: {currentConnector?.Id}");
            }
            return null;
        }

        /// <summary>
        /// Compares every instance with every other one, so the work grows with the square of the
        /// count. Each instance makes at most one new connection. The Straight parameter is then
        /// set to 1 and the document regenerated, whether or not a connection was made. An
        /// exception ends the whole pass after logging.
        /// </summary>
        public void ConnectInstances(List<FamilyInstance> familyInstances)
        {
            if (familyInstances == null || familyInstances.Count == 0)
            {
                return;
            }

            try
            {
                foreach (FamilyInstance currentInstance in familyInstances)
                {
                    // Once this flag is set, all three inner loops break, which is what limits
                    // each current instance to one new connection.
                    bool connected = false;
                    List<Connector> currentConnectors = LineProps.ElementConnectors(currentInstance);

                    foreach (FamilyInstance otherInstance in familyInstances)
                    {
                        if (otherInstance != currentInstance)
                        {
                            List<Connector> otherConnectors = LineProps.ElementConnectors(otherInstance);

                            for (int i = 0; i < currentConnectors.Count; i++)
                            {
                                for (int j = 0; j < otherConnectors.Count; j++)
                                {
                                    // Only a distance of exactly 0, or one written in exponent
                                    // form, counts as touching. For example, 3.2E-10 becomes 0 and
                                    // connects, while 0.001 stays and does not.
                                    double distance = ModifyLength(LineProps.Distance(currentConnectors[i].Origin, otherConnectors[j].Origin));
                                    // The IsConnected checks keep a connector from being joined
                                    // twice, including the reverse pair when the other instance
                                    // takes its turn as the current one.
                                    if (distance == 0 && !currentConnectors[i].IsConnected && !otherConnectors[j].IsConnected)
                                    {
                                        currentConnectors[i].ConnectTo(otherConnectors[j]);

                                        connected = true;
                                        break;
                                    }
                                }
                                if (connected) break;
                            }
                            if (connected) break;
                        }
                    }

                    currentInstance.LookupParameter(ParameterNames.Straight)?.Set(1);
                    // Regenerating per instance makes later distance checks read the model with
                    // this instance's changes applied.
                    doc.Regenerate();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(ErrorCode.ConnectorMatchingFailed,
                    "Exception in ConnectInstances", null, null, ex,
                    $"Family instances count: {familyInstances.Count}");
            }
        }

        /// <summary>
        /// Any value whose default text form contains an exponent is mapped to zero. This is what
        /// lets tiny floating residues such as 1E-12 count as an exact match.
        /// </summary>
        private double ModifyLength(double input)
        {
            if (input.ToString().Contains("E"))
            {
                return 0;
            }
            return input;
        }

        /// <summary>
        /// Chooses which connector of the instance should meet the parent connector. If the neutral
        /// and direction vectors from GeometryProcessor already match, nextConnector is kept.
        /// Otherwise each connector is tried in turn: the instance is face-synced through it, then
        /// either corrected for a right angle or rotated 180 degrees, and the first connector after
        /// which the vectors match is returned. The instance stays moved in the document, and if
        /// nothing matches it is left in the last placement tried.
        /// </summary>
        public Connector FindCurrentConnector(FamilyInstance instance, Connector parentConnector, Connector nextConnector)
        {
            if (instance == null || parentConnector == null || nextConnector == null)
            {
                // With any null input the caller's candidate comes back unchanged.
                return nextConnector;
            }

            try
            {
                ConnectorSet connectors = instance.MEPModel.ConnectorManager.Connectors;
                var neutralVectors = GeometryProcessor.GetNeutralAndDirectionVectors(
                    parentConnector.Owner as FamilyInstance, instance);

                XYZ parentNeutralVector = neutralVectors.Item3;
                XYZ parentDirectionVector = neutralVectors.Item4;

                if (VectorsAlmostEqual(parentNeutralVector, parentDirectionVector))
                {
                    return nextConnector;
                }

                // This is true when the angle lies within 5 degrees of 90; 87° passes and 84° does
                // not. It is fixed before the loop, so every connector tried takes the same
                // branch.
                bool isAngleIs90 = Math.Abs(parentNeutralVector.AngleTo(parentDirectionVector) * (180 / Math.PI) - 90) < 5;

                foreach (Connector c in connectors)
                {
                    Transform instanceTransform = instance.GetTransform();
                    TransformHelper transformHelper = new TransformHelper(doc);

                    transformHelper.FaceSync(instance, parentConnector, c);
                    doc.Regenerate();

                    if (isAngleIs90)
                    {
                        transformHelper.CorrectPanelOrientation(instance, parentConnector);
                        doc.Regenerate();
                    }
                    else if (parentConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(c.CoordinateSystem.BasisZ))
                    {
                        // This branch runs only when the right-angle test failed and both
                        // connectors' Z axes point the same way.
                        transformHelper.Rotate180Degrees(instance, c, parentConnector, string.Empty);
                        doc.Regenerate();
                    }

                    // The vectors are recomputed because the instance was just moved.
                    var adjustedNeutralVectors = GeometryProcessor.GetNeutralAndDirectionVectors(
                        parentConnector.Owner as FamilyInstance, instance);

                    XYZ neutralVector = adjustedNeutralVectors.Item3;
                    XYZ directionVector = adjustedNeutralVectors.Item4;

                    if (VectorsAlmostEqual(neutralVector, directionVector))
                    {
                        return c;
                    }

                    doc.Regenerate();
                }

                // As a fallback, picks the connector whose Z axis makes the smallest angle with
                // the parent's Z axis, measured on the instance's current placement. A tie keeps
                // the first connector in set order.
                Connector nearestConnector = null;
                double minAngle = double.MaxValue;

                foreach (Connector c in connectors)
                {
                    double angle = parentConnector.CoordinateSystem.BasisZ.AngleTo(c.CoordinateSystem.BasisZ);
                    if (angle < minAngle)
                    {
                        minAngle = angle;
                        nearestConnector = c;
                    }
                }

                // nearestConnector is null only when the connector set is empty.
                return nearestConnector ?? nextConnector;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(ErrorCode.ConnectorMatchingFailed,
                    "Exception in FindCurrentConnector", null, null, ex,
                    $"Instance ID: {instance?.Id.IntegerValue}, Parent Connector ID: {parentConnector?.Id}");
                return nextConnector;
            }
        }

        /// <summary>
        /// Compares each axis with an absolute tolerance of 0.01. A null vector on either side
        /// counts as unequal.
        /// </summary>
        private bool VectorsAlmostEqual(XYZ v1, XYZ v2, double tolerance = 0.01)
        {
            if (v1 == null || v2 == null) return false;
            return Math.Abs(v1.X - v2.X) < tolerance &&
                   Math.Abs(v1.Y - v2.Y) < tolerance &&
                   Math.Abs(v1.Z - v2.Z) < tolerance;
        }
    }
}
