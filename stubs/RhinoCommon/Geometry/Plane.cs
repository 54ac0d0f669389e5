// Stand-in for the CAD host's Rhino.Geometry.Plane, written for this project: an origin with an
// orthonormal frame (XAxis, YAxis, ZAxis = Normal).
using System;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        /// <summary>The plane through the origin spanned by xDirection and yDirection, made orthonormal.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection;
            x.Unitize();
            var z = Vector3d.CrossProduct(x, yDirection);
            z.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-9 && Math.Abs(YAxis.Length - 1) < 1e-9;

        public bool Transform(Transform xform)
        {
            var o = xform * Origin;
            var x = xform * (Origin + XAxis) - o;
            var y = xform * (Origin + YAxis) - o;
            this = new Plane(o, x, y);
            return true;
        }

        public override string ToString() => $"O({Origin}) Z({ZAxis})";
    }
}
