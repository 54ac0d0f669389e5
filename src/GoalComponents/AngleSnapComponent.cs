using Grasshopper.Kernel;
using KangarooSolver.Goals;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kangaroo2Component.GoalComponents
{
    /// <summary>
    /// This goal attempts to snap an angle with a restAngle equal to some multiple of a factor
    /// </summary>
    public class AngleSnapComponent : GH_Component
    {
        /// <summary>
        /// Instance guid from the last solve. A different InstanceGuid drops the cached goals.
        /// </summary>
        public System.Guid Instance;

        /// <summary>
        /// Goals are cached by iteration so each keeps its PIndex across recomputations.
        /// </summary>
        public List<AngleMultiple> AngleSnaps = new List<AngleMultiple>();
        ///<summary>
        ///Initializes a new instance of the AngleSnap class.
        ///</summary>
        public AngleSnapComponent()
            : base("AngleSnap", "AS", "Snap the angle between 2 lines to the closest whole number multiple of a given value", "Kangaroo2", "Goals-Angle")
        { 
        }

        public override GH_Exposure Exposure
        {
          get { return GH_Exposure.primary; }
        }

        public override System.Guid ComponentGuid
        {
            get { return new System.Guid("{C5CA5C17-3D7C-4848-B994-A7406DC519ED}"); }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("LineA", "LineA", "First line segment", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddLineParameter("LineB", "LineB", "Second line segment", GH_ParamAccess.item);
            pManager[1].Optional = true;
            // Factor is in radians. The default π/4 makes the permitted angles whole multiples of
            // 45 degrees.
            pManager.AddNumberParameter("Factor", "Factor", "Angle will become an integer multiple of this value (in radians)", GH_ParamAccess.item, Math.PI / 4.0);
            pManager[2].Optional = true;
            pManager.AddNumberParameter("Strength", "Strength", "Strength", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.Register_GenericParam("Angle", "A", "Angle out");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //Instance check: clear the list if this is a new instance
            if (InstanceGuid != Instance)
            {
                AngleSnaps.Clear();
            }
            //Remember the instance guid
            Instance = InstanceGuid;
            //declaring and initializing variables
            var lineA = new Line();
            var lineB = new Line();
            var factor = 0.0;
            var strength = 0.0;

            //Data is loaded into variables using GetData methods
            if (DA.GetData(0, ref lineA) && DA.GetData(1, ref lineB) && DA.GetData(2, ref factor) && DA.GetData(3, ref strength))
            {
                // On iteration 0, a first cached goal still lacking a PIndex has not been taken up
                // by the solver, so the list is cleared and rebuilt.
                var index = DA.Iteration;

                //External list of angle snaps doesn't have enough elements, add new elements
                if (index == 0 && AngleSnaps.Count > 0 && AngleSnaps[index].PIndex == null) { AngleSnaps.Clear(); }
                while (AngleSnaps.Count < index + 1) 
                {
                    // This is a placeholder only. Without a PIndex it is replaced immediately
                    // below.
                    AngleSnaps.Add(new AngleMultiple(lineA, lineB, factor, strength));
                }

                //Set the Angle values for the kth iteration of a goal. First handle the case of a new Angle.
                //Otherwise, hold on to its PIndex variable, and create the new Angle constructor with it.
                if (AngleSnaps[index].PIndex == null)
                {
                    AngleSnaps[index] = new AngleMultiple(lineA, lineB, factor, strength);
                }
                else
                {
                    // Only PIndex survives. Lines, factor and strength come from this solve's
                    // inputs.
                    var heldIndex = AngleSnaps[index].PIndex;
                    AngleSnaps[index] = new AngleMultiple(lineA, lineB, factor, strength);
                    AngleSnaps[index].PIndex = heldIndex;
                }

                //If there are fewer goals passed in than before, delete the difference
                var iterations = Params.Input[0].VolatileDataCount;
                // Surplus goals are trimmed once, on the last iteration, using LineA's count. With
                // 6 cached goals and 4 lines, iteration 3 removes indices 4 and 5.
                if (index + 1 == iterations && iterations < AngleSnaps.Count)
                {
                    AngleSnaps.RemoveRange(iterations, AngleSnaps.Count - iterations);
                }

                //Sets the output to the AngleSnap list
                DA.SetData(0, AngleSnaps[index]);
            }
            //Clears the list otherwise
            else { AngleSnaps.Clear(); }
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.anglesnap;
    }
}
