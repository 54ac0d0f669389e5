// Stand-in for the CAD host's Rhino.Geometry.Vector3d, written for this project: a direction in
// space and the vector algebra the plug-in does with it.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public Vector3d(Vector3d v) : this(v.X, v.Y, v.Z) { }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double SquareLength => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(SquareLength);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        /// <summary>Scales the vector to length 1; false, and unchanged, when it has no length.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (l <= 0 || !IsValid) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        /// <summary>The angle between the two directions, 0 to π; 0 when either has no length.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return 0;
            return Math.Atan2(CrossProduct(a, b).Length, a * b);
        }

        /// <summary>The angle from a to b seen on the plane, counter-clockwise about its normal: 0 to 2π.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            double angle = Math.Atan2(CrossProduct(a, b) * plane.ZAxis, a * b - (a * plane.ZAxis) * (b * plane.ZAxis));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        /// <summary>1 when parallel, -1 when antiparallel (within one degree), 0 otherwise.</summary>
        public int IsParallelTo(Vector3d other)
        {
            double angle = VectorAngle(this, other);
            if (IsZero || other.IsZero) return 0;
            return angle <= Math.PI / 180 ? 1 : angle >= Math.PI - Math.PI / 180 ? -1 : 0;
        }

        public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);
        public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

        /// <summary>Rotates this vector in place by the angle (right hand) about the axis.</summary>
        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            if (rotationAxis.IsZero) return false;
            this = Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin) * this;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }
}
