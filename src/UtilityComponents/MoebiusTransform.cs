/*
 * Applies a 3d Möbius transformation to one piece of geometry. Each point is lifted onto the unit
 * 3-sphere in four dimensions, rotated there, and projected back. SolveInstance reads the
 * geometry, circle, angle, turn ratio and sphere flag, and builds a Hyperturn space morph from
 * them. It then picks a path by geometry type: points are mapped directly, circles and arcs are
 * rebuilt through three mapped points, and other geometry is duplicated and morphed. Hyperturn
 * keeps the four inputs as fields and works in the circle's own plane, scaled to unit radius.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using KangarooSolver;
using Kangaroo2Component.Properties;
using System.Drawing;
using Grasshopper.Kernel.Types;

namespace Kangaroo2Component.UtilityComponents
{
    public class MoebiusTransform : GH_Component
    {
        public MoebiusTransform() : base("Möbius Transformation", "MB", "3d Möbius Transformations of any geometry using 4d rotation", "Kangaroo2", "Utility") {}

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Geometry", "G", "Input Geometry to transform", GH_ParamAccess.item);
            pManager.AddCircleParameter("Circle", "C", "Circle defining the transformation. Points on this circle will stay on it, and all other points are pulled through and around it", GH_ParamAccess.item, new Circle(1));
            pManager.AddNumberParameter("T", "T", "Amount of transformation. 2π brings it back to the original", GH_ParamAccess.item, Math.PI/4);
            pManager.AddNumberParameter("Q", "Q", "This parameter controls the rotation around the axis of the circle. Set to 1 for Isoclinic rotations", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("FixSphere", "F", "If true, this transforms and scales the geometry so that points on the sphere defined by the input circle stay on that sphere", GH_ParamAccess.item, false);

        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Transformed Geometry", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Circle circ = new Circle();
            double t = 1;
            double turn = 0;
            bool fix = false;
            
            IGH_GeometricGoo goo = null;
            // All five inputs must be read; if any read fails, nothing is output.
            if (DA.GetData(0, ref goo)
             && DA.GetData(1, ref circ)
             && DA.GetData(2, ref t)
             && DA.GetData(3, ref turn)
             && DA.GetData(4, ref fix))
            {
                Hyperturn hyperturn = new Hyperturn(t,circ,turn,fix);
                Point3d p = Point3d.Unset;
                bool isPt = GH_Convert.ToPoint3d(goo, ref p, GH_Conversion.Primary);

                if (isPt)
                {
                    DA.SetData(0, hyperturn.MorphPoint(p));
                    return;
                }
                else
                {
                    GH_Circle ghc = goo as GH_Circle;
                    if (ghc != null)
                    {
                        Circle c = ghc.Value;
                        // A Möbius transformation sends circles to circles, so three mapped
                        // samples at angles 0, about 2π/3 and about 4π/3 are enough to rebuild the
                        // image circle.
                        DA.SetData(0,new Circle(hyperturn.MorphPoint(c.PointAt(0)),hyperturn.MorphPoint(c.PointAt(0.333 * 2 * Math.PI)), hyperturn.MorphPoint(c.PointAt(0.666 * 2 * Math.PI))));
                        return;
                    }
                    else
                    {
                        GH_Arc gha = goo as GH_Arc;
                        if (gha != null)
                        {
                            Arc a = gha.Value;
                            Point3d sa = hyperturn.MorphPoint(a.StartPoint);
                            // The middle sample is taken at half the sweep, so start, middle and
                            // end together pin down the image arc.
                            Point3d ba = hyperturn.MorphPoint(a.PointAt(a.StartAngle + 0.5 * a.Angle));
                            Point3d ea = hyperturn.MorphPoint(a.EndPoint);
                            Arc newArc = new Arc(sa, ba, ea);
                            // When the three mapped points give no valid arc, for example when
                            // they are collinear, a line from start to end is output instead.
                            if (newArc.IsValid)
                            {
                                DA.SetData(0, newArc);
                                return;
                            }
                            else
                            {
                                DA.SetData(0, new Line(sa,ea));
                                return;
                            }
                        }
                        else
                        {
                            // The geometry is duplicated so the input object is left as it was;
                            // output is set only when Morph reports success.
                            GeometryBase g = GH_Convert.ToGeometryBase(goo.DuplicateGeometry());
                            if (hyperturn.Morph(g)) DA.SetData(0, g);
                            return;
                        }
                    }
                }
            }
        }

        protected override Bitmap Icon { get { return Resources.moebius; } }
        public override Guid ComponentGuid { get { return new Guid("51EA6CBF-9681-4A4B-8F66-20E0E2FAF182"); } }

        /// <summary>
        /// Space morph that carries each point through the 4d rotation. t is the angle, turn scales
        /// the rotation in the first plane, and fix rescales the result toward the sphere over the
        /// circle.
        /// </summary>
        public class Hyperturn : SpaceMorph
        {
            private double t;
            private Circle circ;
            private double turn;
            private bool fix;

            public Hyperturn(double t, Circle circ, double turn, bool fix)
            {
                this.t = t;
                this.circ = circ;
                this.turn = turn;
                this.fix = fix;
            }

            public override Point3d MorphPoint(Point3d Pt)
            {
                // Moving into the circle plane and dividing by the radius turns the circle into
                // the unit circle around the world origin in XY, so the formulas below only handle
                // that case.
                Pt.Transform(Transform.PlaneToPlane(circ.Plane, Plane.WorldXY));
                Pt /= circ.Radius;
                double x = Pt.X; double y = Pt.Y; double z = Pt.Z;
                double leftTurn = turn;
                double rightTurn = 1;
                
                // Inverse stereographic projection onto the unit 3-sphere, with r² = x²+y²+z² and
                // d = (r²−1)/(1+r²). The origin lands at (0,0,0,−1); a unit-circle point such as
                // (1,0,0) lands at (1,0,0,0).
                double a1 = 2 * x / (1 + x * x + y * y + z * z);
                double b1 = 2 * y / (1 + x * x + y * y + z * z);
                double c1 = 2 * z / (1 + x * x + y * y + z * z);
                double d1 = (-1 + x * x + y * y + z * z) / (1 + x * x + y * y + z * z);

                // Two independent plane rotations: a-b by turn·t and c-d by t. Unit-circle points
                // have c = d = 0, so only the a-b rotation moves them and they stay on the circle.
                // With turn = 1 the two angles are equal.
                double a2 = a1 * Math.Cos(leftTurn * t) + b1 * Math.Sin(leftTurn * t);
                double b2 = -a1 * Math.Sin(leftTurn * t) + b1 * Math.Cos(leftTurn * t);
                double c2 = c1 * Math.Cos(rightTurn * t) - d1 * Math.Sin(rightTurn * t);
                double d2 = c1 * Math.Sin(rightTurn * t) + d1 * Math.Cos(rightTurn * t);

                // Stereographic projection back to 3d. For the origin with t = π/4: c2 = sin t and
                // d2 = −cos t, so zp = sin t/(1+cos t) = tan(π/8) ≈ 0.414. A point whose d2
                // reaches 1 goes to infinity.
                double xp = a2 / (1 - d2);
                double yp = b2 / (1 - d2);
                double zp = c2 / (1 - d2);

                Point3d morphedPoint = new Point3d(xp, yp, zp);
                //only for turns that move the unit sphere, not isoclinic or pointed here: 
                if (fix)
                {
                    // Shift down by tan t, then scale by cos t; with t = 0 this leaves the point
                    // unchanged.
                    morphedPoint += new Vector3d(0, 0, -Math.Tan(t));
                    morphedPoint *= Math.Cos(t);
                }

                // Undo the unit scaling and plane change from the start, returning the point to
                // world coordinates around the input circle.
                morphedPoint *= circ.Radius;
                morphedPoint.Transform(Transform.PlaneToPlane(Plane.WorldXY,circ.Plane));
                return morphedPoint;
            }
        }
    }
}
