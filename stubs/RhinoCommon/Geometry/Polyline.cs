// Stand-in for the CAD host's Rhino.Geometry.Polyline and PolylineCurve, written for this
// project: a list of points joined by straight segments, and that list as a curve.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        /// <summary>The closed regular polygon with its vertices on the circle, the first at angle 0.</summary>
        public static Polyline CreateInscribedPolygon(Circle circle, int sideCount)
        {
            var polygon = new Polyline();
            for (int i = 0; i <= sideCount; i++) polygon.Add(circle.PointAt(2 * Math.PI * (i % sideCount) / sideCount));
            return polygon;
        }

        public void Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++) this[i] = xform * this[i];
        }
    }

    public abstract class Curve : GeometryBase
    {
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Curve;
    }

    public class PolylineCurve : Curve
    {
        readonly Polyline points;

        public PolylineCurve(IEnumerable<Point3d> points) { this.points = new Polyline(points); }

        public int PointCount => points.Count;
        public Point3d Point(int index) => points[index];
        public override GeometryBase Duplicate() => new PolylineCurve(points);
        internal override IEnumerable<Point3d> ControlPoints => points;
        internal override void MovePoints(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < points.Count; i++) points[i] = f(points[i]);
        }
    }
}
