// Stand-in for the CAD host's Rhino.Geometry.Brep, Surface and SubD, written for this project.
// A Brep here is polyhedral: planar faces bounded by straight edges, each face one loop of
// vertices. A SubD holds its control mesh; its smooth limit surface is not computed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Brep : GeometryBase
    {
        readonly List<Point3d> vertices;
        readonly List<int[]> loops;

        /// <summary>The Brep of planar faces, each given by its corner indices in order.</summary>
        internal Brep(IEnumerable<Point3d> vertices, IEnumerable<int[]> faceLoops)
        {
            this.vertices = vertices.ToList();
            loops = faceLoops.ToList();
            var edges = new Dictionary<(int, int), BrepEdge>();
            for (int f = 0; f < loops.Count; f++)
                for (int j = 0; j < loops[f].Length; j++)
                {
                    int a = loops[f][j], b = loops[f][(j + 1) % loops[f].Length];
                    var key = a < b ? (a, b) : (b, a);
                    if (!edges.TryGetValue(key, out var edge))
                        edges[key] = edge = new BrepEdge(this, key.Item1, key.Item2);
                    edge.faces.Add(f);
                }
            Edges = edges.Values.ToList();
            Faces = Enumerable.Range(0, loops.Count).Select(f => new BrepFace(this, f)).ToList();
        }

        public List<BrepFace> Faces { get; }
        public List<BrepEdge> Edges { get; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Brep;
        public override GeometryBase Duplicate() => new Brep(vertices, loops.Select(l => (int[])l.Clone()));
        internal override IEnumerable<Point3d> ControlPoints => vertices;
        internal override void MovePoints(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < vertices.Count; i++) vertices[i] = f(vertices[i]);
        }

        internal Point3d Vertex(int i) => vertices[i];
        internal int[] Loop(int face) => loops[face];

        /// <summary>The closed box with these corners, its faces facing out.</summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d a = box.Min, b = box.Max;
            var corners = new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z),
            };
            var faces = new[] { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            return new Brep(corners, faces);
        }

        /// <summary>The edges that bound only one face, each as its own curve.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner) =>
            Edges.Where(e => e.faces.Count == 1).Select(e => e.EdgeCurve).ToArray();
    }

    public class BrepFace
    {
        readonly Brep brep;
        internal BrepFace(Brep brep, int index) { this.brep = brep; FaceIndex = index; }
        public int FaceIndex { get; }

        /// <summary>The face's normal, from its corners (Newell's method).</summary>
        internal Vector3d Normal
        {
            get
            {
                var pts = brep.Loop(FaceIndex).Select(brep.Vertex).ToList();
                var n = Vector3d.Zero;
                for (int i = 0; i < pts.Count; i++) n += Vector3d.CrossProduct((Vector3d)pts[i], (Vector3d)pts[(i + 1) % pts.Count]);
                n.Unitize();
                return n;
            }
        }
    }

    public class BrepEdge
    {
        readonly Brep brep;
        readonly int start, end;
        internal readonly List<int> faces = new List<int>();

        internal BrepEdge(Brep brep, int start, int end) { this.brep = brep; this.start = start; this.end = end; }

        public Curve EdgeCurve => new PolylineCurve(new[] { brep.Vertex(start), brep.Vertex(end) });

        /// <summary>True for an edge between two faces whose normals differ by less than the angle (radians).</summary>
        public bool IsSmoothManifoldEdge(double angleToleranceRadians) =>
            faces.Count == 2 && Vector3d.VectorAngle(brep.Faces[faces[0]].Normal, brep.Faces[faces[1]].Normal) < angleToleranceRadians;
    }

    public abstract class Surface : GeometryBase
    {
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Surface;
        public abstract Brep ToBrep();
    }

    /// <summary>The rectangle of a plane between two intervals of its X and Y coordinates.</summary>
    public class PlaneSurface : Surface
    {
        Point3d[] corners;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            Point3d At(double x, double y) => plane.Origin + plane.XAxis * x + plane.YAxis * y;
            corners = new[] { At(xExtents.T0, yExtents.T0), At(xExtents.T1, yExtents.T0), At(xExtents.T1, yExtents.T1), At(xExtents.T0, yExtents.T1) };
        }

        public override Brep ToBrep() => new Brep(corners, new[] { new[] { 0, 1, 2, 3 } });
        public override GeometryBase Duplicate() => new PlaneSurface(Plane.WorldXY, new Interval(0, 0), new Interval(0, 0)) { corners = (Point3d[])corners.Clone() };
        internal override IEnumerable<Point3d> ControlPoints => corners;
        internal override void MovePoints(Func<Point3d, Point3d> f) => corners = corners.Select(f).ToArray();
    }

    public class SubDToBrepOptions
    {
        public static SubDToBrepOptions DefaultPacked => new SubDToBrepOptions();
    }

    /// <summary>A subdivision surface, held as its control mesh.</summary>
    public class SubD : GeometryBase
    {
        internal Mesh ControlNet { get; private set; }

        /// <summary>The SubD whose control net is the mesh's faces, with only the vertices they use.</summary>
        public static SubD CreateFromMesh(Mesh mesh)
        {
            if (mesh == null) return null;
            var net = new Mesh();
            var at = new Dictionary<int, int>();
            int Use(int v) => at.TryGetValue(v, out int i) ? i : (at[v] = net.Vertices.Add(mesh.Vertices[v].X, mesh.Vertices[v].Y, mesh.Vertices[v].Z));
            foreach (var f in mesh.Faces) net.Faces.AddFace(Use(f.A), Use(f.B), Use(f.C), Use(f.D));
            return new SubD { ControlNet = net };
        }

        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.SubD;
        public override GeometryBase Duplicate() => CreateFromMesh(ControlNet);
        internal override IEnumerable<Point3d> ControlPoints => ControlNet.Vertices;
        internal override void MovePoints(Func<Point3d, Point3d> f) => ControlNet.MovePoints(f);

        /// <summary>The Brep of the control net's faces.</summary>
        public Brep ToBrep(SubDToBrepOptions options) =>
            new Brep(ControlNet.Vertices, Enumerable.Range(0, ControlNet.Faces.Count).Select(ControlNet.Corners));
    }

    public partial class Mesh
    {
        /// <summary>A copy of the SubD's control mesh: the stand-in computes no subdivision, whatever the density.</summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd?.ControlNet.DuplicateMesh();

        /// <summary>
        /// One triangle mesh per Brep face, with no edge longer than MaximumEdgeLength: a quad face
        /// as a grid, any other as its corner fan, each triangle split evenly. A grid divides
        /// opposite sides alike and a fan all its sides and diagonals alike, so these ties run on
        /// across the faces that share an edge, and each tied set of edges takes the largest count
        /// that one of its faces asks. Points on an edge are then computed from the edge alone, so
        /// the two faces of every edge meet at all of its points.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            double max = meshingParameters.MaximumEdgeLength;
            var tiedTo = new Dictionary<(int, int), (int, int)>();
            var parts = new Dictionary<(int, int), int>();
            (int, int) Root(int a, int b)
            {
                var e = a < b ? (a, b) : (b, a);
                while (tiedTo.TryGetValue(e, out var next)) e = next;
                return e;
            }
            int Parts(int a, int b) => parts.TryGetValue(Root(a, b), out int n) ? n : 1;
            void Tie(int a, int b, int c, int d, double length)
            {
                int n = Math.Max(Count(brep, a, b, c, d, length), Math.Max(Parts(a, b), Parts(c, d)));
                var r = Root(a, b);
                var s = Root(c, d);
                if (r != s) tiedTo[s] = r;
                parts[r] = n;
            }
            foreach (var loop in brep.Faces.Select(face => brep.Loop(face.FaceIndex)))
                if (loop.Length == 4)
                {
                    Tie(loop[0], loop[1], loop[3], loop[2], max * Math.Sqrt(0.5));
                    Tie(loop[0], loop[3], loop[1], loop[2], max * Math.Sqrt(0.5));
                }
                else
                    for (int k = 1; k + 1 < loop.Length; k++)
                    {
                        Tie(loop[0], loop[k], loop[k], loop[k + 1], max);
                        Tie(loop[0], loop[k], loop[k + 1], loop[0], max);
                    }

            return brep.Faces.Select(face =>
            {
                var loop = brep.Loop(face.FaceIndex);
                var m = new Mesh();
                var at = new Dictionary<Point3d, int>();
                int Vertex(Point3d p) => at.TryGetValue(p, out int i) ? i : (at[p] = m.Vertices.Add(p.X, p.Y, p.Z));
                Point3d OnEdge(int a, int b, int i, int n) =>
                    a < b ? brep.Vertex(a) + (brep.Vertex(b) - brep.Vertex(a)) * ((double)i / n) : OnEdge(b, a, n - i, n);

                if (loop.Length == 4)
                {
                    int nu = Parts(loop[0], loop[1]);
                    int nv = Parts(loop[0], loop[3]);
                    var grid = new int[nu + 1, nv + 1];
                    for (int i = 0; i <= nu; i++)
                        for (int j = 0; j <= nv; j++)
                        {
                            Point3d p =
                                j == 0 ? OnEdge(loop[0], loop[1], i, nu) : j == nv ? OnEdge(loop[3], loop[2], i, nu) :
                                i == 0 ? OnEdge(loop[0], loop[3], j, nv) : i == nu ? OnEdge(loop[1], loop[2], j, nv) :
                                OnEdge(loop[0], loop[1], i, nu) + (OnEdge(loop[3], loop[2], i, nu) - OnEdge(loop[0], loop[1], i, nu)) * ((double)j / nv);
                            grid[i, j] = Vertex(p);
                        }
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            m.Faces.AddFace(grid[i, j], grid[i + 1, j], grid[i + 1, j + 1]);
                            m.Faces.AddFace(grid[i, j], grid[i + 1, j + 1], grid[i, j + 1]);
                        }
                    return m;
                }

                for (int k = 1; k + 1 < loop.Length; k++)
                {
                    int a = loop[0], b = loop[k], c = loop[k + 1];
                    int n = Parts(a, b);
                    var rows = new int[n + 1][];
                    for (int i = 0; i <= n; i++)
                    {
                        rows[i] = new int[n - i + 1];
                        for (int j = 0; j <= n - i; j++)
                        {
                            var p = i == 0 ? OnEdge(a, b, j, n) : j == 0 ? OnEdge(a, c, i, n) : i + j == n ? OnEdge(c, b, n - i, n) :
                                brep.Vertex(a) + (brep.Vertex(b) - brep.Vertex(a)) * ((double)j / n) + (brep.Vertex(c) - brep.Vertex(a)) * ((double)i / n);
                            rows[i][j] = Vertex(p);
                        }
                    }
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < n - i; j++)
                        {
                            m.Faces.AddFace(rows[i][j], rows[i][j + 1], rows[i + 1][j]);
                            if (j + 1 < n - i) m.Faces.AddFace(rows[i][j + 1], rows[i + 1][j + 1], rows[i + 1][j]);
                        }
                }
                return m;
            }).ToArray();
        }

        /// <summary>How many parts make the longer of two opposite sides no longer than the length.</summary>
        static int Count(Brep brep, int a, int b, int c, int d, double length) =>
            Math.Max(1, (int)Math.Ceiling(Math.Max(brep.Vertex(a).DistanceTo(brep.Vertex(b)), brep.Vertex(c).DistanceTo(brep.Vertex(d))) / length - 1e-9));
    }
}
