// Stand-in for the CAD host's mesh queries (Rhino.Geometry.Mesh closest points, MeshPoint,
// MeshingParameters, meshes made from outlines), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A point on a mesh face, with its weights on the face's corners A, B, C, D.</summary>
    public class MeshPoint
    {
        public Point3d Point { get; internal set; }
        public int FaceIndex { get; internal set; }
        public double[] T { get; internal set; }
    }

    public class MeshingParameters
    {
        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; }
        public bool SimplePlanes { get; set; }
    }

    public partial class Mesh
    {
        /// <summary>The faces as triangles (a quad as A-B-C, then A-C-D marked second), each with its face index.</summary>
        internal IEnumerable<(Point3d a, Point3d b, Point3d c, int face, bool second)> Triangles()
        {
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                yield return (Vertices[f.A], Vertices[f.B], Vertices[f.C], i, false);
                if (f.IsQuad) yield return (Vertices[f.A], Vertices[f.C], Vertices[f.D], i, true);
            }
        }

        /// <summary>The closest point on the mesh; null when none lies within maximumDistance (where that is above 0).</summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint best = null;
            double bestDistance = double.MaxValue;
            foreach (var (a, b, c, face, second) in Triangles())
            {
                var q = ClosestOnTriangle(testPoint, a, b, c, out double u, out double v, out double w);
                double d = q.DistanceTo(testPoint);
                if (d >= bestDistance) continue;
                bestDistance = d;
                best = new MeshPoint { Point = q, FaceIndex = face, T = second ? new[] { u, 0, v, w } : new[] { u, v, w, 0 } };
            }
            return best != null && (maximumDistance <= 0 || bestDistance <= maximumDistance) ? best : null;
        }

        /// <summary>The closest point; the face index, or -1 when none lies within maximumDistance (where that is above 0).</summary>
        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
        {
            var mp = ClosestMeshPoint(testPoint, maximumDistance);
            pointOnMesh = mp?.Point ?? Point3d.Unset;
            return mp?.FaceIndex ?? -1;
        }

        public Point3d ClosestPoint(Point3d testPoint) => ClosestMeshPoint(testPoint, 0)?.Point ?? Point3d.Unset;

        /// <summary>The closest point of triangle abc, and its weights on a, b and c.</summary>
        static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double u, out double v, out double w)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { u = 1; v = w = 0; return a; }
            var bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { v = 1; u = w = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { v = d1 / (d1 - d3); u = 1 - v; w = 0; return a + ab * v; }
            var cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { w = 1; u = v = 0; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { w = d2 / (d2 - d6); u = 1 - w; v = 0; return a + ac * w; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                v = 1 - w; u = 0;
                return b + (c - b) * w;
            }
            double denom = 1 / (va + vb + vc);
            v = vb * denom; w = vc * denom; u = 1 - v - w;
            return a + ab * v + ac * w;
        }

        /// <summary>
        /// Whether the point is inside the closed mesh: on it (within tolerance) unless strictlyIn,
        /// else by the parity of a ray's crossings.
        /// </summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            var closest = ClosestMeshPoint(point, 0);
            if (closest != null && closest.Point.DistanceTo(point) <= Math.Max(tolerance, RhinoMath.ZeroTolerance)) return !strictlyIn;
            var ray = new Ray3d(point, new Vector3d(0.5773, 0.4142, 0.7071));
            return Triangles().Count(t => Intersect.Intersection.RayTriangle(ray, t.a, t.b, t.c) >= 0) % 2 == 1;
        }

        /// <summary>Triangles filling a closed planar polyline, by ear clipping.</summary>
        public static Mesh CreateFromClosedPolyline(Polyline polyline)
        {
            var m = new Mesh();
            var pts = polyline.Take(polyline.Count - (polyline[0] == polyline[polyline.Count - 1] ? 1 : 0)).ToList();
            m.Vertices.AddVertices(pts);
            var normal = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++) normal += Vector3d.CrossProduct((Vector3d)pts[i], (Vector3d)pts[(i + 1) % pts.Count]);
            var left = Enumerable.Range(0, pts.Count).ToList();
            while (left.Count > 3)
            {
                int ear = 0;
                while (ear < left.Count && !IsEar(pts, left, ear, normal)) ear++;
                if (ear == left.Count) break;
                m.Faces.AddFace(left[(ear + left.Count - 1) % left.Count], left[ear], left[(ear + 1) % left.Count]);
                left.RemoveAt(ear);
            }
            if (left.Count == 3) m.Faces.AddFace(left[0], left[1], left[2]);
            return m;
        }

        static bool IsEar(List<Point3d> pts, List<int> left, int i, Vector3d normal)
        {
            Point3d a = pts[left[(i + left.Count - 1) % left.Count]], b = pts[left[i]], c = pts[left[(i + 1) % left.Count]];
            if (Vector3d.CrossProduct(b - a, c - b) * normal <= 0) return false;
            bool Inside(Point3d p) =>
                Vector3d.CrossProduct(b - a, p - a) * normal > 0 && Vector3d.CrossProduct(c - b, p - b) * normal > 0 && Vector3d.CrossProduct(a - c, p - c) * normal > 0;
            return !left.Select(k => pts[k]).Any(p => p != a && p != b && p != c && Inside(p));
        }

        /// <summary>The mesh inside a closed planar curve, from the curve's points.</summary>
        public static Mesh CreateFromPlanarBoundary(Curve boundary, MeshingParameters parameters, double tolerance) =>
            boundary.TryGetPolyline(out var polyline) ? CreateFromClosedPolyline(polyline) : null;
    }
}
