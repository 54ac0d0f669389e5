/*
 * Converts between the host's Mesh and KPlanktonMesh. ToKPlanktonMesh merges vertices at equal
 * positions and adds each usable face's halfedges. Finish then links the faceless ones into
 * boundary loops and picks each vertex's outgoing halfedge. ToRhinoMesh maps back, skipping unused
 * items.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace KPlankton
{
    /// <summary>Conversions between the host's meshes and KPlanktonMesh.</summary>
    public static class RhinoSupport
    {
        public static Point3d ToPoint3d(this KPlanktonVertex v) => new Point3d(v.X, v.Y, v.Z);

        /// <summary>
        /// The half-edge mesh of a mesh's faces. Vertices at the same position become one, as the
        /// host's topology vertices do; a face that would make an edge non-manifold is left out.
        /// </summary>
        public static KPlanktonMesh ToKPlanktonMesh(this Mesh mesh)
        {
            var P = new KPlanktonMesh();
            var byPosition = new Dictionary<Point3d, int>();
            var index = new int[mesh.Vertices.Count];
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                // A repeated exact position reuses the first vertex's index instead of adding
                // another vertex.
                if (!byPosition.TryGetValue(mesh.Vertices[i], out index[i]))
                    byPosition[mesh.Vertices[i]] = index[i] = P.Vertices.Add(mesh.Vertices[i]);
            }

            var halfedge = new Dictionary<(int, int), int>();
            foreach (var face in mesh.Faces)
            {
                var vs = (face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C }).Select(v => index[v]).ToArray();
                // A face that touches one merged vertex twice is skipped.
                if (vs.Distinct().Count() < vs.Length) continue;
                var loop = new int[vs.Length];
                bool manifold = true;
                for (int j = 0; j < vs.Length && manifold; j++)
                {
                    int a = vs[j], b = vs[(j + 1) % vs.Length];
                    // An existing a→b halfedge can be used only while it has no face, as the twin
                    // that an earlier face created when it added b→a; one that already has a face
                    // would make the edge non-manifold, so the check stops and the face is
                    // skipped.
                    if (halfedge.TryGetValue((a, b), out loop[j])) manifold = P.Halfedges[loop[j]].AdjacentFace < 0;
                    else loop[j] = -1;
                }
                if (!manifold) continue;
                for (int j = 0; j < vs.Length; j++)
                {
                    // Each new edge is registered in both directions so that later faces find its
                    // twin.
                    if (loop[j] >= 0) continue;
                    int a = vs[j], b = vs[(j + 1) % vs.Length];
                    loop[j] = P.Halfedges.AddPair(a, b);
                    halfedge[(a, b)] = loop[j];
                    halfedge[(b, a)] = loop[j] + 1;
                }
                P.Faces.AddFace(loop);
            }
            return Finish(P);
        }

        /// <summary>Links the halfedges that have no face into boundary loops and picks each vertex's outgoing halfedge.</summary>
        static KPlanktonMesh Finish(KPlanktonMesh P)
        {
            var boundaryFrom = new Dictionary<int, int>();
            // Once all faces are added, only the faceless halfedges are still unlinked; they are
            // keyed by their start vertex.
            for (int h = 0; h < P.Halfedges.Count; h++)
                if (P.Halfedges[h].NextHalfedge < 0) boundaryFrom[P.Halfedges[h].StartVertex] = h;
            foreach (var h in boundaryFrom.Values)
            {
                // Each boundary halfedge is followed by the boundary halfedge that starts where it
                // ends.
                int next = boundaryFrom[P.Halfedges[h ^ 1].StartVertex];
                P.Halfedges[h].NextHalfedge = next;
                P.Halfedges[next].PrevHalfedge = h;
            }
            // Any boundary halfedge overrides the first one found, so boundary vertices point
            // along the boundary; vertices of no kept face stay at -1 and count as unused.
            for (int h = 0; h < P.Halfedges.Count; h++)
                if (P.Vertices[P.Halfedges[h].StartVertex].OutgoingHalfedge < 0 || P.Halfedges[h].AdjacentFace < 0)
                    P.Vertices[P.Halfedges[h].StartVertex].OutgoingHalfedge = h;
            return P;
        }

        /// <summary>The host's mesh of the used vertices and faces.</summary>
        public static Mesh ToRhinoMesh(this KPlanktonMesh P)
        {
            var m = new Mesh();
            var index = new int[P.Vertices.Count];
            for (int i = 0; i < P.Vertices.Count; i++)
                index[i] = P.Vertices[i].IsUnused ? -1 : m.Vertices.Add(P.Vertices[i].X, P.Vertices[i].Y, P.Vertices[i].Z);
            for (int f = 0; f < P.Faces.Count; f++)
            {
                if (P.Faces[f].IsUnused) continue;
                var vs = P.Faces.GetFaceVertices(f).Select(v => index[v]).ToArray();
                // Quads stay quads, and larger faces become a fan of triangles from the first
                // vertex, so a pentagon v0..v4 gives (v0,v1,v2), (v0,v2,v3) and (v0,v3,v4).
                if (vs.Length == 4) m.Faces.AddFace(vs[0], vs[1], vs[2], vs[3]);
                else for (int j = 1; j + 1 < vs.Length; j++) m.Faces.AddFace(vs[0], vs[j], vs[j + 1]);
            }
            m.Normals.ComputeNormals();
            return m;
        }
    }
}
