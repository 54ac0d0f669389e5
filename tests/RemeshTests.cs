/*
 * Tests the TriRemesh component on a quad grid, a folded mesh, a closed curve, Breps, a plane
 * surface and SubDs. Remesh sets the inputs and solves, then returns the component so a test can
 * read its mesh (0), ngon mesh (1) and crease lines (2). Edges counts how many faces use each
 * edge: a count of 1 marks an outline edge, and IsClosed asks for 2 everywhere. Most tests check
 * the average edge length against the target, that vertices stay within bounds, and that the
 * outline totals the expected length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Kangaroo2Component.KMeshMachine;
using Rhino.Geometry;
using Xunit;

public class RemeshTests
{
    /// <summary>
    /// Slot 0 takes the geometry, 4 the length, 2 the sharp flag and 3 the features. Length and
    /// sharp are set only when given, so the component uses its own defaults otherwise; features
    /// are always set, even when empty.
    /// </summary>
    static TriRemesh Remesh(object geometry, double? length = null, bool? sharp = null, params object[] features)
    {
        var remesh = new TriRemesh();
        remesh.Set(0, geometry);
        if (length != null) remesh.Set(4, length.Value);
        if (sharp != null) remesh.Set(2, sharp.Value);
        remesh.Set(3, features);
        Host.Place(remesh).NewSolution(false);
        return remesh;
    }

    /// <summary>
    /// Each distinct edge is measured once, because the dictionary keys are unique.
    /// </summary>
    static List<double> EdgeLengths(Mesh m) => Edges(m).Keys.Select(e => m.Vertices[e.Item1].DistanceTo(m.Vertices[e.Item2])).ToList();

    /// <summary>Each edge of the mesh's faces, with how many faces use it.</summary>
    static Dictionary<(int, int), int> Edges(Mesh m)
    {
        var edges = new Dictionary<(int, int), int>();
        foreach (var f in m.Faces)
            for (int j = 0; j < 3; j++)
            {
                // Only corners 0 to 2 are read, so edges are counted as triangles. Sorting the two
                // indices makes the edges (3,7) and (7,3) share one key.
                var key = (Math.Min(f[j], f[(j + 1) % 3]), Math.Max(f[j], f[(j + 1) % 3]));
                edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
            }
        return edges;
    }

    /// <summary>
    /// True when the point lies within 1e-9 of any side of the square [0,10]×[0,10].
    /// </summary>
    static bool OnOutline(Point3d p) => Math.Min(Math.Min(p.X, 10 - p.X), Math.Min(p.Y, 10 - p.Y)) < 1e-9;

    [Fact]
    public void TriRemesh_turns_a_quad_grid_into_triangles_of_the_asked_length_on_it_keeping_the_outline()
    {
        var grid = Host.Grid(10);
        var remesh = Remesh(grid, 0.5);
        Assert.All(grid.Faces, f => Assert.True(f.IsQuad));

        var t = remesh.Out<Mesh>(0).Single();
        var lengths = EdgeLengths(t);
        // With a target of 0.5, fewer than 1% of edges may exceed 0.667, and below the max of 0.75
        // fewer than 5% may fall under 0.4.
        Assert.True(lengths.Count(l => l > 0.5 * 4 / 3) < lengths.Count / 100, "long edges stay only where a neighbour changed in the last pass");
        Assert.True(lengths.Max() < 0.5 * 1.5);
        Assert.True(lengths.Count(l => l < 0.4) < lengths.Count / 20);
        Assert.InRange(lengths.Average(), 0.45, 0.55);
        Assert.All(t.Vertices, v => Assert.True(Math.Abs(v.Z) < 1e-9 && v.X > -1e-9 && v.X < 10 + 1e-9 && v.Y > -1e-9 && v.Y < 10 + 1e-9));
        var naked = Edges(t).Where(e => e.Value == 1).Select(e => e.Key).ToList();
        Assert.All(naked, e => Assert.True(OnOutline(t.Vertices[e.Item1]) && OnOutline(t.Vertices[e.Item2])));
        // Naked edges summing to 40, the perimeter of the 10×10 square, means the outline is
        // complete.
        Assert.Equal(40, naked.Sum(e => t.Vertices[e.Item1].DistanceTo(t.Vertices[e.Item2])), 6);
        // Output 1 is expected to have one ngon for each vertex of output 0.
        Assert.Equal(t.Vertices.Count, remesh.Out<Mesh>(1).Single().Ngons.Count);
    }

    [Fact]
    public void TriRemesh_keeps_folds_only_when_sharp_fills_closed_curves_defaults_its_length_and_holds_feature_points()
    {
        // An 11×11 vertex grid that is flat for rows j ≤ 5 and rises in Z above them, giving a 90°
        // fold along y = 5, z = 0, running x from 0 to 10.
        var fold = new Mesh();
        for (int j = 0; j <= 10; j++)
            for (int i = 0; i <= 10; i++) fold.Vertices.Add(i, Math.Min(j, 5), Math.Max(j - 5, 0));
        for (int j = 0; j < 10; j++)
            for (int i = 0; i < 10; i++) fold.Faces.AddFace(j * 11 + i, j * 11 + i + 1, (j + 1) * 11 + i + 1, (j + 1) * 11 + i);
        // Sums the crease lines that lie wholly on the fold: the full length of 10 when sharp,
        // none otherwise.
        double FoldLength(bool sharp) => Remesh(fold, 0.5, sharp).Out<Line>(2)
            .Where(l => Math.Abs(l.From.Y - 5) + Math.Abs(l.From.Z) + Math.Abs(l.To.Y - 5) + Math.Abs(l.To.Z) < 1e-6).Sum(l => l.Length);
        Assert.Equal(10, FoldLength(true), 6);
        Assert.Equal(0, FoldLength(false));

        var rectangle = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 2, 0), new Point3d(0, 2, 0), new Point3d(0, 0, 0) });
        var filled = Remesh(rectangle, 0.3).Out<Mesh>(0).Single();
        // Each triangle's area is half the length of the cross product of two of its sides; a
        // total of 8 means the 4×2 rectangle is fully covered.
        double area = filled.Faces.Sum(f => Vector3d.CrossProduct(filled.Vertices[f.B] - filled.Vertices[f.A], filled.Vertices[f.C] - filled.Vertices[f.A]).Length / 2);
        Assert.Equal(8, area, 6);
        Assert.All(filled.Vertices, v => Assert.True(v.X > -1e-9 && v.X < 4 + 1e-9 && v.Y > -1e-9 && v.Y < 2 + 1e-9));

        // With no length set, the average should come within 10% of √200/30 ≈ 0.471, which is the
        // grid's diagonal divided by 30.
        Assert.InRange(EdgeLengths(Remesh(Host.Grid(10)).Out<Mesh>(0).Single()).Average(), 0.9 * Math.Sqrt(200) / 30, 1.1 * Math.Sqrt(200) / 30);

        var feature = new Point3d(3, 4, 0);
        // The feature point (3,4,0) must become an exact vertex.
        Assert.Contains(Remesh(Host.Grid(10), 0.5, null, feature).Out<Mesh>(0).Single().Vertices, v => v.DistanceTo(feature) < 1e-9);
    }

    /// <summary>Whether every edge, with vertices at one position taken as one, bounds exactly two faces.</summary>
    static bool IsClosed(Mesh m)
    {
        var at = new Dictionary<Point3d, int>();
        // Only exactly equal positions merge. Because at.Count is read before the new entry is
        // stored, indices run 0, 1, 2 in order of first appearance.
        var tv = m.Vertices.Select(p => at.TryGetValue(p, out int i) ? i : (at[p] = at.Count)).ToArray();
        var welded = new Mesh();
        welded.Vertices.AddVertices(at.Keys);
        foreach (var f in m.Faces) welded.Faces.AddFace(tv[f.A], tv[f.B], tv[f.C]);
        return Edges(welded).Values.All(n => n == 2);
    }

    /// <summary>A closed convex polyhedron: its corners and the corner loops of its faces, facing out.</summary>
    static Mesh Polyhedron(Point3d[] corners, params int[][] faces)
    {
        var m = new Mesh();
        m.Vertices.AddVertices(corners);
        // A three-corner face repeats f[2] as its fourth index, giving a triangle; a four-corner
        // face uses all four.
        foreach (var f in faces) m.Faces.AddFace(f[0], f[1], f[2], f[f.Length - 1]);
        return m;
    }

    /// <summary>Remeshed with Sharp true: a closed triangle mesh on the polyhedron's faces that keeps its corners.</summary>
    static void RemeshedOnto(object geometry, Mesh polyhedron, double length)
    {
        var t = Remesh(geometry, length, true).Out<Mesh>(0).Single();
        Assert.True(IsClosed(t));
        Assert.All(t.Faces, f => Assert.True(f.IsTriangle));
        // Signed distance from v to the plane of face f, using the outward normal from corners A,
        // B and C.
        double Above(MeshFace f, Point3d v)
        {
            Point3d a = polyhedron.Vertices[f.A];
            var n = Vector3d.CrossProduct(polyhedron.Vertices[f.B] - a, polyhedron.Vertices[f.C] - a);
            n.Unitize();
            return (v - a) * n;
        }
        // On a convex polyhedron the largest signed distance is zero only for a point on the
        // surface: it is inside every plane and on at least one.
        Assert.All(t.Vertices, v => Assert.InRange(polyhedron.Faces.Max(f => Above(f, v)), -1e-6, 1e-6));
        Assert.All(polyhedron.Vertices, c => Assert.Contains(t.Vertices, v => v.DistanceTo(c) < 1e-9));
    }

    [Fact]
    public void TriRemesh_on_a_box_Brep_keeps_its_twelve_edges_as_creases_and_its_corners_and_a_prism_Brep_closes()
    {
        var box = Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(4, 4, 4)));
        var remesh = Remesh(box, 0.5);

        var t = remesh.Out<Mesh>(0).Single();
        Assert.True(IsClosed(t));
        Assert.InRange(EdgeLengths(t).Average(), 0.45, 0.55);
        bool OnBox(Point3d p) => new[] { p.X, p.Y, p.Z }.Any(c => Math.Abs(c) < 1e-9 || Math.Abs(c - 4) < 1e-9) && new[] { p.X, p.Y, p.Z }.All(c => c > -1e-9 && c < 4 + 1e-9);
        Assert.All(t.Vertices, v => Assert.True(OnBox(v), $"{v} is off the box"));
        for (int corner = 0; corner < 8; corner++)
        {
            // Each bit of the corner index picks 0 or 4 on one axis; for example, 5 gives (4,0,4).
            var p = new Point3d(corner & 1, (corner >> 1) & 1, (corner >> 2) & 1) * 4;
            Assert.Contains(t.Vertices, v => v == p);
        }
        var creases = remesh.Out<Line>(2);
        // Twelve box edges of length 4 make 48.
        Assert.Equal(48, creases.Sum(l => l.Length), 6);
        // A point on a box edge has at least two coordinates at 0 or 4.
        bool OnBoxEdge(Point3d p) => new[] { p.X, p.Y, p.Z }.Count(c => Math.Abs(c) < 1e-9 || Math.Abs(c - 4) < 1e-9) >= 2;
        Assert.All(creases, l => Assert.True(OnBoxEdge(l.From) && OnBoxEdge(l.To)));

        // With sharp set to false, the same box gives no crease lines.
        Assert.Empty(Remesh(box, 0.5, false).Out<Line>(2));

        var prism = Polyhedron(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(1, 1.5, 0), new Point3d(0, 0, 3), new Point3d(2, 0, 3), new Point3d(1, 1.5, 3) },
            new[] { 0, 2, 1 }, new[] { 3, 4, 5 }, new[] { 0, 1, 4, 3 }, new[] { 1, 2, 5, 4 }, new[] { 2, 0, 3, 5 });
        // The prism goes through SubD to a Brep, so the remesh must still close up on its flat
        // faces and keep all six corners.
        RemeshedOnto(SubD.CreateFromMesh(prism).ToBrep(SubDToBrepOptions.DefaultPacked), prism, 0.3);
    }

    [Fact]
    public void TriRemesh_on_a_plane_surface_gives_a_flat_patch_keeping_its_outline()
    {
        var surface = new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10));
        var t = Remesh(surface, 0.5).Out<Mesh>(0).Single();

        Assert.All(t.Vertices, v => Assert.True(Math.Abs(v.Z) < 1e-9 && v.X > -1e-9 && v.X < 10 + 1e-9 && v.Y > -1e-9 && v.Y < 10 + 1e-9));
        var naked = Edges(t).Where(e => e.Value == 1).Select(e => e.Key).ToList();
        Assert.All(naked, e => Assert.True(OnOutline(t.Vertices[e.Item1]) && OnOutline(t.Vertices[e.Item2])));
        Assert.Equal(40, naked.Sum(e => t.Vertices[e.Item1].DistanceTo(t.Vertices[e.Item2])), 6);
        Assert.InRange(EdgeLengths(t).Average(), 0.45, 0.55);
    }

    [Fact]
    public void TriRemesh_on_a_SubD_remeshes_its_control_net()
    {
        var t = Remesh(SubD.CreateFromMesh(Host.Grid(10)), 0.5).Out<Mesh>(0).Single();

        Assert.All(t.Vertices, v => Assert.True(Math.Abs(v.Z) < 1e-9 && v.X > -1e-9 && v.X < 10 + 1e-9 && v.Y > -1e-9 && v.Y < 10 + 1e-9));
        // An area of 100 matches the flat 10×10 net, so the control net is used rather than a
        // smoothed limit surface.
        Assert.Equal(100, t.Faces.Sum(f => Vector3d.CrossProduct(t.Vertices[f.B] - t.Vertices[f.A], t.Vertices[f.C] - t.Vertices[f.A]).Length / 2), 6);
        Assert.InRange(EdgeLengths(t).Average(), 0.45, 0.55);

        var pyramid = Polyhedron(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 0), new Point3d(0, 2, 0), new Point3d(1, 1, 1.6) },
            new[] { 0, 3, 2, 1 }, new[] { 0, 1, 4 }, new[] { 1, 2, 4 }, new[] { 2, 3, 4 }, new[] { 3, 0, 4 });
        // The pyramid SubD is passed directly and must remesh onto its five flat faces, keeping
        // its apex.
        RemeshedOnto(SubD.CreateFromMesh(pyramid), pyramid, 0.3);
    }
}
