/*
 * Places and orients Revit family instances of busbar products from JSON world matrices and
 * connector geometry, inside the Document held by the helper. MatrixToTransform turns a 16-number
 * matrix into a Revit Transform. FirstProductMove and FirstProductRotation then put the first
 * product's connector at that origin and turn its face vectors onto the matrix axes one at a time.
 * RotateInstanceToMatchConnector chains later products to a parent connector through FaceSync,
 * optional half turns and a face-vector realignment. Most steps call doc.Regenerate after changing
 * the instance, so the next read of connector origins and face vectors sees the new geometry.
 * Failures are written through ErrorLogger: MatrixToTransform and CalculateTransform rethrow,
 * while the placement methods log and carry on.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;
using BusbarPluginV2_R19_R20_R21.Helpers;
using Instance = Autodesk.Revit.DB.Instance;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services
{
    public class TransformHelper
    {
        /// <summary>
        /// Document that the moves, rotations and Regenerate calls act on; its Application's
        /// ShortCurveTolerance is the threshold most methods use to skip negligible moves and
        /// turns.
        /// </summary>
        private Document doc;

        public TransformHelper(Document doc)
        {
            this.doc = doc;
        }


        /// <summary>
        /// Builds a Transform from a flat 16-value matrix whose basis vectors come from the groups
        /// 8–10, 4–6 and 0–2, with sign changes. A null or wrong-length list throws
        /// ArgumentException before the try block, so that case is not logged.
        /// </summary>
        public Transform MatrixToTransform(List<double> matrixWorld, ElementJsonDatas elementData)
        {
            if (matrixWorld == null || matrixWorld.Count != 16)
            {
                throw new ArgumentException("Matrix must contain 16 elements.");
            }

            try
            {
                Transform transform = Transform.Identity;

                // Snaps the caller's list in place, so after the call the list holds the rounded
                // values, and the logged matrix text shows them too.
                for (int i = 0; i < matrixWorld.Count; i++)
                {
                    matrixWorld[i] = ToleranceValue(matrixWorld[i]);
                }

                // BasisX is the negated 8–10 group and BasisY is 4–6 as is. BasisZ negates 0–2
                // twice, so it ends up equal to it: for example, values (1, 0, 0) give BasisZ (1,
                // 0, 0).
                transform.BasisX = new XYZ(matrixWorld[8], matrixWorld[9], matrixWorld[10]) * -1;
                transform.BasisY = new XYZ(matrixWorld[4], matrixWorld[5], matrixWorld[6]);
                transform.BasisZ = new XYZ(-matrixWorld[0], -matrixWorld[1], -matrixWorld[2]) * -1;
                // Values 12 to 14 form the translation in centimeters and are converted to feet by
                // EasyBusbarFactors before becoming the origin.
                transform.Origin = EasyBusbarFactors.ConvertCentimetersToFeet(new XYZ(matrixWorld[12], matrixWorld[13], matrixWorld[14]));

                return transform;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Failed to convert matrix to transform",
                    elementData,
                    null,
                    ex,
                    $"Matrix elements: {string.Join(", ", matrixWorld)}");
                // Rethrows after logging, so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Values under 0.001 in magnitude become zero and the rest are rounded to four decimals:
        /// for example, 0.0004 becomes 0, -0.0009 becomes 0 and 0.70712 becomes 0.7071. This keeps
        /// near-zero noise out of the basis vectors.
        /// </summary>
        private double ToleranceValue(double value)
        {
            double tolerance = 0.001;

            if (Math.Abs(value) < tolerance)
            {
                return 0;
            }

            return Math.Round(value, 4);
        }

        /// <summary>
        /// Moves the instance so the connector origin lands on the matrix origin, using the
        /// difference of the two points as the translation. Moves shorter than ShortCurveTolerance
        /// are skipped, though Regenerate still runs. Errors are logged and not rethrown, so
        /// placement continues with the instance where it was.
        /// </summary>
        public void FirstProductMove(FamilyInstance instance, Transform jsonMatrixWorld, Connector firstConnector)
        {
            try
            {
                XYZ translation = jsonMatrixWorld.Origin - firstConnector.Origin;

                if (translation.GetLength() > doc.Application.ShortCurveTolerance)
                {
                    ElementTransformUtils.MoveElement(doc, instance.Id, translation);
                }

                doc.Regenerate();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.ElementMoveFailed,
                    "Failed to move first product",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}, Translation length: {(jsonMatrixWorld.Origin - firstConnector.Origin).GetLength()}");
            }
        }

        /// <summary>
        /// Turns the first product in three passes, each pivoting at the first connector: its
        /// direction face onto the line's BasisY, its neutral face onto BasisX, then the cross
        /// product of the two onto BasisZ. Face vectors are read again from the instance after
        /// every Regenerate because each turn changes them.
        /// </summary>
        public void FirstProductRotation(FamilyInstance instance, Transform lineMatrixWorld, Transform cabinetMatrixWorld, Connector firstConnector, ElementJsonDatas firstProduct, double? rotationAxe, bool control)
        {
            try
            {
                var currentValues = CalculateTransform(GeometryProcessor.ElbowFaceDirectionValues(instance), CalculateDistanceFirstStep(GeometryProcessor.ElbowFaceDirectionValues(instance), firstConnector.Origin), firstConnector);
                XYZ currentDirection = currentValues.Item2;

                RotateElementIfNecessary(instance, lineMatrixWorld.BasisY, currentDirection, firstConnector);
                doc.Regenerate();

                var currentValues1 = CalculateTransform(GeometryProcessor.ElbowFaceDirectionValues(instance), CalculateDistanceFirstStep(GeometryProcessor.ElbowFaceDirectionValues(instance), firstConnector.Origin), firstConnector);
                var currentNeutral = currentValues1.Item1;

                RotateElementIfNecessary(instance, lineMatrixWorld.BasisX, currentNeutral, firstConnector);
                doc.Regenerate();

                var currentValues2 = CalculateTransform(GeometryProcessor.ElbowFaceDirectionValues(instance), CalculateDistanceFirstStep(GeometryProcessor.ElbowFaceDirectionValues(instance), firstConnector.Origin), firstConnector);
                var currentNormal = currentValues2.Item3;

                RotateElementIfNecessary(instance, lineMatrixWorld.BasisZ, currentNormal, firstConnector);
                doc.Regenerate();

                var currentValues3 = CalculateTransform(GeometryProcessor.ElbowFaceDirectionValues(instance), CalculateDistanceFirstStep(GeometryProcessor.ElbowFaceDirectionValues(instance), firstConnector.Origin), firstConnector);


                // If the line's BasisY coincides with the connector's own Z axis after the passes,
                // the product gets a half turn about the connector's X axis. The neutral face is
                // then checked once more against BasisX and realigned if the flip moved it.
                if (lineMatrixWorld.BasisY.IsAlmostEqualTo(firstConnector.CoordinateSystem.BasisZ.Normalize()))
                {
                    Rotate180Degrees(instance, firstConnector, null, firstProduct.MODUL_KODU);
                }
                doc.Regenerate();

                var currentValues4 = CalculateTransform(GeometryProcessor.ElbowFaceDirectionValues(instance), CalculateDistanceFirstStep(GeometryProcessor.ElbowFaceDirectionValues(instance), firstConnector.Origin), firstConnector);
                var currentNeutral1 = currentValues4.Item1;

                if (!lineMatrixWorld.BasisX.IsAlmostEqualTo(currentNeutral1))
                {
                    RotateElementIfNecessary(instance, lineMatrixWorld.BasisX, currentNeutral1, firstConnector);
                    doc.Regenerate();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the module code and not rethrown.
                ErrorLogger.LogElementError(
                    ErrorCode.ElementRotationFailed,
                    "Failed to rotate first product",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}, Module Code: {firstProduct.MODUL_KODU}");
            }
        }

        /// <summary>
        /// Gives a quarter turn (π/2) about a world X-parallel axis through the instance's current
        /// origin; the instance's own orientation does not change the axis.
        /// </summary>
        public void RotateElementForCabinetLine(FamilyInstance instance, Transform cabinetTransform)
        {
            var lastMatrix = instance.GetTransform();
            Line directionLine = Line.CreateBound(lastMatrix.Origin, lastMatrix.Origin + XYZ.BasisX);

            ElementTransformUtils.RotateElement(doc, instance.Id, directionLine, Math.PI / 2);
        }
        /// <summary>
        /// Half turn about a vertical world Z axis through the instance origin, so the origin stays
        /// put and every point keeps its height.
        /// </summary>
        public void RotateElementForCabinetLine180(FamilyInstance instance, Transform cabinetTransform)
        {
            var lastMatrix = instance.GetTransform();
            Line directionLine = Line.CreateBound(lastMatrix.Origin, lastMatrix.Origin + XYZ.BasisZ);

            ElementTransformUtils.RotateElement(doc, instance.Id, directionLine, Math.PI);
        }

        /// <summary>
        /// Compares line and cabinet axes in the order X, Y, Z and turns the instance only for the
        /// first pair that differs. The turn is about the line axis chosen for that pair, through
        /// the instance origin, and any later differences are not corrected in the same call.
        /// </summary>
        public void RotateElementToStandardOrientation(FamilyInstance instance, Transform lineMatrixWorld, Transform cabinetMatrixWorld, ElementJsonDatas elementData)
        {
            try
            {
                Transform instanceTransform = instance.GetTransform();

                XYZ lineBasisX = lineMatrixWorld.BasisX;
                XYZ lineBasisY = lineMatrixWorld.BasisY;
                XYZ lineBasisZ = lineMatrixWorld.BasisZ;
                XYZ cabinetBasisX = cabinetMatrixWorld.BasisX;
                XYZ cabinetBasisY = cabinetMatrixWorld.BasisY;
                XYZ cabinetBasisZ = cabinetMatrixWorld.BasisZ;

                XYZ rotationAxis = XYZ.BasisX;
                double angle = 0;

                // Example: line X (1, 0, 0), cabinet X (0, 1, 0) and line Z (0, 0, 1) give an
                // angle of π/2 on the Z plane, so the instance turns a quarter counterclockwise
                // about Z.
                if (!lineBasisX.IsAlmostEqualTo(cabinetBasisX))
                {
                    rotationAxis = lineBasisZ;
                    // AngleOnPlaneTo gives the counterclockwise angle about the chosen axis in
                    // [0, 2π), so the turn carries the line axis onto the cabinet axis.
                    angle = lineBasisX.AngleOnPlaneTo(cabinetBasisX, rotationAxis);
                }
                else if (!lineBasisY.IsAlmostEqualTo(cabinetBasisY))
                {
                    rotationAxis = lineBasisX;
                    angle = lineBasisY.AngleOnPlaneTo(cabinetBasisY, rotationAxis);
                }
                else if (!lineBasisZ.IsAlmostEqualTo(cabinetBasisZ))
                {
                    rotationAxis = lineBasisY;
                    angle = lineBasisZ.AngleOnPlaneTo(cabinetBasisZ, rotationAxis);
                }

                // When all three pairs match, angle stays 0 and nothing rotates; otherwise the
                // angle must exceed ShortCurveTolerance for the turn to happen.
                if (angle > doc.Application.ShortCurveTolerance)
                {
                    Line directionLine = Line.CreateBound(instanceTransform.Origin, instanceTransform.Origin + rotationAxis);
                    ElementTransformUtils.RotateElement(doc, instance.Id, directionLine, angle);
                    doc.Regenerate();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Failed to rotate element to standard orientation",
                    elementData,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}");
            }
        }

        /// <summary>
        /// Converts degrees to radians (90 becomes π/2) and turns about the connector's Z axis
        /// through its origin. A null rotationAxe makes .Value throw InvalidOperationException.
        /// </summary>
        private void RotationAxe(FamilyInstance instance, Connector firstConnector, double? rotationAxe)
        {
            double radians = rotationAxe.Value * Math.PI / 180;

            Line directionLine = Line.CreateBound(firstConnector.Origin, firstConnector.Origin + firstConnector.CoordinateSystem.BasisZ);
            ElementTransformUtils.RotateElement(doc, instance.Id, directionLine, radians);
        }

        /// <summary>
        /// Pairs the given neutral and direction vectors with their cross product as the third
        /// axis: for example, neutral (1, 0, 0) and direction (0, 1, 0) give (0, 0, 1). The cross
        /// product is not normalized, so its length follows the inputs. Null vectors throw, and the
        /// error is logged and rethrown.
        /// </summary>
        public (XYZ vectorNeutral, XYZ vectorDirection, XYZ cross) CalculateTransform(List<Data> faceDatas, (XYZ item1, XYZ item2) faceList, Connector firstConnector)
        {
            XYZ vectorNormal = XYZ.Zero;
            XYZ vectorNeutral = XYZ.Zero;
            XYZ vectorDirection = XYZ.Zero;
            try
            {
                vectorNeutral = faceList.item1;  // Neutral face
                vectorDirection = faceList.item2; // Direction face

                if (vectorNeutral == null || vectorDirection == null)
                {
                    throw new InvalidOperationException("vectorNeutral or vectorDirection is null!");
                }

                vectorNormal = vectorNeutral.CrossProduct(vectorDirection);
                return (vectorNeutral: vectorNeutral, vectorDirection: vectorDirection, cross: vectorNormal);
            }
            catch (Exception ex)
            {
                string detailedInfo = $"ConnectorID: {firstConnector?.Id}, " +
                                              $"vectorNeutral: {vectorNeutral}, " +
                                              $"vectorDirection: {vectorDirection}";

                ErrorLogger.LogElementError(
                    ErrorCode.FamilyNeutralDirectionParts,
                    "Neutral and direction parts are missing in the product.",
                    null,
                    null,
                    ex,
                    detailedInfo);

                throw;
            }
        }

        /// <summary>
        /// Delegates to GeometryProcessor with the same arguments and returns its neutral and
        /// direction pair.
        /// </summary>
        public (XYZ vectorNeutral, XYZ vectorDirection) CalculateDistanceFirstStep(List<Data> dataList, XYZ connectorOrigin)
        {
            return GeometryProcessor.CalculateDistanceFirstStep(dataList, connectorOrigin);
        }

        /// <summary>
        /// Brings the instance's next connector face to face with the parent connector. First a
        /// turn makes next Z point opposite parent Z, pivoting at the parent origin; then a move
        /// puts the next connector's origin on the parent's.
        /// </summary>
        public void FaceSync(FamilyInstance instance, Connector parentConnector, Connector nextConnector)
        {
            try
            {
                XYZ parentOrigin = parentConnector.Origin;
                XYZ parentBasisZ = parentConnector.CoordinateSystem.BasisZ;
                XYZ nextOrigin = nextConnector.Origin;
                XYZ nextBasisZ = nextConnector.CoordinateSystem.BasisZ;

                // Rotating about parent Z × next Z by the angle between parent Z and the negated
                // next Z carries next Z onto the negated parent Z. For example, parent Z (1, 0, 0)
                // and next Z (0, 1, 0) give an angle of π/2 and an axis of (0, 0, 1), and (0, 1,
                // 0) turned by π/2 becomes (-1, 0, 0).
                double angle = parentBasisZ.AngleTo(nextBasisZ.Negate());
                XYZ rotationAxis = parentBasisZ.CrossProduct(nextBasisZ).Normalize();

                // When the Z axes are parallel the cross product has no length and no turn is
                // made, so connectors pointing the same way are left for the caller's half turn.
                if (!rotationAxis.IsZeroLength() && Math.Abs(angle) > doc.Application.ShortCurveTolerance)
                {
                    Line axisLine = Line.CreateBound(parentOrigin, parentOrigin + rotationAxis);
                    ElementTransformUtils.RotateElement(doc, instance.Id, axisLine, angle);
                }

                doc.Regenerate();

                // The connector origin is read again after Regenerate, so the translation reflects
                // the rotated position.
                XYZ currentOrigin = nextConnector.Origin;
                XYZ translation = parentConnector.Origin - currentOrigin;
                ElementTransformUtils.MoveElement(doc, instance.Id, translation);

                doc.Regenerate();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Failed to sync faces",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}, Parent Connector ID: {parentConnector.Id}, Next Connector ID: {nextConnector.Id}");
            }
        }

        /// <summary>
        /// Turns the instance so instanceFace lines up with parentFace, pivoting at nextConnector's
        /// origin about the axis instanceFace × parentFace. For example, instanceFace (1, 0, 0) and
        /// parentFace (0, 1, 0) give axis (0, 0, 1) and a turn of π/2. Failures at both levels are
        /// logged and swallowed, so the caller continues with whatever orientation resulted.
        /// </summary>
        public void RotateElementIfNecessary(FamilyInstance instance, XYZ parentFace, XYZ instanceFace, Connector nextConnector)
        {
            try
            {
                parentFace = parentFace.Normalize();
                instanceFace = instanceFace.Normalize();

                XYZ rotationAxis = instanceFace.CrossProduct(parentFace).Normalize();
                double rotationAngle = instanceFace.AngleTo(parentFace);

                // For nearly opposite vectors the cross product gives no usable axis, so a half
                // turn about the connector's Z axis is used instead.
                if (Math.Abs(rotationAngle - Math.PI) < doc.Application.ShortCurveTolerance)
                {
                    rotationAxis = nextConnector.CoordinateSystem.BasisZ;
                    rotationAngle = Math.PI;
                }

                // Vectors already aligned within tolerance, or a zero-length axis, end the method
                // without rotating.
                if (rotationAxis.IsZeroLength() || Math.Abs(rotationAngle) <= doc.Application.ShortCurveTolerance)
                {
                    return;
                }

                Line axisLine = Line.CreateBound(nextConnector.Origin, nextConnector.Origin + rotationAxis);

                try
                {
                    ElementTransformUtils.RotateElement(doc, instance.Id, axisLine, rotationAngle);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogElementError(
                        ErrorCode.TransformationFailed,
                        "Failed to rotate element",
                        null,
                        null,
                        ex,
                        $"Element ID: {instance.Id.IntegerValue}, Angle: {rotationAngle}, Rotation Axis: {rotationAxis}");
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Exception in RotateElementIfNecessary",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}");
            }
        }

        /// <summary>
        /// Half turn about the connector's X axis through its origin, which reverses the
        /// connector's Y and Z directions while keeping X.
        /// </summary>
        public void Rotate180Degrees(FamilyInstance instance, Connector connector, Connector parentConnector, string modulKodu)
        {
            try
            {
                XYZ xDirection = connector.CoordinateSystem.BasisX;
                Line directionLine = Line.CreateBound(connector.Origin, connector.Origin + xDirection);
                ElementTransformUtils.RotateElement(doc, instance.Id, directionLine, Math.PI);
                doc.Regenerate();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Failed to rotate 180 degrees",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}, Module Code: {modulKodu}");
            }
        }

        /// <summary>
        /// Pre-multiplies the current orientation by a fixed quaternion by rotating through that
        /// quaternion's axis and angle, pivoting at the connector. Angles of 0.001 rad or less are
        /// skipped.
        /// </summary>
        public void Rotate180DegreesOffsets(FamilyInstance instance, Connector connector, string modulKodu)
        {
            // The axis and angle come from a constant quaternion, so every call turns the instance
            // the same way about an axis through the connector origin.
            try
            {
                Quaternion.QuaternionToAxisAngle(new Quaternion(0, 0, 1, 0), out XYZ rotationAxis, out double rotationAngleValue);
                if (!rotationAxis.IsZeroLength() && Math.Abs(rotationAngleValue) > 0.001)
                {
                    Line axisLine = Line.CreateBound(connector.Origin, connector.Origin + rotationAxis);
                    ElementTransformUtils.RotateElement(doc, instance.Id, axisLine, rotationAngleValue);
                    doc.Regenerate();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Failed to rotate with offsets",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}, Module Code: {modulKodu}");
            }
            // This Regenerate sits after the try/catch, so it also runs when the rotation fails or
            // is skipped.
            doc.Regenerate();
        }

        /// <summary>
        /// Half-turns the instance about the connector's Z axis when the instance's Ref parameter
        /// differs from modulKodu. It returns true only when that rotation call succeeds; a
        /// matching code, a failed rotation or any other exception returns false.
        /// </summary>
        public bool Last180DegreeRotate(FamilyInstance instance, Connector connector, string modulKodu)
        {
            try
            {
                // LookupParameter returns null when the instance has no Ref parameter; the
                // exception that follows is caught below and the method returns false.
                var refCode = instance.LookupParameter(ParameterNames.Ref).AsString();
                XYZ zDirection = connector.CoordinateSystem.BasisZ;

                if (refCode != modulKodu)
                {
                    var rotationAxis = zDirection;
                    double angle = Math.PI;
                    // The angle is fixed at π, so this test only stops a zero-length axis.
                    if (!rotationAxis.IsZeroLength() && Math.Abs(angle) > doc.Application.ShortCurveTolerance)
                    {
                        var axisLine = Line.CreateBound(connector.Origin, connector.Origin + rotationAxis);

                        try
                        {
                            ElementTransformUtils.RotateElement(doc, instance.Id, axisLine, angle);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogElementError(
                                ErrorCode.TransformationFailed,
                                "Failed in Last180DegreeRotate",
                                null,
                                null,
                                ex,
                                $"Element ID: {instance.Id.IntegerValue}, Module Code: {modulKodu}");
                        }
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Exception in Last180DegreeRotate",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}, Module Code: {modulKodu}");
            }
            return false;
        }

        /// <summary>
        /// Turns by −π/2 about the instance's own X axis, anchored at the parent connector's origin
        /// rather than the instance origin, so the instance can shift as well as turn.
        /// </summary>
        public void CorrectPanelOrientation(FamilyInstance instance, Connector parentConnector)
        {
            try
            {
                XYZ xDirection = instance.GetTransform().BasisX;
                Line directionLine = Line.CreateBound(parentConnector.Origin, parentConnector.Origin + xDirection);

                ElementTransformUtils.RotateElement(doc, instance.Id, directionLine, -Math.PI / 2);
                doc.Regenerate();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Failed to correct panel orientation",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}");
            }
        }

        /// <summary>
        /// Attaches a later product to its parent connector in steps: FaceSync, a half turn if the
        /// Z axes still point the same way, a fresh lookup of the matching connector, realignment
        /// of the direction vector onto the neutral one, then a Ref-based half turn that may flip
        /// NeutralInside. Regenerate between steps lets each read see the previous change. On error
        /// the method logs and returns nextConnector as it stood at that point.
        /// </summary>
        public Connector RotateInstanceToMatchConnector(FamilyInstance instance, Connector parentConnector, Connector nextConnector, string modulKodu)
        {
            try
            {
                FaceSync(instance, parentConnector, nextConnector);
                doc.Regenerate();

                // FaceSync leaves parallel Z axes alone, so this half turn about the next
                // connector's X axis reverses its Z to face the parent.
                if (parentConnector.CoordinateSystem.BasisZ.IsAlmostEqualTo(nextConnector.CoordinateSystem.BasisZ))
                {
                    Rotate180Degrees(instance, nextConnector, parentConnector, modulKodu);
                }
                doc.Regenerate();

                var currentVectors = GeometryProcessor.GetNeutralAndDirectionVectors(parentConnector.Owner as FamilyInstance, instance);


                var connectorManager = new ConnectorManager(doc, null);
                // The connector is looked up again after the transforms and replaces nextConnector
                // as the pivot for the later turns and as the return value.
                nextConnector = connectorManager.FindCurrentConnector(instance, parentConnector, nextConnector);
                doc.Regenerate();

                var currentVectors2 = GeometryProcessor.GetNeutralAndDirectionVectors(parentConnector.Owner as FamilyInstance, instance);
                var currentNeutral = currentVectors2.Item1;
                var currentDirection = currentVectors2.Item2;
                // Turns the instance so its direction vector matches the neutral vector; nothing
                // happens when they already agree.
                if (!currentNeutral.IsAlmostEqualTo(currentDirection))
                {
                    RotateElementIfNecessary(instance, currentNeutral, currentDirection, nextConnector);
                }
                doc.Regenerate();

                var currentVectorsCheck = GeometryProcessor.GetNeutralAndDirectionVectors(parentConnector.Owner as FamilyInstance, instance);
                var currentNeutralCheck = currentVectorsCheck.Item1;
                var currentDirectionCheck = currentVectorsCheck.Item2;
                var currentNormalCheck = currentVectorsCheck.Item3;
                var currentCrossCheck = currentVectorsCheck.Item4;
                bool control = false;
                // The Ref check runs only when both pairs agree, and control records whether its
                // half turn happened.
                if (currentNeutralCheck.IsAlmostEqualTo(currentDirectionCheck) && currentNormalCheck.IsAlmostEqualTo(currentCrossCheck))
                {
                    control = Last180DegreeRotate(instance, nextConnector, modulKodu);
                }
                doc.Regenerate();

                var currentVectors3 = GeometryProcessor.GetNeutralAndDirectionVectors(parentConnector.Owner as FamilyInstance, instance);
                var currentNeutral1 = currentVectors3.Item1;
                var currentDirection1 = currentVectors3.Item2;

                // After a Ref half turn that left neutral and direction apart, NeutralInside is
                // toggled: 1 becomes 0 and any other value becomes 1.
                if (control && !currentNeutral1.IsAlmostEqualTo(currentDirection1))
                {
                    var Neutralinside = instance.LookupParameter(ParameterNames.NeutralInside);
                    var neutralValue = Neutralinside.AsInteger().Equals(1) ? 0 : 1;
                    Neutralinside.Set(neutralValue);
                }
                doc.Regenerate();

                return nextConnector;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.TransformationFailed,
                    "Failed to rotate instance to match connector",
                    null,
                    null,
                    ex,
                    $"Element ID: {instance.Id.IntegerValue}, Module Code: {modulKodu}");
                return nextConnector;
            }
        }
    }
}
