using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace KPlankton
{
    /// <summary>
    /// The vertices. Around a vertex, GetHalfedges, GetVertexFaces and GetVertexNeighbours all
    /// list in the same order: the outgoing halfedges clockwise from OutgoingHalfedge (each next
    /// one is the next of the previous one's pair), the face to the left of each, and the vertex
    /// each one ends at. On the boundary the list starts with the boundary halfedge, whose face is -1.
    /// </summary>
    public class KPlanktonVertexList : KPlanktonList<KPlanktonVertex>
    {
        internal KPlanktonVertexList(KPlanktonMesh mesh) : base(mesh) { }

        public int Add(Point3d p) => Add(new KPlanktonVertex { X = p.X, Y = p.Y, Z = p.Z });

        public bool SetVertex(int index, Point3d p)
        {
            items[index].X = p.X; items[index].Y = p.Y; items[index].Z = p.Z;
            return true;
        }

        public bool MoveVertex(int index, Vector3d move) => SetVertex(index, items[index].ToPoint3d() + move);

        public int[] GetHalfedges(int v)
        {
            var list = new List<int>();
            int first = items[v].OutgoingHalfedge;
            if (first < 0) return new int[0];
            int h = first;
            do
            {
                list.Add(h);
                h = mesh.Halfedges[mesh.Halfedges.GetPairHalfedge(h)].NextHalfedge;
            } while (h != first && list.Count <= mesh.Halfedges.Count);
            return list.ToArray();
        }

        public int[] GetVertexFaces(int v) => GetHalfedges(v).Select(h => mesh.Halfedges[h].AdjacentFace).ToArray();
        public int[] GetVertexNeighbours(int v) => GetHalfedges(v).Select(h => mesh.Halfedges[h ^ 1].StartVertex).ToArray();
        public int GetValence(int v) => GetHalfedges(v).Length;
        public bool IsBoundary(int v) => !items[v].IsUnused && mesh.Halfedges[items[v].OutgoingHalfedge].AdjacentFace < 0;
        /// <summary>How many edges at the vertex have no face on one side.</summary>
        public int NakedEdgeCount(int v) => GetHalfedges(v).Count(h => mesh.Halfedges.IsBoundary(h));

        /// <summary>Points the vertex at its boundary halfedge when it has one, else at any halfedge leaving it.</summary>
        internal void FindOutgoing(int v, int anyOutgoing)
        {
            items[v].OutgoingHalfedge = anyOutgoing;
            foreach (int h in GetHalfedges(v))
                if (mesh.Halfedges[h].AdjacentFace < 0) { items[v].OutgoingHalfedge = h; return; }
        }
    }
}
