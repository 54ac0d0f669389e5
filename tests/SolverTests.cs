/*
 * Tests four solver components driven by Anchor2Component goals that pull particles to targets.
 * Each test wires the goal output into the solver, places them with Host and runs until the
 * solver's message sequence ends, then reads the iteration count (output 0), the positions (1) and
 * the goal outputs (2). The tests cover convergence, reset, pause, cancel, point merging, soft
 * versus hard goals, and momentum.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Kangaroo2Component;
using Kangaroo2Component.GoalComponents;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SolverTests
{
    /// <summary>
    /// A, B and C serve as both the starting particle positions and the targets across the tests.
    /// </summary>
    static readonly Point3d A = new Point3d(0, 0, 0), B = new Point3d(1, 0, 0), C = new Point3d(0, 1, 0);

    [Fact]
    public void Solver_moves_particles_to_anchor_targets_and_mirrors_goal_branches()
    {
        var anchors = new Anchor2Component();
        // Two goal branches: {A, B} and {C}.
        anchors.SetTree(0, new[] { A, B }, new[] { C });
        var targets = new[] { new Point3d(0, 0, 2), new Point3d(1, 0, 3), new Point3d(0, 1, -1) };
        anchors.Set(1, targets.Cast<object>().ToArray());
        var solver = new KangarooGH3();
        solver.Wire(0, anchors);

        var messages = Host.Place(anchors, solver).Run(solver);

        Assert.Equal("Converged", messages.Last());
        // The iteration count must be at least the number of messages shown during the run.
        Assert.True(solver.Out<int>(0).Last() >= messages.Count);
        var v = solver.Params.Output[1].VolatileData;
        Assert.Equal(targets, v.get_Branch(v.PathCount - 1).Cast<Grasshopper.Kernel.Types.GH_Point>().Select(p => p.Value));
        var o = solver.Params.Output[2].VolatileData;
        // Output 2 mirrors the goal tree: paths {0} and {1} with 2 and 1 items.
        Assert.Equal(new[] { "{0}", "{1}" }, o.Paths.Select(p => p.ToString()));
        Assert.Equal(new[] { 2, 1 }, new[] { o.get_Branch(0).Count, o.get_Branch(1).Count });
    }

    [Fact]
    public void Solver_shows_reset_paused_and_cancelled_and_merges_points_within_tolerance()
    {
        var anchors = new Anchor2Component();
        // The second point lies 0.00005 from A and is expected to merge with it into one particle,
        // so Single succeeds.
        anchors.Set(0, A, new Point3d(0, 0, 0.00005));
        anchors.Set(1, B);
        var solver = new KangarooGH3();
        solver.Wire(0, anchors);
        var doc = Host.Place(anchors, solver);
        Assert.Equal(new[] { "Running", "Converged" }, doc.Run(solver));
        Host.Near(B, solver.Out<Point3d>(1).Single());

        // Slot 1 true resets the solver: the count goes to 0 and the particle returns to A.
        solver.Set(1, true);
        Assert.Equal("Reset", doc.Run(solver).Single());
        Assert.Equal(0, solver.Out<int>(0).Single());
        Host.Near(A, solver.Out<Point3d>(1).Single());

        solver.Set(1, false);
        // Slot 4 false pauses: the solver shows Paused and the particle stays at A.
        solver.Set(4, false);
        solver.ExpireSolution(true);
        Assert.Equal("Paused", solver.Message);
        Host.Near(A, solver.Out<Point3d>(1).Single());

        solver.Set(4, true);
        // EscapeKeyDown is static, so the finally block clears it even if the assert fails.
        GH_Document.EscapeKeyDown = true;
        try { Assert.Equal(new[] { "Cancelled" }, doc.Run(solver).Distinct()); }
        finally { GH_Document.EscapeKeyDown = false; }
        Assert.Equal(1, solver.Out<int>(0).Single());
    }

    [Fact]
    public void Hidden_solver_runs_the_same_loop_with_a_flat_output_list()
    {
        var anchors = new Anchor2Component();
        anchors.Set(0, A, B);
        // Targets C and (2,2,2) for A and B; output 2 is a flat list of the two goal points.
        anchors.Set(1, C, new Point3d(2, 2, 2));
        var solver = new KangarooGH2();
        solver.Wire(0, anchors);

        var messages = Host.Place(anchors, solver).Run(solver);

        Assert.Equal(new[] { "Running", "Converged" }, messages);
        Assert.Equal(2, solver.Out<int>(0).Single());
        Assert.Equal(new[] { C, new Point3d(2, 2, 2) }, solver.Out<Point3d>(2));
    }

    [Fact]
    public void Soft_and_hard_solver_lets_the_hard_goal_win()
    {
        var soft = new Anchor2Component();
        soft.Set(0, A);
        soft.Set(1, B);
        // Slot 2 gives the soft anchor a strength of 1.0 toward B, while the hard anchor pulls A
        // to C and wins.
        soft.Set(2, 1.0);
        var hard = new Anchor2Component();
        hard.Set(0, A);
        hard.Set(1, C);
        var solver = new KangarooSoftHard();
        solver.Wire(0, soft);
        solver.Wire(1, hard);

        var messages = Host.Place(soft, hard, solver).Run(solver);

        Assert.Equal("Converged", messages.Last());
        Host.Near(C, solver.Out<Point3d>(1).Single());
        var o = solver.Params.Output[2].VolatileData;
        Assert.Equal(1, o.PathCount);
        Host.Near(C, solver.Out<Point3d>(2).Single());
    }

    [Fact]
    public void Bouncy_solver_carries_momentum_and_still_converges()
    {
        (Point3d first, int firstI, Point3d last) Run(double damping, int iterations)
        {
            var anchor = new Anchor2Component();
            anchor.Set(0, A);
            anchor.Set(1, B);
            var solver = new KangarooBounce();
            solver.Wire(0, anchor);
            solver.Set(4, damping);
            solver.Set(5, iterations);
            var doc = Host.Place(anchor, solver);
            var after = new List<(Point3d, int)>();
            doc.SolutionEnd += (s, e) => after.Add((solver.Out<Point3d>(1).Single(), solver.Out<int>(0).Single()));
            var messages = doc.Run(solver);
            Assert.Equal("Converged", messages.Last());
            return (after[0].Item1, after[0].Item2, after.Last().Item1);
        }

        var plain = Run(0, 1);
        // Damping 0 with 1 iteration per solution reaches B at once, while damping 0.9 with 10
        // iterations overshoots at first, yet still settles within 1e-6 of B.
        var bouncy = Run(0.9, 10);

        Host.Near(B, plain.first);
        Assert.Equal(1, plain.firstI);
        Assert.Equal(10, bouncy.firstI);
        Assert.True(bouncy.first.DistanceTo(B) > 0.01, "momentum carries the particle past its target");
        Host.Near(B, bouncy.last, 1e-6);
    }
}
