using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    /// <summary>Pulls one particle to Pt, with weight Strength.</summary>
    public class Anchor : GoalObject
    {
        public Point3d Pt;
        public double Strength;

        /// <summary>An anchor on the particle at P, pulling it back to P.</summary>
        public Anchor(Point3d P, double strength)
        {
            PPos = new[] { P };
            Move = new Vector3d[1];
            Weighting = new double[1];
            Pt = P;
            Strength = strength;
        }

        /// <summary>An anchor on the particle with this index, pulling it to P.</summary>
        public Anchor(int index, Point3d P, double strength)
        {
            PIndex = new[] { index };
            Move = new Vector3d[1];
            Weighting = new double[1];
            Pt = P;
            Strength = strength;
        }

        public override void Calculate(List<Particle> p)
        {
            Move[0] = Pt - p[PIndex[0]].Position;
            Weighting[0] = Strength;
        }

        public override object Output(List<Particle> p) => p[PIndex[0]].Position;
    }
}
