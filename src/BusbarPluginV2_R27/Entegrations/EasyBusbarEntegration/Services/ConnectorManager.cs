/*
 * Tracks which connectors of busbar family instances are already taken, and chooses, aligns and
 * joins connectors as instances are placed. One HashSet of used connectors is shared with the
 * caller through the constructor or UsedConnectors and grows through MarkConnectorAsUsed.
 * GetUnusedConnector reads that set for every element after the first, while the first element is
 * matched against face normals held in Data objects. FindCurrentConnector and ConnectInstances
 * change the document and regenerate it, so they need an open transaction. Failures are logged
 * through ErrorLogger and end in null or the fallback connector, not in an exception.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Entegrations.Commands.Services;
using System;
using System.Collections.Generic;
using System.Linq;

using BusbarPluginV2_R27.Entegrations.Commands;
using BusbarPluginV2_R27.Entegrations.Commands.Commands;
using BusbarPluginV2_R27.Entegrations.Commands.Models;
using BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.LineCalculator;
using BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.LineCalculator.GeometryCalculators;

namespace BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Services
{
    /// <summary>
    /// Manages connector operations including finding, marking, and connecting connectors in Revit family instances
    /// </summary>
    public class ConnectorManager
    {
        /// <summary>
        /// Reference to the Revit document
        /// </summary>
        private Document doc;

        /// <summary>
        /// Maintains reference to already used connectors to prevent conflicts during busbar operations
        /// </summary>
        private HashSet<Connector> usedConnectors;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectorManager"/> class with specified parameters
        /// </summary>
        /// <param name="doc">The Revit document</param>
        /// <param name="usedConnectors">Optional set of already used connectors</param>
        public ConnectorManager(Document doc, HashSet<Connector> usedConnectors = null)
        {
            // The document is kept for Regenerate calls and for the TransformHelper created in
            // FindCurrentConnector. A set passed in is stored by reference, so connectors marked
            // here are seen by every other holder of that set, and the reverse.
            this.doc = doc;
            // Initialize with empty collection if no used connectors provided
            this.usedConnectors = usedConnectors ?? new HashSet<Connector>();
        }

        /// <summary>
        /// Gets the collection of currently used connectors
        /// </summary>
        public HashSet<Connector> UsedConnectors => usedConnectors;

        /// <summary>
        /// Marks a connector as used to prevent duplicate connections
        /// </summary>
        /// <param name="connector">The connector to mark as used</param>
        public void MarkConnectorAsUsed(Connector connector)
        {
            // A null connector is ignored, and adding one already in the set leaves the set
            // unchanged.
            if (connector != null)
            {
                usedConnectors.Add(connector);
            }
        }

        /// <summary>
        /// Finds a connector to continue from.
        /// Without a root connector, returns the connector whose direction matches an unflagged face normal;
        /// otherwise returns the first connector not marked as used.
        /// </summary>
        /// <param name="connectors">The set of connectors to search</param>
        /// <param name="instanceFaceData">Face data used to match the connector direction when no root connector is given</param>
        /// <param name="rootElement">The root connector, or null for the first element</param>
        /// <returns>The matching connector or null if none is found</returns>
        public Connector GetUnusedConnector(ConnectorSet connectors,
            List<Data> instanceFaceData, Connector rootElement)
        {
            // A null or empty set is logged and returns null before either search runs.
            if (connectors == null || connectors.Size == 0)
            {
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogElementError(
                    BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ConnectorMatchingFailed, 
                    "No connectors found", 
                    null, null, null, 
                    "ConnectorSet is null or empty");
                return null;
            }

            try
            {
                // First element: pick the connector from the face data
                if (rootElement == null)
                {
                    // The first element has no connector to follow, so without face data there is
                    // nothing to match; this is logged and null is returned.
                    if (instanceFaceData == null || instanceFaceData.Count == 0)
                    {
                        int errorCodeValue = (int)BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ConnectorMatchingFailed;
                        string errorMsg = "No face data available for root element";
                        
                        BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogElementError(
                            (BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode)errorCodeValue, 
                            errorMsg, 
                            null, null, null, 
                            $"InstanceFaceData count: {instanceFaceData?.Count ?? 0}");
                        return null;
                    }

                    // Return the connector whose BasisZ matches an unflagged face normal
                    foreach (Connector connector in connectors)
                    {
                        foreach (Data data in instanceFaceData)
                        {
                            // Both vectors are normalized so only direction counts, and they must
                            // agree within 1e-06; entries with flag set are skipped. Connectors
                            // are tried in set order, and for each one the face entries in list
                            // order, so the first connector with any matching unflagged normal
                            // wins. This branch does not consult usedConnectors.
                            if (!data.flag && data.vector.Normalize().IsAlmostEqualTo(connector.CoordinateSystem.BasisZ.Normalize(), 1e-06))
                            {
                                return connector;
                            }
                        }
                    }
                }
                else
                {
                    // Other elements: return the first unused connector
                    foreach (Connector connector in connectors)
                    {
                        // After the first element no geometry is checked: the first connector in
                        // enumeration order that is not in the shared set is returned.
                        if (!usedConnectors.Contains(connector))
                        {
                            return connector;
                        }
                    }
                }

                // Reached when neither branch returned: no face normal matched, or every connector
                // is already used.
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogElementError(
                    BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ConnectorMatchingFailed, 
                    "No unused connector found", 
                    null, null, null, 
                    $"Connectors count: {connectors.Size}, UsedConnectors count: {usedConnectors.Count}");
            }
            catch (Exception ex)
            {
                // Exceptions during enumeration or vector math are logged and fall through to the
                // null return.
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogElementError(
                    BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ConnectorMatchingFailed, 
                    "Exception in GetUnusedConnector", 
                    null, null, ex, 
                    $"Connectors count: {connectors.Size}");
            }

            return null;
        }

        /// <summary>
        /// Finds a connector by its ID in the connector set
        /// </summary>
        /// <param name="connectors">The set of connectors to search</param>
        /// <param name="id">The ID of the connector to find</param>
        /// <returns>The connector with the specified ID or null if not found</returns>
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
                    // A linear scan that returns the first connector whose Id matches, or null
                    // when none does.
                    if (connector.Id == id)
                    {
                        return connector;
                    }
                }
            }
            catch (Exception ex)
            {
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogElementError(
                    BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ConnectorMatchingFailed, 
                    "Exception in FindConnectorById", 
                    null, null, ex, 
                    $"ID: {id}, Connectors count: {connectors.Size}");
            }

            return null;
        }

        /// <summary>
        /// Finds the other connector of a family instance that is different from the current one
        /// </summary>
        /// <param name="instance">The family instance to search</param>
        /// <param name="currentConnector">The current connector to exclude</param>
        /// <returns>The other connector or null if not found</returns>
        public Connector FindOtherConnector(FamilyInstance instance, Connector currentConnector)
        {
            if (instance == null || currentConnector == null)
            {
                return null;
            }

            // Only Ids are compared, so currentConnector need not belong to this instance. With
            // two connectors this gives the other end, with more it gives the first other one in
            // enumeration order, and with only the current one it gives null. An instance whose
            // MEPModel is null throws inside the try and is logged.
            try
            {
                // Loop through all connectors of the instance
                foreach (Connector connector in instance.MEPModel.ConnectorManager.Connectors)
                {
                    // Return the connector that has a different ID than the current one
                    if (connector.Id != currentConnector.Id)
                    {
                        return connector;
                    }
                }
            }
            catch (Exception ex)
            {
                int errorCodeValue = (int)BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ConnectorMatchingFailed;
                string errorMsg = "Exception in FindOtherConnector";
                Exception exRef = ex;
                
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogElementError(
                    (BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode)errorCodeValue, 
                    errorMsg, 
                    null, null, exRef,
                    $"Element ID: {instance?.Id.Value}, Connector ID: {currentConnector?.Id}");
            }
            return null;
        }

        /// <summary>
        /// Connects multiple family instances by aligning their connectors
        /// </summary>
        /// <param name="familyInstances">List of family instances to connect</param>
        public void ConnectInstances(List<FamilyInstance> familyInstances)
        {
            if (familyInstances == null || familyInstances.Count == 0)
                return;

            try
            {
                // Every instance is compared with every other, so the work grows with the square
                // of the count. Each outer pass makes at most one new connection for instance1,
                // because the nested loops exit as soon as one pair is joined. IsConnected is read
                // live, so a pair joined while visiting one instance is skipped when its partner's
                // turn comes.
                foreach (FamilyInstance instance1 in familyInstances)
                {
                    bool connectionMade = false;

                    var connectors1 = LineProps.ElementConnectors(instance1);

                    // Check all other instances for possible connections
                    foreach (FamilyInstance instance2 in familyInstances)
                    {
                        if (instance2 == instance1) continue;

                        var connectors2 = LineProps.ElementConnectors(instance2);

                        // Connect compatible connectors (same distance = 0 and not already connected)
                        for (int i = 0; i < connectors1.Count; i++)
                        {
                            for (int j = 0; j < connectors2.Count; j++)
                            {
                                // Connectors count as touching only when the distance is exactly
                                // zero or ModifyLength maps it to zero. For example, 2.5E-07
                                // becomes 0, while 0.0005 stays 0.0005 and rules the pair out.
                                double distance = ModifyLength(LineProps.Distance(connectors1[i].Origin, connectors2[j].Origin));
                                if (distance == 0)
                                {
                                    // Both ends must still be free, so a connector already joined
                                    // elsewhere is never reconnected.
                                    if (!connectors1[i].IsConnected && !connectors2[j].IsConnected)
                                    {
                                        connectors1[i].ConnectTo(connectors2[j]);
                                        connectionMade = true;
                                        break;
                                    }
                                }
                            }
                            if (connectionMade) break;
                        }
                        if (connectionMade) break;
                    }

                    // Set the Straight parameter to 1 (connected)
                    Autodesk.Revit.DB.Parameter straightParam = instance1.LookupParameter(ParameterNames.Straight);
                    // Straight is set to 1 on every instance visited, whether or not a connection
                    // was made for it; instances without that parameter are left alone.
                    if (straightParam != null)
                    {
                        straightParam.Set(1);
                    }

                    // Regenerating after each instance brings the document up to date before the
                    // next instance's connectors are read.
                    doc.Regenerate();
                }
            }
            catch (Exception ex)
            {
                // An exception stops the rest of the pass, and connections made in earlier
                // iterations are not undone here.
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogElementError(
                    BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ConnectorMatchingFailed, 
                    "Exception in ConnectInstances", 
                    null, null, ex, 
                    $"Family instances count: {familyInstances.Count}");
            }
        }

        /// <summary>
        /// Modifies a length value by returning 0 if it's too small, otherwise returns the input value
        /// </summary>
        /// <param name="input">The number to modify</param>
        /// <returns>0 if number is too small, otherwise returns the input value</returns>
        private double ModifyLength(double input)
        {
            // Decides on the default text of the double. A value printed in exponent form, such as
            // 3.2E-07, returns 0, and one printed without an exponent, such as 0.0125, returns
            // unchanged.
            if (input.ToString().Contains("E"))
            {
                return 0;
            }
            else
                return input;
        }

        /// <summary>
        /// Finds a connector of the instance matching the current orientation and direction.
        /// Uses multiple orientation strategies to find the best matching connector.
        /// </summary>
        /// <param name="instance">The family instance to search for connectors</param>
        /// <param name="parentConnector">The parent connector providing reference orientation</param>
        /// <param name="nextConnector">The next connector in the chain (fallback if no better match found)</param>
        /// <returns>The connector that best matches the current orientation, or nextConnector if no match found</returns>
        public Connector FindCurrentConnector(FamilyInstance instance, Connector parentConnector, Connector nextConnector)
        {
            // If any argument is missing, the fallback is returned and no transform is attempted.
            if (instance == null || parentConnector == null || nextConnector == null)
                return nextConnector;

            try
            {
                var connectors = instance.MEPModel.ConnectorManager.Connectors;

                // Only the second pair of vectors that GeometryProcessor derives from the parent's
                // owner and this instance drives the decisions below; the first pair is not read.
                var (neutralYiOrigin1, transformedVector1, neutralYiOrigin2, transformedVector2) = 
                    GeometryProcessor.GetNeutralAndDirectionVectors(parentConnector.Owner as FamilyInstance, instance);
                
                // Step 1: vectors already aligned, nothing to change
                if (VectorsAlmostEqual(neutralYiOrigin2, transformedVector2, 0.01))
                {
                    return nextConnector;
                }

                // Step 2: a 90° difference needs the panel orientation correction
                bool isPanelRotation = Math.Abs(neutralYiOrigin2.AngleTo(transformedVector2) * 180 / Math.PI - 90) < 5;
                
                // isPanelRotation holds when the angle between the two vectors lies strictly
                // between 85° and 95°. For example, 1.50 rad is about 85.9° and qualifies, while
                // 1.45 rad is about 83.1° and does not.
                Connector bestMatchingConnector = null;

                // Each candidate connector is tried in turn: FaceSync through it, then the panel
                // correction or a 180° turn. These transforms change the instance in the document
                // and are not reverted, so each attempt starts from the pose the previous one
                // left. The first connector after which the vectors agree is chosen.
                foreach (Connector connector in connectors)
                {
                    var instTransform = instance.GetTransform();
                    TransformHelper transformHelper = new TransformHelper(doc);
                    transformHelper.FaceSync(instance, parentConnector, connector);
                    // Regenerating makes the moved geometry and the connector coordinate systems
                    // reflect FaceSync before they are read again.
                    doc.Regenerate();

                    if (isPanelRotation)
                    {
                        // Correct the panel orientation
                        transformHelper.CorrectPanelOrientation(instance, parentConnector);
                        doc.Regenerate();
                    }
                    else if (parentConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(connector.CoordinateSystem.BasisZ))
                    {
                        // Reached only when this is not a panel rotation and the candidate's
                        // BasisZ equals the parent's, so Rotate180Degrees is applied.
                        transformHelper.Rotate180Degrees(instance, connector, parentConnector, "");
                        doc.Regenerate();
                    }
                                
                    // Re-check the alignment after the transform
                    var (transformedNeutralVector1, directedNeutralVector1, transformedNeutralVector2, directedNeutralVector2) = 
                        GeometryProcessor.GetNeutralAndDirectionVectors(parentConnector.Owner as FamilyInstance, instance);
                    
                    // The vectors were recomputed from the document after the transforms, so this
                    // check sees the new pose; agreement within 0.01 per component accepts this
                    // connector.
                    if (VectorsAlmostEqual(transformedNeutralVector2, directedNeutralVector2, 0.01))
                    {
                        bestMatchingConnector = connector;
                        break;
                    }

                    doc.Regenerate();
                }

                // Fallback: Use connector closest to parent's BasisZ vector
                if (bestMatchingConnector == null)
                {
                    // Fallback when no attempt aligned the vectors: pick the connector whose
                    // BasisZ makes the smallest angle with the parent's, read from the pose the
                    // last attempt left. Because the search starts at double.MaxValue, the first
                    // connector always wins the first comparison, so the result stays null only
                    // when there are no connectors.
                    double smallestAngle = double.MaxValue;
                    
                    foreach (Connector connector in connectors)
                    {
                        double angle = parentConnector.CoordinateSystem.BasisZ.AngleTo(
                            connector.CoordinateSystem.BasisZ
                        );
                        
                        if (angle < smallestAngle)
                        {
                            smallestAngle = angle;
                            bestMatchingConnector = connector;
                        }
                    }
                }

                return bestMatchingConnector ?? nextConnector;
            }
            catch (Exception ex)
            {
                // Any exception is logged and the fallback connector returned; transforms applied
                // before the exception stay in the document.
                int errorCodeValue = (int)BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ConnectorMatchingFailed;
                string errorMsg = "Exception in FindCurrentConnector";
                Exception exRef = ex;
                
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogElementError(
                    (BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode)errorCodeValue, 
                    errorMsg, 
                    null, null, exRef,
                    $"Instance ID: {instance?.Id.Value}, Parent Connector ID: {parentConnector?.Id}");
                return nextConnector;
            }
        }

        /// <summary>
        /// Compares two vectors with a tolerance for almost equal comparison.
        /// Uses a tolerance of 0.01 to account for floating-point precision issues.
        /// </summary>
        /// <param name="v1">First vector to compare</param>
        /// <param name="v2">Second vector to compare</param>
        /// <param name="tolerance">Maximum difference per component to still be considered equal (default: 0.01)</param>
        /// <returns>true if vectors are equal within tolerance, false otherwise</returns>
        private bool VectorsAlmostEqual(XYZ v1, XYZ v2, double tolerance = 0.01)
        {
            if (v1 == null || v2 == null) return false;
            
            // Each component must differ by strictly less than the tolerance. At 0.01, (1, 0, 0)
            // and (0.995, 0.004, 0) are equal, while (1, 0, 0) and (0.99, 0, 0) are not, since
            // their X difference is not below 0.01. Null on either side counts as not equal.
            return Math.Abs(v1.X - v2.X) < tolerance &&
                   Math.Abs(v1.Y - v2.Y) < tolerance &&
                   Math.Abs(v1.Z - v2.Z) < tolerance;
        }
    }

    /// <summary>
    /// Helper class for storing vector and flag information
    /// </summary>
    public class Data
    {
        /// <summary>
        /// One face entry: vector is the normal that GetUnusedConnector compares with connector
        /// BasisZ, and flag set to true excludes the entry from that match. GetUnusedConnector does
        /// not read origin.
        /// </summary>
        public Data(XYZ neutralVector, XYZ origin, bool flag)
        {
            vector = neutralVector;
            this.origin = origin;
            this.flag = flag;
        }
        public bool flag { get; set; }
        public XYZ vector { get; set; }
        public XYZ origin { get; set; }
        
    }
}
