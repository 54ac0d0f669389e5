// Stand-in for the CAD host's Rhino.Geometry.Line, written for this project: a straight segment
// from From to To.
using System;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Vector3d Direction => To - From;
        public double Length => Direction.Length;
        public Point3d PointAt(double t) => From + Direction * t;

        /// <summary>The distance to the line, or to the segment when limitToFiniteSegment.</summary>
        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment)
        {
            var d = Direction;
            double t = d.SquareLength > 0 ? ((testPoint - From) * d) / d.SquareLength : 0;
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return testPoint.DistanceTo(PointAt(t));
        }

        public override string ToString() => $"{From} → {To}";
    }
}
