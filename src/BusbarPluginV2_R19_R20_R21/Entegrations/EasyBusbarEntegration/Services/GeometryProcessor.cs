/*
 * Finds, on elbow family instances, the faces whose areas match three fixed reference values, and
 * uses their normals to orient connected parts. ElbowFaceDirectionValues turns an instance's
 * solids into Data records holding a face normal, the face origin and a flag. The flag is true for
 * the two neutral reference areas and false for the direction area. CalculateDistanceFirstStep
 * matches those records against a connector point, CalculateDistance pairs the records of two
 * instances by nearest origins, and GetNeutralAndDirectionVectors chains extraction and pairing
 * for a parent and a child instance. Areas match only after rounding to 12 decimal places, so
 * faces must equal the references almost exactly.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services
{
    public class GeometryProcessor
    {
        /// <summary>
        /// Compared against Face.Area after both sides are rounded to 12 decimals. The first two
        /// constants mark neutral faces and the third marks direction faces.
        /// </summary>
        static double referenceFaceAreaNeutral = 0.0008452825152759033;
        static double referenceFaceAreaNeutralBlend = 0.0007175940277806715;
        static double referenceFaceAreaDirection = 0.0012172068219972832;

        /// <summary>
        /// Uses default Options. Each top-level geometry object is cast directly to
        /// GeometryInstance and read through GetInstanceGeometry, so faces come out in model
        /// coordinates, and the cast throws for any object of another type. Non-solid objects and
        /// faces with other areas are skipped.
        /// </summary>
        public static List<Data> ElbowFaceDirectionValues(FamilyInstance element)
        {
            List<Data> dataList = new List<Data>();
            Options options = new Options();
            GeometryElement geometryElements = element.get_Geometry(options);

            foreach (GeometryObject geometryObj in geometryElements)
            {
                GeometryInstance geometryInstance = (GeometryInstance)geometryObj;
                GeometryElement geometryElement = geometryInstance.GetInstanceGeometry();

                foreach (GeometryObject geomObj in geometryElement)
                {
                    switch (geomObj)
                    {
                        case Solid solid:
                            {
                                foreach (Face face in solid.Faces)
                                {
                                    BoundingBoxUV boundingBoxUV = face.GetBoundingBox();
                                    // The normal is taken at the centre of the face's UV bounding
                                    // box; for a planar face it is the same at every point.
                                    UV middle = (boundingBoxUV.Max + boundingBoxUV.Min) / 2;

                                    XYZ faceNormal = face.ComputeNormal(middle).Normalize();

                                    // Eğer belirlenen alanlardaysa
                                    if (Math.Round(face.Area, 12) == Math.Round(referenceFaceAreaNeutral, 12) ||
                                        Math.Round(face.Area, 12) == Math.Round(referenceFaceAreaNeutralBlend, 12))
                                    {
                                        // planarFace.Origin is stored as the face's position,
                                        // which the nearest-origin matching later relies on.
                                        PlanarFace planarFace = face as PlanarFace;

                                        // Datayı kaydet
                                        dataList.Add(new Data(faceNormal, planarFace.Origin, true));
                                    }
                                    else if (Math.Round(face.Area, 12) == Math.Round(referenceFaceAreaDirection, 12))
                                    {
                                        PlanarFace planarFace = face as PlanarFace;
                                        // Datayı kaydet
                                        dataList.Add(new Data(faceNormal, planarFace.Origin, false));
                                    }
                                }
                                break;
                            }
                    }
                }
            }
            return dataList;
        }

        /// <summary>
        /// Returns the normal of the neutral face and of the direction face whose origins each lie
        /// closest to connectorOrigin. Example: neutral origins at 0.3 and 0.1 from the connector
        /// yield the normal of the 0.1 one; on a tie the earlier record wins because the comparison
        /// is strict. A kind with no records stays null. Invalid input is logged and returns
        /// (XYZ.Zero, XYZ.Zero), while an exception during the scan is logged and returns whatever
        /// was found so far.
        /// </summary>
        public static (XYZ, XYZ) CalculateDistanceFirstStep(List<Data> dataList, XYZ connectorOrigin)
        {
            XYZ NeutralLineVector = null;
            XYZ DirectionVector = null;
            double minDistanceNeutral = double.MaxValue;
            double minDistanceDirection = double.MaxValue;

            if (dataList == null || dataList.Count == 0 || connectorOrigin == null)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.GeometryProcessingFailed,
                    "Invalid data provided to CalculateDistanceFirstStep",
                    rootElementData: null,
                    elementData: null,
                    additionalDetails: $"DataList count: {dataList?.Count ?? 0}, ConnectorOrigin: {connectorOrigin}");
                return (XYZ.Zero, XYZ.Zero);
            }

            try
            {
                foreach (var data in dataList)
                {
                    double distance = data.origin.DistanceTo(connectorOrigin);

                    if (data.flag) // Neutral (Nötr) vektör
                    {
                        if (distance < minDistanceNeutral)
                        {
                            NeutralLineVector = data.vector;
                            minDistanceNeutral = distance;
                        }
                    }
                    else // Direction (Yön) vektör
                    {
                        if (distance < minDistanceDirection)
                        {
                            DirectionVector = data.vector;
                            minDistanceDirection = distance;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.GeometryProcessingFailed,
                    "Exception in CalculateDistanceFirstStep",
                    rootElementData: null,
                    elementData: null,
                    exception: ex,
                    additionalDetails: $"DataList count: {dataList.Count}");
            }

            return (NeutralLineVector, DirectionVector);
        }

        /// <summary>
        /// Returns, in order, the parent's neutral normal, the child's neutral normal, the parent's
        /// direction normal and the child's direction normal. Parent data goes in as dataFirst, so
        /// the "First" slots belong to the parent. The two origins that CalculateDistance also
        /// returns are dropped.
        /// </summary>
        public static (XYZ, XYZ, XYZ, XYZ) GetNeutralAndDirectionVectors(FamilyInstance parentInstance, FamilyInstance instance)
        {
            var parentData = ElbowFaceDirectionValues(parentInstance);
            var instanceData = ElbowFaceDirectionValues(instance);

            var vectors = CalculateDistance(instanceData, parentData);

            return (vectors[0], vectors[1], vectors[2], vectors[3]);
        }

        /// <summary>
        /// Compares every record of dataFirst with every record of dataLast of the same kind and
        /// keeps the closest pair for each kind. The list always has six entries: the first and
        /// last neutral normals, the first and last direction normals, then the last record's
        /// direction origin followed by the first's. Entries stay null when a kind has no pair, for
        /// example when either list has no direction records.
        /// </summary>
        public static List<XYZ> CalculateDistance(List<Data> dataLast, List<Data> dataFirst)
        {
            XYZ vector1FirstNeutral = null;
            XYZ vector1LastNeutral = null;
            XYZ vector2FirstDirection = null;
            XYZ vector2LastDirection = null;
            XYZ origin1FirstDirection = null;
            XYZ origin2FirstDirection = null;

            double minDistanceNeutral = double.MaxValue;
            double minDistanceDirection = double.MaxValue;

            foreach (var dataF in dataFirst)
            {
                foreach (var dataL in dataLast)
                {
                    // İki noktanın flag'i de true ise (Nötr noktalar)
                    if (dataF.flag && dataL.flag)
                    {
                        double distance = dataF.origin.DistanceTo(dataL.origin);
                        if (distance < minDistanceNeutral)
                        {
                            vector1FirstNeutral = dataF.vector;
                            vector1LastNeutral = dataL.vector;
                            minDistanceNeutral = distance;
                        }
                    }
                    // İki noktanın flag'i de false ise (Yön noktaları)
                    else if (!dataF.flag && !dataL.flag)
                    {
                        double distance = dataF.origin.DistanceTo(dataL.origin);
                        if (distance < minDistanceDirection)
                        {
                            vector2FirstDirection = dataF.vector;
                            vector2LastDirection = dataL.vector;
                            origin1FirstDirection = dataF.origin;
                            origin2FirstDirection = dataL.origin;
                            minDistanceDirection = distance;
                        }
                    }
                }
            }

            return new List<XYZ> { vector1FirstNeutral, vector1LastNeutral, vector2FirstDirection, vector2LastDirection, origin2FirstDirection, origin1FirstDirection };
        }
    }
}
