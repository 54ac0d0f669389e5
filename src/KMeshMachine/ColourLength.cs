/*
 * Gives each mesh edge a target length taken from the vertex colours of a reference mesh at the
 * edge's midpoint. Calculate finds the midpoint of the halfedge's two end vertices, projects it
 * onto M, and passes the resulting mesh point to ColorAt. ColorAt blends the colours of that
 * face's corners by the point's barycentric weights.
 */
using System;
using System.Drawing;
using KPlankton;
using Rhino.Display;
using Rhino.Geometry;

namespace Kangaroo2Component.KMeshMachine
{
  internal class ColourLength : ITargetLength
  {
    Mesh M;
    Interval Map;
    internal ColourLength(Mesh m, Interval Inter)
    {
      M = m;Map=Inter;
    }
    public double Calculate(KPlanktonMesh P, int HE)
    {
      int[] idx = P.Halfedges.GetVertices(HE);
      Point3d p = 0.5 * (P.Vertices[idx[0]].ToPoint3d() + P.Vertices[idx[1]].ToPoint3d());
      // Length runs from Map.T0 at red 0 to Map.T1 at red 255. Map 0.5 to 2 with red 51 gives 0.5
      // + 0.2 * 1.5 = 0.8. Only red counts, and the point search reaches at most 100 units: past
      // that the colour is black, so the length is Map.T0.
      return Map.T0 + (ColorAt(M, M.ClosestMeshPoint(p, 100d)).R/255.0d) * (Map.T1-Map.T0);
    }

    static Color ColorAt(Mesh mesh, int faceIndex, double t0, double t1, double t2, double t3)
    {
      Color4f color = Color4f.Black;

      // With no vertex colours, or with a face index out of range, the colour stays black.
      if (mesh.VertexColors.Count > 0 && faceIndex >= 0 && faceIndex < mesh.Faces.Count)
      {
        MeshFace f = mesh.Faces[faceIndex];

        Color c0, c1, c2;
        // For a quad, the zero weight picks one of its triangles, and the remaining weights are
        // shifted down to line up with c0 to c2. For example, when t1 is 0 the corners are A, C
        // and D, with weights t0, t2 and t3.
        if (f.IsTriangle)
        {
          c0 = mesh.VertexColors[f.A];
          c1 = mesh.VertexColors[f.B];
          c2 = mesh.VertexColors[f.C];
        }
        else if (t3 == 0)
        {
          c0 = mesh.VertexColors[f.A];
          c1 = mesh.VertexColors[f.B];
          c2 = mesh.VertexColors[f.C];
        }
        else if (t1 == 0.0)
        {
          c0 = mesh.VertexColors[f.A];
          c1 = mesh.VertexColors[f.C];
          c2 = mesh.VertexColors[f.D];
          t1 = t2;
          t2 = t3;
        }
        else if (t2 == 0.0)
        {
          c0 = mesh.VertexColors[f.A];
          c1 = mesh.VertexColors[f.B];
          c2 = mesh.VertexColors[f.D];
          t2 = t3;
        }
        else
        {
          c0 = mesh.VertexColors[f.B];
          c1 = mesh.VertexColors[f.C];
          c2 = mesh.VertexColors[f.D];
          t0 = t1;
          t1 = t2;
          t2 = t3;
        }

        var cf0 = new Color4f(c0);
        var cf1 = new Color4f(c1);
        var cf2 = new Color4f(c2);

        var r = (float) t0;
        var s = (float) t1;
        var t = (float) t2;

        // Each channel is the weight-blended sum of the three corners, computed in Color4f's float
        // channels.
        var red = (r * cf0.R) + (s * cf1.R) + (t * cf2.R);
        var green = (r * cf0.G) + (s * cf1.G) + (t * cf2.G);
        var blue = (r * cf0.B) + (s * cf1.B) + (t * cf2.B);

        color = new Color4f(red, green, blue, 1.0f);
      }

      return color.AsSystemColor();
    }

    static Color ColorAt(Mesh mesh, MeshPoint meshPoint)
    {
      // A null mesh point gives black and never reaches the face lookup.
      if (meshPoint == null) return Color4f.Black.AsSystemColor();
      return ColorAt(mesh, meshPoint.FaceIndex, meshPoint.T[0], meshPoint.T[1], meshPoint.T[2], meshPoint.T[3]);
    }
  }
}
