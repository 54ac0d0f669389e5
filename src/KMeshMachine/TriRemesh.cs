/*
 * Builds a near-equilateral triangle remesh of a Brep, surface, SubD, mesh or planar curve, plus a
 * dual n-gon mesh and the crease lines. SolveInstance makes a first triangulation, turns it into a
 * KPlanktonMesh half-edge mesh P, gathers feature curves and points, and breaks the curves at
 * sharp tangent turns. IdentifyFeatures and, for mesh or curve input, IdentifyMeshCreases then
 * fill three lists that run parallel to P: CreaseE per edge and CreaseV and AnchorV per vertex,
 * each holding a curve or anchor index or -1. Each iteration splits long edges, collapses short
 * ones, flips edges, compacts P and the lists together, smooths tangentially in later passes and
 * pulls vertices back onto the target mesh or their crease curves. Any step that changes P's
 * topology must update the three lists to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using KPlankton;

namespace Kangaroo2Component.KMeshMachine
{
    /// <summary>
    /// Grasshopper component whose work all happens in SolveInstance and the private helpers below.
    /// They pass the half-edge mesh P and its per-element tag lists by reference.
    /// </summary>
    public class TriRemesh : GH_Component
    {
        /// <summary>
        /// Sets the component name, nickname and description, and files it under the Mesh tab,
        /// Triangulation panel.
        /// </summary>
        public TriRemesh()
            : base("TriRemesh", "TriRemesh",
                "Convert a Brep or Mesh into a mesh of near equilateral triangles",
                "Mesh", "Triangulation")
        {
        }

        /// <summary>
        /// Places the component in the seventh exposure group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.septenary;

        /// <summary>
        /// SolveInstance reads inputs by position, so the order here (0 geometry, 1 target, 2
        /// sharp, 3 features, 4 length, 5 iterations) must stay in step with its GetData calls.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "Geometry", "Initial Mesh, Brep, Surface or Curve to remesh", GH_ParamAccess.item);
            pManager.AddMeshParameter("Target", "Target", "Optional different target mesh to pull to. If none given, initial mesh is used.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddBooleanParameter("Sharp", "Sharp", "Preserve sharp features", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddGenericParameter("Features", "Features", "Optional additional curves or points to preserve", GH_ParamAccess.list);
            pManager[3].Optional = true;
            pManager.AddNumberParameter("Length", "Length", "Target edge length", GH_ParamAccess.item);
            pManager[4].Optional = true;
            // SolveInstance reads this into n, which it sets to 10 before the read. Because a
            // default is registered here, the value is 25 unless the user wires something else.
            pManager.AddIntegerParameter("Iterations", "Iters", "Number of remeshing steps to perform", GH_ParamAccess.item, 25);
        }

        /// <summary>
        /// Outputs are set by index in SolveInstance: 0 is the triangulation, 1 is the dual and 2
        /// is the crease lines.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Triangulation", "T", "Remeshed result", GH_ParamAccess.item);
            pManager.AddMeshParameter("Dual", "D", "Dual Ngon mesh", GH_ParamAccess.item);
            // Turns off the viewport preview of the dual output by default.
            pManager.HideParameter(1);
            pManager.AddLineParameter("Creases", "C", "Edge lines of sharp features", GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs the whole remesh for one solution. It sets up P, the target mesh, the edge length
        /// and the feature tags, loops n times over split, collapse, flip, compact, smooth and
        /// pull, then converts P back to a Rhino mesh and builds the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GeometryBase geoInput = null;
            DA.GetData(0, ref geoInput);
            bool Target = false;

            Mesh targetMesh = null;
            // Target records whether the user wired a target mesh. It only affects the default for
            // Sharp on Brep input.
            if (DA.GetData(1, ref targetMesh)) Target = true;

            // Defaults
            bool sharp = false;
            // sharpGiven is true only when the user wired Sharp. Each input-type branch below
            // picks its own default for sharp only when this is false.
            bool sharpGiven = DA.GetData(2, ref sharp);

            List<object> features = new List<object>();
            DA.GetDataList(3, features);

            Mesh geo = new Mesh();
            List<Curve> curves = new List<Curve>();
            List<Point3d> points = new List<Point3d>();

            // Each feature item is tried as a curve first and then as a point. Items that convert
            // to neither are dropped without a message.
            for (int i = 0; i < features.Count; i++)
            {
                Point3d myPoint = new Point3d();
                Curve myCurve = null;
                if (GH_Convert.ToCurve(features[i], ref myCurve, GH_Conversion.Both))
                {
                    curves.Add(myCurve);
                    continue;
                }
                if (GH_Convert.ToPoint3d(features[i], ref myPoint, GH_Conversion.Both))
                {
                    points.Add(myPoint);
                    continue;
                }
            }

            // -1 marks "no length given". Each geometry branch replaces it with one thirtieth of
            // the bounding-box diagonal, so a diagonal of 300 gives a target length of 10.
            double edgeLength = -1;
            DA.GetData(4, ref edgeLength);

            int n = 10;
            DA.GetData(5, ref n);

            // This placeholder is replaced in whichever branch matches the input type.
            KPlanktonMesh P = new KPlanktonMesh();

            // Brep, surface and SubD inputs are all turned into a Brep so they can share one
            // meshing path and use the Brep's edges as feature curves.
            if (geoInput.ObjectType == Rhino.DocObjects.ObjectType.Brep || geoInput.ObjectType == Rhino.DocObjects.ObjectType.Surface || geoInput.ObjectType==Rhino.DocObjects.ObjectType.SubD)
            {
                Brep Geo = null;
                if (geoInput.ObjectType == Rhino.DocObjects.ObjectType.Brep)
                {
                    // Only a Brep with neither Sharp nor Target wired defaults to keeping sharp
                    // edges. Surfaces and SubDs default to false.
                    if (!sharpGiven && !Target) sharp = true;
                    Geo = (Brep)geoInput;
                }
                else if (geoInput.ObjectType == Rhino.DocObjects.ObjectType.Surface)
                {
                    Geo = ((Surface)geoInput).ToBrep();
                    if (!sharpGiven) sharp = false;
                }
                else if (geoInput.ObjectType == Rhino.DocObjects.ObjectType.SubD)
                {
                    // The SubD is converted with packed default options so that its Brep edges can
                    // be scanned like any other Brep.
                    Geo = ((SubD)geoInput).ToBrep(SubDToBrepOptions.DefaultPacked);
                    if (!sharpGiven) sharp = false;
                }

                // The default length is taken from the Brep's bounding box.
                if (edgeLength == -1) edgeLength = Geo.GetBoundingBox(false).Diagonal.Length / 30;

                // Setting both the minimum and maximum edge length to the target makes the
                // starting mesh already roughly the target size, so fewer split and collapse
                // passes are needed.
                var meshPara = new MeshingParameters();
                meshPara.MaximumEdgeLength = edgeLength;
                meshPara.MinimumEdgeLength = edgeLength;
                meshPara.SimplePlanes = false; // triangles

                // CreateFromBrep returns one mesh per Brep face. They are appended into a single
                // mesh M.
                var FragmentMeshes = Mesh.CreateFromBrep(Geo, meshPara);
                var M = new Mesh();
                foreach (var SubM in FragmentMeshes) M.Append(SubM);
                geo = M;
                // Without a supplied target, vertices are pulled back onto this first
                // triangulation of the input.
                if (targetMesh == null) targetMesh = M;

                // Later code reads exactly three vertices per face (getFaceNormal, GetDual,
                // BarySmooth), so any quads from meshing must become triangles before conversion
                // to P.
                geo.Faces.ConvertQuadsToTriangles();
                P = geo.ToKPlanktonMesh();

                // When sharp is on, every Brep edge whose faces meet at more than 0.1 radians
                // (about 5.7 degrees) becomes a feature curve. When it is off, only the naked
                // outer and inner boundary curves are kept.
                if (sharp == true)
                {
                    for (int i = 0; i < Geo.Edges.Count; i++)
                    {
                        if (!Geo.Edges[i].IsSmoothManifoldEdge(0.1))
                        {
                            curves.Add(Geo.Edges[i].EdgeCurve);
                        }
                    }
                }
                else
                    curves.AddRange(Geo.DuplicateNakedEdgeCurves(true, true));
            }
            else if (geoInput.ObjectType == Rhino.DocObjects.ObjectType.Mesh || geoInput.ObjectType == Rhino.DocObjects.ObjectType.Curve)
            {
                // The input mesh is duplicated, so the quad-to-triangle conversion below changes
                // the copy rather than the mesh held by Grasshopper.
                if (geoInput.ObjectType == Rhino.DocObjects.ObjectType.Mesh)
                    geo = ((Mesh)geoInput).DuplicateMesh();
                else
                {
                    var curve = (Curve)geoInput;
                    var poly = new Polyline();
                    // A curve that is a polyline becomes a mesh through its closed-polyline route.
                    // Any other curve is meshed as a planar boundary at the document tolerance.
                    if (curve.TryGetPolyline(out poly))
                    {
                        geo = Mesh.CreateFromClosedPolyline(poly);
                    }
                    else
                    {
                        geo = Mesh.CreateFromPlanarBoundary(curve, new MeshingParameters(), DocumentTolerance());
                    }
                }
                // Mesh and curve inputs default to not keeping sharp edges. Their creases come
                // later from IdentifyMeshCreases, not from Brep edges.
                if (!sharpGiven) sharp = false;
                geo.Faces.ConvertQuadsToTriangles();
                if (targetMesh == null) targetMesh = geo;
                if (edgeLength == -1) edgeLength = geo.GetBoundingBox(false).Diagonal.Length / 30;
                P = geo.ToKPlanktonMesh();
            }

            // Each feature curve is broken into segments, and consecutive segments are rejoined
            // while the turn between them is under 0.5 radians (about 28.6 degrees). A rectangle's
            // four 90-degree corners (1.57 rad) therefore give four separate curves, while a
            // polyline with 10-degree bends stays one curve. IdentifyFeatures anchors the ends of
            // each resulting curve, so this is what pins corners in place.
            List<Curve> splitCurves = new List<Curve>();
            for (int i = 0; i < curves.Count; i++)
            {
                Curve[] segments = curves[i].DuplicateSegments();
                // If DuplicateSegments yields nothing, the whole curve is kept as a single
                // segment.
                if (segments.Length == 0) segments = new Curve[1] { curves[i] };

                List<PolyCurve> polyCurves = new List<PolyCurve>();
                for (int j = 0; j < segments.Length; j++)
                {
                    if (j == 0)
                    {
                        PolyCurve crv = new PolyCurve();
                        crv.Append(segments[0]);
                        polyCurves.Add(crv);
                    }
                    else
                    {
                        // Compares the end tangent of the piece being built with the start tangent
                        // of the next segment.
                        var T1 = polyCurves[polyCurves.Count - 1].TangentAtEnd;
                        var T2 = segments[j].TangentAtStart;
                        var angle = Vector3d.VectorAngle(T1, T2);
                        if (angle < 0.5)
                            polyCurves[polyCurves.Count - 1].Append(segments[j]);
                        else
                        {
                            PolyCurve crv = new PolyCurve();
                            crv.Append(segments[j]);
                            polyCurves.Add(crv);
                        }
                    }
                }
                splitCurves.AddRange(polyCurves);
            }
            curves = splitCurves;

            // A vertex counts as lying on a curve, or on an anchor point, when it is within 0.001
            // of it.
            IdentifyFeatures(curves, ref points, ref P, out var CreaseE, out var CreaseV, out var AnchorV, 0.001);

            // Brep inputs already took their creases from Brep edges. Mesh and curve inputs get
            // creases from dihedral angles over 0.5 rad, or from naked edges when sharp is off.
            if (geoInput.ObjectType == Rhino.DocObjects.ObjectType.Mesh || geoInput.ObjectType == Rhino.DocObjects.ObjectType.Curve)
            {
                IdentifyMeshCreases(P, sharp, 0.5, ref CreaseE, ref CreaseV, ref AnchorV, ref curves, ref points);
            }

            for (int i = 0; i < n; i++)
            {
                // P keeps the two halves of edge e at halfedges 2e and 2e+1, so halving the
                // halfedge count gives the edge count.
                int numE = P.Halfedges.Count / 2;
                var EL = getEdgeLengths(P);
                // Visited is per vertex. Each split or collapse marks the vertices around it, and
                // later splits or collapses in the same pass skip any edge touching a marked
                // vertex, so each neighbourhood changes at most once per pass.
                var Visited = new List<bool>();
                for (int j = 0; j < P.Vertices.Count; j++)
                {
                    Visited.Add(false);
                }

                // Sorting EL with indices as the key-partner array keeps each length paired with
                // its edge number. The lengths are measured before this pass makes any change.
                int[] indices = new int[numE];
                for (int j = 0; j < numE; j++) indices[j] = j;
                Array.Sort(EL, indices);

                // Splits run from the longest edge down and stop at the first edge no longer than
                // 4/3 of the target. With a target of 10, every edge over about 13.33 is a
                // candidate.
                for (int j = numE - 1; j >= 1; j--)
                {
                    if (EL[j] <= 1.333333 * edgeLength) break;
                    // Edge numbers stay meaningful through the pass: splits append new entries,
                    // collapses only mark elements unused, and renumbering waits for Compact.
                    trySplitEdge(indices[j], ref P, ref Visited, ref CreaseE, ref CreaseV, ref AnchorV, curves, targetMesh, edgeLength);
                }
                // Collapses run from the shortest edge up and stop at the first edge of at least
                // 0.8 times the target. With a target of 10, edges under 8 are candidates.
                for (int j = 0; j < numE; j++)
                {
                    if (EL[j] >= 0.8 * edgeLength) break;
                    tryCollapseEdge(indices[j], ref P, ref Visited, ref CreaseE, ref CreaseV, ref AnchorV, curves, targetMesh, edgeLength);
                }

                // Flipping runs after splits and collapses, while unused elements are still in
                // place. flipEdgesByValence skips unused halfedges.
                flipEdgesByValence(ref P, ref Visited, ref CreaseE, ref CreaseV, ref AnchorV);
                // Compact removes unused vertices and edges from P and filters the tag lists to
                // match, so indices line up again before smoothing and pulling.
                Compact(ref AnchorV, ref CreaseV, ref CreaseE, ref P);

                // Smoothing starts only from the tenth pass (i = 9). With the default 25
                // iterations that gives 16 smoothing passes, and with 9 or fewer iterations none.
                if (i > 8)
                {
                    // Face normals are left at full length so that their lengths act as doubled
                    // areas in areaSmooth. Vertex normals are unitized because MakeTangential
                    // projects onto them.
                    var fNorms = getFaceNormals(P, false);
                    var vNorms = getVertexNormals(P, fNorms, true);
                    // areaSmooth gives a move toward a weighted neighbour centroid at strength
                    // 0.8. MakeTangential then drops the part along the normal and, for crease
                    // vertices, keeps only the part along the curve.
                    var smoothDirs = areaSmooth(P, fNorms, AnchorV, 0.8);
                    smoothDirs = MakeTangential(P, smoothDirs, vNorms, AnchorV, CreaseV, CreaseE, curves);
                    for (int j = 0; j < P.Vertices.Count; j++)
                    {
                        // Anchored vertices are never moved by smoothing.
                        if (AnchorV[j] == -1)
                            P.Vertices.MoveVertex(j, smoothDirs[j]);
                    }
                }

                // Pulling runs on every pass, including the first nine that skip smoothing.
                PullToClosest(P, targetMesh, AnchorV, CreaseV, CreaseE, curves, edgeLength);
            }

            List<Point3d> pts = P.GetPositions().ToList();
            var RM = P.ToRhinoMesh();
            var lines = new List<Line>();

            // For every crease edge, the loop records a line between its end points and looks up
            // the Rhino topology edge joining the same two vertex indices in RM.
            List<int> iU = new List<int>();
            for (int i = 0; i < P.Halfedges.Count / 2; i++)
            {
                if (CreaseE[i] != -1)
                {
                    lines.Add(new Line(pts[P.Halfedges[2 * i].StartVertex], pts[P.Halfedges[2 * i + 1].StartVertex]));
                    iU.Add(RM.TopologyEdges.GetEdgeIndex(P.Halfedges[2 * i].StartVertex, P.Halfedges[2 * i + 1].StartVertex));
                }
            }
            // Unwelding along the crease edges gives each side its own vertices, with the second
            // argument allowing the normals to be changed, so the output shades the creases as
            // hard edges.
            RM.UnweldEdge(iU, true);

            // return dual
            var D = GetDual(P, CreaseV, CreaseE);
            // Vertex normals are computed for the dual because GetDual adds only vertices and
            // faces.
            D.Normals.ComputeNormals();

            DA.SetData(0, RM);
            DA.SetData(1, D);
            DA.SetDataList(2, lines);
        }

        protected override System.Drawing.Bitmap Icon => Kangaroo2Component.Properties.Resources.TriRemesh;

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so it must
        /// not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{866222EE-6093-4AF8-8944-2F9264885385}");

        /// <summary>
        /// Tags P against the feature curves and points. First it adds curve end points to Anchors,
        /// then sizes CreaseE, CreaseV and AnchorV to P with -1. For each curve, it marks the
        /// vertices within tol of it and picks which of their edges run along the curve. Finally it
        /// matches vertices to anchor points. When a vertex lies on several curves or anchors, the
        /// last index found wins.
        /// </summary>
        private bool IdentifyFeatures(List<Curve> Curves, ref List<Point3d> Anchors, ref KPlanktonMesh P,
            out List<int> CreaseE, out List<int> CreaseV, out List<int> AnchorV, double tol)
        {
            foreach (var C in Curves)
            {
                if (C.IsClosed)
                {
                    // A closed curve whose start and end tangents point the same way (IsParallelTo
                    // returns 1) has a smooth seam, so it gets no anchors. A kinked closed curve
                    // anchors its seam point.
                    if (C.TangentAt(C.Domain[0]).IsParallelTo(C.TangentAt(C.Domain[1])) >= 1)
                        continue;
                }
                Anchors.Add(C.PointAtStart);
                Anchors.Add(C.PointAtEnd);
            }

            Point3d[] pts = P.GetPositions().ToArray();

            CreaseE = new List<int>();
            for (int i = 0; i < P.Halfedges.Count / 2; i++) CreaseE.Add(-1);

            CreaseV = new List<int>();
            AnchorV = new List<int>();
            for (int i = 0; i < pts.Length; i++)
            {
                CreaseV.Add(-1);
                AnchorV.Add(-1);
            }

            for (int i = 0; i < Curves.Count; i++)
            {
                var C = Curves[i];
                // pOnV and tVals are per vertex and rebuilt for each curve. tVals holds the curve
                // parameter of the closest point.
                var pOnV = new bool[pts.Length];
                var tVals = new double[pts.Length];
                for (int j = 0; j < pts.Length; j++)
                {
                    // With tol as the maximum distance, ClosestPoint returns false for vertices
                    // farther than 0.001 from the curve, and those vertices stay off this curve.
                    if (C.ClosestPoint(pts[j], out tVals[j], tol))
                    {
                        pOnV[j] = true;
                        CreaseV[j] = i;
                    }
                }

                for (int j = 0; j < pts.Length; j++)
                {
                    if (!pOnV[j]) continue;

                    // A vertex is at an end when its parameter is within tol of either end of the
                    // domain. The distance tolerance is reused here as a parameter tolerance.
                    bool atEnd = (Math.Abs(tVals[j] - C.Domain[0]) < tol || Math.Abs(tVals[j] - C.Domain[1]) < tol);

                    var vs = new List<int>();
                    var vsT = new List<double>();
                    int[] hs = P.Vertices.GetHalfedges(j);
                    for (int k = 0; k < hs.Length; k++)
                    {
                        // The far end of outgoing halfedge hs[k] is the start of its next
                        // halfedge. hs[k]/2 is the edge number used for CreaseE below.
                        int opp = P.Halfedges[P.Halfedges[hs[k]].NextHalfedge].StartVertex;
                        if (pOnV[opp])
                        {
                            vs.Add(k);
                            vsT.Add(tVals[opp]);
                        }
                    }

                    // Interior vertices and the seam of a closed curve have curve on both sides,
                    // so they take up to two crease edges.
                    if (!atEnd || (atEnd && C.IsClosed))
                    {
                        // With exactly two on-curve neighbours, both connecting edges lie along
                        // the curve.
                        if (vs.Count == 2)
                        {
                            CreaseE[hs[vs[0]] / 2] = i;
                            CreaseE[hs[vs[1]] / 2] = i;
                        }
                        else if (vs.Count > 2)
                        {
                            // With more than two on-curve neighbours, the code keeps the nearest
                            // neighbour just before in parameter (smallest positive difference)
                            // and the nearest just after (negative difference closest to zero). At
                            // t=0.5 with neighbours at 0.4, 0.45 and 0.6, the differences are 0.1,
                            // 0.05 and -0.1, so the edges to 0.45 and 0.6 are chosen.
                            double maxP = Double.MinValue;
                            double minN = Double.MaxValue;
                            int maxID = -1;
                            int minID = -1;
                            for (int k = 0; k < vs.Count; k++)
                            {
                                double dif = tVals[j] - vsT[k];
                                if (dif > 0 && dif < minN) { minID = k; minN = dif; continue; }
                                if (dif < 0 && dif > maxP) { maxID = k; maxP = dif; continue; }
                            }
                            if (minID != -1) CreaseE[hs[vs[minID]] / 2] = i;
                            if (maxID != -1) CreaseE[hs[vs[maxID]] / 2] = i;
                        }
                    }
                    else if (atEnd)
                    {
                        // The end vertex of an open curve has curve on one side only, so it takes
                        // a single crease edge.
                        if (vs.Count == 1)
                        {
                            CreaseE[hs[vs[0]] / 2] = i;
                        }
                        else if (vs.Count > 1)
                        {
                            // Among several on-curve neighbours, the one closest in parameter is
                            // kept. At an end with t=0 and neighbours at 0.2 and 0.1, the edge to
                            // 0.1 wins after the sort.
                            var difs = new double[vs.Count];
                            var iDis = new int[difs.Length];
                            for (int k = 0; k < difs.Length; k++)
                            {
                                iDis[k] = k;
                                if (!C.IsClosed) difs[k] = Math.Abs(tVals[j] - vsT[k]);
                            }
                            Array.Sort(difs, iDis);
                            CreaseE[hs[vs[iDis[0]]] / 2] = i;
                        }
                    }
                }
            }

            // AnchorV[i] becomes the index in Anchors of a point within tol of vertex i, and the
            // last match wins.
            for (int i = 0; i < pts.Length; i++)
            {
                for (int j = 0; j < Anchors.Count; j++)
                {
                    if (pts[i].DistanceTo(Anchors[j]) < tol) AnchorV[i] = j;
                }
            }

            return true;
        }

        /// <summary>
        /// Finds crease chains directly on P. It marks edges whose dihedral angle exceeds
        /// creaseAngle when sharp is on, or boundary edges when it is off, then walks each
        /// unassigned marked edge in both directions. The walk gathers a polyline and tags its
        /// vertices and edges with a new curve index ci. Each chain's stopping vertices become new
        /// anchor points in FV, and its polyline is appended to FC.
        /// </summary>
        private bool IdentifyMeshCreases(KPlanktonMesh P, bool sharp, double creaseAngle, ref List<int> CreaseE,
            ref List<int> CreaseV, ref List<int> AnchorV, ref List<Curve> FC, ref List<Point3d> FV)
        {
            double[] dAngles = DihedralAngles(P);

            int count = 0;
            int numE = P.Halfedges.Count / 2;
            bool[] bigA = new bool[numE];
            for (int i = 0; i < numE; i++)
            {
                if ((sharp && dAngles[i] > creaseAngle) ||
                    (!sharp && dAngles[i] == 999))
                {
                    bigA[i] = true;
                    count++;
                }
            }
            // With no marked edges there is nothing to chain, and the tags from IdentifyFeatures
            // stand as they are.
            if (count == 0) return true;

            for (int i = 0; i < numE; i++)
            {
                // Edges already tagged, either by an earlier chain or by IdentifyFeatures, do not
                // start a new chain.
                if (!bigA[i] || CreaseE[i] != -1) continue;

                int baseHE = 2 * i;
                int curHE = baseHE;
                // ci is the index this chain's curve will take when it is appended to FC at the
                // end of the loop body. Exactly one entry is added per chain so that the index
                // holds.
                int ci = FC.Count;

                Polyline pL = new Polyline();
                // The step count is capped at the vertex count. Walking into an edge already
                // tagged with this chain also ends the walk, which closes loops.
                for (int j = 0; j < P.Vertices.Count; j++)
                {
                    // Starting with halfedge A->B, s is A and pLoc is B. The next step follows the
                    // pair of another marked edge out of A, so the walk moves from B through A
                    // onward.
                    int s = P.Halfedges[curHE].StartVertex;
                    Point3d moveTo = P.Vertices[s].ToPoint3d();

                    int pair = P.Halfedges.GetPairHalfedge(curHE);
                    Point3d pLoc = P.Vertices[P.Halfedges[pair].StartVertex].ToPoint3d();

                    pL.Add(moveTo);

                    CreaseV[s] = ci;
                    CreaseE[curHE / 2] = ci;

                    int[] hs = P.Vertices.GetHalfedges(P.Halfedges[curHE].StartVertex);
                    int c = 0;
                    int bestH = -1;
                    for (int k = 0; k < hs.Length; k++)
                    {
                        // c counts the other marked edges at s. bestH is the pair of the last one
                        // found, so it starts at the next vertex of the chain.
                        if (hs[k] != curHE && bigA[hs[k] / 2]) { bestH = P.Halfedges.GetPairHalfedge(hs[k]); c++; }
                    }

                    // The chain continues only through a vertex with exactly one other marked edge
                    // that is still untagged. Chain ends (c = 0) and junctions (c of 2 or more)
                    // stop the walk.
                    if (c == 1 && CreaseE[bestH / 2] == -1)
                    {
                        Point3d pN = P.Vertices[P.Halfedges[bestH].StartVertex].ToPoint3d();
                        Vector3d L1 = moveTo - pLoc;
                        Vector3d L2 = pN - moveTo;
                        // The walk continues while the turn between the incoming direction (B to
                        // A) and the outgoing one (A to the next vertex) stays under creaseAngle.
                        // A straight run has a turn of 0 and continues, while a 90-degree corner
                        // (1.57 rad) stops it at A.
                        if (Vector3d.VectorAngle(L1, L2) < creaseAngle)
                        {
                            curHE = bestH;
                            continue;
                        }
                        // The stopping vertex is appended to FV, and AnchorV stores its index in
                        // FV, the same points list that IdentifyFeatures matched anchors against.
                        FV.Add(moveTo);
                        AnchorV[s] = FV.Count - 1;
                        break;
                    }
                    FV.Add(moveTo);
                    AnchorV[s] = FV.Count - 1;
                    break;
                }

                // The second walk starts from the other half of the same edge, so it heads the
                // opposite way and prepends points to pL.
                curHE = baseHE + 1;
                for (int j = 0; j < P.Vertices.Count; j++)
                {
                    int s = P.Halfedges[curHE].StartVertex;
                    Point3d moveTo = P.Vertices[s].ToPoint3d();
                    int pair = P.Halfedges.GetPairHalfedge(curHE);
                    Point3d pLoc = P.Vertices[P.Halfedges[pair].StartVertex].ToPoint3d();

                    pL.Insert(0, moveTo);
                    CreaseV[s] = ci;
                    CreaseE[curHE / 2] = ci;

                    int[] hs = P.Vertices.GetHalfedges(P.Halfedges[curHE].StartVertex);
                    int c = 0;
                    int bestH = -1;
                    for (int k = 0; k < hs.Length; k++)
                    {
                        if (hs[k] != curHE && bigA[hs[k] / 2]) { bestH = P.Halfedges.GetPairHalfedge(hs[k]); c++; }
                    }

                    if (c == 1 && CreaseE[bestH / 2] == -1)
                    {
                        Point3d pN = P.Vertices[P.Halfedges[bestH].StartVertex].ToPoint3d();
                        Vector3d L1 = moveTo - pLoc;
                        Vector3d L2 = pN - moveTo;
                        if (Math.Abs(Vector3d.VectorAngle(L1, L2)) < creaseAngle)
                        {
                            curHE = bestH;
                            continue;
                        }
                        FV.Add(moveTo);
                        AnchorV[s] = FV.Count - 1;
                        break;
                    }
                    FV.Add(moveTo);
                    AnchorV[s] = FV.Count - 1;
                    break;
                }

                // If the polyline is invalid, a null is still appended so that FC's count keeps
                // matching the ci values handed out.
                if (pL.IsValid) FC.Add(pL.ToNurbsCurve());
                else FC.Add(null);
            }

            return true;
        }

        /// <summary>
        /// Gives each edge the angle in radians between its two face normals. Boundary edges get
        /// the marker 999, far above any real angle (at most pi), which IdentifyMeshCreases tests
        /// for with == 999. Each parallel iteration writes only its own slot.
        /// </summary>
        private double[] DihedralAngles(KPlanktonMesh P)
        {
            double[] angles = new double[P.Halfedges.Count / 2];
            Vector3d[] faceNormals = getFaceNormals(P, false);

            Parallel.For(0, P.Halfedges.Count / 2, (i) =>
            {
                if (P.Halfedges.IsBoundary(2 * i))
                {
                    angles[i] = 999;
                    return;
                }
                angles[i] = Vector3d.VectorAngle(faceNormals[P.Halfedges[2 * i].AdjacentFace],
                    faceNormals[P.Halfedges[2 * i + 1].AdjacentFace]);
            });
            return angles;
        }

        /// <summary>
        /// Moves each vertex of M onto Target along its stored normal. It casts rays both ways and
        /// takes the forward hit when that hit is nearer or when the backward ray reports a miss
        /// (negative), and the backward hit otherwise. The new positions are written back after the
        /// parallel loop.
        /// </summary>
        private Mesh pullBack(Mesh M, Mesh Target)
        {
            Point3d[] pts = M.Vertices.ToPoint3dArray();

            Parallel.For(0, pts.Length, (i) =>
            {
                var ray = new Ray3d(pts[i], (Vector3d)M.Normals[i]);
                double rayA = Rhino.Geometry.Intersect.Intersection.MeshRay(Target, ray);
                var ray2 = new Ray3d(pts[i], -1 * ray.Direction);
                double rayB = Rhino.Geometry.Intersect.Intersection.MeshRay(Target, ray2);

                if ((rayA >= 0 && rayA < rayB) || rayB < 0) { pts[i] = ray.PointAt(rayA); return; }
                if (rayB >= 0) { pts[i] = ray2.PointAt(rayB); return; }
            });

            for (int i = 0; i < M.Vertices.Count; i++)
                M.Vertices.SetVertex(i, pts[i]);

            return M;
        }

        /// <summary>
        /// Builds the dual mesh D. D's first vertices are P's vertices (index i), followed by one
        /// weighted centre per face (index objVC + face). Each P vertex gets a fan of triangles
        /// (face centre, vertex, next face centre) that is grouped into one n-gon. Crease and
        /// boundary vertices add edge midpoints so that their cells close onto the crease or
        /// border.
        /// </summary>
        private Mesh GetDual(KPlanktonMesh P, List<int> CreaseV, List<int> CreaseE)
        {
            Mesh D = new Mesh();

            // Vertex areas here are sums of doubled adjacent face areas, from unnormalized face
            // normals.
            var AV = getVertexAreas(P, getFaceAreasDoubled(getFaceNormals(P, false)));

            Point3d[] cenFs = new Point3d[P.Faces.Count];
            for (int i = 0; i < P.Faces.Count; i++)
            {
                int[] fVs = P.Faces.GetFaceVertices(i);
                Point3d center = new Point3d();
                double tA = 0;

                // Each face centre weights its three corners by the square root of their vertex
                // areas. Areas of 4, 9 and 16 give weights 2, 3 and 4, so the centre is (2a + 3b +
                // 4c) / 9.
                for (int j = 0; j < 3; j++)
                {
                    double a = AV[fVs[j]];
                    a = Math.Sqrt(a);
                    tA += a;
                    center += (P.Vertices[fVs[j]].ToPoint3d() * a);
                }

                center /= tA;
                cenFs[i] = center;
            }

            D.Vertices.AddVertices(P.GetPositions());
            D.Vertices.AddVertices(cenFs);
            int objVC = P.Vertices.Count;

            for (int i = 0; i < P.Vertices.Count; i++)
            {
                List<int> t1 = new List<int>();
                List<int> t2 = new List<int>();

                // A vertex that is not on a crease gets a plain fan around it. Entries of -1 in
                // the vertex's face list mark gaps, and those are skipped.
                if (CreaseV[i] == -1)
                {
                    Point3d center = new Point3d();
                    int[] vfs = P.Vertices.GetVertexFaces(i);
                    for (int j = 0; j < vfs.Length; j++)
                    {
                        if (vfs[j] != -1)
                        {
                            t1.Add(objVC + vfs[j]);
                            D.Faces.AddFace(objVC + vfs[j], i, objVC + vfs[(j + 1) % vfs.Length]); t2.Add(D.Faces.Count - 1);
                            center += cenFs[vfs[j]];
                        }
                    }

                    // MeshNgon.Create takes the boundary vertex list t1 and the face list t2. When
                    // it returns null, the triangles stay in D without an n-gon around them.
                    MeshNgon mn = MeshNgon.Create(t1, t2);
                    if (mn != null) D.Ngons.AddNgon(mn);
                    center /= vfs.Length;
                    // The non-crease dual vertex is moved halfway toward the average of its face
                    // centres. Crease vertices below keep their position.
                    D.Vertices.SetVertex(i, 0.5 * (center + D.Vertices[i]));
                }
                else
                {
                    // hE[j] and vF[j] are used as the same corner: vF[j] is read as the face of
                    // halfedge hE[j], with -1 meaning no face.
                    int[] hE = P.Vertices.GetHalfedges(i);
                    int[] vF = P.Vertices.GetVertexFaces(i);

                    for (int j = 0; j < hE.Length; j++)
                    {
                        // An uncut edge with a face on its side adds the ordinary fan triangle to
                        // the next face centre.
                        if (CreaseE[hE[j] / 2] == -1 && vF[j] != -1)
                        {
                            t1.Add(objVC + vF[j]);
                            D.Faces.AddFace(objVC + vF[j], i, objVC + vF[(j + 1) % vF.Length]); t2.Add(D.Faces.Count - 1);
                        }
                        else if (vF[j] == -1)
                        {
                            D.Vertices.Add(MidPt(P, hE[(j - 1 + vF.Length) % vF.Length] / 2));

                            t1.Add(objVC + vF[(j - 1 + vF.Length) % vF.Length]);
                            t1.Add(D.Vertices.Count - 1);

                            D.Faces.AddFace(objVC + vF[(j - 1 + vF.Length) % vF.Length], i, D.Vertices.Count - 1);
                            t2.Add(D.Faces.Count - 1);

                            D.Vertices.Add(MidPt(P, hE[j] / 2));

                            t1.Add(i);
                            t1.Add(D.Vertices.Count - 1);

                            D.Faces.AddFace(D.Vertices.Count - 1, i, objVC + vF[(j + 1) % vF.Length]); t2.Add(D.Faces.Count - 1);
                        }
                        else if (vF[(j + 1) % vF.Length] != -1)
                        {
                            D.Vertices.Add(MidPt(P, hE[j] / 2));

                            t1.Add(objVC + vF[j]);
                            t1.Add(D.Vertices.Count - 1);

                            D.Faces.AddFace(D.Vertices.Count - 1, i, objVC + vF[(j + 1) % vF.Length]); t2.Add(D.Faces.Count - 1);
                            D.Faces.AddFace(objVC + vF[j], i, D.Vertices.Count - 1); t2.Add(D.Faces.Count - 1);
                        }
                    }

                    MeshNgon mn = MeshNgon.Create(t1, t2);
                    if (null != mn) D.Ngons.AddNgon(mn);
                }
            }
            return D;
        }

        /// <summary>
        /// The lists are filtered before P.Compact because CompactByVertex and CompactByEdge read
        /// the IsUnused flags, which compaction removes.
        /// </summary>
        private bool Compact(ref List<int> AnchorV, ref List<int> CreaseV, ref List<int> CreaseE, ref KPlanktonMesh P)
        {
            AnchorV = CompactByVertex(P, AnchorV);
            CreaseV = CompactByVertex(P, CreaseV);
            CreaseE = CompactByEdge(P, CreaseE);
            P.Compact();
            return true;
        }

        /// <summary>
        /// Edits Smooth in place. For a free crease vertex, it first keeps only the part of the
        /// move along the curve tangent at the closest point. Then, for every free vertex, it
        /// removes the part along the vertex normal. With Smooth = (1,1,0), tangent (1,0,0) and
        /// normal (0,0,1), the result is (1,0,0). Anchored vertices keep their input vector.
        /// </summary>
        private static Vector3d[] MakeTangential(KPlanktonMesh P, Vector3d[] Smooth, Vector3d[] Normals, List<int> AnchorV, List<int> CreaseV, List<int> CreaseE, List<Curve> FC)
        {
            Parallel.For(0, P.Vertices.Count, (i) =>
            {
                if (AnchorV[i] == -1)
                {
                    if (CreaseV[i] != -1)
                    {
                        var crv = FC[CreaseV[i]];
                        double t;
                        crv.ClosestPoint(P.Vertices[i].ToPoint3d(), out t);
                        var tangent = crv.TangentAt(t);
                        // TangentAt gives a unit vector, so tangent * (tangent * Smooth[i]) is the
                        // projection of the move onto the curve direction.
                        Smooth[i] = tangent * (tangent * Smooth[i]);
                    }
                    var norm = Normals[i];
                    var dot = Smooth[i] * norm;
                    Smooth[i] = Smooth[i] - 1 * (norm * dot);
                }
            });
            return Smooth;
        }

        /// <summary>
        /// Snaps free vertices back onto the target mesh and crease vertices back onto their
        /// curves. Each vertex reads and writes only its own slot of pts and reads its neighbours
        /// from P, which is set only after the loop, so the parallel updates do not see each
        /// other's moves. Anchors never move.
        /// </summary>
        private bool PullToClosest(KPlanktonMesh P, Mesh M, List<int> Anchors, List<int> CreaseV, List<int> CreaseE, List<Curve> FC, double maxDist)
        {
            Point3d[] pts = P.GetPositions().ToArray();
            Parallel.For(0, pts.Length, (i) =>
            {
                if (Anchors[i] == -1)
                {
                    if (CreaseV[i] == -1)
                    {
                        Point3d p = new Point3d();
                        // The first choice is the closest point on M within 0.3 times the target
                        // length, which is 3 for a target of 10. ClosestPoint returns -1 when
                        // nothing lies within that range.
                        if (M.ClosestPoint(pts[i], out p, 0.3 * maxDist) != -1) { pts[i] = p; return; }

                        // Next, rays are cast along the vertex normal both ways, and a hit is
                        // taken only if it is nearer than the other ray's and under 0.75 times the
                        // target length.
                        var ray1 = new Ray3d(pts[i], Normal(P, i));
                        double rayA = Rhino.Geometry.Intersect.Intersection.MeshRay(M, ray1);
                        var ray2 = new Ray3d(pts[i], -1 * ray1.Direction);
                        double rayB = Rhino.Geometry.Intersect.Intersection.MeshRay(M, ray2);
                        if (rayA > 0 && rayA < 0.75 * maxDist && (rayB < 0 || rayA < rayB)) { pts[i] = ray1.PointAt(rayA); return; }
                        if (rayB > 0 && rayB < 0.75 * maxDist && (rayA < 0 || rayB < rayA)) { pts[i] = ray2.PointAt(rayB); return; }

                        // As a last resort, the vertex moves toward a blend of 70 percent
                        // neighbour centroid and 30 percent closest point on M. The weights sum to
                        // 1, so the blend is a point. The step is capped at twice the target
                        // length.
                        int[] neigh = P.Vertices.GetVertexNeighbours(i);
                        Point3d center = new Point3d();
                        for (int j = 0; j < neigh.Length; j++)
                            center += P.Vertices[neigh[j]].ToPoint3d();
                        Vector3d disM = 0.7 * (center * (1.0 / neigh.Length)) + 0.3 * M.ClosestPoint(pts[i]) - pts[i];
                        double a = Math.Min(disM.Length, 2 * maxDist);
                        disM.Unitize();
                        pts[i] = pts[i] + disM * a;
                    }
                    else
                    {
                        var C = FC[CreaseV[i]];
                        double t = 0;
                        // A crease vertex within an eighth of the target length of its curve snaps
                        // straight onto it.
                        if (C.ClosestPoint(pts[i], out t, 0.125 * maxDist)) { pts[i] = C.PointAt(t); return; }

                        // Otherwise the code collects up to two neighbours joined by edges tagged
                        // with the same curve, and places the vertex at their parameter midpoint.
                        // MidOnLoop handles the seam of a closed curve.
                        int[] hs = P.Vertices.GetHalfedges(i);
                        List<Point3d> anchorPts = new List<Point3d>();
                        int j;
                        for (j = 0; j < hs.Length; j++)
                        {
                            int e = hs[j] / 2;
                            if (CreaseE[e] == CreaseV[i])
                            {
                                anchorPts.Add(P.Vertices[P.Halfedges[P.Halfedges[hs[j]].NextHalfedge].StartVertex].ToPoint3d());
                                if (anchorPts.Count == 2) break;
                            }
                        }

                        if (anchorPts.Count == 2)
                        {
                            double[] T2 = new double[2];
                            C.ClosestPoint(anchorPts[0], out T2[0]);
                            C.ClosestPoint(anchorPts[1], out T2[1]);
                            pts[i] = C.PointAt(MidOnLoop(C, T2));
                            return;
                        }

                        // With fewer than two such neighbours, the vertex goes to its unbounded
                        // closest point on the curve.
                        double t1;
                        C.ClosestPoint(pts[i], out t1);
                        pts[i] = C.PointAt(t1);
                    }
                }
            });

            for (int i = 0; i < pts.Length; i++)
                P.Vertices.SetVertex(i, pts[i]);
            return true;
        }

        /// <summary>
        /// Flips interior, untagged, used edges to improve the mesh and returns the number of
        /// flips. s and e are the edge's ends, and l and r are the third vertices of the triangles
        /// on halfedges 2i and 2i+1. Flipping replaces edge s-e with edge l-r.
        /// </summary>
        private int flipEdgesByValence(ref KPlanktonMesh P, ref List<bool> Visited, ref List<int> CreaseE, ref List<int> CreaseV, ref List<int> AnchorV)
        {
            int count = 0;
            for (int i = 0; i < P.Halfedges.Count / 2; i++)
            {
                if (P.Halfedges[2 * i].IsUnused || P.Halfedges[2 * i].AdjacentFace == -1 || P.Halfedges[2 * i + 1].AdjacentFace == -1 || CreaseE[i] != -1) continue;

                int s = P.Halfedges[2 * i].StartVertex;
                int e = P.Halfedges[2 * i + 1].StartVertex;
                int l = P.Halfedges[P.Halfedges[P.Halfedges[2 * i].NextHalfedge].NextHalfedge].StartVertex;
                int r = P.Halfedges[P.Halfedges[P.Halfedges[2 * i + 1].NextHalfedge].NextHalfedge].StartVertex;

                // Any edge next to a crease (any curve index, 0 included), or any edge touching an
                // anchor, uses only the angle test.
                if (CreaseE[P.Halfedges[2 * i].NextHalfedge / 2] != -1 || CreaseE[P.Halfedges[2 * i].PrevHalfedge / 2] != -1 ||
                    CreaseE[P.Halfedges[2 * i + 1].NextHalfedge / 2] != -1 || CreaseE[P.Halfedges[2 * i + 1].PrevHalfedge / 2] != -1 ||
                    AnchorV[s] != -1 || AnchorV[e] != -1 || AnchorV[l] != -1 || AnchorV[r] != -1)
                {
                    var sP = P.Vertices[s].ToPoint3d();
                    var eP = P.Vertices[e].ToPoint3d();
                    var lP = P.Vertices[l].ToPoint3d();
                    var rP = P.Vertices[r].ToPoint3d();

                    // curR is the sum of the quad's angles at s and e, and newA the sum at l and
                    // r. For a planar quad the four angles total 2 pi, so newA > curR means the
                    // angles opposite the edge exceed pi, the usual Delaunay flip test.
                    double curR = Vector3d.VectorAngle(new Vector3d(lP - sP), new Vector3d(rP - sP)) +
                        Vector3d.VectorAngle(new Vector3d(rP - eP), new Vector3d(lP - eP));
                    double newA = Vector3d.VectorAngle(new Vector3d(sP - rP), new Vector3d(eP - rP)) +
                        Vector3d.VectorAngle(new Vector3d(eP - lP), new Vector3d(sP - lP));
                    if (newA > curR) { P.Halfedges.FlipEdge(2 * i); count++; continue; }
                }
                else
                {
                    // Each vertex has a target valence of 6. Boundary vertices get 2 added, so
                    // their effective target is 4.
                    int vS = P.Vertices.GetValence(s);
                    int vE = P.Vertices.GetValence(e);
                    int vL = P.Vertices.GetValence(l);
                    int vR = P.Vertices.GetValence(r);
                    if (P.Vertices.NakedEdgeCount(s) > 0) vS += 2;
                    if (P.Vertices.NakedEdgeCount(e) > 0) vE += 2;
                    if (P.Vertices.NakedEdgeCount(l) > 0) vL += 2;
                    if (P.Vertices.NakedEdgeCount(r) > 0) vR += 2;

                    // A flip lowers the valence of s and e by one and raises that of l and r by
                    // one, which gives the -7 and -5 terms. With valences 7, 7, 5 and 5, curV is 4
                    // and newV is 0.
                    int curV = (vS - 6) * (vS - 6) + (vE - 6) * (vE - 6) + (vL - 6) * (vL - 6) + (vR - 6) * (vR - 6);
                    int newV = (vS - 7) * (vS - 7) + (vE - 7) * (vE - 7) + (vL - 5) * (vL - 5) + (vR - 5) * (vR - 5);

                    var sP = P.Vertices[s].ToPoint3d();
                    var eP = P.Vertices[e].ToPoint3d();
                    var lP = P.Vertices[l].ToPoint3d();
                    var rP = P.Vertices[r].ToPoint3d();

                    double midS = Vector3d.VectorAngle(new Vector3d(lP - sP), new Vector3d(rP - sP));
                    double midE = Vector3d.VectorAngle(new Vector3d(rP - eP), new Vector3d(lP - eP));
                    double newL = Vector3d.VectorAngle(new Vector3d(sP - rP), new Vector3d(eP - rP));
                    double newR = Vector3d.VectorAngle(new Vector3d(eP - lP), new Vector3d(sP - lP));

                    // The edge flips when the angle sum gains more than pi/5 (36 degrees), or when
                    // valence improves and all four angles lie within 36 degrees of a right angle
                    // (between 54 and 126 degrees).
                    if (((newL + newR) - (midS + midE) > Math.PI / 5) ||
                        (curV > newV && Math.Abs(midS - Math.PI / 2) < Math.PI / 5 && Math.Abs(midE - Math.PI / 2) < Math.PI / 5 && Math.Abs(newL - Math.PI / 2) < Math.PI / 5 && Math.Abs(newR - Math.PI / 2) < Math.PI / 5))
                    {
                        P.Halfedges.FlipEdge(2 * i);
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Applies the Delaunay angle test used above to every interior untagged edge, and marks
        /// all four vertices of each flipped edge in Visited.
        /// </summary>
        private List<int> flipEdgesByAngle(ref KPlanktonMesh P, ref List<bool> Visited, ref List<int> CreaseE, ref List<int> CreaseV, ref List<int> AnchorV)
        {
            List<int> visited = new List<int>();
            for (int i = 0; i < P.Halfedges.Count / 2; i++)
            {
                if (P.Halfedges[2 * i].IsUnused || P.Halfedges[2 * i].AdjacentFace == -1 || P.Halfedges[2 * i + 1].AdjacentFace == -1) continue;

                int s = P.Halfedges[2 * i].StartVertex;
                int e = P.Halfedges[2 * i + 1].StartVertex;
                int l = P.Halfedges[P.Halfedges[P.Halfedges[2 * i].NextHalfedge].NextHalfedge].StartVertex;
                int r = P.Halfedges[P.Halfedges[P.Halfedges[2 * i + 1].NextHalfedge].NextHalfedge].StartVertex;

                var sP = P.Vertices[s].ToPoint3d();
                var eP = P.Vertices[e].ToPoint3d();
                var lP = P.Vertices[l].ToPoint3d();
                var rP = P.Vertices[r].ToPoint3d();

                double curR = Vector3d.VectorAngle(new Vector3d(lP - sP), new Vector3d(rP - sP)) +
                    Vector3d.VectorAngle(new Vector3d(rP - eP), new Vector3d(lP - eP));
                double newA = Vector3d.VectorAngle(new Vector3d(sP - rP), new Vector3d(eP - rP)) +
                    Vector3d.VectorAngle(new Vector3d(eP - lP), new Vector3d(sP - lP));

                if (newA > curR && CreaseE[i] == -1)
                {
                    P.Halfedges.FlipEdge(2 * i);
                    Visited[s] = Visited[e] = Visited[l] = Visited[r] = true;
                }
            }
            return visited;
        }

        /// <summary>
        /// Tries to collapse edge i and returns whether a collapse happened. It refuses when a half
        /// is unused, when either end is already Visited, or when both ends are anchors. pMethod
        /// chooses how to merge: 1 places the merged vertex at a new point, 2 collapses onto midP1
        /// and 3 collapses onto midP2. 0 refuses.
        /// </summary>
        private bool tryCollapseEdge(int i, ref KPlanktonMesh P, ref List<bool> Visited, ref List<int> CreaseE, ref List<int> CreaseV, ref List<int> AnchorV, List<Curve> FC, Mesh targetMesh, double rayLength)
        {
            bool collapse = false;
            if (P.Halfedges[2 * i].IsUnused || P.Halfedges[2 * i + 1].IsUnused) return false;

            int midP1 = P.Halfedges[2 * i].StartVertex;
            int midP2 = P.Halfedges[2 * i + 1].StartVertex;
            if (Visited[midP1] || Visited[midP2]) return false;

            // LP and RP are the third vertices of the two triangles on the edge, recorded before
            // the collapse changes P.
            int LP = P.Halfedges[P.Halfedges[2 * i].PrevHalfedge].StartVertex;
            int RP = P.Halfedges[P.Halfedges[2 * i + 1].PrevHalfedge].StartVertex;

            if (AnchorV[midP1] != -1 && AnchorV[midP2] != -1) return false;

            int pMethod = 0;
            // With both ends free, the collapse goes ahead if neither end is on a crease, or if
            // both are on the same curve and the edge itself runs along it. When only one end is
            // on a crease, the merge goes to that end. Ends on two different curves are refused.
            if (AnchorV[midP1] == -1 && AnchorV[midP2] == -1)
            {
                if (CreaseV[midP1] == -1 && CreaseV[midP2] == -1) pMethod = 1;
                else if (CreaseV[midP1] == CreaseV[midP2])
                {
                    if (CreaseE[i] == CreaseV[midP1]) pMethod = 1;
                }
                else
                {
                    if (CreaseV[midP1] != -1 && CreaseV[midP2] == -1) pMethod = 2;
                    else if (CreaseV[midP1] == -1 && CreaseV[midP2] != -1) pMethod = 3;
                }
            }
            else if (AnchorV[midP1] != -1 && AnchorV[midP2] == -1)
            {
                // An anchored midP1 can absorb midP2 if the edge is a crease edge or midP2 is off
                // every crease.
                if (CreaseE[i] != -1 || CreaseV[midP2] == -1) pMethod = 2;
            }
            else if (AnchorV[midP2] != -1)
            {
                if (CreaseE[i] != -1 || CreaseV[midP1] == -1) pMethod = 3;
            }
            if (pMethod == 0) return false;

            int sv = -1;
            int ev = -1;
            if (pMethod == 1)
            {
                Point3d newP = new Point3d();
                int[] oldV = new int[] { -1, -1 };
                int crIndex = CreaseE[i];
                // For an untagged edge, the new point is the midpoint moved onto the target mesh
                // along the summed normals of its two faces, provided there is a hit nearer than
                // rayLength (the target edge length).
                if (crIndex == -1)
                {
                    newP = MidPt(P, i);
                    Vector3d normalA = getFaceNormal(P, P.Halfedges[2 * i].AdjacentFace, true);
                    Vector3d normalB = getFaceNormal(P, P.Halfedges[2 * i + 1].AdjacentFace, true);
                    var ray1 = new Ray3d(newP, normalA + normalB);
                    double rayA = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, ray1);
                    var ray2 = new Ray3d(newP, -1 * ray1.Direction);
                    double rayB = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, ray2);
                    if (rayA >= 0 && rayA < rayLength && (rayA < rayB || rayB < 0)) newP = ray1.PointAt(rayA);
                    else if (rayB > 0 && rayB < rayLength && (rayB < rayA || rayA < 0)) newP = ray2.PointAt(rayB);
                }
                else
                {
                    // For a crease edge, the new point is the parameter midpoint of the two ends'
                    // closest points on the curve.
                    double[] dP = new double[2];
                    Curve cH = FC[crIndex];
                    cH.ClosestPoint(P.Vertices[midP1].ToPoint3d(), out dP[0]);
                    cH.ClosestPoint(P.Vertices[midP2].ToPoint3d(), out dP[1]);
                    newP = cH.PointAt(MidOnLoop(cH, dP));

                    int nxt1 = P.Halfedges[2 * i].NextHalfedge;
                    int pre1 = P.Halfedges[2 * i].PrevHalfedge;
                    int nxt2 = P.Halfedges[2 * i + 1].NextHalfedge;
                    int pre2 = P.Halfedges[2 * i + 1].PrevHalfedge;

                    // If another edge of either triangle carries the same crease, its end vertices
                    // are noted. After the collapse, the edge joining them (if it still exists) is
                    // re-tagged so the crease chain stays connected.
                    if (CreaseE[nxt1 / 2] == crIndex) { oldV[0] = LP; oldV[1] = midP1; }
                    else if (CreaseE[pre1 / 2] == crIndex) { oldV[0] = midP2; oldV[1] = LP; }
                    else if (CreaseE[nxt2 / 2] == crIndex) { oldV[0] = midP2; oldV[1] = RP; }
                    else if (CreaseE[pre2 / 2] == crIndex) { oldV[0] = midP1; oldV[1] = RP; }
                }

                // The start vertex of halfedge 2i is moved to newP before halfedge 2i is
                // collapsed.
                sv = P.Halfedges[2 * i].StartVertex;
                P.Vertices.SetVertex(sv, newP);
                ev = P.Halfedges.CollapseEdge(2 * i);
                if (oldV[0] != -1 && oldV[1] != -1)
                {
                    int hN = P.Halfedges.FindHalfedge(oldV[0], oldV[1]);
                    if (hN != -1) { CreaseE[hN / 2] = crIndex; CreaseV[oldV[0]] = crIndex; CreaseV[oldV[1]] = crIndex; }
                }
            }
            if (pMethod == 2)
            {
                // The collapse goes ahead only if neither of these two nearby edges, reached by
                // stepping through the halfedge links around the two triangles, has the same
                // CreaseE value as edge i.
                int neighbourA = P.Halfedges[P.Halfedges.GetPairHalfedge(P.Halfedges[P.Halfedges[2 * i].PrevHalfedge].PrevHalfedge)].PrevHalfedge / 2;
                int neighbourB = P.Halfedges[P.Halfedges.GetPairHalfedge(P.Halfedges[P.Halfedges[2 * i + 1].NextHalfedge].NextHalfedge)].NextHalfedge / 2;
                if (CreaseE[neighbourA] != CreaseE[i] && CreaseE[neighbourB] != CreaseE[i])
                {
                    sv = P.Halfedges[2 * i].StartVertex;
                    ev = P.Halfedges.CollapseEdge(2 * i);
                }
            }
            if (pMethod == 3)
            {
                // Here the pair halfedge is collapsed, so that midP2 is its start vertex.
                int opp = 2 * i + 1;
                int neighbourA = P.Halfedges[P.Halfedges.GetPairHalfedge(P.Halfedges[P.Halfedges[2 * i].NextHalfedge].NextHalfedge)].NextHalfedge / 2;
                int neighbourB = P.Halfedges[P.Halfedges.GetPairHalfedge(P.Halfedges[P.Halfedges[opp].PrevHalfedge].PrevHalfedge)].PrevHalfedge / 2;
                if (CreaseE[neighbourA] != CreaseE[i] && CreaseE[neighbourB] != CreaseE[i])
                {
                    sv = P.Halfedges[opp].StartVertex;
                    ev = P.Halfedges.CollapseEdge(opp);
                }
            }

            // ev stays -1 when no collapse was attempted or CollapseEdge failed. On success, the
            // neighbours of the surviving vertex, LP and RP are marked Visited for the rest of the
            // pass.
            if (ev != -1)
            {
                collapse = true;
                foreach (int v in P.Vertices.GetVertexNeighbours(P.Halfedges[ev].StartVertex)) Visited[v] = true;
                foreach (int v in P.Vertices.GetVertexNeighbours(LP)) Visited[v] = true;
                foreach (int v in P.Vertices.GetVertexNeighbours(RP)) Visited[v] = true;
            }
            return collapse;
        }

        /// <summary>
        /// Tries to split edge i at a new vertex, placed by the same rules tryCollapseEdge uses for
        /// its merged point: projected onto the target for untagged edges, or at the parameter
        /// midpoint on the curve for crease edges. Returns whether the split happened.
        /// </summary>
        private bool trySplitEdge(int i, ref KPlanktonMesh P, ref List<bool> Visited, ref List<int> CreaseE, ref List<int> CreaseV, ref List<int> AnchorV, List<Curve> FC, Mesh targetMesh, double rayLength)
        {
            bool split = false;
            if (P.Halfedges[2 * i].IsUnused) return false;

            int midP1 = P.Halfedges[2 * i].StartVertex;
            int midP2 = P.Halfedges[2 * i + 1].StartVertex;
            if (Visited[midP1] || Visited[midP2]) return false;

            Point3d newP = new Point3d();
            if (CreaseE[i] == -1)
            {
                newP = MidPt(P, i);
                Vector3d normalA = getFaceNormal(P, P.Halfedges[2 * i].AdjacentFace, true);
                Vector3d normalB = getFaceNormal(P, P.Halfedges[2 * i + 1].AdjacentFace, true);
                var ray1 = new Ray3d(newP, normalA + normalB);
                double rayA = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, ray1);
                var ray2 = new Ray3d(newP, -1 * ray1.Direction);
                double rayB = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, ray2);
                if (rayA >= 0 && rayA < rayLength && (rayA < rayB || rayB < 0)) newP = ray1.PointAt(rayA);
                else if (rayB > 0 && rayB < rayLength && (rayB < rayA || rayA < 0)) newP = ray2.PointAt(rayB);
            }
            else
            {
                double[] dP = new double[2];
                Curve cH = FC[CreaseE[i]];
                cH.ClosestPoint(P.Vertices[midP1].ToPoint3d(), out dP[0]);
                cH.ClosestPoint(P.Vertices[midP2].ToPoint3d(), out dP[1]);
                newP = cH.PointAt(MidOnLoop(cH, dP));
            }

            // The returned halfedge starts at the new vertex, which is why it is used to find
            // newV.
            int index = P.Halfedges.TriangleSplitEdge(2 * i);
            if (index != -1)
            {
                split = true;
                int newV = P.Halfedges[index].StartVertex;
                P.Vertices.SetVertex(newV, newP);
                // The first appended edge slot takes edge i's crease value, the new vertex is put
                // on that curve, and it gets no anchor. The remaining new edge slots are padded
                // with -1, so that CreaseE stays as long as the edge count.
                CreaseE.Add(CreaseE[i]);
                CreaseV.Add(CreaseE[i]);
                AnchorV.Add(-1);
                int objHC = P.Halfedges.Count / 2;
                while (CreaseE.Count < objHC) CreaseE.Add(-1);
                // The new vertex and its neighbours are marked Visited, so no other split or
                // collapse touches them in this pass.
                Visited.Add(true);
                foreach (int neigh in P.Vertices.GetVertexNeighbours(newV)) Visited[neigh] = true;
            }
            return split;
        }

        /// <summary>
        /// Lengths indexed by edge number (halfedge 2i). Each parallel iteration writes its own
        /// slot.
        /// </summary>
        private static double[] getEdgeLengths(KPlanktonMesh P)
        {
            int itH = P.Halfedges.Count / 2;
            double[] Lengths = new double[itH];
            Parallel.For(0, itH, (i) =>
            {
                Lengths[i] = P.Halfedges.GetLength(2 * i);
            });
            return Lengths;
        }

        private Point3d MidPt(KPlanktonMesh P, int E)
        {
            var p1 = P.Vertices[P.Halfedges[2 * E].StartVertex].ToPoint3d();
            var p2 = P.Vertices[P.Halfedges[2 * E + 1].StartVertex].ToPoint3d();
            return (p1 + p2) * 0.5;
        }

        /// <summary>
        /// Keeps the entries of used vertices in their existing order, so the list matches P once
        /// P.Compact has removed the unused vertices.
        /// </summary>
        private List<int> CompactByVertex(KPlanktonMesh P, List<int> L)
        {
            List<int> l = new List<int>();
            for (int i = 0; i < P.Vertices.Count; i++)
                if (!P.Vertices[i].IsUnused) l.Add(L[i]);
            return l;
        }

        /// <summary>
        /// Keeps the entries of edges whose first halfedge is used, in order. Like CompactByVertex,
        /// it must run before P.Compact.
        /// </summary>
        private List<int> CompactByEdge(KPlanktonMesh P, List<int> L1)
        {
            List<int> l = new List<int>();
            int itH = P.Halfedges.Count / 2;
            for (int i = 0; i < itH; i++)
                if (!P.Halfedges[2 * i].IsUnused) l.Add(L1[i]);
            return l;
        }

        /// <summary>
        /// Area-weighted vertex normal used for ray casting in PullToClosest. It sums cross
        /// products of consecutive neighbour vectors and skips wedges whose halfedge has no face,
        /// so boundary gaps add nothing. hs and neigh are read in matching order.
        /// </summary>
        private Vector3d Normal(KPlanktonMesh P, int V)
        {
            Point3d n = P.Vertices[V].ToPoint3d();
            Vector3d N = new Vector3d();
            int[] hs = P.Vertices.GetHalfedges(V);
            int[] neigh = P.Vertices.GetVertexNeighbours(V);
            Vector3d[] cross = new Vector3d[neigh.Length];
            int c = P.Vertices.GetValence(V);

            for (int i = 0; i < c; i++)
                cross[i] = P.Vertices[neigh[i]].ToPoint3d() - n;

            for (int i = 0; i < c; i++)
                if (P.Halfedges[hs[(i + 1) % c]].AdjacentFace != -1)
                    N += Vector3d.CrossProduct(cross[(i + 1) % c], cross[i]);

            N.Unitize();
            return N;
        }

        /// <summary>
        /// Sums the normals of the adjacent faces, skipping -1 entries. Unnormalized face normals
        /// therefore weight each face by its area.
        /// </summary>
        private static Vector3d[] getVertexNormals(
            KPlanktonMesh P, Vector3d[] faceNormals, bool Unitize)
        {
            Vector3d[] vNormals = new Vector3d[P.Vertices.Count];
            Parallel.For(0, P.Vertices.Count, (i) =>
            {
                Vector3d n = new Vector3d();
                int[] vFs = P.Vertices.GetVertexFaces(i);
                for (int j = 0; j < vFs.Length; j++)
                    if (vFs[j] >= 0) n += faceNormals[vFs[j]];
                if (Unitize) n.Unitize();
                vNormals[i] = n;
            });
            return vNormals;
        }

        /// <summary>
        /// The cross product of two triangle edges is normal to the face, with a length of twice
        /// its area. For (0,0,0), (1,0,0), (0,1,0) it is (0,0,1), of length 1, for an area of 0.5.
        /// A face index of -1 gives a zero vector.
        /// </summary>
        private static Vector3d getFaceNormal(KPlanktonMesh P, int f, bool Unitize)
        {
            if (f == -1) return Vector3d.Zero;
            int[] fVs = P.Faces.GetFaceVertices(f);
            Vector3d ab = P.Vertices[fVs[1]].ToPoint3d() - P.Vertices[fVs[0]].ToPoint3d();
            Vector3d ac = P.Vertices[fVs[2]].ToPoint3d() - P.Vertices[fVs[0]].ToPoint3d();
            Vector3d n = Vector3d.CrossProduct(ab, ac);
            if (Unitize) n.Unitize();
            return n;
        }

        private static Vector3d[] getFaceNormals(KPlanktonMesh P, bool Unitize)
        {
            Vector3d[] fNormals = new Vector3d[P.Faces.Count];
            Parallel.For(0, P.Faces.Count, (i) => { fNormals[i] = getFaceNormal(P, i, Unitize); });
            return fNormals;
        }

        /// <summary>
        /// Only gives doubled areas when the normals were built with Unitize false, as both callers
        /// do. Unit normals would give 1 for every face.
        /// </summary>
        private static double[] getFaceAreasDoubled(Vector3d[] faceNormals)
        {
            double[] fAreas = new double[faceNormals.Length];
            Parallel.For(0, faceNormals.Length, (i) => { fAreas[i] = faceNormals[i].Length; });
            return fAreas;
        }

        /// <summary>
        /// Each vertex area is the full sum of its adjacent faces' doubled areas, not a third share
        /// of them.
        /// </summary>
        private static double[] getVertexAreas(KPlanktonMesh P, double[] faceAreas)
        {
            double[] vertAreas = new double[P.Vertices.Count];
            Parallel.For(0, P.Vertices.Count, (i) =>
            {
                double a = 0;
                int[] vFs = P.Vertices.GetVertexFaces(i);
                for (int j = 0; j < vFs.Length; j++) if (vFs[j] >= 0) a += faceAreas[vFs[j]];
                vertAreas[i] = a;
            });
            return vertAreas;
        }

        /// <summary>
        /// Returns per-vertex moves, not positions. Boundary and unused vertices get zero. W 0
        /// moves toward the plain neighbour average. W 1 weights neighbours by |dot / cross| of
        /// pairs of edge vectors, the absolute cotangent of the angle between them.
        /// </summary>
        private static Vector3d[] LaplacianSmooth(KPlanktonMesh P, int W, double Strength)
        {
            int itV = P.Vertices.Count;
            Vector3d[] smooths = new Vector3d[itV];
            for (int i = 0; i < itV; i++)
            {
                if (P.Vertices[i].IsUnused || P.Vertices.IsBoundary(i)) continue;
                int[] neigh = P.Vertices.GetVertexNeighbours(i);
                Point3d p = P.Vertices[i].ToPoint3d();

                Point3d average = new Point3d();
                if (W == 0)
                {
                    for (int j = 0; j < neigh.Length; j++)
                        average += P.Vertices[neigh[j]].ToPoint3d();
                    smooths[i] = (average * (1.0 / P.Vertices.GetValence(i)) - p) * Strength;
                }

                if (W == 1)
                {
                    int count = neigh.Length;
                    Point3d[] pPts = new Point3d[count];
                    Vector3d[] trs = new Vector3d[count];
                    Vector3d[] nrs = new Vector3d[count];
                    double[] wgt = new double[count];
                    double totalW = 0;
                    for (int j = 0; j < count; j++)
                    {
                        pPts[j] = P.Vertices[neigh[j]].ToPoint3d();
                        trs[j] = pPts[j] - p;
                    }
                    for (int j = 0; j < count; j++) nrs[j] = pPts[(j + 1) % count] - pPts[j];
                    for (int j = 0; j < neigh.Length; j++)
                    {
                        int pr = (j + count - 1) % count;
                        Vector3d ncr1 = Vector3d.CrossProduct(trs[pr], nrs[pr]);
                        double ncr1L = ncr1.Length;
                        double ntr1 = trs[pr] * nrs[pr];
                        int nx = (j + 1) % count;
                        Vector3d ncr2 = Vector3d.CrossProduct(trs[nx], nrs[j]);
                        double ncr2L = ncr2.Length;
                        double ntr2 = trs[nx] * nrs[j];
                        wgt[j] = Math.Abs(ntr1 / ncr1L) + Math.Abs(ntr2 / ncr2L);
                        totalW += wgt[j];
                    }
                    double tWe = 1 / totalW;
                    Vector3d fin = new Vector3d();
                    for (int j = 0; j < neigh.Length; j++) fin += (trs[j] * wgt[j]);
                    smooths[i] = fin * tWe * Strength;
                }
            }
            return smooths;
        }

        /// <summary>
        /// Returns moves toward a weighted centroid of the neighbours, scaled by Strength. Each
        /// neighbour weighs the square root of its vertex area, and anchored neighbours are scaled
        /// by 6/valence (an anchor of valence 3 counts double). Boundary neighbours are scaled by
        /// 1.33. A vertex whose weights total zero gets a zero move.
        /// </summary>
        private static Vector3d[] areaSmooth(
            KPlanktonMesh P, Vector3d[] faceNormals, List<int> AnchorV, double Strength)
        {
            int itV = P.Vertices.Count;
            Vector3d[] smooth = new Vector3d[itV];
            double[] fAreasDoubled = getFaceAreasDoubled(faceNormals);
            double[] vAreas = getVertexAreas(P, fAreasDoubled);

            Parallel.For(0, itV, (i) =>
            {
                int[] neigh = P.Vertices.GetVertexNeighbours(i);
                Point3d p = P.Vertices[i].ToPoint3d();
                Point3d cen = new Point3d();
                double tArea = 0;
                for (int j = 0; j < neigh.Length; j++)
                {
                    double a = vAreas[neigh[j]];
                    a = Math.Sqrt(a);
                    if (AnchorV[neigh[j]] != -1) a *= 6.0 / P.Vertices.GetValence(neigh[j]);
                    if (P.Vertices.IsBoundary(neigh[j])) a *= 1.33;
                    tArea += a;
                    cen += P.Vertices[neigh[j]].ToPoint3d() * a;
                }
                double area = 0;
                if (tArea > 0) { area = 1 / tArea; smooth[i] = (cen * area - p) * Strength; }
            });
            return smooth;
        }

        /// <summary>
        /// Moves each interior vertex toward the area-weighted average of its faces' centroids,
        /// scaled by Strength. Areas here are doubled, but the factor cancels in the weighted
        /// average.
        /// </summary>
        private static Vector3d[] BarySmooth(KPlanktonMesh P, double Strength)
        {
            int itV = P.Vertices.Count;
            int itF = P.Faces.Count;
            Vector3d[] smoothed = new Vector3d[itV];
            Point3d[] cenF = new Point3d[itF];
            double[] areas = new double[itF];
            for (int i = 0; i < itF; i++)
            {
                if (P.Faces[i].IsUnused) continue;
                int[] fVs = P.Faces.GetFaceVertices(i);
                Point3d A = P.Vertices[fVs[0]].ToPoint3d();
                Point3d B = P.Vertices[fVs[1]].ToPoint3d();
                Point3d C = P.Vertices[fVs[2]].ToPoint3d();
                cenF[i] = A + B + C;
                cenF[i] *= 1.0 / 3.0;
                areas[i] = Vector3d.CrossProduct(B - A, C - A).Length;
            }
            for (int i = 0; i < itV; i++)
            {
                if (P.Vertices[i].IsUnused || P.Vertices.IsBoundary(i)) continue;
                int[] adFs = P.Vertices.GetVertexFaces(i);
                Point3d original = P.Vertices[i].ToPoint3d();
                Point3d average = new Point3d();
                double totalW = 0;
                for (int j = 0; j < adFs.Length; j++)
                {
                    if (!P.Faces[adFs[j]].IsUnused)
                    {
                        double a = areas[adFs[j]];
                        average += cenF[adFs[j]] * a;
                        totalW += a;
                    }
                }
                smoothed[i] = (average * (1.0 / totalW) - original) * Strength;
            }
            return smoothed;
        }

        /// <summary>
        /// Returns the parameter halfway between T[0] and T[1], sorting T in place. On a closed
        /// curve it goes the shorter way round in parameter and wraps across the seam. On domain
        /// [0,1] with 0.9 and 0.1, the direct gap is 0.8 and the gap across the end is 0.2, so mid
        /// = 1.0, which wraps to 0.0. With 0.8 and 0.1, the result is 0.95.
        /// </summary>
        private static double MidOnLoop(Curve C, double[] T)
        {
            if (!C.IsClosed) return 0.5 * (T[1] + T[0]);
            Array.Sort(T);
            double direct = T[1] - T[0];
            double acrossEnd = C.Domain[1] - T[1] + (T[0] - C.Domain[0]);
            if (direct < acrossEnd) return 0.5 * (T[1] + T[0]);
            double mid = T[1] + 0.5 * acrossEnd;
            if (mid < C.Domain[1]) return mid;
            else return C.Domain[0] + mid - C.Domain[1];
        }
    }
}
