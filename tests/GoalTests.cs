/*
 * Wires each goal component on its own to the KangarooGH3 solver and reads the converged geometry
 * back from the solver's outputs. The angle goals are checked by the angle between the two output
 * lines. Other checks cover particle index reuse and the skipping of nulls, the Bomb's timing and
 * Reset, and the AlignFaces results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Kangaroo2Component;
using Kangaroo2Component.GoalComponents;
using Rhino.Geometry;
using Xunit;

public class GoalTests
{
    static readonly Point3d O = new Point3d(0, 0, 0);

    /// <summary>
    /// A unit line from the origin in the XY plane at the given angle in degrees.
    /// </summary>
    static Line Ray(double degrees) => new Line(O, new Point3d(Math.Cos(degrees * Math.PI / 180), Math.Sin(degrees * Math.PI / 180), 0));

    /// <summary>The angle between the two lines a goal component's goal outputs through the Solver, after it converges.</summary>
    static double Solve(GH_Component goal)
    {
        var solver = new KangarooGH3();
        solver.Wire(0, goal);
        Assert.Equal("Converged", Host.Place(goal, solver).Run(solver).Last());
        var lines = solver.Out<Line>(2);
        Assert.Equal(2, lines.Count);
        // VectorAngle returns 0 to π, so the result lies between 0 and 180 degrees.
        return Vector3d.VectorAngle(lines[0].Direction, lines[1].Direction) * 180 / Math.PI;
    }

    [Fact]
    public void Angle_turns_two_lines_to_the_rest_angle_or_keeps_their_angle()
    {
        var angle = new AngleComponent();
        angle.Set(0, Ray(0));
        angle.Set(1, Ray(90));
        // Rest angle π/3, so the lines start at 90° and are expected to end at 60°.
        angle.Set(2, Math.PI / 3);
        Assert.Equal(60, Solve(angle), 4);

        // With no rest angle given, the angle the lines start at, 90°, is kept.
        var keep = new AngleComponent();
        keep.Set(0, Ray(0));
        keep.Set(1, Ray(90));
        Assert.Equal(90, Solve(keep), 4);
    }

    [Fact]
    public void AngleSnap_snaps_to_the_nearest_multiple_of_the_factor()
    {
        var snap = new AngleSnapComponent();
        snap.Set(0, Ray(0));
        snap.Set(1, Ray(50));
        // With no factor set, 50° is expected to snap to 45°.
        Assert.Equal(45, Solve(snap), 4);
    }

    [Fact]
    public void ClampAngle_turns_an_angle_outside_the_limits_to_the_nearer_one_and_leaves_one_inside()
    {
        // The limits are 90° (input 2) and 30° (input 3). So 120° clamps to 90°, 60° stays at 60°,
        // and 20° rises to 30°.
        foreach (var (start, end) in new[] { (120.0, 90.0), (60.0, 60.0), (20.0, 30.0) })
        {
            var clamp = new ClampAngleComponent();
            clamp.Set(0, Ray(0));
            clamp.Set(1, Ray(start));
            clamp.Set(2, Math.PI / 2);
            clamp.Set(3, Math.PI / 6);
            Assert.Equal(end, Solve(clamp), 4);
        }
    }

    [Fact]
    public void Angle_goals_keep_their_particle_indices_across_solutions_and_drop_surplus_goals()
    {
        var angle = new AngleComponent();
        // Two goals, each pairing a line from input 0 with the matching line from input 1.
        angle.Set(0, Ray(0), Ray(180));
        angle.Set(1, Ray(90), Ray(270));
        var solver = new KangarooGH3();
        solver.Wire(0, angle);
        var doc = Host.Place(angle, solver);
        doc.Run(solver);
        var indices = angle.Angles.Select(a => a.PIndex).ToList();
        Assert.All(indices, Assert.NotNull);

        angle.Set(3, 2.0);
        angle.ExpireSolution(true);
        Assert.Equal(indices, angle.Angles.Select(a => a.PIndex));
        // All four lines start at O, so the particles are O plus the four ends (±1, 0, 0) and (0,
        // ±1, 0): five in all.
        Assert.Equal(5, solver.Out<Point3d>(1).Count);

        angle.Set(0, Ray(0));
        angle.Set(1, Ray(90));
        angle.ExpireSolution(true);
        // With one pair left, the surplus goal is dropped.
        Assert.Single(angle.Angles);
        foreach (var gap in new GH_Component[] { new AngleComponent(), new AngleSnapComponent(), new ClampAngleComponent() })
        {
            // The null is skipped. The single line on input 1 pairs with each of the two remaining
            // lines, giving two goals.
            gap.Set(0, Ray(0), null, Ray(180));
            gap.Set(1, Ray(90));
            Host.Place(gap).NewSolution(false);
            Assert.Equal(2, gap.Params.Output[0].VolatileDataCount);
        }
    }

    [Fact]
    public void Bomb_waits_for_its_detonation_time_then_pushes_points_away_and_a_new_bomb_counts_again()
    {
        var bomb = new BombComponent();
        bomb.Set(0, O);
        bomb.Set(1, new Point3d(1, 0, 0), new Point3d(0, -2, 0));
        // Input 2 is 3 and input 4, Reset, is off. The point list has two items at distances 1 and
        // 2 from the bomb at O.
        bomb.Set(2, 3);
        bomb.Set(4, false);
        var solver = new KangarooGH3();
        solver.Wire(0, bomb);
        solver.Set(2, -1.0); // never converges: the test stops it with Escape
        var doc = Host.Place(bomb, solver);
        var seen = new List<List<Point3d>>();
        // Records the particle positions after every solution and presses Escape at the fifth to
        // end the run.
        doc.SolutionEnd += (s, e) =>
        {
            seen.Add(solver.Out<Point3d>(1));
            if (seen.Count == 5) GH_Document.EscapeKeyDown = true;
        };

        try
        {
            for (int run = 0; run < 2; run++)
            {
                GH_Document.EscapeKeyDown = false;
                if (run == 1)
                {
                    // Reset pressed and released, on the Bomb and the Solver alike
                    bomb.Set(4, true);
                    solver.Set(1, true);
                    bomb.ExpireSolution(false);
                    Assert.Equal(new[] { "Reset" }, doc.Run(solver));
                    bomb.Set(4, false);
                    solver.Set(1, false);
                }
                seen.Clear();
                bomb.ExpireSolution(false);
                doc.Run(solver);

                Assert.Equal(6, seen.Count);
                // The first three solutions leave the points where they are. At the fourth, each
                // point is pushed 5 units straight away from O: (1, 0, 0) goes to (6, 0, 0) and
                // (0, −2, 0) goes to (0, −7, 0).
                Assert.All(seen.Take(3), v => Assert.Equal(new[] { new Point3d(1, 0, 0), new Point3d(0, -2, 0) }, v));
                Assert.Equal(new[] { new Point3d(6, 0, 0), new Point3d(0, -7, 0) }, seen[3]);
            }
        }
        finally { GH_Document.EscapeKeyDown = false; }

        // One bomb lacks the Reset input and the other lacks the location. Neither is expected to
        // output a goal.
        var noReset = new BombComponent();
        noReset.Set(0, O);
        noReset.Set(1, O);
        var noLocation = new BombComponent();
        noLocation.Set(1, O);
        noLocation.Set(4, false);
        Host.Place(noReset, noLocation).NewSolution(false);
        Assert.Equal(0, noReset.Params.Output[0].VolatileDataCount);
        Assert.Equal(0, noLocation.Params.Output[0].VolatileDataCount);
    }

    [Fact]
    public void AlignFaces_turns_two_bodies_until_their_faces_are_coplanar_facing_each_other_or_the_same_way()
    {
        var frameA = Plane.WorldXY;
        var frameB = Plane.WorldXY;
        // Body B is turned 30° about Z and moved to (3, 1, 0.5).
        frameB.Transform(Transform.Rotation(Math.PI / 6, Vector3d.ZAxis, O));
        frameB.Origin = new Point3d(3, 1, 0.5);
        // faceA is A's +X side, at x = 0.5. faceB has the normal YB × (−ZB) = −XB, B's −X side. So
        // the two faces start at 30° from facing each other.
        var faceA = new Plane(new Point3d(0.5, 0, 0), Vector3d.YAxis, Vector3d.ZAxis);
        var faceB = new Plane(frameB.Origin - frameB.XAxis * 0.5, frameB.YAxis, -frameB.ZAxis);
        // Also from faces parallel the wrong way round: both facing up, or facing each other with Flip.
        var upright = Plane.WorldXY;
        upright.Origin = new Point3d(3, 1, 0.5);
        var top = new Plane(new Point3d(0, 0, 0.5), Vector3d.XAxis, Vector3d.YAxis);

        foreach (var (turnedB, planeA, planeB, flip) in new[]
        {
            (frameB, faceA, faceB, false), (frameB, faceA, faceB, true),
            (upright, top, new Plane(new Point3d(3, 1, 1), Vector3d.XAxis, Vector3d.YAxis), false),
            (upright, top, new Plane(new Point3d(3, 1, 0), Vector3d.YAxis, Vector3d.XAxis), true),
        })
        {
            var align = new AlignFacesComponent();
            align.Set(0, frameA);
            align.Set(1, turnedB);
            align.Set(2, planeA);
            align.Set(3, planeB);
            align.Set(4, flip);
            var solver = new KangarooGH3();
            solver.Wire(0, align);
            Assert.Equal("Converged", Host.Place(align, solver).Run(solver).Last());

            var faces = solver.Out<Plane>(2);
            // Without Flip the faces must end facing each other, with normals at −1. With Flip
            // they must face the same way, at +1.
            Assert.Equal(flip ? 1 : -1, faces[0].Normal * faces[1].Normal, 6);
            // Face B's origin must lie on face A's plane, so the faces are coplanar.
            Assert.Equal(0, (faces[1].Origin - faces[0].Origin) * faces[0].Normal, 6);
        }
    }
}
