using Grasshopper.Kernel;
using KangarooSolver.Goals;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kangaroo2Component.GoalComponents
{
    /// <summary>
    /// This goal attempts to keep the angle between two line segments at a rest angle.
    /// </summary>
    public class AngleComponent : GH_Component
    {
        public System.Guid Instance;

        public List<Angle2> Angles = new List<Angle2>();
        ///<summary>
        ///Initializes a new instance of the Angle class
        ///</summary>
        public AngleComponent()
            : base("Angle", "Angle", "Angle", "Kangaroo2", "Goals-Angle")
        { 
        }

        public override GH_Exposure Exposure
        {
          get { return GH_Exposure.primary; }
        }

        public override System.Guid ComponentGuid
        {
            get { return new System.Guid("f5f95b51-7431-4e80-a32f-d33e5dee53a5"); }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("LineA", "LineA", "First line segment", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddLineParameter("LineB", "LineB", "Second line segment", GH_ParamAccess.item);
            pManager[1].Optional = true;
            // This input has no default, so GetData fails when nothing is supplied and the current
            // angle is used instead.
            pManager.AddNumberParameter("RestAngle", "RestAngle", "RestAngle in radians - if none provided current angle will be used", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddNumberParameter("Strength", "Strength", "Strength", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.Register_GenericParam("Angle", "A", "Angle out");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //Instance check for new or previous instances of the component
            if (InstanceGuid != Instance)
            {
                Angles.Clear();
            }
            Instance = InstanceGuid;

            //Variables are declared
            var inputA = new Line();
            var inputB = new Line();
            var restAngle = 0.0;
            var strength = 0.0;

            //Data is loaded into variables using GetData methods
            if (DA.GetData(0, ref inputA) && DA.GetData(1, ref inputB) && DA.GetData(3, ref strength))
            {
                var index = DA.Iteration;
                // VectorAngle returns 0 to π between the directions, so line direction matters.
                // With A along +X and B at 45 degrees in XY the result is π/4; reversing B gives
                // 3π/4.
                if (!DA.GetData(2, ref restAngle))
                {
                    restAngle = Vector3d.VectorAngle(inputA.Direction, inputB.Direction);
                }

                // On iteration 0, a first cached goal without a PIndex means the solver has not
                // taken up the list yet, so it is rebuilt from the current inputs.
                if (index == 0 && Angles.Count > 0 && Angles[index].PIndex == null) { Angles.Clear(); }
                //If the external Angle list doesn't have enough elements, add them
                while (Angles.Count < index + 1) 
                {
                    // This only reserves the slot. It has no PIndex, so the branch below replaces
                    // it.
                    Angles.Add(new Angle2(inputA, inputB, restAngle, strength));
                }

                //Set the Angle values for the kth iteration of a goal. First handle the case of a new Angle. 
                //Otherwise, hold on to its PIndex variable, and create the new Angle constructor with it.
                if(Angles[index].PIndex == null)
                {
                    Angles[index] = new Angle2(inputA, inputB, restAngle, strength);
                }
                else
                {
                    // The new goal takes the current lines, rest angle and strength but keeps the
                    // old PIndex, so the solver still maps it to the same particles.
                    var heldIndex = Angles[index].PIndex; 
                    Angles[index] = new Angle2(inputA, inputB, restAngle, strength);
                    Angles[index].PIndex = heldIndex;
                }

                //If there are fewer goals passed in than before, delete the difference
                var iterations = Params.Input[0].VolatileDataCount;
                // Trimming uses LineA's count and runs only on the last iteration. With 4 cached
                // goals and 2 lines, iteration 1 drops indices 2 and 3.
                if (index + 1 == iterations && iterations < Angles.Count)
                {
                    Angles.RemoveRange(iterations, Angles.Count - iterations);
                }

                //Set the output to the Angle class.
                DA.SetData(0, Angles[index]);
            }
            //Clear the list if a value isn't provided
            else { Angles.Clear(); }
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.bend2;
    }
}
