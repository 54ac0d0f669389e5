/*
 * Builds triangulated grids and a tetrahedron as KPlanktonMesh and runs edge split, flip, collapse
 * and compaction on them. After each step it checks that the halfedge links and the lists around
 * each vertex still agree. It also checks that flips and collapses are refused where the expected
 * result is a refusal.
 */
using System.Linq;
using KPlankton;
using Rhino.Geometry;
using Xunit;

public class KPlanktonTests
{
    /// <summary>A flat n × n grid of unit squares, each split into two triangles.</summary>
    static KPlanktonMesh Grid(int n)
    {
        // For n = 4 this gives 25 vertices and 32 triangles.
        var m = Host.Grid(n);
        m.Faces.ConvertQuadsToTriangles();
        return m.ToKPlanktonMesh();
    }

    /// <summary>Every link of the used items agrees with the others, and the lists around each vertex line up.</summary>
    static void AssertValid(KPlanktonMesh P)
    {
        for (int h = 0; h < P.Halfedges.Count; h++)
        {
            var he = P.Halfedges[h];
            // Halfedges h and h ^ 1 are the two halves of one edge, 2e and 2e + 1, so they fall
            // unused together.
            if (he.IsUnused) { Assert.True(P.Halfedges[h ^ 1].IsUnused); continue; }
            Assert.Equal(h, P.Halfedges[he.NextHalfedge].PrevHalfedge);
            // The next halfedge starts where h's twin starts, that is, at the vertex where h ends.
            Assert.Equal(P.Halfedges[h ^ 1].StartVertex, P.Halfedges[he.NextHalfedge].StartVertex);
            Assert.Equal(he.AdjacentFace, P.Halfedges[he.NextHalfedge].AdjacentFace);
            Assert.False(P.Vertices[he.StartVertex].IsUnused);
        }
        for (int f = 0; f < P.Faces.Count; f++)
            if (!P.Faces[f].IsUnused) Assert.Equal(3, P.Faces.GetHalfedges(f).Length);
        for (int v = 0; v < P.Vertices.Count; v++)
        {
            if (P.Vertices[v].IsUnused) continue;
            // The outgoing halfedges of v, with its faces and neighbours expected in the same
            // order. The vertex is on the boundary exactly when one of these halfedges has no
            // face.
            var hs = P.Vertices.GetHalfedges(v);
            Assert.All(hs, h => Assert.Equal(v, P.Halfedges[h].StartVertex));
            Assert.Equal(hs.Select(h => P.Halfedges[h].AdjacentFace), P.Vertices.GetVertexFaces(v));
            Assert.Equal(hs.Select(h => P.Halfedges[h ^ 1].StartVertex), P.Vertices.GetVertexNeighbours(v));
            Assert.Equal(hs.Any(h => P.Halfedges[h].AdjacentFace < 0), P.Vertices.IsBoundary(v));
        }
    }

    [Fact]
    public void Split_collapse_flip_and_compact_keep_a_valid_mesh()
    {
        var P = Grid(4);
        int edges = P.Halfedges.Count / 2, faces = P.Faces.Count, vertices = P.Vertices.Count;
        // The first inner edge longer than 1.1 is a diagonal, of length √2 ≈ 1.414; the grid sides
        // have length 1.
        int inner = Enumerable.Range(0, edges).First(e => !P.Halfedges.IsBoundary(2 * e) && P.Halfedges.GetLength(2 * e) > 1.1);
        var ends = P.Halfedges.GetVertices(2 * inner);

        int h = P.Halfedges.TriangleSplitEdge(2 * inner);
        // The new vertex takes the next free index, the old vertex count. The first new edge,
        // index `edges`, runs from it to the split edge's second end.
        Assert.Equal(vertices, P.Halfedges[h].StartVertex);
        Assert.Equal(new[] { vertices, ends[1] }, P.Halfedges.GetVertices(2 * edges));
        // An inner split adds three edges: the new half of the split edge plus one to each
        // opposite vertex. It also adds two faces.
        Assert.Equal(edges + 3, P.Halfedges.Count / 2);
        Assert.Equal(faces + 2, P.Faces.Count);
        AssertValid(P);

        int boundary = Enumerable.Range(0, P.Halfedges.Count / 2).First(e => P.Halfedges.IsBoundary(2 * e));
        Assert.True(P.Halfedges.TriangleSplitEdge(2 * boundary) >= 0, "split on the boundary");
        AssertValid(P);

        // After the split, edge `inner` joins ends[0] to the new vertex. Flipping it must remove
        // every halfedge between those two vertices.
        Assert.True(P.Halfedges.FlipEdge(2 * inner), "flip");
        Assert.Equal(-1, P.Halfedges.FindHalfedge(ends[0], vertices));
        AssertValid(P);

        // In the 5 × 5 vertex grid, 6 and 7 are (1, 1) and (2, 1). The collapse keeps 6 and leaves
        // 7 unused.
        int collapse = P.Halfedges.FindHalfedge(6, 7), gone = 7;
        var positions = P.GetPositions().ToList();
        Assert.Equal(6, P.Halfedges[P.Halfedges.CollapseEdge(collapse)].StartVertex);
        Assert.True(P.Vertices[gone].IsUnused, "gone");
        AssertValid(P);

        P.Compact();
        AssertValid(P);
        Assert.DoesNotContain(P.Vertices, v => v.IsUnused);
        Assert.DoesNotContain(P.Halfedges, x => x.IsUnused);
        // After compaction, the positions must match the old list with vertex 7 removed and the
        // rest in their old order.
        positions.RemoveAt(gone);
        Assert.Equal(positions, P.GetPositions());
        Assert.Equal(P.Faces.Count, P.ToRhinoMesh().Faces.Count);
    }

    [Fact]
    public void Collapse_and_flip_refuse_where_the_mesh_would_break_and_collapse_along_the_boundary()
    {
        // One square split into two triangles: four boundary edges and one inner diagonal.
        var square = Grid(1);
        int diagonal = Enumerable.Range(0, square.Halfedges.Count / 2).First(e => !square.Halfedges.IsBoundary(2 * e));
        int side = Enumerable.Range(0, square.Halfedges.Count / 2).First(e => square.Halfedges.IsBoundary(2 * e));
        Assert.False(square.Halfedges.FlipEdge(2 * side));
        // Collapsing the diagonal is refused; collapsing a side is accepted.
        Assert.Equal(-1, square.Halfedges.CollapseEdge(2 * diagonal));
        AssertValid(square);
        Assert.True(square.Halfedges.CollapseEdge(2 * side) >= 0);
        AssertValid(square);

        var tetrahedron = new Mesh();
        foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(0, 1, 0), new Point3d(0, 0, 1) }) tetrahedron.Vertices.Add(p.X, p.Y, p.Z);
        foreach (var f in new[] { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 1, 2, 3 }, new[] { 2, 0, 3 } }) tetrahedron.Faces.AddFace(f[0], f[1], f[2]);
        var closed = tetrahedron.ToKPlanktonMesh();
        // On the closed tetrahedron no vertex is on the boundary, and both the flip and the
        // collapse of edge 0 are refused.
        Assert.False(closed.Vertices.IsBoundary(0));
        Assert.False(closed.Halfedges.FlipEdge(0));
        Assert.Equal(-1, closed.Halfedges.CollapseEdge(0));
        AssertValid(closed);
    }
}
