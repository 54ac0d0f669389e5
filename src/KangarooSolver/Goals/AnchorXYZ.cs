/*
 * Pulls one particle toward Pt only along the world axes that are flagged, leaving its other
 * coordinates free.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    /// <summary>Holds one particle at Pt along the chosen world axes only.</summary>
    public class AnchorXYZ : GoalObject
    {
        public Point3d Pt;
        public bool xFixed, yFixed, zFixed;
        public double Strength;

        public AnchorXYZ(Point3d P, bool x, bool y, bool z, double strength)
        {
            PPos = new[] { P };
            Move = new Vector3d[1];
            Weighting = new double[1];
            Pt = P;
            xFixed = x; yFixed = y; zFixed = z;
            Strength = strength;
        }

        public override void Calculate(List<Particle> p)
        {
            var d = Pt - p[PIndex[0]].Position;
            // Unflagged components of the pull are zeroed: with Pt at the origin, the particle at
            // (1,2,3) and only z flagged, Move is (0,0,-3).
            Move[0] = new Vector3d(xFixed ? d.X : 0, yFixed ? d.Y : 0, zFixed ? d.Z : 0);
            Weighting[0] = Strength;
        }

        public override object Output(List<Particle> p) => p[PIndex[0]].Position;
    }
}
