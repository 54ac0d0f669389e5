using System.Linq;

namespace KPlankton
{
    /// <summary>The halfedges, and the edge operations that keep the mesh valid.</summary>
    public class KPlanktonHalfedgeList : KPlanktonList<KPlanktonHalfedge>
    {
        internal KPlanktonHalfedgeList(KPlanktonMesh mesh) : base(mesh) { }

        public int GetPairHalfedge(int h) => h ^ 1;
        /// <summary>The start and end vertices of the halfedge.</summary>
        public int[] GetVertices(int h) => new[] { items[h].StartVertex, items[h ^ 1].StartVertex };
        /// <summary>True when either side of the edge has no face.</summary>
        public bool IsBoundary(int h) => items[h].AdjacentFace < 0 || items[h ^ 1].AdjacentFace < 0;

        public double GetLength(int h)
        {
            var v = GetVertices(h);
            return mesh.Vertices[v[0]].ToPoint3d().DistanceTo(mesh.Vertices[v[1]].ToPoint3d());
        }

        /// <summary>The halfedge from a to b, or -1.</summary>
        public int FindHalfedge(int a, int b) =>
            mesh.Vertices.GetHalfedges(a).Where(h => items[h ^ 1].StartVertex == b).DefaultIfEmpty(-1).First();

        /// <summary>Adds the edge a–b as halfedges a→b and b→a, unlinked; returns the first.</summary>
        internal int AddPair(int a, int b)
        {
            int h = Add(new KPlanktonHalfedge { StartVertex = a });
            Add(new KPlanktonHalfedge { StartVertex = b });
            return h;
        }

        void Join(int a, int b) { items[a].NextHalfedge = b; items[b].PrevHalfedge = a; }

        /// <summary>Makes the halfedges a loop around the face (-1 for a boundary run).</summary>
        internal void Link(int face, params int[] loop)
        {
            for (int i = 0; i < loop.Length; i++)
            {
                items[loop[i]].AdjacentFace = face;
                Join(loop[i], loop[(i + 1) % loop.Length]);
            }
        }

        /// <summary>
        /// Turns the edge between two triangles to join their other two corners. Refuses on the
        /// boundary, where those corners are already joined, or where an end would be left with
        /// too few edges.
        /// </summary>
        public bool FlipEdge(int h)
        {
            int p = h ^ 1;
            int f1 = items[h].AdjacentFace, f2 = items[p].AdjacentFace;
            if (items[h].IsUnused || f1 < 0 || f2 < 0) return false;
            int hn = items[h].NextHalfedge, hp = items[h].PrevHalfedge, pn = items[p].NextHalfedge, pp = items[p].PrevHalfedge;
            if (items[hp].PrevHalfedge != hn || items[pp].PrevHalfedge != pn) return false; // not two triangles
            int s = items[h].StartVertex, e = items[p].StartVertex, l = items[hp].StartVertex, r = items[pp].StartVertex;
            if (l == r || FindHalfedge(l, r) >= 0 || TooFewEdges(s) || TooFewEdges(e)) return false;

            items[h].StartVertex = r;
            items[p].StartVertex = l;
            Link(f1, h, hp, pn);
            Link(f2, p, pp, hn);
            mesh.Faces[f1].FirstHalfedge = h;
            mesh.Faces[f2].FirstHalfedge = p;
            if (mesh.Vertices[s].OutgoingHalfedge == h) mesh.Vertices[s].OutgoingHalfedge = pn;
            if (mesh.Vertices[e].OutgoingHalfedge == p) mesh.Vertices[e].OutgoingHalfedge = hn;
            return true;
        }

        /// <summary>Whether the vertex would be left degenerate by losing an edge.</summary>
        bool TooFewEdges(int v) => mesh.Vertices.GetValence(v) < (mesh.Vertices.IsBoundary(v) ? 3 : 4);

