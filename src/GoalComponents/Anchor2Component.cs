/*
 * Wraps the Anchor goal as a Grasshopper component that holds a particle at a point and can
 * optionally pull it to a separate target. Each SolveInstance call builds a new Anchor from the
 * point and strength, then moves its target when T has data. Nothing is kept between calls.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using KangarooSolver;
using KangarooSolver.Goals;

namespace Kangaroo2Component.GoalComponents
{
    /// <summary>
    /// This goal forces a particle towards an anchor point
    /// </summary>
    public class Anchor2Component : GH_Component
    {
        ///<summary>
        ///Initializes a new instance of the Anchor class
        ///</summary>
        public Anchor2Component()
            : base("Anchor", "Anchor", "Anchor", "Kangaroo2", "Goals-Pt")
        { 
        }
        
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        /// <summary>
        /// ComponentGuid
        /// </summary>
        public override System.Guid ComponentGuid
        {
            get { return new Guid("3C30B1A1-4473-4AD4-A700-EA9770726C03"); }
        }
        /// <summary>
        /// Adds input parameters to the component
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "P", "Point to anchor", GH_ParamAccess.item);
            pManager[0].Optional = true;
            // Target is optional and has no default, so its GetData call in SolveInstance returns
            // false when it is empty.
            pManager.AddPointParameter("Target", "T", "Location to pull the anchor to. If left empty, the initial location will be used.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            // The default strength is 10000, ten times the default of the hidden AnchorComponent.
            pManager.AddNumberParameter("Strength", "Strength", "Strength", GH_ParamAccess.item, 10000.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.Register_GenericParam("A", "A", "Anchor out");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var input = new Point3d();
            var strength = 0.0;

            // The point and strength are required and are read first. The optional target at index
            // 1 is read only after them.
            if (DA.GetData(0, ref input) && DA.GetData(2, ref strength))
            {
                var anchor = new Anchor(input, strength);
                var target = new Point3d();
                if(DA.GetData(1, ref target))
                {
                    // Only Pt is replaced here, and whatever else the constructor took from P is
                    // kept, so P and T can differ. With no target, Pt keeps the value the
                    // constructor set.
                    anchor.Pt = target;
                }
                DA.SetData(0, anchor);
            }
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.anchor;
    }
}
