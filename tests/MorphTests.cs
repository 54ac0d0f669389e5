/*
 * Tests two morph components: a Moebius transform of points, circles, arcs, curves and meshes, and
 * a map of pieces from reference polygons onto mesh faces. Each helper builds a component, sets
 * its inputs by slot index, places it with Host, runs one solution and reads the outputs. Expected
 * positions come from MoebiusTransform.Hyperturn.MorphPoint or are worked out by hand. Some checks
 * also confirm that the input geometry is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Kangaroo2Component.UtilityComponents;
using Rhino.Geometry;
using Xunit;

public class MorphTests
{
    /// <summary>
    /// Slot 0 takes the geometry, slot 2 the angle t and slot 4 the fix flag; Single makes the test
    /// fail unless output 0 holds exactly one item.
    /// </summary>
    static object Moebius(object geometry, double t = Math.PI / 4, bool fix = false)
    {
        var morph = new MoebiusTransform();
        morph.Set(0, geometry);
        morph.Set(2, t);
        morph.Set(4, fix);
        Host.Place(morph).NewSolution(false);
        return morph.Out<object>(0).Single();
    }

    [Fact]
    public void Moebius_keeps_points_on_the_circle_moves_others_and_comes_back_after_a_full_turn()
    {
        // Points on the unit circle in the XY plane should stay where they are.
        Host.Near(new Point3d(1, 0, 0), (Point3d)Moebius(new Point3d(1, 0, 0)));
        Host.Near(new Point3d(0, -1, 0), (Point3d)Moebius(new Point3d(0, -1, 0)));
        // With t = π/4 the origin should rise to tan(π/8) ≈ 0.414 on the Z axis.
        Host.Near(new Point3d(0, 0, Math.Tan(Math.PI / 8)), (Point3d)Moebius(Point3d.Origin));
        // A full turn of 2π should bring a point off the circle back to its start.
        Host.Near(new Point3d(0.3, 0.2, 0.5), (Point3d)Moebius(new Point3d(0.3, 0.2, 0.5), 2 * Math.PI));
    }

    [Fact]
    public void Moebius_maps_circles_arcs_curves_and_meshes_and_FixSphere_shifts_and_scales()
    {
        // Reference transform built with the same angle and unit circle as the helper's defaults,
        // so single points can be checked against whole mapped shapes.
        var hyperturn = new MoebiusTransform.Hyperturn(Math.PI / 4, new Circle(1), 0, false);
        var tilted = new Circle(new Plane(new Point3d(0.2, 0, 0.1), new Vector3d(1, 0, 1), Vector3d.YAxis), 0.5);
        foreach (var circle in new[] { new Circle(1), new Circle(1 / 0.666), new Circle(3.003003), tilted })
        {
            var outCircle = (Circle)Moebius(circle);
            // Eight points at 45° steps, mapped one by one, must lie on the output circle: at its
            // radius from the centre and in its plane, to 6 decimals.
            for (int k = 0; k < 8; k++)
            {
                var p = hyperturn.MorphPoint(circle.PointAt(k * Math.PI / 4));
                Assert.Equal(outCircle.Radius, outCircle.Center.DistanceTo(p), 6);
                Assert.Equal(0, (p - outCircle.Center) * outCircle.Plane.Normal, 6);
            }
        }

        var arc = new Arc(new Point3d(1, 0, 0), new Point3d(0, 0.5, 0.5), new Point3d(-1, 0, 0));
        var outArc = (Arc)Moebius(arc);
        Host.Near(hyperturn.MorphPoint(arc.StartPoint), outArc.StartPoint);
        Host.Near(hyperturn.MorphPoint(arc.EndPoint), outArc.EndPoint);

        // This quarter arc lies on the unit circle, which stays in place, so its angle should stay
        // π/2.
        var quarter = new Arc(new Circle(1), new Interval(Math.PI, 1.5 * Math.PI));
        Assert.Equal(Math.PI / 2, ((Arc)Moebius(quarter)).Angle, 6);

        // At t = π/2 an arc through (0,0,-1) should come out as a straight Line between the same
        // two end points.
        var throughPole = new Arc(new Point3d(1, 0, 0), new Point3d(0, 0, -1), new Point3d(-1, 0, 0));
        var line = (Line)Moebius(throughPole, Math.PI / 2);
        Host.Near(new Point3d(1, 0, 0), line.From);
        Host.Near(new Point3d(-1, 0, 0), line.To);

        var curve = new PolylineCurve(new[] { Point3d.Origin, new Point3d(0.5, 0, 0) });
        var outCurve = (PolylineCurve)Moebius(curve);
        Host.Near(hyperturn.MorphPoint(new Point3d(0.5, 0, 0)), outCurve.Point(1));
        // The input curve keeps its original point, so the morph must not change its input.
        Host.Near(new Point3d(0.5, 0, 0), curve.Point(1));
        // A Line input comes back as a PolylineCurve, not as a Line.
        var segment = (PolylineCurve)Moebius(new Line(Point3d.Origin, new Point3d(0.5, 0, 0)));
        Host.Near(hyperturn.MorphPoint(Point3d.Origin), segment.Point(0));
        Host.Near(hyperturn.MorphPoint(new Point3d(0.5, 0, 0)), segment.Point(1));
        var mesh = new Mesh();
        mesh.Vertices.Add(0, 0, 0);
        mesh.Vertices.Add(0.5, 0, 0);
        mesh.Vertices.Add(0, 0.5, 0);
        mesh.Faces.AddFace(0, 1, 2);
        Host.Near(hyperturn.MorphPoint(Point3d.Origin), ((Mesh)Moebius(mesh)).Vertices[0]);
        // The original mesh vertex stays at the origin after the morph.
        Host.Near(Point3d.Origin, mesh.Vertices[0]);

        // With fix set, the origin should land at (tan(π/8) − 1)·cos(π/4) ≈ −0.414 on Z.
        double z = (Math.Tan(Math.PI / 8) - 1) * Math.Cos(Math.PI / 4);
        Host.Near(new Point3d(0, 0, z), (Point3d)Moebius(Point3d.Origin, fix: true));
    }

    /// <summary>Two unit quads side by side and a triangle beside them, flat at Z = 0.</summary>
    static Mesh TriQuadMesh()
    {
        var m = new Mesh();
        // Faces 0 and 1 share edge 1–2, and the triangle, whose apex is at (3, 0.5), shares edge
        // 4–5 with face 1.
        foreach (var p in new[] { (0, 0), (1, 0), (1, 1), (0, 1), (2, 0), (2, 1), (3, 0.5) }) m.Vertices.Add(p.Item1, p.Item2, 0);
        m.Faces.AddFace(0, 1, 2, 3);
        m.Faces.AddFace(1, 4, 5, 2);
        m.Faces.AddFace(4, 6, 5);
        return m;
    }

    /// <summary>Morphs the pieces, a point array as the curve through its points, and returns the pieces out.</summary>
    static List<T> MorphToMesh<T>(Mesh mesh, params object[] pieces)
    {
        var morph = new MorphToMesh();
        // Only Point3d arrays are wrapped as PolylineCurve; every other piece passes through as it
        // is.
        morph.Set(0, pieces.Select(p => p is Point3d[] c ? new PolylineCurve(c) : p).ToArray());
        // A null mesh leaves slot 1 unset, so tests can run the component without one.
        if (mesh != null) morph.Set(1, mesh);
        Host.Place(morph).NewSolution(false);
        // Output 1 must hold reference polygons of 3 through 8 sides, counted as point count minus
        // one.
        Assert.Equal(Enumerable.Range(3, 6), morph.Out<PolylineCurve>(1).Select(p => p.PointCount - 1));
        return morph.Out<T>(0);
    }

    [Fact]
    public void MorphToMesh_maps_pieces_from_the_reference_polygons_onto_every_face_with_as_many_sides()
    {
        // r = 4·√0.5 ≈ 2.83, so (10+r, −r) lies 4 from (10,0) at −45°; it is expected to land on a
        // quad corner, with (10,0,0.5) landing on the quad centre.
        double r = 4 * Math.Sqrt(0.5);
        var inSquare = new[] { new Point3d(10 + r, -r, 0), new Point3d(10, 0, 0.5) };
        // (4·cos(π/6), −2) ≈ (3.46, −2) also lies 4 from the origin; with (0,0,1) it should map to
        // a triangle corner and a point above the triangle's centre.
        var inTriangle = new[] { new Point3d(4 * Math.Cos(Math.PI / 6), -2, 0), new Point3d(0, 0, 1) };

        var result = MorphToMesh<PolylineCurve>(TriQuadMesh(), inSquare, inTriangle);

        // Two quads get the square piece and the one triangle gets the triangle piece; the heights
        // of 0.5 and 1 come through unchanged.
        Assert.Equal(3, result.Count);
        Host.Near(new Point3d(0, 0, 0), result[0].Point(0));
        Host.Near(new Point3d(0.5, 0.5, 0.5), result[0].Point(1));
        Host.Near(new Point3d(1, 0, 0), result[1].Point(0));
        Host.Near(new Point3d(1.5, 0.5, 0.5), result[1].Point(1));
        Host.Near(new Point3d(2, 0, 0), result[2].Point(0));
        // The centroid of (2,0), (3,0.5) and (2,1) is (7/3, 0.5).
        Host.Near(new Point3d(7.0 / 3, 0.5, 1), result[2].Point(1));

        // A bare point and a Line are mapped as well: the point yields two copies, then the line
        // yields two PolylineCurves, all copies of one piece in a row.
        var pointAndLine = MorphToMesh<object>(TriQuadMesh(), new Point3d(10, 0, 0.5), new Line(inSquare[0], inSquare[1]));
        Assert.Equal(4, pointAndLine.Count);
        Host.Near(new Point3d(0.5, 0.5, 0.5), (Point3d)pointAndLine[0]);
        Host.Near(new Point3d(1.5, 0.5, 0.5), (Point3d)pointAndLine[1]);
        Host.Near(new Point3d(0, 0, 0), ((PolylineCurve)pointAndLine[2]).Point(0));
        Host.Near(new Point3d(1.5, 0.5, 0.5), ((PolylineCurve)pointAndLine[3]).Point(1));
    }

    [Fact]
    public void MorphToMesh_uses_ngons_skips_pieces_across_two_slots_and_outputs_only_Ref_without_input()
    {
        // Three triangles fan from vertex 0 of a regular pentagon, and the ngon groups them so the
        // face counts as five-sided.
        var pentagon = new Mesh();
        for (int i = 0; i < 5; i++) pentagon.Vertices.Add(Math.Cos(2 * Math.PI * i / 5), Math.Sin(2 * Math.PI * i / 5), 0);
        pentagon.Faces.AddFace(0, 1, 2);
        pentagon.Faces.AddFace(0, 2, 3);
        pentagon.Faces.AddFace(0, 3, 4);
        pentagon.Ngons.AddNgon(MeshNgon.Create(new[] { 0, 1, 2, 3, 4 }, new[] { 0, 1, 2 }));
        // a = −3π/10 and b = π/10, so the two outer points lie 4 from (20,0) and should map to
        // pentagon vertices 0 and 1, with (20,0) mapping to the centre.
        double a = Math.PI / 5 - Math.PI / 2;
        double b = a + 2 * Math.PI / 5;
        var atVertex = new[] { new Point3d(20 + 4 * Math.Cos(a), 4 * Math.Sin(a), 0), new Point3d(20, 0, 0), new Point3d(20 + 4 * Math.Cos(b), 4 * Math.Sin(b), 0) };

        // The second piece, from x = 3 to x = 8, is expected to be dropped, so only one curve
        // comes out.
        var result = MorphToMesh<PolylineCurve>(pentagon, atVertex, new[] { new Point3d(3, 0, 0), new Point3d(8, 0, 0) });

        Host.Near(pentagon.Vertices[0], result.Single().Point(0));
        Host.Near(Point3d.Origin, result.Single().Point(1), 1e-6);
        Host.Near(pentagon.Vertices[1], result.Single().Point(2));
        // With no mesh, output 0 is empty, while the helper still finds the 3- to 8-sided
        // references on output 1.
        Assert.Empty(MorphToMesh<PolylineCurve>(null, atVertex));
    }
}
