using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    /// <summary>
    /// Moves and turns two rigid bodies so that a face plane on each becomes coplanar with the other:
    /// facing each other (normals opposite), or facing the same way when flipped.
    /// </summary>
    public class AlignFaces : GoalObject
    {
        public double Strength;
        public bool Flip;
        /// <summary>The faces in the coordinates of their bodies' frames.</summary>
        readonly Plane localA, localB;

        public AlignFaces(Plane frameA, Plane frameB, Plane faceA, Plane faceB, bool flip, double strength)
        {
            PPos = new[] { frameA.Origin, frameB.Origin };
            InitialOrientation = new[] { frameA, frameB };
            Move = new Vector3d[2];
            Weighting = new double[2];
            Torque = new Vector3d[2];
            TorqueWeighting = new double[2];
            localA = faceA;
            localA.Transform(Transform.PlaneToPlane(frameA, Plane.WorldXY));
            localB = faceB;
            localB.Transform(Transform.PlaneToPlane(frameB, Plane.WorldXY));
            Flip = flip;
            Strength = strength;
        }

        Plane Face(Plane local, Particle body)
        {
            local.Transform(Transform.PlaneToPlane(Plane.WorldXY, body.Orientation));
            return local;
        }

        public override void Calculate(List<Particle> p)
        {
            Plane a = Face(localA, p[PIndex[0]]), b = Face(localB, p[PIndex[1]]);
            // The normal both faces turn to: between A's and B's (or B's reversed). When those two
            // are opposite, no direction lies between them, and both turn a quarter turn to A's X axis.
            var target = Flip ? a.Normal + b.Normal : a.Normal - b.Normal;
            if (target.IsTiny(1e-9)) target = a.XAxis;
            target.Unitize();
            var targetB = Flip ? target : -target;
            Torque[0] = Turn(a.Normal, target);
            Torque[1] = Turn(b.Normal, targetB);
            double gap = (b.Origin - a.Origin) * target;
            Move[0] = target * (gap / 2);
            Move[1] = -target * (gap / 2);
            Weighting[0] = Weighting[1] = TorqueWeighting[0] = TorqueWeighting[1] = Strength;
        }

        /// <summary>The rotation, as axis times angle, that takes direction from onto to.</summary>
        static Vector3d Turn(Vector3d from, Vector3d to)
        {
            var axis = Vector3d.CrossProduct(from, to);
            return axis.Unitize() ? axis * Vector3d.VectorAngle(from, to) : Vector3d.Zero;
        }

        /// <summary>The two face planes as they now stand.</summary>
        public override object Output(List<Particle> p) => new[] { Face(localA, p[PIndex[0]]), Face(localB, p[PIndex[1]]) };
    }
}