        /// <summary>
        /// Splits the edge of h at its middle with a new vertex, and each triangle beside it in
        /// two. The new vertex, edges and faces go at the ends of their lists, the edge that
        /// continues the split one first. Returns the new halfedge that starts at the new vertex
        /// and runs along the split edge.
        /// </summary>
        public int TriangleSplitEdge(int h)
        {
            if (items[h].IsUnused) return -1;
            int p = h ^ 1;
            int s = items[h].StartVertex, e = items[p].StartVertex;
            int f1 = items[h].AdjacentFace, f2 = items[p].AdjacentFace;
            int hn = items[h].NextHalfedge, hp = items[h].PrevHalfedge, pn = items[p].NextHalfedge, pp = items[p].PrevHalfedge;
            if ((f1 >= 0 && items[hp].PrevHalfedge != hn) || (f2 >= 0 && items[pp].PrevHalfedge != pn)) return -1;

            int m = mesh.Vertices.Add((mesh.Vertices[s].ToPoint3d() + mesh.Vertices[e].ToPoint3d()) / 2);
            int a = AddPair(m, e), b = a + 1;
            items[p].StartVertex = m;
            if (mesh.Vertices[e].OutgoingHalfedge == p) mesh.Vertices[e].OutgoingHalfedge = b;

            if (f1 >= 0)
            {
                int l = items[hp].StartVertex;
                int c = AddPair(m, l), d = c + 1;
                Link(f1, h, c, hp);
                mesh.Faces[f1].FirstHalfedge = h;
                mesh.Faces.AddFace(a, hn, d);
            }
            else
            {
                Join(h, a);
                Join(a, hn);
                items[a].AdjacentFace = -1;
            }

            if (f2 >= 0)
            {
                int r = items[pp].StartVertex;
                int f = AddPair(m, r), g = f + 1;
                Link(f2, p, pn, g);
                mesh.Faces[f2].FirstHalfedge = p;
                mesh.Faces.AddFace(b, f, pp);
            }
            else
            {
                Join(pp, b);
                Join(b, p);
                items[b].AdjacentFace = -1;
            }

            mesh.Vertices.FindOutgoing(m, a);
            return a;
        }

        /// <summary>
        /// Merges the end vertex of h into its start vertex, removing the edge and the triangles on
        /// it. Refuses (-1) where the result would not be a valid mesh: the two ends share a
        /// neighbour other than the triangles' corners, an inner edge joins two boundary vertices,
        /// or a corner would be left with too few edges. Returns a halfedge leaving the kept vertex.
        /// </summary>
        public int CollapseEdge(int h)
        {
            if (items[h].IsUnused) return -1;
            int p = h ^ 1;
            int s = items[h].StartVertex, e = items[p].StartVertex;
            int f1 = items[h].AdjacentFace, f2 = items[p].AdjacentFace;
            int hn = items[h].NextHalfedge, hp = items[h].PrevHalfedge, pn = items[p].NextHalfedge, pp = items[p].PrevHalfedge;
            if ((f1 >= 0 && items[hp].PrevHalfedge != hn) || (f2 >= 0 && items[pp].PrevHalfedge != pn)) return -1;
            int l = f1 >= 0 ? items[hp].StartVertex : -1, r = f2 >= 0 ? items[pp].StartVertex : -1;

            var common = mesh.Vertices.GetVertexNeighbours(s).Intersect(mesh.Vertices.GetVertexNeighbours(e));
            if (!common.OrderBy(v => v).SequenceEqual(new[] { l, r }.Where(v => v >= 0).OrderBy(v => v))) return -1;
            if (!IsBoundary(h) && mesh.Vertices.IsBoundary(s) && mesh.Vertices.IsBoundary(e)) return -1;
            if ((l >= 0 && TooFewEdges(l)) || (r >= 0 && TooFewEdges(r))) return -1;

            var fromE = mesh.Vertices.GetHalfedges(e);
            int kept;
            if (f1 >= 0)
            {
                // hp (l→s) takes the place of l→e, and the edge e→l goes.
                Replace(hn ^ 1, hp);
                Remove(hn);
                mesh.Faces[f1].FirstHalfedge = -1;
                kept = hp ^ 1;
            }
            else
            {
                Join(items[h].PrevHalfedge, items[h].NextHalfedge);
                kept = hn;
            }
            if (f2 >= 0)
            {
                // pn (s→r) takes the place of e→r, and the edge r→e goes.
                Replace(pp ^ 1, pn);
                if (mesh.Vertices[r].OutgoingHalfedge == pp) mesh.Vertices[r].OutgoingHalfedge = pn ^ 1;
                Remove(pp);
                mesh.Faces[f2].FirstHalfedge = -1;
                if (f1 < 0) kept = pn;
            }
            else Join(items[p].PrevHalfedge, items[p].NextHalfedge);

            foreach (int o in fromE)
                if (!items[o].IsUnused) items[o].StartVertex = s;
            Remove(h);
            mesh.Vertices[e].OutgoingHalfedge = -1;
            mesh.Vertices.FindOutgoing(s, kept);
            return kept;
        }

        /// <summary>Puts halfedge with in the place of halfedge old, in old's face and loop.</summary>
        void Replace(int old, int with)
        {
            var o = items[old];
            int start = o.StartVertex;
            items[with].AdjacentFace = o.AdjacentFace;
            Join(o.PrevHalfedge, with);
            Join(with, o.NextHalfedge);
            if (o.AdjacentFace >= 0 && mesh.Faces[o.AdjacentFace].FirstHalfedge == old) mesh.Faces[o.AdjacentFace].FirstHalfedge = with;
            if (mesh.Vertices[start].OutgoingHalfedge == old) mesh.Vertices[start].OutgoingHalfedge = with;
        }

        /// <summary>Marks both halfedges of the edge unused.</summary>
        void Remove(int h)
        {
            items[h] = new KPlanktonHalfedge();
            items[h ^ 1] = new KPlanktonHalfedge();
        }
    }
}
