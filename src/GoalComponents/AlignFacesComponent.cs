/*
 * Wraps the AlignFaces goal as a Grasshopper component. It reads the frames of two rigid bodies, a
 * face plane on each, a flip flag and a strength, and outputs one goal built from them. No state
 * is kept between calls, so each SolveInstance run builds a fresh goal from that iteration's
 * inputs.
 */
using Grasshopper.Kernel;
using KangarooSolver.Goals;
using Rhino.Geometry;
using System;
using System.Windows.Forms;

namespace Kangaroo2Component.GoalComponents
{
    /// <summary>
    /// Align two planes
    /// </summary>
    public class AlignFacesComponent : GH_Component
    {
        public AlignFacesComponent() : base("AlignFaces", "AlignFaces", "Align faces of a pair of rigid bodies", "Kangaroo2", "Goals-6dof")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new Guid("{EDA40A97-17EC-4A46-99BC-21D952B80ECE}");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // The four plane inputs are optional and have no defaults, so an empty one makes its
            // GetData call fail in SolveInstance and no goal is output.
            pManager.AddPlaneParameter("PlaneA", "PlaneA", "The frame of one rigid body", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddPlaneParameter("PlaneB", "PlaneB", "The frame of the other rigid body", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddPlaneParameter("FaceA", "FaceA", "The plane on body A to align", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddPlaneParameter("FaceB", "FaceB", "The plane on body B to align", GH_ParamAccess.item);
            pManager[3].Optional = true;
            // Flip and Strength carry defaults (false and 1.0), so they still supply a value when
            // left unconnected.
            pManager.AddBooleanParameter("Flip", "Flip", "Reverse the relative direction of the planes", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Strength", "Strength", "Strength", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.Register_GenericParam("AlignFaces", "A", "A");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var frameA = new Plane();
            var frameB = new Plane();
            var faceA = new Plane();
            var faceB = new Plane();
            var flip = false;
            var strength = 0.0;

            // The indices 0 to 5 follow registration order. The && chain stops at the first input
            // without data, so a goal is built only when all six inputs are read.
            if (DA.GetData(0, ref frameA) && DA.GetData(1, ref frameB) && DA.GetData(2, ref faceA) && DA.GetData(3, ref faceB) && DA.GetData(4, ref flip) && DA.GetData(5, ref strength))
            {
                DA.SetData(0, new AlignFaces(frameA, frameB, faceA, faceB, flip, strength));
            }
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.matchface;
    }
}
