/*
 * Wires anchor goal components to the KangarooGH3 solver, runs them in a document and checks the
 * goals each one outputs and where the solved particles end up. Points with the same position on
 * different components are expected to share one particle. Goals cached by one solution are
 * expected to be reused by the next. Null items in the point list are skipped.
 */
using System.Linq;
using Kangaroo2Component;
using Kangaroo2Component.GoalComponents;
using Rhino.Geometry;
using Xunit;

public class AnchorTests
{
    /// <summary>
    /// P and Q differ only in X, by 3 units, so the two solved particles can be told apart.
    /// </summary>
    static readonly Point3d P = new Point3d(1, 2, 3), Q = new Point3d(4, 2, 3);

    [Fact]
    public void Anchor_makes_a_goal_per_point_holding_it_unless_a_target_is_given_with_its_strength()
    {
        var hold = new Anchor2Component();
        hold.Set(0, P, Q);
        var pull = new Anchor2Component();
        pull.Set(0, P, Q);
        // Each target sits 10001 units off its point, yet the particle is expected to move only 1
        // unit along that offset, where the holding goal and the strength-1 pull balance.
        pull.Set(1, P + new Vector3d(0, 0, 10001), Q + new Vector3d(0, 10001, 0));
        pull.Set(2, 1.0);
        var solver = new KangarooGH3();
        solver.Wire(0, hold);
        solver.Wire(0, pull);

        Host.Place(hold, pull, solver).Run(solver);

        Assert.Equal(2, hold.Params.Output[0].VolatileDataCount);
        // Both components use the points P and Q, so each point gives one shared particle. That is
        // why v[0] is pulled away from P even though `hold` keeps it there.
        var v = solver.Out<Point3d>(1);
        Host.Near(P + new Vector3d(0, 0, 1), v[0]);
        Host.Near(Q + new Vector3d(0, 1, 0), v[1]);
    }

    [Fact]
    public void Anchor_with_no_point_outputs_nothing_and_the_solver_shows_no_message()
    {
        var anchor = new Anchor2Component();
        var solver = new KangarooGH3();
        solver.Wire(0, anchor);

        Host.Place(anchor, solver).Run(solver);

        // With no point there is no goal, no particle and no solver message.
        Assert.Equal(0, anchor.Params.Output[0].VolatileDataCount);
        Assert.Null(solver.Message);
        Assert.Empty(solver.Out<Point3d>(1));
    }

    [Fact]
    public void Hidden_anchor_moves_its_cached_goal_with_the_input_or_acts_on_an_explicit_index()
    {
        var anchor = new AnchorComponent();
        anchor.Set(0, P);
        var solver = new KangarooGH3();
        solver.Wire(0, anchor);
        var doc = Host.Place(anchor, solver);
        doc.Run(solver);
        var goal = anchor.Anchors.Single();

        // The position moves without a fresh Run. The same cached goal object is expected to
        // follow the input to Q.
        anchor.Set(0, Q);
        anchor.ExpireSolution(true);

        Assert.Same(goal, anchor.Anchors.Single());
        Host.Near(Q, solver.Out<Point3d>(1).Single());

        var indexed = new AnchorComponent();
        indexed.Set(0, P);
        // Input 1 gives a particle index, so this anchor caches no goal and adds no particle. It
        // acts on particle 0 together with the anchor at Q, and the two pulls settle at the
        // midpoint (P + Q) / 2.
        indexed.Set(1, 0);
        solver.Wire(0, indexed);
        doc.AddObject(indexed, true);

        Assert.Empty(indexed.Anchors);
        Host.Near((P + Q) / 2, solver.Out<Point3d>(1).Single());

        var gap = new AnchorComponent();
        // The null between P and Q is skipped, giving two goals, not three.
        gap.Set(0, P, null, Q);
        Host.Place(gap).NewSolution(false);
        Assert.Equal(2, gap.Params.Output[0].VolatileDataCount);
    }

    [Fact]
    public void AnchorXYZ_holds_only_the_chosen_axes_and_keeps_its_goals_indices()
    {
        var xyz = new AnchorXYZComponent();
        xyz.Set(0, P, Q);
        xyz.Set(1, true);
        xyz.Set(2, true);
        var pull = new Anchor2Component();
        pull.Set(0, P);
        pull.Set(1, P + new Vector3d(1, 1, 1));
        pull.Set(2, 1.0);
        var solver = new KangarooGH3();
        solver.Wire(0, xyz);
        solver.Wire(0, pull);
        // A tolerance of 1e-20 keeps the solver iterating until Z has followed the pull's full 1
        // unit to six decimals. X and Y stay held and are checked only to two.
        solver.Set(2, 1e-20);
        var doc = Host.Place(xyz, pull, solver);

        Assert.Equal("Converged", doc.Run(solver).Last());

        var v = solver.Out<Point3d>(1)[0];
        Assert.Equal(P.Z + 1, v.Z, 6);
        Assert.Equal(P.X, v.X, 2);
        Assert.Equal(P.Y, v.Y, 2);
        var indices = xyz.GoalList.Select(g => g.PIndex).ToList();
        Assert.All(indices, Assert.NotNull);

        // Changing input 4 and solving again rebuilds nothing: the goals keep the particle indices
        // they were given.
        xyz.Set(4, 500.0);
        xyz.ExpireSolution(true);
        Assert.Equal(indices, xyz.GoalList.Select(g => g.PIndex));

        // With one point left, the surplus goal is dropped.
        xyz.Set(0, P);
        xyz.ExpireSolution(true);
        Assert.Single(xyz.GoalList);

        var gap = new AnchorXYZComponent();
        gap.Set(0, P, null, Q);
        Host.Place(gap).NewSolution(false);
        Assert.Equal(2, gap.Params.Output[0].VolatileDataCount);
    }
}
