/*
 * Holds a quaternion as W, X, Y, Z and moves rotations between Revit basis vectors and axis-angle
 * form. FromRotationMatrix builds a quaternion from three column vectors, the product and Inverse
 * combine or undo rotations, and QuaternionToAxisAngle recovers an axis and an angle in radians.
 */
using System;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R27.Helpers
{
    public class Quaternion
    {
        public double W { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Quaternion(double w, double x, double y, double z)
        {
            W = w;
            X = x;
            Y = y;
            Z = z;
        }
        public Quaternion Inverse()
        {
            // Divides the conjugate by the squared norm, so for a unit quaternion it equals the
            // conjugate; an all-zero quaternion gives NaN parts.
            double normSq = W * W + X * X + Y * Y + Z * Z;
            return new Quaternion(
                W / normSq,
                -X / normSq,
                -Y / normSq,
                -Z / normSq
            );
        }

        public static Quaternion operator *(Quaternion q1, Quaternion q2)
        {
            // Hamilton product: q1*q2 applies q2's rotation first, then q1's, and swapping the
            // operands changes the result.
            return new Quaternion(
                q1.W * q2.W - q1.X * q2.X - q1.Y * q2.Y - q1.Z * q2.Z,
                q1.W * q2.X + q1.X * q2.W + q1.Y * q2.Z - q1.Z * q2.Y,
                q1.W * q2.Y - q1.X * q2.Z + q1.Y * q2.W + q1.Z * q2.X,
                q1.W * q2.Z + q1.X * q2.Y - q1.Y * q2.X + q1.Z * q2.W
            );
        }
        // Convert a rotation matrix, given by its three column vectors, to a quaternion.
        public static Quaternion FromRotationMatrix(XYZ xColumn, XYZ yColumn, XYZ zColumn)
        {
            // mRC means row R, column C, so each input vector supplies one column.
            double m00 = xColumn.X;
            double m01 = yColumn.X;
            double m02 = zColumn.X;

            double m10 = xColumn.Y;
            double m11 = yColumn.Y;
            double m12 = zColumn.Y;

            double m20 = xColumn.Z;
            double m21 = yColumn.Z;
            double m22 = zColumn.Z;

            double trace = m00 + m11 + m22;
            double W, X, Y, Z;

            // Each branch divides by the largest of 4W², 4X², 4Y² or 4Z², keeping s away from
            // zero. Example: identity columns give trace 3, s = 0.25 and W = 1.
            if (trace > 0)
            {
                double s = 0.5 / Math.Sqrt(trace + 1.0);
                W = 0.25 / s;
                X = (m21 - m12) * s;
                Y = (m02 - m20) * s;
                Z = (m10 - m01) * s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                // Example: a 180° turn about X, with columns (1,0,0), (0,-1,0) and (0,0,-1), has
                // trace -1, so s = 2*sqrt(4) = 4 and X = 1 while the other parts are 0.
                double s = 2.0 * Math.Sqrt(1.0 + m00 - m11 - m22);
                W = (m21 - m12) / s;
                X = 0.25 * s;
                Y = (m01 + m10) / s;
                Z = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = 2.0 * Math.Sqrt(1.0 + m11 - m00 - m22);
                W = (m02 - m20) / s;
                X = (m01 + m10) / s;
                Y = 0.25 * s;
                Z = (m12 + m21) / s;
            }
            else
            {
                double s = 2.0 * Math.Sqrt(1.0 + m22 - m00 - m11);
                W = (m10 - m01) / s;
                X = (m02 + m20) / s;
                Y = (m12 + m21) / s;
                Z = 0.25 * s;
            }

            return new Quaternion(W, X, Y, Z);
        }


        public static void QuaternionToAxisAngle(Quaternion q, out XYZ axis, out double angle)
        {
            // Normalize quaternion
            double norm = Math.Sqrt(q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z);
            // q is a reference, so the caller's quaternion is normalized in place.
            q.W /= norm;
            q.X /= norm;
            q.Y /= norm;
            q.Z /= norm;

            // Compute the angle
            angle = 2 * Math.Acos(q.W);

            // Compute the axis
            double s = Math.Sqrt(1 - q.W * q.W);

            // If s is close to zero, the axis direction is irrelevant; use the raw vector part
            if (s < 0.001)
            {
                // Near a zero angle the vector part is tiny and is returned without being scaled
                // to unit length.
                axis = new XYZ(q.X, q.Y, q.Z);
            }
            else
            {
                // s equals sin(angle/2), so dividing by it turns the vector part into a unit axis.
                axis = new XYZ(q.X / s, q.Y / s, q.Z / s);
            }
        }
    }
}
