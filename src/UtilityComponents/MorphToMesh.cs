/*
 * Maps geometry drawn inside fixed reference polygons onto each matching face of a mesh, filling
 * the band between the mesh and a copy pushed out along vertex normals. SolveInstance outputs six
 * reference polygons (3 to 8 sides, 10 units apart along X) before reading any input. It then
 * offsets a duplicate mesh and, for each input object, finds which polygon's X slot holds it. The
 * object is copied once per face with the same side count, using ngon boundaries when the mesh has
 * ngons and plain faces otherwise. Each copy is bent by a PolyPrism built from the polygon, the
 * original face and the offset face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using KangarooSolver;
using Kangaroo2Component.Properties;
using System.Drawing;
using Grasshopper.Kernel.Types;


namespace Kangaroo2Component.UtilityComponents
{
    public class MorphToMesh : GH_Component
    {
        public MorphToMesh() : base("MorphToMesh", "M2M", "Morph geometry from reference polygons to offset cells of a tri,quad or ngon mesh", "Transform","Morph") {}

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Geometry", "G", "Geometry to transform", GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager.AddMeshParameter("Mesh", "M", "Tri,Quad, or Ngon mesh to morph to", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Offsets", "O", "Distance or distances per vertex", GH_ParamAccess.list,1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Transformed Geometry", GH_ParamAccess.item);
            pManager.AddCurveParameter("Reference Polygons", "Ref", "Geometry placed inside these polygons will be mapped to faces of the mesh with the same number of sides", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Polyline[] refs = createRefPolys();
            // The polygons are output before inputs are checked, so they appear even without
            // geometry or a mesh.
            DA.SetDataList(1, refs.ToList());

            List<double> offsets = new List<double>();
            DA.GetDataList(2, offsets);

            List<GeometryBase> gs = new List<GeometryBase>();
            Mesh m = null;
            if (DA.GetDataList(0, gs) && DA.GetData(1,ref m))
            {
                // Only the duplicate is offset. The original mesh supplies the inner corners and
                // the duplicate the outer ones, matched by vertex index.
                Mesh m2 = m.DuplicateMesh();
                OffsetMesh(ref m2, offsets);
                
                List<GeometryBase> results = new List<GeometryBase>();
                for (int j = 0; j < gs.Count; j++)
                {
                    int n = -1;
                    BoundingBox bb = gs[j].GetBoundingBox(false);
                    double minX = bb.Min.X;
                    double maxX = bb.Max.X;

                    for (int k = 0; k < refs.Length; k++)
                    {
                        // An object belongs to slot k only when its whole X extent lies strictly
                        // between k·10−5 and k·10+5. For example, X from 8 to 12 gives k = 1, the
                        // square. Objects that fit no slot produce nothing.
                        if (minX > k * 10 - 5 && maxX < k * 10 + 5)
                        {
                            n = k;
                            break;
                        }
                    }

                    if (n != -1)
                    {
                        // ngons version
                        if (m.Ngons.Count > 0)
                        {
                            for (int k = 0; k < m.Ngons.Count; k++)
                            {
                                uint[] indices = m.Ngons[k].BoundaryVertexIndexList();
                                // The ngon boundary keeps its order, which winds the same way as
                                // the reference polygon vertices. Vertex i of the reference then
                                // maps to vertex i of the face.

                                if (indices.Length == n + 3)
                                {
                                    Polyline inner = new Polyline();
                                    Polyline outer = new Polyline();
                                    for (int f = 0; f < indices.Length; f++)
                                    {
                                        inner.Add(m.Vertices[(int)indices[f]]);
                                        outer.Add(m2.Vertices[(int)indices[f]]);
                                    }
                                    PolyPrism prism = new PolyPrism(refs[indices.Length-3], inner, outer);
                                    // PreserveStructure makes the morph move only the existing
                                    // control points of the copy rather than refitting it.
                                    prism.PreserveStructure = true;
                                    GeometryBase xgb = gs[j].Duplicate();
                                    prism.Morph(xgb);
                                    results.Add(xgb);
                                }
                            }
                        }
                        else  // triangle and quad faces version
                        {
                            for (int k = 0; k < m.Faces.Count; k++)
                            {
                                Polyline inner = new Polyline();
                                Polyline outer = new Polyline();
                                // Four corners are read for every face; for a triangle the fourth
                                // index repeats the third, and PolyPrism only reads as many
                                // corners as the reference polygon has.
                                for (int f = 0; f < 4; f++)
                                {
                                    inner.Add(m.Vertices[m.Faces[k][f]]);
                                    outer.Add(m2.Vertices[m.Faces[k][f]]);
                                }

                                // n = 1 is the square slot and n = 0 the triangle slot; faces
                                // whose type does not match the slot are skipped.
                                if (m.Faces[k].IsQuad && n == 1)
                                {
                                    PolyPrism prism = new PolyPrism(refs[1], inner, outer);
                                    prism.PreserveStructure = true;
                                    GeometryBase xgb = gs[j].Duplicate();
                                    prism.Morph(xgb);
                                    results.Add(xgb);
                                }
                                else if (m.Faces[k].IsTriangle && n == 0)
                                {
                                    PolyPrism prism = new PolyPrism(refs[0], inner, outer);
                                    prism.PreserveStructure = true;
                                    GeometryBase xgb = gs[j].Duplicate();
                                    prism.Morph(xgb);
                                    results.Add(xgb);
                                }
                            }
                        }
                    }
                }
                DA.SetDataList(0, results);
            }
        }

        protected override Bitmap Icon { get { return Resources.MorphToMesh; } }
        public override Guid ComponentGuid { get { return new Guid("ED96DA17-B5EC-43C5-8141-6772B26857D7"); } }

        private Polyline[] createRefPolys()
        {
            // Slot sides−3 holds each polygon, triangle through octagon. Each has radius 4 and is
            // centred at X = (sides−3)·10, so it fits inside the ±5 window SolveInstance tests.
            Polyline[] refs = new Polyline[6];
            for (int sides = 3; sides < 9; sides++)
            {
                Point3d pt = new Point3d((sides - 3) * 10, 0, 0);
                Polyline pl = Polyline.CreateInscribedPolygon(new Circle(pt, 4), sides);
                // For a square this rotation is π/4 − π/2 = −π/4.
                double turn = (Math.PI / sides) - (Math.PI / 2);
                pl.Transform(Transform.Rotation(turn, pt));
                refs[sides - 3] = pl;
            }
            return refs;
        }

        /// <summary>
        /// Moves every vertex along its computed normal. One offset applies to all vertices unless
        /// the list has exactly one value per vertex; for example, 3 values on a 10-vertex mesh use
        /// only the first. At least one value is expected.
        /// </summary>
        private void OffsetMesh(ref Mesh M, List<double> d)
        {
            M.Normals.ComputeNormals();
            // The normals array is flat, three floats per vertex, hence the 3·i indexing.
            float[] normals = M.Normals.ToFloatArray();

            for (int i = 0; i < M.Vertices.Count; i++)
            {
                double amt = d[0];
                if (d.Count == M.Vertices.Count)
                {
                    amt = d[i];
                }
                M.Vertices.SetVertex(i, M.Vertices[i].X + amt*normals[3 * i], M.Vertices[i].Y + amt * normals[3 * i + 1], M.Vertices[i].Z + amt * normals[3 * i + 2]);
            }
        }

        /// <summary>
        /// Treats the reference polygon in world XY as the base of a unit-height prism: a point's
        /// XY position sets weights over the polygon corners, and its Z blends between the inner
        /// and outer target polygons.
        /// </summary>
        public class PolyPrism : SpaceMorph
        {
            private Polyline ReferencePolygon;
            private Polyline TargetInner;
            private Polyline TargetOuter;

            public PolyPrism(Polyline ReferencePolygon, Polyline TargetInner, Polyline TargetOuter)
            {
                this.ReferencePolygon = ReferencePolygon;
                this.TargetInner = TargetInner;
                this.TargetOuter = TargetOuter;
            }

            public override Point3d MorphPoint(Point3d Pt)
            {
                // The reference polyline is closed, so it has one more point than sides. whr holds
                // one weight per corner, and index i wraps to 0 for the last corner.
                double[] whr = new double[ReferencePolygon.Count - 1];
                double tot = 0;
                for (int i = 1; i < ReferencePolygon.Count; i++)
                {
                    Vector3d a = ReferencePolygon[i - 1] - Pt;
                    Vector3d b = ReferencePolygon[i] - Pt;
                    // Neighbour indices wrap modulo the corner count, which works because the
                    // closing point repeats corner 0.
                    Vector3d c = ReferencePolygon[(i + 1) % whr.Length] - Pt;
                    // Z is dropped so the weights depend only on the point's position over the
                    // polygon in plan.
                    a.Z = 0;
                    b.Z = 0;
                    c.Z = 0;

                    //if pt coincides with a vertex it is pretty much a 1 to 1 match
                    if (b.IsTiny())
                    {
                        // A point on a corner gets weight 1 there and 0 elsewhere, avoiding
                        // division by a zero length below.
                        tot = 1;
                        whr = new double[ReferencePolygon.Count - 1];
                        whr[i % whr.Length] = 1;
                        break;
                    }

                    double angAB = Vector3d.VectorAngle(a, b, Plane.WorldXY);
                    double angBC = Vector3d.VectorAngle(b, c, Plane.WorldXY);
                    // Mean value coordinate weight: the tangents of the half angles on either side
                    // of the corner, summed and divided by the corner's distance to the point.
                    double wt = (Math.Tan(0.5 * angAB) + Math.Tan(0.5 * angBC)) / b.Length;
                    whr[i % whr.Length] = wt;
                    tot += wt;
                }
                // Normalising makes the weights sum to 1.
                double f = 1 / tot;
                for (int i = 0; i < whr.Length; i++)
                {
                    whr[i] *= f;
                }

                Point3d a2 = new Point3d();
                Point3d b2 = new Point3d();

                for (int i = 0; i < whr.Length; i++)
                {
                    a2 += whr[i] * TargetInner[i];
                    b2 += whr[i] * TargetOuter[i];
                }
                // Z is the blend factor: Z = 0 lands on the mesh face, Z = 1 on the offset face,
                // and Z = 0.5 halfway; values outside 0..1 extrapolate along the same line.
                return a2 * (1 - Pt.Z) + b2 * Pt.Z;
            }
        }
    }
}
