using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver
{
    /// <summary>
    /// A goal: the particles it acts on, and on each step the move it asks of each of them with
    /// the weight of that request.
    /// </summary>
    public interface IGoal
    {
        /// <summary>The particle indices, one per entry of Move; null until the solver assigns them.</summary>
        int[] PIndex { get; set; }
        /// <summary>The start positions the solver matches to particles; null for a goal given indices directly.</summary>
        Point3d[] PPos { get; set; }
        Vector3d[] Move { get; set; }
        double[] Weighting { get; set; }
        /// <summary>For rigid bodies: the orientations the particles start with; null for plain points.</summary>
        Plane[] InitialOrientation { get; set; }
        /// <summary>For rigid bodies: the rotation asked of each particle, as axis times angle; null for none.</summary>
        Vector3d[] Torque { get; set; }
        double[] TorqueWeighting { get; set; }
        /// <summary>Sets Move and Weighting from the particles' current state.</summary>
        void Calculate(List<Particle> p);
        /// <summary>What the goal shows the user after a step.</summary>
        object Output(List<Particle> p);
    }

    /// <summary>The base of the goals: storage for what IGoal holds, and no output.</summary>
    public abstract class GoalObject : IGoal
    {
        public int[] PIndex { get; set; }
        public Point3d[] PPos { get; set; }
        public Vector3d[] Move { get; set; }
        public double[] Weighting { get; set; }
        public Plane[] InitialOrientation { get; set; }
        public Vector3d[] Torque { get; set; }
        public double[] TorqueWeighting { get; set; }

        public abstract void Calculate(List<Particle> p);
        public virtual object Output(List<Particle> p) => null;
    }
}
