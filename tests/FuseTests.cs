/*
 * Builds closed boxes of unit quads and feeds two overlapping ones to SubDFuse, once for each
 * option and smoothing count. Each SubD result is turned back into a mesh, and the checks are
 * which box's vertices survive, whether the result is closed, and how smoothing moves the seam.
 * Boxes that do not meet are also tried.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Kangaroo2Component.UtilityComponents;
using Rhino.Geometry;
using Xunit;

public class FuseTests
{
    /// <summary>A closed box of unit quads from min, n units along each axis, faces facing out.</summary>
    static Mesh Box(Point3d min, int n)
    {
        var m = new Mesh();
        // Lays an (n + 1) × (n + 1) grid of vertices from o along u and v, then n × n quads over
        // it. Sides share no vertices, so for n = 2 the box has 6 × 9 = 54 vertices.
        void Side(Point3d o, Vector3d u, Vector3d v)
        {
            int start = m.Vertices.Count;
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++) m.Vertices.Add(o + u * i + v * j);
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    m.Faces.AddFace(start + j * (n + 1) + i, start + j * (n + 1) + i + 1, start + (j + 1) * (n + 1) + i + 1, start + (j + 1) * (n + 1) + i);
        }
        Vector3d x = Vector3d.XAxis, y = Vector3d.YAxis, z = Vector3d.ZAxis;
        var far = min + new Vector3d(n, n, n);
        // Each quad runs u then v, so u × v is the outward normal. For example y × x = −z on the
        // bottom side at min, and (−x) × (−y) = z on the top side at far.
        Side(min, y, x);
        Side(min, x, z);
        Side(min, z, y);
        Side(far, -x, -y);
        Side(far, -z, -x);
        Side(far, -y, -z);
        return m;
    }

    /// <summary>
    /// The second box is always a 2-unit box at the shift. The net is null when SubDFuse outputs no
    /// SubD.
    /// </summary>
    static (string message, Mesh net) Fuse(int option, Vector3d shift, int smoothing = 10, Mesh a = null)
    {
        var fuse = new SubDFuse();
        fuse.Set(0, a ?? Box(Point3d.Origin, 2));
        fuse.Set(1, Box(Point3d.Origin + shift, 2));
        fuse.Set(2, option);
        fuse.Set(3, smoothing);
        Host.Place(fuse).NewSolution(false);
        var subd = fuse.Out<SubD>(0).SingleOrDefault();
        return (fuse.Message, subd == null ? null : Mesh.CreateFromSubD(subd, 0));
    }

    /// <summary>
    /// A point must lie strictly inside, by a margin of 1e-9, so points on the box's surface count
    /// as outside.
    /// </summary>
    static bool Inside(Point3d p, Point3d min) =>
        new[] { p.X - min.X, p.Y - min.Y, p.Z - min.Z }.All(c => c > 1e-9 && c < 2 - 1e-9);

    /// <summary>
    /// Takes each face's vertex indices once, so the result holds only the vertices some face uses.
    /// </summary>
    static Point3d[] Used(Mesh net) => net.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().Select(i => net.Vertices[i]).ToArray();

    [Fact]
    public void Fuse_joins_the_parts_of_two_boxes_that_each_option_keeps()
    {
        var shift = new Vector3d(1, 0.5, 0.5);
        // For each option, the entries say whether A's kept vertices lie inside B and whether B's
        // lie inside A. For example, A-B keeps A outside B, plus B's part inside A.
        var expected = new[] { ("Union", false, false), ("Intersection", true, true), ("A-B", false, true), ("B-A", true, false) };
        for (int option = 0; option < 4; option++)
        {
            var (message, net) = Fuse(option, shift, 0);
            var (name, aInsideB, bInsideA) = expected[option];
            Assert.Equal(name, message);
            Assert.True(net.IsClosed, name);
            var used = Used(net);
            var fromA = used.Where(p => Math.Abs(p.Y - Math.Round(p.Y)) < 1e-9).ToList();
            var fromB = used.Except(fromA).ToList();
            Assert.NotEmpty(fromA);
            Assert.NotEmpty(fromB);
            Assert.All(fromA, p => Assert.Equal(aInsideB, Inside(p, Point3d.Origin + shift)));
            Assert.All(fromB, p => Assert.Equal(bInsideA, Inside(p, Point3d.Origin)));
        }
    }

    [Fact]
    public void Fuse_smooths_the_seam_and_gives_no_faces_for_boxes_that_do_not_meet()
    {
        var input = Box(Point3d.Origin, 2);
        var rough = Used(Fuse(0, new Vector3d(1, 0.5, 0.5), 0, input).net);
        // Fusing must leave the mesh that was passed in with its 54 vertices.
        Assert.Equal(54, input.Vertices.Count);
        var smooth = Used(Fuse(0, new Vector3d(1, 0.5, 0.5), 10).net);
        // Smoothing keeps the same number of used vertices but moves some of them.
        Assert.Equal(rough.Length, smooth.Length);
        Assert.Contains(smooth, p => !rough.Contains(p));
        // (3, 2.5, 2.5) is B's far corner, the shift plus 2 on each axis. It is expected to stay
        // exactly in place.
        Assert.Contains(smooth, p => p == new Point3d(3, 2.5, 2.5));
        var net = Fuse(0, new Vector3d(1, 0.5, 0.5), 4).net;
        Assert.All(net.Vertices, p => Assert.True(p.IsValid, $"{p} is not a point"));
        Assert.Equal(net.Vertices.Count, Used(net).Length);

        // Shifted 5 along X, B spans 5 to 7 while A spans 0 to 2, so nothing overlaps.
        Assert.Empty(Fuse(0, new Vector3d(5, 0, 0)).net.Faces);
    }
}
