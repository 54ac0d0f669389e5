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
            double best = double.MaxValue;
            foreach (var (a, b, c, _, _) in mesh.Triangles())
            {
                // Möller–Trumbore
                Vector3d e1 = b - a, e2 = c - a;
                var pv = Vector3d.CrossProduct(ray.Direction, e2);
                double det = e1 * pv;
                if (Math.Abs(det) < 1e-15) continue;
                var tv = ray.Position - a;
                double u = (tv * pv) / det;
                if (u < -1e-12 || u > 1 + 1e-12) continue;
                var qv = Vector3d.CrossProduct(tv, e1);
                double v = (ray.Direction * qv) / det;
                if (v < -1e-12 || u + v > 1 + 1e-12) continue;
                double t = (e2 * qv) / det;
                if (t >= 0 && t < best) best = t;
            }
            return best == double.MaxValue ? -1 : best;
        }
    }
}
