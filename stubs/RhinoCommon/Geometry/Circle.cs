// Stand-in for the CAD host's Rhino.Geometry.Circle and Arc, written for this project: a circle
// in a plane, and an arc of one from StartAngle (from its plane's X axis) through Angle radians.
using System;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }

        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }

        /// <summary>
        /// The circle through three points, starting at the first and running through the second;
        /// invalid (radius NaN) when the points are collinear within RhinoMath.ZeroTolerance.
        /// </summary>
        public Circle(Point3d point1, Point3d point2, Point3d point3)
        {
            Vector3d a = point1 - point3, b = point2 - point3;
            var n = Vector3d.CrossProduct(a, b);
            var center = point3 + Vector3d.CrossProduct(b * a.SquareLength - a * b.SquareLength, n) / (2 * n.SquareLength);
            Plane = new Plane(center, point1 - center, Vector3d.CrossProduct(n, point1 - center));
            Radius = n.Length > RhinoMath.ZeroTolerance * a.Length * b.Length ? center.DistanceTo(point1) : double.NaN;
        }

        public Point3d Center => Plane.Origin;
        public double Circumference => 2 * Math.PI * Radius;
        public bool IsValid => RhinoMath.IsValidDouble(Radius) && Radius > 0 && Plane.IsValid;

        /// <summary>The point at angle t (radians) from the plane's X axis.</summary>
        public Point3d PointAt(double t) => Plane.Origin + Plane.XAxis * (Radius * Math.Cos(t)) + Plane.YAxis * (Radius * Math.Sin(t));
    }

    [Serializable]
    public struct Arc
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        /// <summary>The sweep in radians, counter-clockwise about the plane's normal from StartAngle.</summary>
        public double Angle { get; set; }
        public double StartAngle { get; }

        /// <summary>The part of the circle from angle T0 to angle T1 (radians).</summary>
        public Arc(Circle circle, Interval angleIntervalRadians) : this()
        {
            Plane = circle.Plane;
            Radius = circle.Radius;
            StartAngle = angleIntervalRadians.T0;
            Angle = angleIntervalRadians.T1 - angleIntervalRadians.T0;
        }

        /// <summary>The arc from the first point (angle 0) through the second to the third.</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint) : this()
        {
            var circle = new Circle(startPoint, pointOnInterior, endPoint);
            Plane = circle.Plane;
            Radius = circle.Radius;
            var e = endPoint - circle.Center;
            double angle = Math.Atan2(e * Plane.YAxis, e * Plane.XAxis);
            Angle = angle <= 0 ? angle + 2 * Math.PI : angle;
        }

        public bool IsValid => new Circle(Plane, Radius).IsValid && Angle > 0 && RhinoMath.IsValidDouble(Angle);
        public Point3d Center => Plane.Origin;
        public Point3d StartPoint => PointAt(StartAngle);
        public Point3d EndPoint => PointAt(StartAngle + Angle);
        /// <summary>The point at angle t (radians) from the plane's X axis.</summary>
        public Point3d PointAt(double t) => new Circle(Plane, Radius).PointAt(t);
    }
}
