// Stand-in for the CAD host's mesh topology (Rhino.Geometry.Mesh.TopologyEdges, UnweldEdge,
// Append), written for this project: vertices at one position make one topology vertex, and
// topology edges join them.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Mesh
    {
        /// <summary>Worked out afresh from the mesh as it is now.</summary>
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);
        /// <summary>Worked out afresh from the mesh as it is now.</summary>
        public MeshTopologyVertexList TopologyVertices => new MeshTopologyVertexList(this);
        MeshFaceNormalList faceNormals;
        public MeshFaceNormalList FaceNormals => faceNormals ?? (faceNormals = new MeshFaceNormalList { mesh = this });

        /// <summary>True when every topology edge bounds exactly two faces.</summary>
        public bool IsClosed => TopologyEdges.Count > 0 && TopologyEdges.faces.All(f => f.Count == 2);

        /// <summary>For each vertex, whether it lies on an edge that bounds only one face.</summary>
        public bool[] GetNakedEdgePointStatus()
        {
            var edges = TopologyEdges;
            var tv = TopologyVertexIndices();
            var nakedTv = new HashSet<int>();
            for (int e = 0; e < edges.Count; e++)
                if (edges.faces[e].Count == 1) { nakedTv.Add(edges.Ends[e].Item1); nakedTv.Add(edges.Ends[e].Item2); }
            return tv.Select(nakedTv.Contains).ToArray();
        }

        /// <summary>Reverses the faces' orientation and the normals.</summary>
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation)
                for (int i = 0; i < Faces.Count; i++)
                {
                    var f = Faces[i];
                    Faces[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
                }
            if (vertexNormals) for (int i = 0; i < Normals.Count; i++) Normals[i] = -Normals[i];
            if (faceNormals) for (int i = 0; i < FaceNormals.Count; i++) FaceNormals[i] = -FaceNormals[i];
        }

        /// <summary>Makes vertices at one position a single vertex. The flags are the host's; positions alone decide here.</summary>
        public bool Weld(double angleToleranceRadians) => Vertices.CombineIdentical(true, true);
        public List<System.Drawing.Color> VertexColors { get; } = new List<System.Drawing.Color>();

        /// <summary>The topology vertex of each mesh vertex: one per distinct position, in order of first use.</summary>
        internal int[] TopologyVertexIndices()
        {
            var seen = new Dictionary<Point3d, int>();
            return Vertices.Select(p => seen.TryGetValue(p, out int i) ? i : (seen[p] = seen.Count)).ToArray();
        }

        /// <summary>The corners of a face, three or four.</summary>
        internal int[] Corners(int face)
        {
            var f = Faces[face];
            return f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
        }

        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            Vertices.AddVertices(other.Vertices);
            foreach (var f in other.Faces) Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
            if (Normals.Count == offset) Normals.AddRange(other.Normals);
        }

        /// <summary>
        /// Splits the mesh along the given topology edges: around each of their vertices, the faces
        /// that no longer share an edge get a vertex of their own.
        /// </summary>
        public bool UnweldEdge(IEnumerable<int> edgeIndices, bool modifyNormals)
        {
            var topology = TopologyEdges;
            var tv = TopologyVertexIndices().ToList();
            var cut = new HashSet<(int, int)>(edgeIndices.Where(e => e >= 0).Select(e => topology.Ends[e]));
            var facesAt = new Dictionary<int, List<int>>();
            for (int f = 0; f < Faces.Count; f++)
                foreach (int v in Corners(f))
                {
                    if (!facesAt.TryGetValue(v, out var list)) facesAt[v] = list = new List<int>();
                    list.Add(f);
                }

            foreach (var pair in facesAt)
            {
                int v = pair.Key;
                var faces = pair.Value;
                var group = faces.ToDictionary(f => f, f => f);
                int Root(int f) => group[f] == f ? f : Root(group[f]);
                foreach (int f in faces)
                    foreach (int g in faces)
                    {
                        var shared = Corners(f).Select(x => tv[x]).Intersect(Corners(g).Select(x => tv[x])).Where(x => x != tv[v]).ToList();
                        if (f < g && shared.Count > 0 && !shared.All(x => cut.Contains(MeshTopologyEdgeList.Key(tv[v], x))))
                            group[Root(g)] = Root(f);
                    }
                foreach (var rest in faces.GroupBy(Root).Skip(1))
                {
                    Vertices.Add(Vertices[v]);
                    tv.Add(tv[v]);
                    int copy = Vertices.Count - 1;
                    foreach (int f in rest)
                    {
                        var c = Faces[f];
                        Faces[f] = new MeshFace(c.A == v ? copy : c.A, c.B == v ? copy : c.B, c.C == v ? copy : c.C, c.D == v ? copy : c.D);
                    }
                }
            }
            if (modifyNormals) Normals.ComputeNormals();
            return true;
        }
    }

    public class MeshTopologyEdgeList
    {
        internal readonly List<(int, int)> Ends = new List<(int, int)>();
        readonly Dictionary<(int, int), int> index = new Dictionary<(int, int), int>();

        internal static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

        internal readonly List<List<int>> faces = new List<List<int>>();
        /// <summary>For each edge and face, whether the face runs along it from I to J.</summary>
        readonly List<List<bool>> forward = new List<List<bool>>();
        readonly Mesh mesh;
        readonly int[] tv;

        internal MeshTopologyEdgeList(Mesh mesh)
        {
            this.mesh = mesh;
            tv = mesh.TopologyVertexIndices();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var c = mesh.Corners(f);
                for (int j = 0; j < c.Length; j++)
                {
                    int a = tv[c[j]], b = tv[c[(j + 1) % c.Length]];
                    var key = Key(a, b);
                    if (!index.TryGetValue(key, out int e))
                    {
                        index[key] = e = Ends.Count;
                        Ends.Add(key);
                        faces.Add(new List<int>());
                        forward.Add(new List<bool>());
                    }
                    faces[e].Add(f);
                    forward[e].Add(a == key.Item1);
                }
            }
        }

        public int Count => Ends.Count;
        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => new IndexPair(Ends[topologyEdgeIndex].Item1, Ends[topologyEdgeIndex].Item2);
        public int[] GetConnectedFaces(int topologyEdgeIndex) => faces[topologyEdgeIndex].ToArray();

        public int[] GetConnectedFaces(int topologyEdgeIndex, out bool[] sameOrientation)
        {
            sameOrientation = forward[topologyEdgeIndex].ToArray();
            return GetConnectedFaces(topologyEdgeIndex);
        }

        public Line EdgeLine(int topologyEdgeIndex)
        {
            var ends = Ends[topologyEdgeIndex];
            return new Line(mesh.Vertices[System.Array.IndexOf(tv, ends.Item1)], mesh.Vertices[System.Array.IndexOf(tv, ends.Item2)]);
        }
        /// <summary>The edge joining two topology vertices, or -1.</summary>
        public int GetEdgeIndex(int topologyVertex1, int topologyVertex2) =>
            index.TryGetValue(Key(topologyVertex1, topologyVertex2), out int e) ? e : -1;
    }
}

