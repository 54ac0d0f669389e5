/*
 * Takes two quad meshes, a boolean mode and a smoothing count, and outputs a SubD made by
 * stitching the two meshes together where they intersect. SolveInstance reads the inputs, shows
 * the chosen mode as the component message and hands everything to fuse. fuse welds copies of the
 * meshes and intersects them. It splits off the faces crossed by the intersection, walks the
 * boundary loops on either side of that band with NakedLoop, and bridges one loop of A to one loop
 * of B with connectByIndex. It then merges the bridge triangles into quads with Quadrangulate2,
 * adds back the kept faces, relaxes vertices near the cut with smoothVerts and converts the
 * result. The helpers pass data only through arguments and return values, and the class holds no
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Kangaroo2Component.UtilityComponents
{
    /// <summary>
    /// Grasshopper component with four inputs and one SubD output. It keeps no per-instance state
    /// between solutions.
    /// </summary>
    public class SubDFuse : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the SubDFuse class.
        /// </summary>
        public SubDFuse()
          : base("SubD Fuse", "Fuse",
            "Combine 2 SubD objects",
            "Surface", "SubD")
        {

        }

        /// <summary>
        /// Places the component in the secondary group of the Surface &gt; SubD panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Both geometry inputs are mesh parameters. fuse reads four corners of every face, so
            // quad faces are expected; for a triangle the fourth corner repeats the third.
            pManager.AddMeshParameter("SubD A", "A", "First SubD or Mesh object to be fused", GH_ParamAccess.item);
            pManager.AddMeshParameter("SubD B", "B", "Second SubD or Mesh object to be fused", GH_ParamAccess.item);
            // fuse tests these same four integers to choose which boundary loops to bridge and
            // which parts to keep and flip.
            pManager.AddIntegerParameter("Boolean Option", "O", "Boolean type: 0=Union, 1=Intersection, 2=A-B, 3=B-A", GH_ParamAccess.item, 0);
            // Index 2 is the option parameter just added. It is cast so the named values below
            // show up as a picker in the interface.
            var param = pManager[2] as Param_Integer;
            param.AddNamedValue("Union", 0);
            param.AddNamedValue("Intersection", 1);
            param.AddNamedValue("A-B", 2);
            param.AddNamedValue("B-A", 3);
            // Passed to smoothVerts as its iteration count; 0 skips smoothing entirely.
            pManager.AddIntegerParameter("Smoothing", "S", "Number of smoothing steps to perform on the join", GH_ParamAccess.item, 10);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // One SubD per solution, or null when fuse finds no intersection result.
            pManager.AddSubDParameter("Fuse", "F", "Fused result", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The return value of GetData is not checked, so if an input is missing the empty mesh
            // made here is passed on to fuse.
            Mesh sdA = new Mesh();
            DA.GetData(0, ref sdA);
            Mesh sdB = new Mesh();
            DA.GetData(1, ref sdB);
            int boolOption = 0;
            DA.GetData(2, ref boolOption);
            // Shows the mode name under the component; a value outside 0–3 matches no case and
            // leaves the message untouched.
            switch(boolOption)
            {
                case 0:
                    Message = "Union";
                    break;
                case 1:
                    Message = "Intersection";
                    break;
                case 2:
                    Message = "A-B";
                    break;
                case 3:
                    Message = "B-A";
                    break;
            }
            // Default of 10 matches the input's default value.
            int smoothSteps = 10;
            DA.GetData(3, ref smoothSteps);
            // fuse returns null when the mesh/mesh intersection gives null, and that null is set
            // as the output as is.
            DA.SetData(0, fuse(sdA, sdB, boolOption, smoothSteps));
        }
        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// You can add image files to your project resources and access them like this:
        /// return Resources.IconForThisComponent;
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.fuseIcon__1_;

        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid => new Guid("264B4AA6-4915-4A67-86A7-22A5C4ACF565");

        /// <summary>
        /// Fuse SubD
        /// </summary>
        /// <param name="sdA">First mesh to fuse</param>
        /// <param name="sdB">Second mesh to fuse</param>
        /// <param name="smoothSteps">Number of smoothing steps</param>
        /// <returns>Fused SubD</returns>
        static SubD fuse(Mesh sdA, Mesh sdB, int boolOption, int smoothSteps)
        {
            // Copies of the input meshes are welded, leaving the inputs as they are. Welding makes
            // shared edges topological, which the naked-edge and loop walks below rely on.
            Mesh meshA = sdA.DuplicateMesh();
            meshA.Vertices.CombineIdentical(true, true);
            meshA.Weld(10);
            Mesh meshB = sdB.DuplicateMesh();
            meshB.Vertices.CombineIdentical(true, true);
            meshB.Weld(10);
            //1. Mesh/mesh intersection of sdA and sdB
            Rhino.Geometry.Polyline[] plines = Rhino.Geometry.Intersect.Intersection.MeshMeshAccurate(meshA, meshB, GH_Component.DocumentTolerance());
            // Without intersection polylines there is no band to cut, so no SubD is produced.
            if (plines == null) return null;
            // isCut and isCutB flag faces that one or more intersection segments pass through.
            // isCutwith pairs each cut face of A with the B face hit by the same segment; when
            // several segments hit one A face, the last one wins.
            bool[] isCut = new bool[meshA.Faces.Count];
            bool[] isCutB = new bool[meshB.Faces.Count];
            // -1 marks A faces not crossed by any segment; every cut face gets a real B index at
            // the same time as its isCut flag.
            int[] isCutwith = new int[meshA.Faces.Count];
            for (int i = 0; i < isCutwith.Length; i++)
            {
                isCutwith[i] = -1;
            }
            // Per-vertex value: -1 means the vertex is not a corner of a cut face. Otherwise it is
            // the shortest distance from that vertex to any intersection segment, later divided by
            // the largest such distance.
            double[] vertStrengthsA = new double[meshA.Vertices.Count];
            double[] vertStrengthsB = new double[meshB.Vertices.Count];
            for (int i = 0; i < meshA.Vertices.Count; i++) { vertStrengthsA[i] = -1; }
            for (int i = 0; i < meshB.Vertices.Count; i++) { vertStrengthsB[i] = -1; }
            double maxDistA = 0;
            double maxDistB = 0;
            // Chooses how the two sides of the band are told apart: point-inside tests when both
            // meshes are closed, face normals otherwise.
            bool bothClosed = meshA.IsClosed && meshB.IsClosed;
            //3. Label vert strength by distance from cut
            foreach (Polyline pline in plines)
            {
                foreach (Line line in pline.GetSegments())
                {
                    // The segment midpoint is matched to the nearest face of each mesh, searching
                    // no farther than 1 unit, and that face is treated as the face the segment
                    // crosses.
                    MeshPoint mpA = meshA.ClosestMeshPoint(line.PointAt(.5), 1);
                    isCut[mpA.FaceIndex] = true;
                    MeshPoint mpB = meshB.ClosestMeshPoint(line.PointAt(.5), 1);
                    isCutB[mpB.FaceIndex] = true;
                    isCutwith[mpA.FaceIndex] = mpB.FaceIndex;
                    //get distances of verts of cut faces
                    for (int j = 0; j < 4; j++)
                    {
                        int idxVA = meshA.Faces[mpA.FaceIndex][j];
                        Point3d ptA = meshA.Vertices.Point3dAt(idxVA);
                        double distA = line.DistanceTo(ptA, true);
                        if (distA > maxDistA)
                        {
                            maxDistA = distA;
                        }
                        // Keeps the smallest distance seen for a vertex that several segments
                        // touch; -1 means no value has been stored yet.
                        if (distA < vertStrengthsA[idxVA] || vertStrengthsA[idxVA] == -1)
                        {
                            vertStrengthsA[idxVA] = distA;
                        }

                        int idxB = meshB.Faces[mpB.FaceIndex][j];
                        Point3d ptB = meshB.Vertices.Point3dAt(idxB);
                        double distB = line.DistanceTo(ptB, true);
                        if (distB > maxDistB)
                        {
                            maxDistB = distB;
                        }
                        if (distB < vertStrengthsB[idxB] || vertStrengthsB[idxB] == -1)
                        {
                            vertStrengthsB[idxB] = distB;
                        }
                    }
                }
            }
            // Normalizes to 0–1. For example, with maxDistA = 0.5 a corner at distance 0.2 becomes
            // 0.4 and the farthest corner becomes 1.
            for (int i = 0; i < vertStrengthsA.Length; i++)
            {
                if (vertStrengthsA[i] != -1) { vertStrengthsA[i] /= maxDistA; }
            }
            for (int i = 0; i < vertStrengthsB.Length; i++)
            {
                if (vertStrengthsB[i] != -1) { vertStrengthsB[i] /= maxDistB; }
            }
            //4. Get kept and removed meshes for both input meshes
            Mesh mA = new Mesh();
            Mesh mA2 = new Mesh();
            mA.Vertices.AddVertices(meshA.Vertices);
            mA2.Vertices.AddVertices(meshA.Vertices);
            Mesh mB = new Mesh();
            Mesh mB2 = new Mesh();
            mB.Vertices.AddVertices(meshB.Vertices);
            mB2.Vertices.AddVertices(meshB.Vertices);
            // Maps a meshB face index to its index in mB; only entries for cut faces are filled
            // in.
            int[] indexMapB = new int[meshB.Faces.Count];
            for (int i = 0; i < meshB.Faces.Count; i++)
            {
                if (isCutB[i])
                {
                    mB.Faces.AddFace(meshB.Faces[i]);
                    indexMapB[i] = mB.Faces.Count - 1;
                }
                else
                {
                    mB2.Faces.AddFace(meshB.Faces[i]);
                }
            }
            // mapToB runs parallel to mA's faces. Entry k is the mB face paired with mA face k,
            // because both are appended in the same loop.
            List<int> mapToB = new List<int>();
            for (int i = 0; i < meshA.Faces.Count; i++)
            {
                if (isCut[i])
                {
                    mA.Faces.AddFace(meshA.Faces[i]);
                    mapToB.Add(indexMapB[isCutwith[i]]);
                }
                else
                {
                    mA2.Faces.AddFace(meshA.Faces[i]);
                }
            }
            //5. Collect both sets of naked loops
            List<List<int>> mALoopsToConnect = new List<List<int>>();
            List<List<int>> mALoopsToConnect2 = new List<List<int>>();
            List<List<int>> mBLoopsToConnect = new List<List<int>>();
            List<List<int>> mBLoopsToConnect2 = new List<List<int>>();
            // Island id per mA face; -1 means not yet visited, so each connected band is processed
            // once.
            int[] faceIslands = new int[mA.Faces.Count];
            for (int i = 0; i < faceIslands.Length; i++)
            {
                faceIslands[i] = -1;
            }
            // Computed once; mA and mB are not changed after this, so these per-vertex naked flags
            // stay valid for all islands.
            bool[] naked = mA.GetNakedEdgePointStatus();
            bool[] nakedB = mB.GetNakedEdgePointStatus();
            // Face normals are needed by the open-mesh side test below.
            mA.FaceNormals.ComputeFaceNormals();
            mB.FaceNormals.ComputeFaceNormals();
            int id = 0;
            // Each unvisited face starts a new island. Its whole edge-connected set is labelled
            // and then searched for one rung.
            for (int i = 0; i < mA.Faces.Count; i++)
            {
                if (faceIslands[i] == -1)
                {
                    // Faces reachable from face i across shared edges form one band island.
                    int[] connectedFaces = mA.Faces.GetConnectedFacesToEdges(i, false);
                    for (int j = 0; j < connectedFaces.Length; j++)
                    {
                        faceIslands[connectedFaces[j]] = id;
                    }
                    id++;
                    // Set once a rung is found in both A and B. Otherwise the fallback below picks
                    // loops without telling the sides apart.
                    bool foundNode = false;
                    for (int j = 0; j < connectedFaces.Length; j++)
                    {
                        int cnF = connectedFaces[j];
                        // pair holds the two ends of a rung in A (0,1) and in B (2,3). pair[0]
                        // stays -1 until both are found, and the checks on it after each inner
                        // loop carry the exit outward.
                        int[] pair = new int[4] { -1, -1, -1, -1 };
                        for (int vid = 0; vid < 4; vid++)
                        {
                            // A rung is an edge whose two ends are both naked vertices of the
                            // band.
                            if (naked[mA.Faces[cnF][vid]])
                            {
                                for (int oVid = 0; oVid < 4; oVid++)
                                {
                                    if (oVid != vid)
                                    {
                                        if (naked[mA.Faces[cnF][oVid]])
                                        {
                                            int t1 = mA.TopologyVertices.TopologyVertexIndex(mA.Faces[cnF][vid]);
                                            int t2 = mA.TopologyVertices.TopologyVertexIndex(mA.Faces[cnF][oVid]);
                                            // -1 means the two face corners are not joined by an
                                            // edge (diagonal corners of a quad).
                                            int edgeIndex = mA.TopologyEdges.GetEdgeIndex(t1, t2);
                                            if (edgeIndex != -1)
                                            {
                                                // An edge shared by two band faces yet with both
                                                // ends naked crosses the band from one boundary to
                                                // the other. Its ends therefore start the two side
                                                // loops.
                                                if (mA.TopologyEdges.GetConnectedFaces(edgeIndex).Length == 2)
                                                {
                                                    // The same rung search is repeated on the B face cut
                                                    // by the same segment, so the B loops belong to the
                                                    // same island.
                                                    int mapedTo = mapToB[cnF];
                                                    for (int vidB = 0; vidB < 4; vidB++)
                                                    {
                                                        if (nakedB[mB.Faces[mapedTo][vidB]])
                                                        {
                                                            for (int oVidB = 0; oVidB < 4; oVidB++)
                                                            {
                                                                if (oVidB != vidB)
                                                                {
                                                                    if (nakedB[mB.Faces[mapedTo][oVidB]])
                                                                    {
                                                                        int t1B = mB.TopologyVertices.TopologyVertexIndex(mB.Faces[mapedTo][vidB]);
                                                                        int t2B = mB.TopologyVertices.TopologyVertexIndex(mB.Faces[mapedTo][oVidB]);
                                                                        int edgeIndexB = mB.TopologyEdges.GetEdgeIndex(t1B, t2B);
                                                                        if (edgeIndexB != -1)
                                                                        {
                                                                            if (mB.TopologyEdges.GetConnectedFaces(edgeIndexB).Length == 2)
                                                                            {
                                                                                pair[0] = mA.Faces[cnF][vid];
                                                                                pair[1] = mA.Faces[cnF][oVid];
                                                                                pair[2] = mB.Faces[mapedTo][vidB];
                                                                                pair[3] = mB.Faces[mapedTo][oVidB];
                                                                                bool flipA = false;
                                                                                bool flipB = false;
                                                                                // Each flip decides which rung end starts the first
                                                                                // loop list, so that list ends up on a consistent
                                                                                // side of the other mesh.
                                                                                if (bothClosed)
                                                                                {
                                                                                    Point3d testA = mA.Vertices.Point3dAt(pair[0]);
                                                                                    Point3d testB = mB.Vertices.Point3dAt(pair[2]);
                                                                                    // Tolerance 0 and strictlyInside false. If B's rung
                                                                                    // start lies inside A, B's other end starts the
                                                                                    // first B list; likewise for A inside B.
                                                                                    if (meshA.IsPointInside(testB, 0,false))
                                                                                    {
                                                                                        flipB = true;
                                                                                    }
                                                                                    if (meshB.IsPointInside(testA,0,false))
                                                                                    {
                                                                                        flipA = true;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // Open meshes: the first list gets the rung end with
                                                                                    // the larger projection on the summed normal. For
                                                                                    // example, if (pair[1]−pair[0])·normal > 0 then
                                                                                    // pair[1] is chosen.
                                                                                    Vector3d normal = mA.FaceNormals[cnF] + mB.FaceNormals[mapedTo];
                                                                                    Vector3d edgeDirA = mA.Vertices.Point3dAt(pair[1]) - mA.Vertices.Point3dAt(pair[0]);
                                                                                    Vector3d edgeDirB = mB.Vertices.Point3dAt(pair[3]) - mB.Vertices.Point3dAt(pair[2]);
                                                                                    flipA = normal * edgeDirA > 0;
                                                                                    flipB = normal * edgeDirB > 0;
                                                                                }
                                                                                
                                                                                // Loop vertex indices are mA/mB indices, which equal
                                                                                // meshA/meshB indices because those vertex lists
                                                                                // were copied.
                                                                                mALoopsToConnect.Add(NakedLoop(mA, pair[flipA ? 1 : 0]));
                                                                                mALoopsToConnect2.Add(NakedLoop(mA, pair[flipA ? 0 : 1]));
                                                                                mBLoopsToConnect.Add(NakedLoop(mB, pair[flipB ? 3 : 2]));
                                                                                mBLoopsToConnect2.Add(NakedLoop(mB, pair[flipB ? 2 : 3]));
                                                                                foundNode = true;
                                                                                break;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // pair[0] is filled only when a rung was found in
                                                        // both meshes, so these checks stop the remaining
                                                        // searches for this island.
                                                        if (pair[0] != -1)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (pair[0] != -1)
                                    {
                                        break;
                                    }
                                }
                            }
                            if (pair[0] != -1)
                            {
                                break;
                            }
                        }
                        if (pair[0] != -1)
                        {
                            break;
                        }
                    }
                    // Fallback when no rung exists in both meshes: the first naked vertex of the
                    // island gives one loop, and that loop goes into both A lists. B is then
                    // treated the same way.
                    if (!foundNode)
                    {
                        bool foundA = false;
                        for (int j = 0; j < connectedFaces.Length; j++)
                        {
                            int fid = connectedFaces[j];
                            for (int kk = 0; kk < 4; kk++)
                            {
                                if (naked[mA.Faces[fid][kk]])
                                {
                                    mALoopsToConnect.Add(NakedLoop(mA, mA.Faces[fid][kk]));
                                    mALoopsToConnect2.Add(NakedLoop(mA, mA.Faces[fid][kk]));
                                    foundA = true;
                                    break;
                                }
                            }
                            if (foundA)
                            {
                                break;
                            }
                        }
                        bool foundB = false;
                        for (int j = 0; j < connectedFaces.Length; j++)
                        {
                            // Uses the B faces paired with the island's A faces, so the B loop
                            // belongs to the same band.
                            int bFid = mapToB[connectedFaces[j]];
                            for (int kk = 0; kk < 4; kk++)
                            {
                                if (nakedB[mB.Faces[bFid][kk]])
                                {
                                    mBLoopsToConnect.Add(NakedLoop(mB, mB.Faces[bFid][kk]));
                                    mBLoopsToConnect2.Add(NakedLoop(mB, mB.Faces[bFid][kk]));
                                    foundB = true;
                                    break;
                                }
                            }
                            if (foundB)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            //6. Create join mesh
            //add contiguous sets of naked loops to join mesh
            Mesh mJoined = new Mesh();
            mJoined.Vertices.AddVertices(meshA.Vertices);
            mJoined.Vertices.AddVertices(meshB.Vertices);
            // B indices are shifted by this count; with 100 A vertices, B vertex 5 becomes 105.
            int bVertOffset = meshA.Vertices.Count;

            //6.5 Offset B loops by A's verts

            for (int i = 0; i < mBLoopsToConnect.Count; i++)
            {
                for (int j = 0; j < mBLoopsToConnect[i].Count; j++)
                {
                    mBLoopsToConnect[i][j] += bVertOffset;
                }
            }
            for (int i = 0; i < mBLoopsToConnect2.Count; i++)
            {
                for (int j = 0; j < mBLoopsToConnect2[i].Count; j++)
                {
                    mBLoopsToConnect2[i][j] += bVertOffset;
                }
            }
            // Flags for the uncut faces to keep in each mesh, filled by flooding from a face at
            // the start of the bridged loop.
            bool[] isFace = new bool[mA2.Faces.Count];
            bool[] isFaceB = new bool[mB2.Faces.Count];
            for (int i = 0; i < mALoopsToConnect.Count; i++)
            {
                int seedFace = -1;
                int seedFaceB = -1;
                // Union bridges the first lists of A and B. The B loop is reversed first, since
                // connectByIndex walks both lists forward together.
                if (boolOption == 0)
                {
                    mBLoopsToConnect[i].Reverse();
                    connectByIndex(mJoined, mBLoopsToConnect[i], mALoopsToConnect[i]);
                    // The seed is the first uncut face using the loop's first vertex. Which loop
                    // is used decides which side of the band is kept.
                    seedFace = mA2.Vertices.GetVertexFaces(mALoopsToConnect[i][0])[0];
                    seedFaceB = mB2.Vertices.GetVertexFaces(mBLoopsToConnect[i][0] - bVertOffset)[0];
                }
                // Intersection bridges the second lists, reversing the A loop instead.
                if (boolOption == 1)
                {
                    mALoopsToConnect2[i].Reverse();
                    connectByIndex(mJoined, mBLoopsToConnect2[i], mALoopsToConnect2[i]);
                    seedFace = mA2.Vertices.GetVertexFaces(mALoopsToConnect2[i][0])[0];
                    seedFaceB = mB2.Vertices.GetVertexFaces(mBLoopsToConnect2[i][0] - bVertOffset)[0];
                }
                // A-B bridges A's first list with B's second list and keeps the regions beyond
                // those loops.
                if (boolOption == 2)
                {
                    connectByIndex(mJoined, mALoopsToConnect[i], mBLoopsToConnect2[i]);
                    seedFace = mA2.Vertices.GetVertexFaces(mALoopsToConnect[i][0])[0];
                    seedFaceB = mB2.Vertices.GetVertexFaces(mBLoopsToConnect2[i][0] - bVertOffset)[0];
                }
                // B-A is the mirror case: A's second list bridged with B's first list.
                if (boolOption == 3)
                {
                    connectByIndex(mJoined, mALoopsToConnect2[i], mBLoopsToConnect[i]);
                    seedFace = mA2.Vertices.GetVertexFaces(mALoopsToConnect2[i][0])[0];
                    seedFaceB = mB2.Vertices.GetVertexFaces(mBLoopsToConnect[i][0] - bVertOffset)[0];
                }
                // All uncut faces edge-connected to the seed are kept; faces on the far side of
                // the band stay unflagged because the band faces are not in mA2.
                int[] twins = mA2.Faces.GetConnectedFacesToEdges(seedFace, false);
                for (int j = 0; j < twins.Length; j++)
                {
                    isFace[twins[j]] = true;
                }
                int[] twinsB = mB2.Faces.GetConnectedFacesToEdges(seedFaceB,false);
                for (int j = 0; j < twinsB.Length; j++)
                {
                    isFaceB[twinsB[j]] = true;
                }
            }
            
            // Flip reverses face winding and normals. At this point mJoined holds only bridge
            // triangles, so only they are affected.
            if (boolOption == 0)
            {
                mJoined.Flip(true, true, true);
            }
            // For A-B the kept part of B is turned over so it faces the other way from B's
            // original orientation.
            if (boolOption == 2)
            {
                mB2.Flip(true, true, true);
            }
            // For B-A both the kept part of A and the bridge are turned over.
            if(boolOption == 3)
            {
                mA2.Flip(true, true, true);
                mJoined.Flip(true, true, true);
            }
            //7. MeshToQuad
            mJoined = Quadrangulate2(mJoined, 0);
            //8. Add back in untouched faces
            for (int i = 0; i < mA2.Faces.Count; i++)
            {
                if (isFace[i])
                {
                    mJoined.Faces.AddFace(mA2.Faces[i]);
                }
            }
            for (int i = 0; i < mB2.Faces.Count; i++)
            {
                if (isFaceB[i])
                {
                    // B faces are re-indexed by bVertOffset; for a triangle D equals C, so it
                    // stays a triangle.
                    mJoined.Faces.AddFace(mB2.Faces[i].A + bVertOffset, mB2.Faces[i].B + bVertOffset, mB2.Faces[i].C + bVertOffset, mB2.Faces[i].D + bVertOffset);
                }
            }
            //9. CreateSubD and set verts strengths for smoothing.
            double[] vertStrengths = new double[mJoined.Vertices.Count];
            for (int i = 0; i < meshA.Vertices.Count; i++)
            {
                if (vertStrengthsA[i] != -1)
                {
                    // Inverted so vertices nearest the cut get strength near 1 and the farthest
                    // cut-face corner gets 0. For example, a normalized distance of 0.25 gives
                    // 0.75.
                    vertStrengths[i] = 1 - vertStrengthsA[i];
                }
                else
                {
                    // Vertices not on any cut face get strength 0, and smoothVerts leaves them
                    // where they are.
                    vertStrengths[i] = 0;
                }
            }
            for (int i = 0; i < meshB.Vertices.Count; i++)
            {
                if (vertStrengthsB[i] != -1)
                {
                    vertStrengths[i + bVertOffset] = 1 - vertStrengthsB[i];
                }
                else
                {
                    vertStrengths[i + bVertOffset] = 0;
                }
            }
            // Smoothing moves only vertices near the cut. It runs before conversion so the SubD
            // control net is already relaxed.
            mJoined = smoothVerts(mJoined, vertStrengths, smoothSteps);
            return SubD.CreateFromMesh(mJoined);
        }
        /// <summary>
        /// Connect per vert index.
        /// </summary>
        /// <param name="m">Mesh to add new faces too.</param>
        /// <param name="a">List one of vert indices to connect</param>
        /// <param name="b">List two of vert indices to connect</param>
        /// <returns></returns>
        static bool connectByIndex(Mesh m, List<int> a, List<int> b)
        {
            // Positions are read from m, so a and b must be indices into m's vertex list (here
            // mJoined, with B indices already offset).
            Point3d[] Pa = new Point3d[a.Count];
            Point3d[] Pb = new Point3d[b.Count];
            for (int i = 0; i < Pa.Length; i++)
            {
                Pa[i] = m.Vertices.Point3dAt(a[i]);
            }
            for (int i = 0; i < Pb.Length; i++)
            {
                Pb[i] = m.Vertices.Point3dAt(b[i]);
            }
            int currentA = 0;
            //find closest start point on the other side
            int startB = Rhino.Collections.Point3dList.ClosestIndexInList(Pb, Pa[currentA]);

            //setup
            int b_iter = 0;
            int tris = 0;
            // Any triangle count is the same; both indices walk forward from their start points.
            int a0 = a.Count;
            int b0 = b.Count;
            // Caps how many triangles may fan from one vertex before the other side must advance.
            // For example, a = 12 and b = 4 gives 2·(12/4) = 6.
            int max = 2 * (a0 > b0 ? a0 / b0 : b0 / a0);
            int aTris = 1;
            int bTris = 1;
            // Each step adds one triangle and advances one side by one vertex. Closing both loops
            // takes a.Count + b.Count steps, for example 7 triangles for 3 and 4 vertices; 10000
            // is a hard cap.
            while (tris < Pa.Length + Pb.Length && tris < 10000)
            {
                // B positions wrap around from startB, so b_iter counts how far B has moved.
                int currentB = (startB + b_iter) % Pb.Length;
                int nextB = currentB + 1;
                nextB = nextB % Pb.Length;//wrap
                int nextA = currentA + 1;
                nextA = nextA % Pa.Length;//wrap
                // testDistA is the new edge length if B advances (a_cur to b_next); testDistB is
                // the length if A advances (a_next to b_cur).
                double testDistA = Pa[currentA].DistanceTo(Pb[nextB]);
                double testDistB = Pa[nextA].DistanceTo(Pb[currentB]);
                // aTris counts consecutive triangles fanned from the current A vertex and bTris
                // from the current B vertex; an excess over max forces the other side to advance.
                int excess_t = Math.Max(aTris - max, 0);
                int excess_b = Math.Max(bTris - max, 0);
                bool tB;
                // Without an excess, the side whose new edge is shorter advances.
                if (excess_t > excess_b)
                {
                    tB = true;
                }
                else if (excess_b > excess_t)
                {
                    tB = false;
                }
                else
                {
                    tB = testDistA > testDistB;
                }
                // A stops at its last vertex until B has been walked fully, so the closing
                // triangle back to a[0] comes last.
                if (currentA == Pa.Length - 1)
                {
                    tB = false;
                }
                // Once B has gone all the way around, only A may advance. This check comes later,
                // so it overrides the one above.
                if (b_iter == Pb.Length)
                {
                    tB = true;
                }
                // Triangle (a_cur, b_cur, a_next) advances A and resets the A fan count.
                if (tB)
                {
                    m.Faces.AddFace(a[currentA], b[currentB], a[nextA]);
                    currentA = nextA;
                    bTris++;
                    aTris = 1;
                }
                else
                {
                    // Triangle (a_cur, b_cur, b_next) advances B and resets the B fan count.
                    m.Faces.AddFace(a[currentA], b[currentB], b[nextB]);
                    b_iter += 1;
                    aTris++;
                    bTris = 1;
                }
                tris = tris + 1;
            }
            // fuse ignores this result.
            return tris > 0;
        }
        /// <summary>
        /// Gets naked loop for vert index in a mesh.
        /// </summary>
        /// <param name="m">Mesh to get naked loop from.</param>
        /// <param name="startVert">Starting naked point.</param>
        /// <returns></returns>
        static List<int> NakedLoop(Mesh m, int startVert)
        {
            // Returns mesh vertex indices in walk order; the start vertex is not repeated at the
            // end.
            List<int> found = new List<int>();
            bool[] naked = m.GetNakedEdgePointStatus();
            // A start that is not on a naked edge gives an empty list.
            if (!naked[startVert])
            {
                return found;
            }
            bool[] visited = new bool[m.Vertices.Count];
            found.Add(startVert);
            visited[startVert] = true;
            // At most one step per vertex, so the walk ends even if the boundary is not closed.
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                // Always extends from the most recent vertex, choosing the first unvisited naked
                // neighbour reached by a boundary edge.
                int seed = found[found.Count - 1];
                int[] connected = m.Vertices.GetConnectedVertices(seed);
                int next = -1;
                for (int j = 0; j < connected.Length; j++)
                {
                    if (naked[connected[j]] && !visited[connected[j]])
                    {
                        int t1 = m.TopologyVertices.TopologyVertexIndex(seed);
                        int t2 = m.TopologyVertices.TopologyVertexIndex(connected[j]);
                        int edge = m.TopologyEdges.GetEdgeIndex(t1, t2);
                        // Only edges with a single face are boundary edges. A naked-to-naked edge
                        // with two faces (such as a band rung) is skipped.
                        if (m.TopologyEdges.GetConnectedFaces(edge).Length == 1)
                        {
                            // The first step fixes the walking direction. Later steps cannot turn
                            // back because the start vertex is marked visited.
                            if (found.Count == 1)
                            {
                                bool[] dir;
                                // dir[0] tells whether the face runs along the edge's stored
                                // direction. It is inverted when the edge is stored from the
                                // neighbour to the seed, so true then means the face runs seed to
                                // neighbour, and that neighbour is skipped. The loop therefore
                                // runs against the face winding.
                                m.TopologyEdges.GetConnectedFaces(edge, out dir);
                                if (m.TopologyEdges.GetTopologyVertices(edge)[0] == t2)
                                {
                                    dir[0] = !dir[0];
                                }
                                if (dir[0])
                                {
                                    continue;
                                }
                                next = connected[j];
                                break;
                            }
                            next = connected[j];
                            break;
                        }
                    }
                }
                // No unvisited boundary neighbour remains, which means the loop has closed or
                // reached a dead end.
                if (next == -1)
                {
                    break;
                }
                found.Add(next);
                visited[next] = true;
            }
            return found;
        }
        /// <summary>
        /// Merge pairs of triangles into quad meshes.
        /// </summary>
        /// <param name="M"></param>
        /// <param name="maxRatio"></param>
        /// <returns></returns>
        static Mesh Quadrangulate2(Mesh M, double maxRatio)
        {
            // Merges one triangle pair per pass. Topology is read again each pass because adding
            // and deleting faces changes the edge list.
            bool complete = false;
            while (complete == false)
            {
                complete = true;
                // measures holds one score per topology edge; 0 means the edge can't be merged.
                int numE = M.TopologyEdges.Count;
                double[] measures = new double[numE];
                for (int i = 0; i < numE; i++)
                {
                    int[] p = M.TopologyEdges.GetConnectedFaces(i);
                    // Boundary edges have only one face to merge with.
                    if (p.Length == 1)
                    {
                        measures[i] = 0.0;
                        continue;
                    }
                    // Only pairs of triangles are merged, so existing quads stay as they are.
                    if (!M.Faces[p[0]].IsTriangle || !M.Faces[p[1]].IsTriangle)
                    {
                        measures[i] = 0;
                        continue;
                    }
                    double edge = M.TopologyEdges.EdgeLine(i).Length;
                    //Get Vertex Indices from faces
                    int[] v1 = M.TopologyVertices.IndicesFromFace(p[0]);
                    int[] v2 = M.TopologyVertices.IndicesFromFace(p[1]);
                    Rhino.IndexPair topEi = M.TopologyEdges.GetTopologyVertices(i);
                    // Sorted neighbours of the edge's first end. The neighbours just before and
                    // after the second end are taken as the two opposite corners, giving the
                    // quad's other diagonal.
                    int[] tv = M.TopologyVertices.ConnectedTopologyVertices(topEi.I, true);
                    double other = 0;
                    for (int j = 0; j < tv.Length; j++)
                    {
                        if (tv[j] == topEi.J)
                        {
                            // Index arithmetic wraps around, so j = 0 takes the last neighbour as
                            // the previous one.
                            int a_idx = tv[((j - 1) + tv.Length) % tv.Length];
                            int b_idx = tv[((j + 1) + tv.Length) % tv.Length];
                            int[] a = M.TopologyVertices.MeshVertexIndices(a_idx);
                            int[] b = M.TopologyVertices.MeshVertexIndices(b_idx);
                            other = M.Vertices.Point3dAt(a[0]).DistanceTo(M.Vertices.Point3dAt(b[0]));
                        }
                    }


                    // The ratio of the two diagonals, taken as at most 1. For example, edge 2 and
                    // other 1.6 give 0.8, and 1 means equal diagonals, the squarest quad.
                    if (edge / other < 1) measures[i] = edge / other;
                    else measures[i] = other / edge;

                    // Ratios below maxRatio are dropped; with maxRatio 0 nothing is dropped here.
                    if (measures[i] < maxRatio) measures[i] = 0;//ignore things past max ratio

                    if (measures[i] > 0) complete = false;
                }

                // Only the best edge is merged each pass, so the squarest quads are formed first.
                if (!complete)
                {
                    double max = 0;
                    int max_idx = -1;
                    for (int i = 0; i < measures.Length; i++)
                    {
                        if (measures[i] > max)
                        {
                            max = measures[i];
                            max_idx = i;
                        }
                    }
                    //build quad
                    int[] tris = M.TopologyEdges.GetConnectedFaces(max_idx);
                    List<int> verts = new List<int>();
                    int edgeindex1 = M.TopologyEdges.GetTopologyVertices(max_idx)[0];
                    int edgeindex2 = M.TopologyEdges.GetTopologyVertices(max_idx)[1];
                    edgeindex1 = M.TopologyVertices.MeshVertexIndices(edgeindex1)[0];
                    edgeindex2 = M.TopologyVertices.MeshVertexIndices(edgeindex2)[0];
                    // The quad starts from the first triangle and keeps its winding, with the
                    // shared edge's ends placed so the second triangle's apex can go between them.
                    // For example, triangle (e1, e2, x) gives (e2, x, e1).
                    for (int i = 0; i < 3; i++)
                    {
                        if (M.Faces[tris[0]][i] == edgeindex1)
                        {
                            // flip is 1 when the shared edge follows e1 directly in the triangle,
                            // which shifts the start so e1 ends up last.
                            int flip = M.Faces[tris[0]][(i + 1) % 3] == edgeindex2 ? 1 : 0;
                            verts.Add(M.Faces[tris[0]][(i + flip) % 3]);
                            verts.Add(M.Faces[tris[0]][(i + flip + 1) % 3]);
                            verts.Add(M.Faces[tris[0]][(i + flip + 2) % 3]);
                            break;
                        }

                    }
                    // Adds the one corner of the second triangle not already present, closing the
                    // quad between the shared edge's ends.
                    for (int i = 0; i < 3; i++)
                    {
                        int bi = M.Faces[tris[1]][i];
                        if (!verts.Contains(bi))
                        {
                            verts.Add(bi);
                        }
                    }
                    // The quad is added before the triangles are deleted, so the face indices in
                    // tris still refer to the triangles.
                    M.Faces.AddFace(verts[0], verts[1], verts[2], verts[3]);
                    // compact = false keeps unused vertices, so vertex indices used later for kept
                    // faces and smoothing strengths stay valid.
                    M.Faces.DeleteFaces(tris, false);
                }
            }
            return M;
        }
        /// <summary>
        /// Per-vert smoothing
        /// </summary>
        /// <param name="M">Mesh to smooth</param>
        /// <param name="strengths">Per-vert smoothing strength</param>
        /// <param name="iterations">Number of iterations</param>
        /// <returns></returns>
        static Mesh smoothVerts(Mesh M, double[] strengths, int iterations)
        {
            // newpos starts from the current positions and carries each vertex's latest position
            // across iterations.
            Point3d[] newpos = M.Vertices.ToPoint3dArray();
            for (int i = 0; i < iterations; i++)
            {
                for (int j = 0; j < M.Vertices.Count; j++)
                {
                    // Strength 0 pins a vertex, which keeps faces away from the cut in place.
                    if (strengths[j] == 0)
                    {
                        continue;
                    }
                    // Neighbours are found through topology vertices, so vertices welded at the
                    // same point share one set of neighbours.
                    int[] ids = M.TopologyVertices.ConnectedTopologyVertices(M.TopologyVertices.TopologyVertexIndex(j));
                    Point3d avg = new Point3d();
                    if (ids != null)
                    {
                        for (int k = 0; k < ids.Length; k++)
                        {
                            avg += M.Vertices.Point3dAt(M.TopologyVertices.MeshVertexIndices(ids[k])[0]);
                        }
                        avg /= ids.Length;
                        // Moves the vertex toward its neighbours' average by its strength. For
                        // example, strength 0.75 at (0,0,0) with average (4,0,0) gives (3,0,0).
                        newpos[j] = (avg * strengths[j]) + (newpos[j] * (1 - strengths[j]));
                    }
                }
                // Positions are written back only after every vertex has been computed, so all
                // vertices in a pass use the previous pass's neighbour positions.
                for (int j = 0; j < M.Vertices.Count; j++)
                {
                    M.Vertices.SetVertex(j, newpos[j]);
                }
            }
            return M;
        }
    }
}
