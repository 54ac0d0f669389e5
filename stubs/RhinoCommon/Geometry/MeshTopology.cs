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

        internal MeshTopologyEdgeList(Mesh mesh)
        {
            var tv = mesh.TopologyVertexIndices();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var c = mesh.Corners(f);
                for (int j = 0; j < c.Length; j++)
                {
                    var key = Key(tv[c[j]], tv[c[(j + 1) % c.Length]]);
                    if (index.ContainsKey(key)) continue;
                    index[key] = Ends.Count;
                    Ends.Add(key);
                }
            }
        }

        public int Count => Ends.Count;
        /// <summary>The edge joining two topology vertices, or -1.</summary>
        public int GetEdgeIndex(int topologyVertex1, int topologyVertex2) =>
            index.TryGetValue(Key(topologyVertex1, topologyVertex2), out int e) ? e : -1;
    }
}
