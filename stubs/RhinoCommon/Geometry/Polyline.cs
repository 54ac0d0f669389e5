// Stand-in for the CAD host's Rhino.Geometry.Polyline and curves, written for this project: a
// list of points joined by straight segments, and curves made of such segments.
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

        public Line[] GetSegments() => Enumerable.Range(0, Math.Max(0, Count - 1)).Select(i => new Line(this[i], this[i + 1])).ToArray();

        /// <summary>At least two points, with no segment of zero length.</summary>
        public bool IsValid => Count > 1 && this.Zip(this.Skip(1), (a, b) => a != b).All(x => x);
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
    }

    /// <summary>
    /// A curve, here always made of straight segments through its points: the parameter runs
    /// from 0 at the first point to Count - 1 at the last, one per segment.
    /// </summary>
    public abstract class Curve : GeometryBase
    {
        /// <summary>The points the curve runs through, in order.</summary>
        internal abstract Polyline Points { get; }

        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Curve;
        internal override IEnumerable<Point3d> ControlPoints => Points;
        public Interval Domain => new Interval(0, Points.Count - 1);
        public bool IsClosed => Points.Count > 3 && Points[0] == Points[Points.Count - 1];
        public Point3d PointAtStart => Points[0];
        public Point3d PointAtEnd => Points[Points.Count - 1];
        public Vector3d TangentAtStart => TangentAt(0);
        public Vector3d TangentAtEnd => TangentAt(Points.Count - 1);

        int Segment(double t) => Math.Max(0, Math.Min(Points.Count - 2, (int)Math.Floor(t)));

        public Point3d PointAt(double t)
        {
            int i = Segment(t);
            return Points[i] + (Points[i + 1] - Points[i]) * (t - i);
        }

        /// <summary>The unit direction of the segment at t (at a point between two, the later one's).</summary>
        public Vector3d TangentAt(double t)
        {
            int i = Segment(t);
            var d = Points[i + 1] - Points[i];
            d.Unitize();
            return d;
        }

        /// <summary>The parameter of the curve's closest point to testPoint.</summary>
        public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0);

        /// <summary>As ClosestPoint, but false when the closest point is farther than maximumDistance (where that is above 0).</summary>
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = 0;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < Points.Count; i++)
            {
                var d = Points[i + 1] - Points[i];
                double s = d.SquareLength > 0 ? Math.Max(0, Math.Min(1, ((testPoint - Points[i]) * d) / d.SquareLength)) : 0;
                double dist = testPoint.DistanceTo(Points[i] + d * s);
                if (dist < best) { best = dist; t = i + s; }
            }
            return maximumDistance <= 0 || best <= maximumDistance;
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(Points);
            return true;
        }

        /// <summary>Each segment as a curve of its own.</summary>
        public Curve[] DuplicateSegments() =>
            Enumerable.Range(0, Points.Count - 1).Select(i => (Curve)new PolylineCurve(new[] { Points[i], Points[i + 1] })).ToArray();

        internal override void MovePoints(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = f(Points[i]);
        }
    }

    public class PolylineCurve : Curve
    {
        readonly Polyline points;

        public PolylineCurve(IEnumerable<Point3d> points) { this.points = new Polyline(points); }

        internal override Polyline Points => points;
        public int PointCount => points.Count;
        public Point3d Point(int index) => points[index];
        public override GeometryBase Duplicate() => new PolylineCurve(points);
    }

    /// <summary>A degree-1 NURBS curve: the only kind made here, from a polyline.</summary>
    public class NurbsCurve : PolylineCurve
    {
        public NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
        public override GeometryBase Duplicate() => new NurbsCurve(Points);
    }

    /// <summary>Curves joined end to end.</summary>
    public class PolyCurve : Curve
    {
        readonly Polyline points = new Polyline();

        internal override Polyline Points => points;

        /// <summary>Adds the curve at the end; its start is taken to be this curve's end.</summary>
        public bool Append(Curve curve)
        {
            points.AddRange(points.Count == 0 ? curve.Points : curve.Points.Skip(1));
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var copy = new PolyCurve();
            copy.points.AddRange(points);
            return copy;
        }
    }

    [Serializable]
    public struct Interval
    {
        public double T0 { get; set; }
        public double T1 { get; set; }
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double this[int index] => index == 0 ? T0 : T1;
    }
}
