// Stand-in for the CAD host's Rhino.Geometry.Mesh, written for this project: vertices (kept in
// double precision), triangle and quad faces, vertex normals and ngons.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList { mesh = this };
            Faces = new MeshFaceList { mesh = this };
            Normals = new MeshVertexNormalList(this);
            Ngons = new MeshNgonList();
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshNgonList Ngons { get; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Mesh;

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Vertices.AddVertices(Vertices);
            foreach (var f in Faces) m.Faces.AddFace(f);
            m.Normals.AddRange(Normals);
            foreach (var n in Ngons) m.Ngons.AddNgon(n);
            return m;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();
        internal override IEnumerable<Point3d> ControlPoints => Vertices;
        internal override void MovePoints(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = f(Vertices[i]);
        }

        /// <summary>The normal of face i: the cross product of its diagonals, unitized.</summary>
        internal Vector3d FaceNormal(int i)
        {
            var f = Faces[i];
            var n = Vector3d.CrossProduct(Vertices[f.C] - Vertices[f.A], Vertices[f.D] - Vertices[f.B]);
            n.Unitize();
            return n;
        }
    }

    public class MeshVertexList : List<Point3d>
    {
        internal Mesh mesh;
        public Point3d Point3dAt(int index) => this[index];
        /// <summary>The faces that use the vertex.</summary>
        public int[] GetVertexFaces(int vertexIndex) => Enumerable.Range(0, mesh.Faces.Count).Where(f => mesh.Corners(f).Contains(vertexIndex)).ToArray();

        /// <summary>The vertices joined to this one by a face edge.</summary>
        public int[] GetConnectedVertices(int vertexIndex) =>
            Enumerable.Range(0, mesh.Faces.Count).Select(mesh.Corners).Where(c => c.Contains(vertexIndex))
                .SelectMany(c => { int k = Array.IndexOf(c, vertexIndex); return new[] { c[(k + c.Length - 1) % c.Length], c[(k + 1) % c.Length] }; })
                .Distinct().ToArray();

        /// <summary>Makes vertices at one position a single vertex, the first of them; the flags are the host's, positions alone decide here.</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            var first = new Dictionary<Point3d, int>();
            var kept = new List<int>();
            var map = new int[Count];
            for (int i = 0; i < Count; i++)
            {
                if (!first.TryGetValue(this[i], out int k)) { first[this[i]] = k = kept.Count; kept.Add(i); }
                map[i] = k;
            }
            if (kept.Count == Count) return false;
            var points = kept.Select(i => this[i]).ToList();
            Clear();
            AddRange(points);
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var c = mesh.Faces[f];
                mesh.Faces[f] = new MeshFace(map[c.A], map[c.B], map[c.C], map[c.D]);
            }
            mesh.Normals.Clear();
            return true;
        }

        public int Add(double x, double y, double z) { Add(new Point3d(x, y, z)); return Count - 1; }
        public void AddVertices(IEnumerable<Point3d> vertices) => AddRange(vertices);
        public bool SetVertex(int index, double x, double y, double z) => SetVertex(index, new Point3d(x, y, z));
        public bool SetVertex(int index, Point3d vertex) { this[index] = vertex; return true; }
        public Point3d[] ToPoint3dArray() => ToArray();
    }

    [Serializable]
    public struct MeshFace
    {
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        /// <summary>The fourth corner; equal to C for a triangle.</summary>
        public int D { get; set; }

        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public int this[int corner] => corner == 0 ? A : corner == 1 ? B : corner == 2 ? C : D;
    }

    public class MeshFaceList : List<MeshFace>
    {
        internal Mesh mesh;

        /// <summary>The faces reached from the start face across shared edges, the start face included.</summary>
        public int[] GetConnectedFacesToEdges(int startFaceIndex, bool treatNonmanifoldLikeUnwelded)
        {
            // The treatNonmanifoldLikeUnwelded flag is ignored in this stub, so the search crosses
            // every shared edge, including edges bounded by more than two faces. In the host,
            // passing true makes non-manifold edges act like unwelded ones, and the search does
            // not cross them.
            var edges = mesh.TopologyEdges;
            var byFace = Enumerable.Range(0, Count).Select(_ => new List<int>()).ToList();
            for (int e = 0; e < edges.Count; e++)
                foreach (int f in edges.faces[e]) byFace[f].Add(e);
            var seen = new HashSet<int> { startFaceIndex };
            var todo = new Queue<int>(seen);
            while (todo.Count > 0)
                foreach (int e in byFace[todo.Dequeue()])
                    foreach (int g in edges.faces[e])
                        if (seen.Add(g)) todo.Enqueue(g);
            return seen.OrderBy(f => f).ToArray();
        }

        /// <summary>Removes the faces; the vertices stay.</summary>
        public int DeleteFaces(IEnumerable<int> faceIndexes, bool compact)
        {
            // The compact flag is ignored in this stub, so vertices that no face uses any longer
            // stay in Vertices and every index stays valid. In the host, passing true for compact
            // removes such unused vertices.
            var gone = new HashSet<int>(faceIndexes);
            int before = Count;
            var kept = this.Where((f, i) => !gone.Contains(i)).ToList();
            Clear();
            AddRange(kept);
            return before - Count;
        }

        public int AddFace(MeshFace face) { Add(face); return Count - 1; }
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));

        /// <summary>Splits each quad A-B-C-D into A-B-C and A-C-D.</summary>
        public bool ConvertQuadsToTriangles()
        {
            var faces = new List<MeshFace>(this);
            Clear();
            foreach (var f in faces)
            {
                AddFace(f.A, f.B, f.C);
                if (f.IsQuad) AddFace(f.A, f.C, f.D);
            }
            return true;
        }
    }

    public class MeshVertexNormalList : List<Vector3d>
    {
        readonly Mesh mesh;
        internal MeshVertexNormalList(Mesh mesh) { this.mesh = mesh; }

        /// <summary>Each vertex normal is the unitized sum of the normals of the faces around it.</summary>
        public bool ComputeNormals()
        {
            var sums = new Vector3d[mesh.Vertices.Count];
            for (int i = 0; i < mesh.Faces.Count; i++)
                foreach (int v in mesh.Faces[i].IsQuad ? new[] { 0, 1, 2, 3 } : new[] { 0, 1, 2 })
                    sums[mesh.Faces[i][v]] += mesh.FaceNormal(i);
            Clear();
            foreach (var s in sums)
            {
                var n = s;
                n.Unitize();
                Add(n);
            }
            return true;
        }

        public float[] ToFloatArray() => this.SelectMany(n => new[] { (float)n.X, (float)n.Y, (float)n.Z }).ToArray();
    }

    /// <summary>A polygon made of mesh faces, given by its boundary vertices in order.</summary>
    public class MeshNgon
    {
        readonly uint[] boundary, faces;
        MeshNgon(uint[] boundary, uint[] faces) { this.boundary = boundary; this.faces = faces; }

        public static MeshNgon Create(IList<int> ngonVertexIndexList, IList<int> ngonFaceIndexList) =>
            new MeshNgon(ngonVertexIndexList.Select(i => (uint)i).ToArray(), ngonFaceIndexList.Select(i => (uint)i).ToArray());

        /// <summary>A copy of the boundary vertex indices, which the caller may change freely.</summary>
        public uint[] BoundaryVertexIndexList() => (uint[])boundary.Clone();
    }

    public class MeshNgonList : List<MeshNgon>
    {
        public int AddNgon(MeshNgon ngon) { Add(ngon); return Count - 1; }
    }
}
