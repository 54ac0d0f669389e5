using Grasshopper.Kernel;
using KangarooSolver.Goals;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kangaroo2Component.GoalComponents
{
    /// <summary>
    /// This goals attempts to clamp the angle between 2 lines within a given range
    /// </summary>
    public class ClampAngleComponent : GH_Component
    {
        /// <summary>
        /// Instance guid from the last solve. A changed InstanceGuid drops the cached goals.
        /// </summary>
        public System.Guid Instance;

        /// <summary>
        /// Goals are cached per iteration so their PIndex survives recomputation.
        /// </summary>
        public List<ClampAngle> Angles = new List<ClampAngle>();
        ///<summary>
        ///Initializes a new instance of the ClampAngle Goal class
        ///</summary>
        public ClampAngleComponent()
            : base("ClampAngle", "ClampAngle", "Keep an angle between 2 lines within a given range", "Kangaroo2", "Goals-Angle")
        { 
        }

        public override GH_Exposure Exposure
        {
          get { return GH_Exposure.primary; }
        }

        public override System.Guid ComponentGuid
        {
            get { return new System.Guid("{D228945D-3133-412F-9283-D2AC418E82A2}"); }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("LineA", "LineA", "First line segment", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddLineParameter("LineB", "LineB", "Second line segment", GH_ParamAccess.item);
            pManager[1].Optional = true;
            // Upper is input 2 and Lower is input 3, matching the constructor's upper-then-lower
            // order. The defaults give a range of 45 to 90 degrees, and the limits are passed on
            // as given, unchecked against each other.
            pManager.AddNumberParameter("UpperLimit", "Upper", "Maximum allowed angle in radians", GH_ParamAccess.item, Math.PI / 2.0);
            pManager.AddNumberParameter("LowerLimit", "Lower", "Minimum allowed angle in radians", GH_ParamAccess.item, Math.PI / 4.0);
            pManager.AddNumberParameter("Strength", "Strength", "Strength", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.Register_GenericParam("ClampAngle", "C", "ClampAngle out");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //New Instance detection
            if (InstanceGuid != Instance)
            {
                Angles.Clear();
            }
            Instance = InstanceGuid;

            //Variables declared and initiated
            var lineA = new Line();
            var lineB = new Line();
            var upperLim = 0.0;
            var lowerLim = 0.0;
            var strength = 0.0;

            //Data into variables using GetData method
            if (DA.GetData(0, ref lineA) && DA.GetData(1, ref lineB) && DA.GetData(2, ref upperLim) && DA.GetData(3, ref lowerLim) && DA.GetData(4, ref strength))
            {
                var index = DA.Iteration;
                // On iteration 0, a first cached goal still without a PIndex means the solver has
                // not used the list, so it is rebuilt.
                if (index == 0 && Angles.Count > 0 && Angles[index].PIndex == null) { Angles.Clear(); }
                //external list of ClampAngles doesn't have enough elements, add some
                while (Angles.Count < index + 1) 
                {
                    // This only reserves the slot. It has no PIndex, so the next branch replaces
                    // it.
                    Angles.Add(new ClampAngle(lineA, lineB, upperLim, lowerLim, strength));
                }

                //Set the ClampAngles values for the kth iteration of a goal. First handle the case of a new Angle.
                //Otherwise, hold on to its PIndex variable, and create the new ClampAngle constructor with it.
                if (Angles[index].PIndex == null)
                {
                    Angles[index] = new ClampAngle(lineA, lineB, upperLim, lowerLim, strength);
                }
                else
                {
                    // Only PIndex carries over. Limits, lines and strength take this solve's
                    // values.
                    var heldIndex = Angles[index].PIndex;
                    Angles[index] = new ClampAngle(lineA, lineB, upperLim, lowerLim, strength);
                    Angles[index].PIndex = heldIndex;
                }

                //If there are fewer goals passed in than before, delete the difference
                var iterations = Params.Input[0].VolatileDataCount;
                // Goals are trimmed once, on the last iteration, against LineA's count. With 3
                // cached goals and 1 line, iteration 0 removes indices 1 and 2.
                if (index + 1 == iterations && iterations < Angles.Count)
                {
                    Angles.RemoveRange(iterations, Angles.Count - iterations);
                }

                //Set output to ClampAngle
                DA.SetData(0, Angles[index]);
            }
            //Clear the input list otherwise
            else { Angles.Clear(); }
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.angleclamp;
    }
}
