/*
 * Wraps the Bomb goal as a Grasshopper component. A centre point, the list of points it acts on,
 * the solver iteration at which it goes off and a strength are passed straight to a new Bomb on
 * each solve. No state is kept on the component between calls.
 */
using Grasshopper.Kernel;
using KangarooSolver;
using KangarooSolver.Goals;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Kangaroo2Component.GoalComponents
{
    /// <summary>
    /// This goal causes an outward 'explosion' around a point after a given number of iterations.
    /// </summary>
    public class BombComponent : GH_Component
    {
        ///<summary>
        ///Initializes a new instance of the Bomb class
        ///</summary>
        public BombComponent()
            : base("Bomb", "B", "Causes an explosion after a given number of iterations", "Kangaroo2", "Goals-Pt")
        { 
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        public override System.Guid ComponentGuid
        {
            get { return new Guid("2F3FD2E9-2CC4-47BE-AF5A-2F3916F76A92"); }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Location", "Location", "The point which will be the center of the explosion", GH_ParamAccess.item);
            pManager[0].Optional = true;
            // Points uses list access, so the whole list arrives in one SolveInstance call and is
            // handed to a single Bomb.
            pManager.AddPointParameter("Points", "Points", "The points which will be affected by the explosion", GH_ParamAccess.list);
            pManager[1].Optional = true;
            // The defaults are detonation at solver iteration 100 and a strength of 5.0.
            pManager.AddIntegerParameter("DetonationTime", "Detonation", "The solver iteration at which the explosion will occur", GH_ParamAccess.item, 100);
            pManager.AddNumberParameter("Strength", "Strength", "Strength", GH_ParamAccess.item, 5.0);
            // Unlike the other inputs, Reset has neither a default nor the Optional flag, so it
            // must have data for the component to output a goal.
            pManager.AddBooleanParameter("Reset", "Reset", "Connect this to the same button you have connected to the Solver component reset input", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.Register_GenericParam("Bomb", "B", "Bomb Goal");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var location = new Point3d();
            var inputP = new List<Point3d>();
            var detTime = 0;
            var strength = 0.0;
            var reset = false;

            // All five reads must succeed, checked left to right. If Location is empty, the chain
            // stops before Points is read and no goal is output.
            if (DA.GetData(0, ref location) && DA.GetDataList(1, inputP) && DA.GetData(2, ref detTime) && DA.GetData(3, ref strength) && DA.GetData(4, ref reset))
            {
                DA.SetData(0, new Bomb(location, inputP, detTime, strength));
            }
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.bomb2;
    }
}