namespace Rhino.Geometry
{
    public class MeshTopologyVertexList
    {
        readonly Mesh mesh;
        readonly int[] tv;

        internal MeshTopologyVertexList(Mesh mesh)
        {
            this.mesh = mesh;
            tv = mesh.TopologyVertexIndices();
        }

        public int Count => tv.Length == 0 ? 0 : tv.Max() + 1;
        public int TopologyVertexIndex(int vertexIndex) => tv[vertexIndex];
        public int[] MeshVertexIndices(int topologyVertexIndex) => Enumerable.Range(0, tv.Length).Where(i => tv[i] == topologyVertexIndex).ToArray();
        public int[] IndicesFromFace(int faceIndex) => mesh.Corners(faceIndex).Select(i => tv[i]).ToArray();
        public int[] ConnectedTopologyVertices(int topologyVertexIndex) => ConnectedTopologyVertices(topologyVertexIndex, false);

        /// <summary>The topology vertices joined to this one by an edge; sorted, in order around it, each sharing a face with the next.</summary>
        public int[] ConnectedTopologyVertices(int topologyVertexIndex, bool sorted)
        {
            var around = Enumerable.Range(0, mesh.Faces.Count).Select(IndicesFromFace).Where(f => f.Contains(topologyVertexIndex)).ToList();
            int[] Beside(int[] f)
            {
                int k = System.Array.IndexOf(f, topologyVertexIndex);
                return new[] { f[(k + f.Length - 1) % f.Length], f[(k + 1) % f.Length] };
            }
            var ring = around.SelectMany(Beside).Distinct().ToList();
            if (!sorted || ring.Count == 0) return ring.ToArray();
            // Start where the ring is open (a neighbour on one face only), else anywhere.
            int start = ring.Where(n => around.Count(f => Beside(f).Contains(n)) == 1).DefaultIfEmpty(ring[0]).First();
            var order = new List<int> { start };
            var used = new HashSet<int[]>();
            while (true)
            {
                var face = around.FirstOrDefault(f => !used.Contains(f) && Beside(f).Contains(order[order.Count - 1]));
                if (face == null) break;
                used.Add(face);
                int next = Beside(face).First(n => n != order[order.Count - 1]);
                if (order.Contains(next)) break;
                order.Add(next);
            }
            return order.Concat(ring.Except(order)).ToArray();
        }
    }

    /// <summary>The normal of each face.</summary>
    public class MeshFaceNormalList : List<Vector3d>
    {
        internal Mesh mesh;

        public bool ComputeFaceNormals()
        {
            Clear();
            for (int i = 0; i < mesh.Faces.Count; i++) Add(mesh.FaceNormal(i));
            return true;
        }
    }
}

namespace Rhino
{
    public struct IndexPair
    {
        public IndexPair(int i, int j) { I = i; J = j; }
        public int I { get; set; }
        public int J { get; set; }
        public int this[int index] => index == 0 ? I : J;
    }
}
