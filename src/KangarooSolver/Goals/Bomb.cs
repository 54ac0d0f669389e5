/*
 * Gives each of its particles a single push directly away from Location, of length Strength, on
 * one chosen step, and no pull on any other step.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    /// <summary>
    /// Waits for DetonationTime steps, then, on the next, pushes each of its points away from
    /// Location by Strength.
    /// </summary>
    public class Bomb : GoalObject
    {
        public Point3d Location;
        public int DetonationTime;
        public double Strength;
        int steps;

        public Bomb(Point3d location, List<Point3d> points, int detonationTime, double strength)
        {
            PPos = points.ToArray();
            Move = new Vector3d[PPos.Length];
            Weighting = new double[PPos.Length];
            Location = location;
            DetonationTime = detonationTime;
            Strength = strength;
        }

        public override void Calculate(List<Particle> p)
        {
            // steps is compared before it grows, so DetonationTime 0 fires on the first call and 3
            // on the fourth; after that it never matches again.
            bool now = steps++ == DetonationTime;
            for (int i = 0; i < PIndex.Length; i++)
            {
                var away = p[PIndex[i]].Position - Location;
                away.Unitize();
                Move[i] = now ? away * Strength : Vector3d.Zero;
                Weighting[i] = now ? 1 : 0;
            }
        }
    }
}
