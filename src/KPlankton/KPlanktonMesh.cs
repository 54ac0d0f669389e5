using System.Collections.Generic;
using System.Linq;

namespace KPlankton
{
    /// <summary>
    /// A half-edge mesh. Edge e is the pair of halfedges 2e and 2e+1. A face lies to the left of
    /// each of its halfedges; a halfedge with no face (AdjacentFace -1) runs along the boundary.
    /// Removed items stay in their lists, marked unused, until Compact.
    /// </summary>
    public class KPlanktonMesh
    {
        public KPlanktonMesh()
        {
            Vertices = new KPlanktonVertexList(this);
            Halfedges = new KPlanktonHalfedgeList(this);
            Faces = new KPlanktonFaceList(this);
        }

        public KPlanktonVertexList Vertices { get; }
        public KPlanktonHalfedgeList Halfedges { get; }
        public KPlanktonFaceList Faces { get; }

        /// <summary>The position of every vertex, in index order.</summary>
        public IEnumerable<Rhino.Geometry.Point3d> GetPositions() => Vertices.Select(v => v.ToPoint3d());

        /// <summary>Drops unused vertices, edges and faces, keeping the order of the ones left.</summary>
        public void Compact()
        {
            var vMap = Renumber(Vertices.Count, i => !Vertices[i].IsUnused);
            var hMap = Renumber(Halfedges.Count, i => !Halfedges[i & ~1].IsUnused);
            var fMap = Renumber(Faces.Count, i => !Faces[i].IsUnused);
            int Map(int[] map, int i) => i < 0 ? i : map[i];

            var vs = Vertices.Where((v, i) => vMap[i] >= 0).ToList();
            var hs = Halfedges.Where((h, i) => hMap[i] >= 0).ToList();
            var fs = Faces.Where((f, i) => fMap[i] >= 0).ToList();
            foreach (var v in vs) v.OutgoingHalfedge = Map(hMap, v.OutgoingHalfedge);
            foreach (var h in hs)
            {
                h.StartVertex = Map(vMap, h.StartVertex);
                h.AdjacentFace = Map(fMap, h.AdjacentFace);
                h.NextHalfedge = Map(hMap, h.NextHalfedge);
                h.PrevHalfedge = Map(hMap, h.PrevHalfedge);
            }
            foreach (var f in fs) f.FirstHalfedge = Map(hMap, f.FirstHalfedge);
            Vertices.Replace(vs);
            Halfedges.Replace(hs);
            Faces.Replace(fs);
        }

        /// <summary>New indices for the kept items, -1 for the others.</summary>
        static int[] Renumber(int count, System.Func<int, bool> keep)
        {
            var map = new int[count];
            int next = 0;
            for (int i = 0; i < count; i++) map[i] = keep(i) ? next++ : -1;
            return map;
        }
    }

    public class KPlanktonVertex
    {
        public double X, Y, Z;
        /// <summary>A halfedge leaving this vertex: the boundary one where it has one. -1 when unused.</summary>
        public int OutgoingHalfedge = -1;
        public bool IsUnused => OutgoingHalfedge < 0;
    }

    public class KPlanktonHalfedge
    {
        public int StartVertex = -1, AdjacentFace = -1, NextHalfedge = -1, PrevHalfedge = -1;
        public bool IsUnused => StartVertex < 0;
    }

    public class KPlanktonFace
    {
        public int FirstHalfedge = -1;
        public bool IsUnused => FirstHalfedge < 0;
    }

    /// <summary>A list owned by a mesh.</summary>
    public abstract class KPlanktonList<T> : IEnumerable<T>
    {
        protected readonly KPlanktonMesh mesh;
        protected List<T> items = new List<T>();
        protected KPlanktonList(KPlanktonMesh mesh) { this.mesh = mesh; }

        public int Count => items.Count;
        public T this[int index] => items[index];
        internal int Add(T item) { items.Add(item); return items.Count - 1; }
        internal void Replace(List<T> kept) => items = kept;
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class KPlanktonFaceList : KPlanktonList<KPlanktonFace>
    {
        internal KPlanktonFaceList(KPlanktonMesh mesh) : base(mesh) { }

        /// <summary>The halfedges around the face, from its first one.</summary>
        public int[] GetHalfedges(int face)
        {
            var list = new List<int>();
            int h = items[face].FirstHalfedge;
            do { list.Add(h); h = mesh.Halfedges[h].NextHalfedge; } while (h != items[face].FirstHalfedge && list.Count <= mesh.Halfedges.Count);
            return list.ToArray();
        }

        public int[] GetFaceVertices(int face) => GetHalfedges(face).Select(h => mesh.Halfedges[h].StartVertex).ToArray();

        /// <summary>Adds a face on halfedges already linked into a loop.</summary>
        internal int AddFace(params int[] loop)
        {
            int f = Add(new KPlanktonFace { FirstHalfedge = loop[0] });
            mesh.Halfedges.Link(f, loop);
            return f;
        }
    }

    /// <summary>Gives the length that the edge of a halfedge should have.</summary>
    public interface ITargetLength
    {
        double Calculate(KPlanktonMesh P, int HE);
    }
}
