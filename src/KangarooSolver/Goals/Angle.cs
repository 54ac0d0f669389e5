using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    /// <summary>
    /// A goal on two lines (particles 0-1 and 2-3) that turns both toward an angle between their
    /// directions: each about its own middle, in the plane of the two directions, by half the
    /// difference.
    /// </summary>
    public abstract class LineAngleGoal : GoalObject
    {
        public double Strength;

        protected LineAngleGoal(Line A, Line B, double strength)
        {
            PPos = new[] { A.From, A.To, B.From, B.To };
            Move = new Vector3d[4];
            Weighting = new double[4];
            Strength = strength;
        }

        /// <summary>The angle wanted, given the current one; NaN for no change.</summary>
        protected abstract double Wanted(double current);

        public override void Calculate(List<Particle> p)
        {
            Point3d a0 = p[PIndex[0]].Position, a1 = p[PIndex[1]].Position, b0 = p[PIndex[2]].Position, b1 = p[PIndex[3]].Position;
            Vector3d da = a1 - a0, db = b1 - b0;
            var axis = Vector3d.CrossProduct(da, db);
            double current = Vector3d.VectorAngle(da, db);
            double wanted = Wanted(current);
            for (int i = 0; i < 4; i++) { Move[i] = Vector3d.Zero; Weighting[i] = 0; }
            if (double.IsNaN(wanted) || !axis.Unitize()) return;

            double turn = 0.5 * (current - wanted);
            Turn(0, a0, a1, turn, axis);
            Turn(2, b0, b1, -turn, axis);
        }

        void Turn(int first, Point3d start, Point3d end, double angle, Vector3d axis)
        {
            var middle = (start + end) / 2;
            var rotation = Transform.Rotation(angle, axis, middle);
            Move[first] = rotation * start - start;
            Move[first + 1] = rotation * end - end;
            Weighting[first] = Weighting[first + 1] = Strength;
        }

        /// <summary>The two lines as they now stand.</summary>
        public override object Output(List<Particle> p) => new[]
        {
            new Line(p[PIndex[0]].Position, p[PIndex[1]].Position),
            new Line(p[PIndex[2]].Position, p[PIndex[3]].Position),
        };
    }

    /// <summary>Keeps the angle between two lines at a rest angle.</summary>
    public class Angle2 : LineAngleGoal
    {
        public double RestAngle;
        public Angle2(Line A, Line B, double restAngle, double strength) : base(A, B, strength) { RestAngle = restAngle; }
        protected override double Wanted(double current) => RestAngle;
    }

    /// <summary>Snaps the angle between two lines to the nearest whole multiple of a factor.</summary>
    public class AngleMultiple : LineAngleGoal
    {
        public double Factor;
        public AngleMultiple(Line A, Line B, double factor, double strength) : base(A, B, strength) { Factor = factor; }
        protected override double Wanted(double current) => Math.Round(current / Factor) * Factor;
    }

    /// <summary>Keeps the angle between two lines within [Lower, Upper]: outside, it turns them to the nearer limit.</summary>
    public class ClampAngle : LineAngleGoal
    {
        public double Upper, Lower;

        public ClampAngle(Line A, Line B, double upper, double lower, double strength) : base(A, B, strength)
        {
            Upper = upper;
            Lower = lower;
        }

        protected override double Wanted(double current) =>
            current > Upper ? Upper : current < Lower ? Lower : double.NaN;
    }
}
