// Stand-in for the CAD host's Rhino.Geometry.Transform, written for this project: a 4x4 matrix
// acting on points (w = 1) and vectors (w = 0), with the constructions the plug-in asks for.
using System;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Transform
    {
        readonly double[,] m;

        Transform(double[,] m) { this.m = m; }

        public double this[int row, int column] => m == null ? (row == column ? 1 : 0) : m[row, column];

        public static Transform Translation(Vector3d motion) =>
            new Transform(new double[,] { { 1, 0, 0, motion.X }, { 0, 1, 0, motion.Y }, { 0, 0, 1, motion.Z }, { 0, 0, 0, 1 } });

        /// <summary>Rotation by the angle (right hand) about the axis through the centre.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var r = new double[,]
            {
                { t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0 },
                { t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X, 0 },
                { t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c, 0 },
                { 0, 0, 0, 1 },
            };
            var rotation = new Transform(r);
            return Translation((Vector3d)rotationCenter) * rotation * Translation(-(Vector3d)rotationCenter);
        }

        /// <summary>Rotation by the angle about the world Z axis through the centre.</summary>
        public static Transform Rotation(double angleRadians, Point3d rotationCenter) => Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);

        /// <summary>Takes coordinates in plane0 to the same coordinates in plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => ToWorld(plane1) * FromWorld(plane0);

        /// <summary>Takes world coordinates to the coordinates of the plane.</summary>
        static Transform FromWorld(Plane p) => new Transform(new double[,]
        {
            { p.XAxis.X, p.XAxis.Y, p.XAxis.Z, -((Vector3d)p.Origin * p.XAxis) },
            { p.YAxis.X, p.YAxis.Y, p.YAxis.Z, -((Vector3d)p.Origin * p.YAxis) },
            { p.ZAxis.X, p.ZAxis.Y, p.ZAxis.Z, -((Vector3d)p.Origin * p.ZAxis) },
            { 0, 0, 0, 1 },
        });

        static Transform ToWorld(Plane p) => new Transform(new double[,]
        {
            { p.XAxis.X, p.YAxis.X, p.ZAxis.X, p.Origin.X },
            { p.XAxis.Y, p.YAxis.Y, p.ZAxis.Y, p.Origin.Y },
            { p.XAxis.Z, p.YAxis.Z, p.ZAxis.Z, p.Origin.Z },
            { 0, 0, 0, 1 },
        });

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i, j] += a[i, k] * b[k, j];
            return new Transform(r);
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            double w = t[3, 0] * p.X + t[3, 1] * p.Y + t[3, 2] * p.Z + t[3, 3];
            return new Point3d(
                (t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3]) / w,
                (t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3]) / w,
                (t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3]) / w);
        }

        public static Vector3d operator *(Transform t, Vector3d v) => new Vector3d(
            t[0, 0] * v.X + t[0, 1] * v.Y + t[0, 2] * v.Z,
            t[1, 0] * v.X + t[1, 1] * v.Y + t[1, 2] * v.Z,
            t[2, 0] * v.X + t[2, 1] * v.Y + t[2, 2] * v.Z);
    }
}
