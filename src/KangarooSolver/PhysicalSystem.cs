using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace KangarooSolver
{
    /// <summary>
    /// The particles and the steps that move them. One step asks every goal for its moves and moves
    /// each particle by the weighted average of the moves asked of it.
    /// </summary>
    public class PhysicalSystem
    {
        readonly List<Particle> Particles = new List<Particle>();
        int Iterations;
        double vSum;

        public void ClearParticles()
        {
            Particles.Clear();
            Iterations = 0;
        }

        /// <summary>
        /// Gives the goal a particle for each of its PPos: the first whose start lies closer than
        /// tolerance, or a new one there.
        /// </summary>
        public void AssignPIndex(IGoal goal, double tolerance)
        {
            goal.PIndex = new int[goal.PPos.Length];
            for (int i = 0; i < goal.PPos.Length; i++)
            {
                int index = Particles.FindIndex(p => p.StartPosition.DistanceTo(goal.PPos[i]) < tolerance);
                if (index < 0)
                {
                    index = Particles.Count;
                    Particles.Add(new Particle(goal.PPos[i], goal.InitialOrientation?[i] ?? Plane.WorldXY));
                }
                goal.PIndex[i] = index;
            }
        }

        /// <summary>Puts every particle back at its start, at rest, and counts iterations from zero.</summary>
        public void Restart()
        {
            foreach (var p in Particles)
            {
                p.Position = p.StartPosition;
                p.Orientation = p.StartOrientation;
                p.Velocity = Vector3d.Zero;
            }
            Iterations = 0;
            vSum = 0;
        }

        /// <summary>One iteration. The threshold is the caller's convergence level, read back through GetvSum.</summary>
        public void Step(List<IGoal> goals, bool parallel, double threshold)
        {
            var (moves, turns) = Ask(goals, parallel);
            Apply(moves, turns, 1);
            vSum = Mean(moves, turns);
            Iterations++;
        }

        /// <summary>
        /// One iteration of the soft goals with their moves scaled by softMultiplier, then
        /// hardIterations of the hard goals alone, so that a hard goal has the last word.
        /// </summary>
        public void SoftHardStep(List<IGoal> soft, List<IGoal> hard, int hardIterations, double softMultiplier)
        {
            var start = Particles.Select(p => p.Position).ToArray();
            var (moves, turns) = Ask(soft, true);
            Apply(moves, turns, softMultiplier);
            for (int k = 0; k < hardIterations; k++)
            {
                (moves, turns) = Ask(hard, true);
                Apply(moves, turns, 1);
            }
            vSum = Mean(Particles.Select((p, i) => p.Position - start[i]).ToArray(), new Vector3d[0]);
            Iterations++;
        }

        /// <summary>iterations iterations in which each particle keeps damping times its last velocity and adds the goals' moves.</summary>
        public void MomentumStep(List<IGoal> goals, double damping, int iterations)
        {
            for (int k = 0; k < iterations; k++)
            {
                var (moves, turns) = Ask(goals, true);
                for (int i = 0; i < Particles.Count; i++)
                    Particles[i].Velocity = Particles[i].Velocity * damping + moves[i];
                var velocities = Particles.Select(p => p.Velocity).ToArray();
                Apply(velocities, turns, 1);
                vSum = Mean(velocities, turns);
                Iterations++;
            }
        }

        /// <summary>
        /// The weighted averages of the moves, and of the rotations (axis times angle), that the goals
        /// ask of each particle.
        /// </summary>
        (Vector3d[] moves, Vector3d[] turns) Ask(List<IGoal> goals, bool parallel)
        {
            if (parallel) Parallel.ForEach(goals, g => g.Calculate(Particles));
            else goals.ForEach(g => g.Calculate(Particles));

            var moves = new Vector3d[Particles.Count];
            var turns = new Vector3d[Particles.Count];
            var weight = new double[Particles.Count];
            var turnWeight = new double[Particles.Count];
            foreach (var g in goals)
                for (int j = 0; j < g.PIndex.Length; j++)
                {
                    int i = g.PIndex[j];
                    moves[i] += g.Move[j] * g.Weighting[j];
                    weight[i] += g.Weighting[j];
                    if (g.Torque == null) continue;
                    turns[i] += g.Torque[j] * g.TorqueWeighting[j];
                    turnWeight[i] += g.TorqueWeighting[j];
                }
            for (int i = 0; i < moves.Length; i++)
            {
                moves[i] = weight[i] > 0 ? moves[i] / weight[i] : Vector3d.Zero;
                turns[i] = turnWeight[i] > 0 ? turns[i] / turnWeight[i] : Vector3d.Zero;
            }
            return (moves, turns);
        }

        /// <summary>Moves each particle by scale times its move, and turns its orientation by scale times its turn.</summary>
        void Apply(Vector3d[] moves, Vector3d[] turns, double scale)
        {
            for (int i = 0; i < Particles.Count; i++)
            {
                var p = Particles[i];
                p.Position += moves[i] * scale;
                if (!turns[i].IsZero)
                    p.Orientation.Transform(Transform.Rotation(turns[i].Length * scale, turns[i], p.Orientation.Origin));
                p.Orientation.Origin = p.Position;
            }
        }

        /// <summary>The mean over the particles of the squared move and turn: how much, on average, a step changed things.</summary>
        double Mean(Vector3d[] moves, Vector3d[] turns) =>
            Particles.Count == 0 ? 0 : (moves.Sum(m => m.SquareLength) + turns.Sum(t => t.SquareLength)) / Particles.Count;

        /// <summary>The measure of the last step's movement that the solvers compare with their Threshold.</summary>
        public double GetvSum() => vSum;
        public int GetIterations() => Iterations;
        public GH_Point[] GetPositionsGH() => Particles.Select(p => new GH_Point(p.Position)).ToArray();

        /// <summary>One entry per goal, in the order given.</summary>
        public List<object> GetOutput(List<IGoal> goals) => goals.Select(g => g.Output(Particles)).ToList();
    }
}
