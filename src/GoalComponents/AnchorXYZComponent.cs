using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using KangarooSolver;
using KangarooSolver.Goals;

namespace Kangaroo2Component.GoalComponents
{
    /// <summary>
    /// This goal holds a point at its location along chosen world axes
    /// </summary>
    public class AnchorXYZComponent : GH_Component
    {
        /// <summary>
        /// Instance guid seen on the last solve. A different InstanceGuid means the cached goals
        /// belong to another instance, so they are dropped.
        /// </summary>
        public System.Guid Instance;

        /// <summary>
        /// Goals are indexed by iteration. Their PIndex is carried across solves so the solver
        /// keeps matching each goal to the same particle.
        /// </summary>
        public List<AnchorXYZ> GoalList = new List<AnchorXYZ>();
        /// <summary>
        /// Defines name and category of the GH component
        /// </summary>
        public AnchorXYZComponent()
            : base("AnchorXYZ", "AnchorXYZ", "Fix a point only along chosen world axes. If you need to reset the initial position, disconnect then reconnect the Point input.", "Kangaroo2", "Goals-Pt")
        { 
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        public override System.Guid ComponentGuid
        {
            get { return new System.Guid("2128CDE3-9694-40B0-874C-670C89341ACD"); }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "P", "Point to anchor", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddBooleanParameter("X", "X", "True to prevent movement in the X direction", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Y", "Y", "True to prevent movement in the Y direction", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Z", "Z", "True to prevent movement in the Z direction", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Strength", "Strength", "Strength", GH_ParamAccess.item, 1000.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.Register_GenericParam("A", "A", "Anchor XYZ out");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //Instance check. If this is a new instance, clear the list.
            if (InstanceGuid != Instance)
            {
                GoalList.Clear();
            }
            Instance = InstanceGuid;

            //The variables are declared
            var inputP = new Point3d();
            var inputX = false;
            var inputY = false;
            var inputZ = false;
            var strength = 0.0;

            //Data from the GH component is loaded into variables using GetData methods
            if (DA.GetData(0, ref inputP) && DA.GetData(1, ref inputX) && DA.GetData(2, ref inputY) && DA.GetData(3, ref inputZ) && DA.GetData(4, ref strength))
            {
                var iter = DA.Iteration;
                // If the first cached goal still has no PIndex, the solver has not taken up this
                // list, so it is rebuilt from scratch on iteration 0.
                if (iter == 0 && GoalList.Count > 0 && GoalList[iter].PIndex == null) 
                {
                    GoalList.Clear(); 
                }
                //Add goals while the list is too short for this iteration
                while (GoalList.Count < iter + 1)
                {
                    // This only reserves the slot. The new entry has no PIndex, so the branch
                    // below replaces it.
                    GoalList.Add(new AnchorXYZ(inputP, inputX, inputY, inputZ, strength));
                }

                //Replace the goal for this iteration, keeping its PIndex if it already has one
                if (GoalList[iter].PIndex == null)
                {
                    GoalList[iter] = new AnchorXYZ(inputP, inputX, inputY, inputZ, strength);
                }
                else 
                {
                    // Point, axis flags and strength come from the new inputs. Only the held
                    // PIndex is copied over.
                    var heldIndex = GoalList[iter].PIndex;
                    GoalList[iter] = new AnchorXYZ(inputP, inputX, inputY, inputZ, strength); 
                    GoalList[iter].PIndex = heldIndex;
                }


                //If fewer points are passed in than before, remove the surplus goals
                var iterations = Params.Input[0].VolatileDataCount;
                // Trimming runs once, on the last iteration, and counts from the Point input. For
                // example, with 5 cached goals and 3 points, iteration 2 calls RemoveRange(3, 2)
                // and drops indices 3 and 4.
                if (iter + 1 == iterations && iterations < GoalList.Count)
                {
                    GoalList.RemoveRange(iterations, GoalList.Count - iterations);
                }


                //Output the goal for this iteration
                DA.SetData(0, GoalList[iter]);
            }
            //Empty the list containing AnchorXYZ goals otherwise
            else { GoalList.Clear(); }
        }


        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.anchorxyz;
    }
}
