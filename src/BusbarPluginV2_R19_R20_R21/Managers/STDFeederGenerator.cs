/*
 * Splits a duct's straight run into feeder segments no longer than the product group's maximum
 * length and places one family instance at the midpoint of each segment. Each instance is turned
 * so its connector axis follows the duct and its neutral face matches the duct's stored neutral
 * direction, then length, size and caller-supplied parameters are written onto it. Generate must
 * run first: it reads the lengths and appends each new instance to the list the caller passed in.
 * ConnectInstances then walks that list and joins coincident free connectors. Product lengths are
 * millimetres, divided by 304.8 into feet, Revit's internal unit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public class STDFeederGenerator
    {
        private Document doc;
        private FamilySymbol familySymbol;
        private FamilyInstance familyInstance;
        private RectangularDuctInformation rectangularDuctInformation;
        private List<ParameterStructure> parameterStructures = new List<ParameterStructure>();
        /// <summary>
        /// This list is shared with the caller: created feeders are appended to the same list
        /// object. ConnectInstances pairs every entry in it, including any the caller put there
        /// beforehand.
        /// </summary>
        private List<FamilyInstance> familyInstances = new List<FamilyInstance>();
        /// <summary>
        /// Stored in feet. Both stay 0 when no product group matches the duct name and no custom
        /// maximum is given, and CreateSTDFeeders then places nothing.
        /// </summary>
        private double feederMinLength;
        private double feederMaxLength;
        private int feederMinLengthAsInt;
        private int feederMaxLengthAsInt;
        /// <summary>
        /// Given in millimetres. A positive value replaces the product group maximum and marks
        /// every generated feeder as a non-standard length.
        /// </summary>
        private readonly double? customMaxLengthMm;
        private readonly string sourceRalValue;
        /// <summary>
        /// Optional callback that receives fractions from 0 to 1. The fraction starts again from 0
        /// in each of the two phases.
        /// </summary>
        public Action<double> Progress { get; set; }

        public STDFeederGenerator(
            Document document,
            FamilySymbol familySymbol,
            RectangularDuctInformation rectangularDuctInformation,
            List<ParameterStructure> parameterStructures,
            List<FamilyInstance> familyInstances,
            double? customMaxLengthMm = null,
            string sourceRalValue = null)
        {
            this.doc = document;
            this.familySymbol = familySymbol;
            this.rectangularDuctInformation = rectangularDuctInformation;
            this.parameterStructures = parameterStructures;
            this.familyInstances = familyInstances;
            this.customMaxLengthMm = customMaxLengthMm;
            this.sourceRalValue = sourceRalValue;
        }

        /// <summary>
        /// Lengths must be read before splitting. Call ConnectInstances only after this, once the
        /// new feeders are in the list.
        /// </summary>
        public void Generate()
        {
            GetFeederProperties();
            CreateSTDFeeders();
        }

        public void ConnectInstances()
        {
            var breakLoop = false;
            int iteration = 0;
            // Each instance makes at most one new connection per call. It takes the first pair of
            // free connectors on another instance whose origins coincide, and then all inner loops
            // stop.
            foreach (FamilyInstance element in familyInstances)
            {
                // Progress is reported before the element is processed, so the last value reported
                // is (n-1)/n.
                Progress?.Invoke(iteration++ / (double)familyInstances.Count);
                breakLoop = false;

                List<Connector> connectorsToCheckSource = RevitHelper.GetConnectors(element);

                foreach (FamilyInstance instance in familyInstances)
                {
                    if (instance != element)
                    {
                        List<Connector> connectorsToCheckTarget = RevitHelper.GetConnectors(instance);

                        for (int sourceIterator = 0; sourceIterator < connectorsToCheckSource.Count(); sourceIterator++)
                        {
                            for (int targetIterator = 0; targetIterator < connectorsToCheckTarget.Count(); targetIterator++)
                            {
                                // ModifyLength turns a tiny distance whose text form needs an
                                // exponent into exactly 0, so near-coincident connectors count as
                                // touching. For example, 3e-10 becomes 0, while 0.001 stays and is
                                // not matched.
                                var value = ModifyLength(RevitHelper.GetDistance(connectorsToCheckSource[sourceIterator].Origin, connectorsToCheckTarget[targetIterator].Origin));

                                // Both connectors must be free, so a connector that is already
                                // joined is never rewired.
                                if (value.Equals(0) && !connectorsToCheckSource[sourceIterator].IsConnected && !connectorsToCheckTarget[targetIterator].IsConnected)
                                {
                                    connectorsToCheckSource[sourceIterator].ConnectTo(connectorsToCheckTarget[targetIterator]);
                                    breakLoop = true;
                                    break;
                                }
                            }
                            if (breakLoop) break;
                        }
                        if (breakLoop) break;
                    }
                }

                // Straight is set to 1 only when some parameter with that API name already shows a
                // non-empty value.
                if (element.GetParameters(BusbarParameterExtensions.ApiName(BusbarParameter.Straight)).Any(param => !string.IsNullOrEmpty(param.AsValueString())))
                {
                    element.Get(BusbarParameter.Straight).Set(1);
                }


                doc.Regenerate();
            }
        }
        private void GetFeederProperties()
        {
            // The duct's element name selects the product group. With no match, the lengths keep
            // their previous values, which are 0 on a new generator.
            var selectedCurrentSchiene = PluginDataStore.MainProductGroups.FirstOrDefault(g => g.ProductGroupName == rectangularDuctInformation.Name);

            if (selectedCurrentSchiene != null)
            {
                // MinLength and MaxLength are parsed from millimetre text. For example, "3000"
                // becomes 3000 / 304.8, about 9.84 feet.
                feederMinLength = double.Parse(selectedCurrentSchiene.MinLength) / 304.8;
                feederMaxLength = double.Parse(selectedCurrentSchiene.MaxLength) / 304.8;
                feederMinLengthAsInt = int.Parse(selectedCurrentSchiene.MinLength);
                feederMaxLengthAsInt = int.Parse(selectedCurrentSchiene.MaxLength);
            }

            // Only the maximum is overridden; the minimum still comes from the product group. With
            // no match the minimum is 0, so the short-remainder branch never runs.
            if (customMaxLengthMm.HasValue && customMaxLengthMm.Value > 0)
            {
                feederMaxLength = customMaxLengthMm.Value / 304.8;
                feederMaxLengthAsInt = (int)customMaxLengthMm.Value;
            }
            doc.Regenerate();
        }

        private void CreateSTDFeeders()
        {
            // A symbol must be active before instances of it can be placed, so it is activated and
            // the document regenerated first.
            if (!familySymbol.IsActive)
            {
                familySymbol.Activate();
                doc.Regenerate();
            }

            double xyDistance = 0;
            List<Line> lines = new List<Line>();

            // A duct shorter than Revit's short curve tolerance cannot form a bound line, so
            // nothing is generated.
            if (rectangularDuctInformation.StartPoint.DistanceTo(rectangularDuctInformation.EndPoint) <= doc.Application.ShortCurveTolerance)
            {
                return;
            }

            // Without a maximum length the split below would divide by zero, so nothing is placed.
            if (feederMaxLength <= 0)
            {
                return;
            }

            Line ductCurve = Line.CreateBound(rectangularDuctInformation.StartPoint, rectangularDuctInformation.EndPoint);

            // A duct shorter than the maximum becomes a single feeder that spans it.
            if (ductCurve.Length < feederMaxLength)
            {
                lines.Add(Line.CreateBound(ductCurve.GetEndPoint(0), ductCurve.GetEndPoint(1)));
            }

            else
            {
                // This is the number of full-length pieces that fit. The remainder is snapped to 0
                // when it is only floating-point residue, so an exact multiple adds no extra
                // piece.
                int maxFeedersCount = (int)(ductCurve.Length / feederMaxLength);
                double spare = ModifyLength(ductCurve.Length - maxFeedersCount * feederMaxLength);

                // xyDistance is the running distance from the duct start, used directly as the raw
                // parameter of the bound line.
                XYZ currentStartPoint = ductCurve.Evaluate(0, false);

                // A remainder shorter than the minimum is too short on its own, so the last full
                // piece and the remainder are shared out again. Example: a 10 ft duct with a 3 ft
                // maximum and a 1.5 ft minimum gives 3 full pieces and 1 ft spare. The result is
                // two 3 ft pieces, then one of 1.5 ft and one of 2.5 ft.
                if (spare < feederMinLength && spare != 0)
                {
                    // Generate normal feeders first and leave space for the last two
                    for (int i = 0; i < maxFeedersCount - 1; i++)
                    {
                        XYZ endPoint = ductCurve.Evaluate(xyDistance + feederMaxLength, false);
                        lines.Add(Line.CreateBound(currentStartPoint, endPoint));
                        xyDistance += feederMaxLength;
                        currentStartPoint = ductCurve.Evaluate(xyDistance, false);
                    }

                    // The last full piece is halved and the remainder added to its second half, so
                    // both final pieces are at least half the maximum length.
                    double firstFeederDistance = feederMaxLength / 2;
                    double secondFeederDistance = spare + (feederMaxLength / 2);

                    XYZ firstFeederEndPoint = ductCurve.Evaluate(xyDistance + firstFeederDistance, false);
                    lines.Add(Line.CreateBound(currentStartPoint, firstFeederEndPoint));
                    xyDistance += firstFeederDistance;
                    currentStartPoint = ductCurve.Evaluate(xyDistance, false);

                    XYZ secondFeederEndPoint = ductCurve.Evaluate(xyDistance + secondFeederDistance, false);
                    lines.Add(Line.CreateBound(currentStartPoint, secondFeederEndPoint));
                }

                else
                {
                    // Generate standard feeders based on max length
                    for (int i = 0; i < maxFeedersCount; i++)
                    {
                        XYZ endPoint = ductCurve.Evaluate(xyDistance + feederMaxLength, false);
                        lines.Add(Line.CreateBound(currentStartPoint, endPoint));
                        xyDistance += feederMaxLength;
                        currentStartPoint = ductCurve.Evaluate(xyDistance, false);
                    }

                    // Generate the remaining feeders if there is a remaining space
                    if (spare > 0)
                    {
                        // A remainder at or above the minimum becomes its own shorter final piece.
                        // For example, 11 ft with a 3 ft maximum and a 1.5 ft minimum gives three
                        // 3 ft pieces and one 2 ft piece.
                        XYZ remainingFeederEndPoint = ductCurve.Evaluate(xyDistance + spare, false);
                        lines.Add(Line.CreateBound(currentStartPoint, remainingFeederEndPoint));
                    }
                }
            }

            Parameter parameter = null;

            for (int i = 0; i < lines.Count(); i++)
            {
                // Each feeder is placed at the midpoint of its segment, so the later rotations
                // turn it about a point on the duct axis.
                XYZ centerPoint = (lines[i].GetEndPoint(0) + lines[i].GetEndPoint(1)) / 2;
                XYZ lineDirection = lines[i].Direction;

                #region FamilyInstance Beam Abhängiger Wert
                // When the duct's level sits at a non-zero elevation, feeders are hosted on a
                // zero-elevation level instead. That level is either found among the existing
                // levels, sorted by elevation, or created. The replacement is written back into
                // the shared duct information, so later segments see elevation 0 and skip this
                // block.
                if (rectangularDuctInformation.Level != null && ModifyLength(rectangularDuctInformation.Level.Elevation) != 0)
                {
                    bool correctLevelExist = false;
                    Level level = null;

                    foreach (var currentLevel in new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>().ToList().OrderBy(l => l.Elevation).ToList())
                    {
                        if (ModifyLength(currentLevel.Elevation).Equals(0))
                        {
                            correctLevelExist = true;
                            level = currentLevel;
                            break;
                        }

                    }

                    if (!correctLevelExist)
                    {
                        try
                        {
                            Level createdLevel = Level.Create(doc, 0);
                            createdLevel.Name = "Level 0 Created By VELVEREN Busbar Plug-In";
                            doc.Regenerate();
                            level = createdLevel;
                        }
                        catch { }
                    }

                    // If creating the level fails, the level stays unchanged and the feeder goes
                    // on the duct's original level.
                    if (level != null)
                    {
                        rectangularDuctInformation.Level = level;
                    }
                }

                // The familyInstance field holds only the latest instance placed; it is
                // overwritten for every segment.
                familyInstance = doc.Create.NewFamilyInstance(centerPoint, familySymbol, rectangularDuctInformation.Level, StructuralType.NonStructural);
                familyInstances.Add(familyInstance);
                doc.Regenerate();
                RalParameterService.Write(familyInstance, sourceRalValue);

                // The connector axis is returned in both senses, so a 180-degree flip still counts
                // as aligned in the check below.
                var directions = ElementDirections(familyInstance);

                Line rotationLine = null;

                // The first turn is about a horizontal Y axis when IsGoingUp reports the segment
                // as rising, and about the vertical Z axis otherwise. Both axes pass through the
                // midpoint.
                if (RevitHelper.IsGoingUp(lines[i].GetEndPoint(0), lines[i].GetEndPoint(1)))
                {
                    rotationLine = Line.CreateBound(centerPoint, centerPoint.Add(new XYZ(0, 2, 0)));
                }

                else
                {
                    rotationLine = Line.CreateBound(centerPoint, centerPoint.Add(new XYZ(0, 0, 2)));
                }

                // AngleTo returns an unsigned angle from 0 to π, so the sense of the turn is only
                // a guess. The check below undoes a wrong guess.
                double angleForRotation = CalculateAngleBetweenDirections(lineDirection, directions.FirstOrDefault());

                ElementTransformUtils.RotateElement(doc, familyInstance.Id, rotationLine, angleForRotation);
                doc.Regenerate();

                directions = ElementDirections(familyInstance);

                bool correctDirectionSet = false;
                foreach (var direction in directions)
                {
                    if (direction.IsAlmostEqualTo(lineDirection))
                    {
                        correctDirectionSet = true;
                        break;
                    }
                }

                if (!correctDirectionSet)
                {
                    // Rotating back by twice the angle leaves a net turn of minus the angle, the
                    // other sense. For example, a 30-degree turn that missed ends at -30 degrees.
                    // The result is not checked again.
                    ElementTransformUtils.RotateElement(doc, familyInstance.Id, rotationLine, -2 * angleForRotation);
                }

                doc.Regenerate();
                directions.Clear();
                // The second turn is about the feeder's own axis and uses its neutral face
                // direction. Unlike the connector axis, this direction must match
                // closestNeutralDirection in sign as well.
                directions.Add(RevitHelper.GetNeutralDirection(familyInstance));

                rotationLine = Line.CreateBound(lines[i].GetEndPoint(0), lines[i].GetEndPoint(1));
                // Throws InvalidOperationException when the helper returns null, a zero vector or
                // a non-finite vector. It also throws when the duct's neutral direction was never
                // set and is still the zero vector.
                angleForRotation = CalculateAngleBetweenDirections(rectangularDuctInformation.closestNeutralDirection, directions.FirstOrDefault());

                ElementTransformUtils.RotateElement(doc, familyInstance.Id, rotationLine, angleForRotation);
                doc.Regenerate();

                directions.Clear();
                directions.Add(RevitHelper.GetNeutralDirection(familyInstance));

                // The same sign correction as for the first turn, this time around the segment
                // line.
                if (!directions.FirstOrDefault().IsAlmostEqualTo(rectangularDuctInformation.closestNeutralDirection))
                {
                    ElementTransformUtils.RotateElement(doc, familyInstance.Id, rotationLine, -2 * angleForRotation);
                }

                doc.Regenerate();

                // Keep the rotated sandwich axis on the duct axis. Revit hosts rotate around
                // the instance position, which can otherwise move copper plates off-axis.
                try
                {
                    // Only point-based instances are moved back onto the midpoint; other location
                    // types stay where the rotations left them.
                    var locationPoint = familyInstance.Location as LocationPoint;
                    if (locationPoint != null)
                    {
                        var actualPosition = locationPoint.Point;
                        var deltaToCenterPoint = centerPoint - actualPosition;
                        ElementTransformUtils.MoveElement(doc, familyInstance.Id, deltaToCenterPoint);
                        doc.Regenerate();
                    }
                }
                catch
                {
                    // Ignore alignment errors and continue with fallback position
                }

                // A piece counts as standard only when its length equals the maximum within 1e-6
                // feet and no custom maximum is in use. Shorter pieces, redistributed pieces and
                // every piece under a custom maximum get SpecialEditionA = 1 and their real length
                // in ACustom.
                bool isFullLength = Math.Abs(lines[i].Length - feederMaxLength) < 1e-6;
                var hasCustomSplitLength = customMaxLengthMm.HasValue && customMaxLengthMm.Value > 0;
                var isStandardFinalLength = isFullLength && !hasCustomSplitLength;
                parameter = familyInstance.Get(BusbarParameter.SpecialEditionA);
                if (parameter != null)
                {
                    parameter.Set(isStandardFinalLength ? 0 : 1);
                }

                parameter = familyInstance.Get(BusbarParameter.ACustom);
                // ACustom is left untouched for standard pieces.
                if (parameter != null && !isStandardFinalLength)
                {
                    parameter.Set(lines[i].Length);
                }

                parameter = familyInstance.Get(BusbarParameter.DHeight);
                parameter?.Set(rectangularDuctInformation.Height);

                parameter = familyInstance.Get(BusbarParameter.DWidth);
                parameter?.Set(rectangularDuctInformation.Width);

                var debugInfo = "";
                foreach (var param in parameterStructures)
                {
                    // Caller-supplied parameters are written last, so one that names a parameter
                    // already set above can override that value.
                    var success = RevitHelper.SetParameterValue(familyInstance, param.Name, param.Value);
                    debugInfo += success > 0 ? $"✓ {param.Name} = {param.Value} ({success}x)\n" : $"✗ {param.Name}: not found or not writable\n";
                }

                doc.Regenerate();
                #endregion

                // Reports the share of segments that are finished.
                Progress?.Invoke((i + 1.0) / lines.Count());
            }
        }

        /// <summary>
        /// Returns 0 for null and for any value whose G17 text needs an exponent, such as 3e-10 or
        /// magnitudes of 1e17 and above. Every other value is returned unchanged. Lengths,
        /// distances and elevations pass through here so that floating-point residue is treated as
        /// exact zero.
        /// </summary>
        private double ModifyLength(double? input)
        {
            if (!input.HasValue)
            {
                return 0;
            }

            string inputText = input.Value.ToString("G17", CultureInfo.InvariantCulture);
            if (inputText.IndexOf('E') >= 0 || inputText.IndexOf('e') >= 0)
            {
                return 0;
            }

            return input.Value;
        }

        private double CalculateAngleBetweenDirections(XYZ direction1, XYZ direction2)
        {
            // Rejects null, zero-length and non-finite vectors before normalizing. The angle
            // returned is unsigned, between 0 and π radians.
            if (direction1 == null || direction2 == null
                || double.IsNaN(direction1.GetLength()) || double.IsInfinity(direction1.GetLength())
                || double.IsNaN(direction2.GetLength()) || double.IsInfinity(direction2.GetLength())
                || direction1.GetLength() < 1e-9 || direction2.GetLength() < 1e-9)
            {
                throw new InvalidOperationException("Cannot align feeder: a direction vector is missing, zero, or non-finite.");
            }

            direction1 = direction1.Normalize();
            direction2 = direction2.Normalize();

            return direction1.AngleTo(direction2);
        }

        private List<XYZ> ElementDirections(FamilyInstance familyInstance)
        {
            // Builds the direction from the first connector's origin to the last, and its reverse.
            // The family needs at least two connectors with distinct origins, because
            // Line.CreateBound rejects coincident ends.
            var connectors = RevitHelper.GetConnectors(familyInstance);

            return new List<XYZ>()
            {
                Line.CreateBound(connectors.First().Origin, connectors.Last().Origin).Direction,
                Line.CreateBound(connectors.Last().Origin, connectors.First().Origin).Direction
            };
        }

    }
}
