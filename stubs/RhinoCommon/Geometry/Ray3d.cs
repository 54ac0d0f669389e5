// Stand-in for the CAD host's Rhino.Geometry.Ray3d and Intersect.Intersection, written for this
// project: a ray, and where rays and meshes meet.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public Point3d PointAt(double t) => Position + Direction * t;
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>The ray parameter (PointAt) of the first hit on the mesh; negative when it misses.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            var hits = mesh.Triangles().Select(t => RayTriangle(ray, t.a, t.b, t.c)).Where(t => t >= 0).ToList();
            return hits.Count == 0 ? -1 : hits.Min();
        }

        /// <summary>The ray parameter where it crosses the triangle (Möller–Trumbore); -1 when it misses.</summary>
        internal static double RayTriangle(Ray3d ray, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a;
            var pv = Vector3d.CrossProduct(ray.Direction, e2);
            double det = e1 * pv;
            if (Math.Abs(det) < 1e-15) return -1;
            var tv = ray.Position - a;
            double u = (tv * pv) / det;
            var qv = Vector3d.CrossProduct(tv, e1);
            double v = (ray.Direction * qv) / det;
            double t = (e2 * qv) / det;
            return u < -1e-12 || v < -1e-12 || u + v > 1 + 1e-12 || t < 0 ? -1 : t;
        }

        /// <summary>
        /// Where two meshes cross, as polylines: the segments where their triangles cross, joined
        /// end to end within the tolerance. Null only on failure.
        /// </summary>
        public static Polyline[] MeshMeshAccurate(Mesh meshA, Mesh meshB, double tolerance)
        {
            var segments = new List<Line>();
            var trianglesB = meshB.Triangles().ToList();
            foreach (var ta in meshA.Triangles())
                foreach (var tb in trianglesB)
                {
                    var s = TriangleTriangle(new[] { ta.a, ta.b, ta.c }, new[] { tb.a, tb.b, tb.c });
                    if (s is Line l && l.Length > tolerance && !segments.Any(o => Same(o, l, tolerance))) segments.Add(l);
                }

            var polylines = new List<Polyline>();
            while (segments.Count > 0)
            {
                var pl = new Polyline { segments[0].From, segments[0].To };
                segments.RemoveAt(0);
                for (bool grew = true; grew;)
                {
                    grew = false;
                    for (int i = 0; i < segments.Count && !grew; i++)
                    {
                        var s = segments[i];
                        Point3d end = pl[pl.Count - 1], start = pl[0];
                        if (end.DistanceTo(s.From) <= tolerance) pl.Add(s.To);
                        else if (end.DistanceTo(s.To) <= tolerance) pl.Add(s.From);
                        else if (start.DistanceTo(s.To) <= tolerance) pl.Insert(0, s.From);
                        else if (start.DistanceTo(s.From) <= tolerance) pl.Insert(0, s.To);
                        else continue;
                        segments.RemoveAt(i);
                        grew = true;
                    }
                }
                polylines.Add(pl);
            }
            return polylines.ToArray();
        }

        static bool Same(Line a, Line b, double tolerance) =>
            (a.From.DistanceTo(b.From) <= tolerance && a.To.DistanceTo(b.To) <= tolerance) ||
            (a.From.DistanceTo(b.To) <= tolerance && a.To.DistanceTo(b.From) <= tolerance);

        /// <summary>The segment where two triangles cross, or null. Triangles in one plane give null.</summary>
        static Line? TriangleTriangle(Point3d[] t1, Point3d[] t2)
        {
            var n1 = Vector3d.CrossProduct(t1[1] - t1[0], t1[2] - t1[0]);
            var n2 = Vector3d.CrossProduct(t2[1] - t2[0], t2[2] - t2[0]);
            var dir = Vector3d.CrossProduct(n1, n2);
            if (!n1.Unitize() || !n2.Unitize() || dir.Length < 1e-12) return null;
            var i1 = Crossing(t1, t2[0], n2, dir);
            var i2 = Crossing(t2, t1[0], n1, dir);
            if (i1 == null || i2 == null) return null;
            double lo = Math.Max(i1.Value.lo, i2.Value.lo), hi = Math.Min(i1.Value.hi, i2.Value.hi);
            if (hi - lo <= 0) return null;
            var onLine = i1.Value.onLine;
            var p = onLine - dir * (((Vector3d)onLine * dir) / dir.SquareLength);
            return new Line(p + dir * lo, p + dir * hi);
        }

        /// <summary>
        /// Where the triangle meets the plane (through o, normal n): a point of that on the line
        /// where the planes meet, and the interval of it as parameters along dir (point · dir /
        /// |dir|²); null when it does not meet the plane.
        /// </summary>
        static (Point3d onLine, double lo, double hi)? Crossing(Point3d[] t, Point3d o, Vector3d n, Vector3d dir)
        {
            var d = t.Select(p => (p - o) * n).Select(x => Math.Abs(x) < 1e-12 ? 0 : x).ToArray();
            if (d.All(x => x > 0) || d.All(x => x < 0) || d.All(x => x == 0)) return null;
            var points = new List<Point3d>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (d[i] == 0) points.Add(t[i]);
                if (d[i] * d[j] < 0) points.Add(t[i] + (t[j] - t[i]) * (d[i] / (d[i] - d[j])));
            }
            var ts = points.Select(p => ((Vector3d)p * dir) / dir.SquareLength).ToList();
            return (points[0], ts.Min(), ts.Max());
        }
    }
}
