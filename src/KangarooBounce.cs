/*
 * Runs a persistent Kangaroo PhysicalSystem with momentum inside a Grasshopper component, taking
 * one solver pass per solution and rescheduling itself until the motion falls below a threshold.
 * Each SolveInstance gathers goals from the first input and indexes any unindexed goal into the PS
 * particle system. When On is true it advances PS by MomentumStep using the Damping and Iterations
 * inputs. It then outputs the iteration count, particle positions and goal outputs.
 * AfterSolveInstance reads the Running and VSum fields left by that solve, and while VSum is still
 * at or above the threshold it schedules another solution, which forms the iteration loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using KangarooSolver;
using Rhino.Geometry;

namespace Kangaroo2Component
{
    public class KangarooBounce : GH_Component
    {
        /// <summary>
        /// Copied from the On input at every solve and forced false on reset; AfterSolveInstance
        /// reads it to decide whether to schedule another pass.
        /// </summary>
        bool Running;
        /// <summary>
        /// Holds the Threshold input rather than a computed quantity; it is compared against VSum
        /// both here and in AfterSolveInstance.
        /// </summary>
        double KE;
        /// <summary>
        /// Refreshed from PS.GetvSum() only when a step runs, so it keeps its last value across
        /// paused or reset solves.
        /// </summary>
        double VSum;
        /// <summary>
        /// Lives as long as the component, so particles and the iteration count survive between
        /// solutions; only the Reset path clears it.
        /// </summary>
        PhysicalSystem PS = new PhysicalSystem();

        public KangarooBounce()
          : base("BouncySolver", "BouncySolver", "Solver with momentum", "Kangaroo2", "Main")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("GoalObjects", "GoalObjects", "GoalObjects", GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager.AddBooleanParameter("Reset", "Reset", "Hard Reset (completely rebuild the particle list and indexing)", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Threshold", "Threshold", "Stop when average movement is less than this (default is 1e-15)", GH_ParamAccess.item, 0.000000000000001);
            pManager.AddNumberParameter("Tolerance", "Tolerance", "Points closer than this distance will be combined into a single particle", GH_ParamAccess.item, 0.0001);
            pManager.AddNumberParameter("Damping", "Damping", "Value between 0 and 1, for how much velocity is preserved between iterations", GH_ParamAccess.item, 0.99);
            pManager.AddIntegerParameter("Iterations", "Iterations", "This many internal iterations will be performed for each results output", GH_ParamAccess.item, 10);

            pManager.AddBooleanParameter("On", "On", "If true, Kangaroo will continue to iterate until reaching the given threshold value", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("I", "I", "Iterations", GH_ParamAccess.item);
            pManager.AddPointParameter("V", "V", "V", GH_ParamAccess.list);
            pManager.AddGenericParameter("O", "O", "GoalFunction Outputs", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool Reset = false;
            double ptolerance = 0;
            double damping = 0;
            int iters = 0;
            List<IGoal> GoalObjects = new List<IGoal>();

            // Reads the flattened volatile data of every branch directly; each item must be a
            // GH_ObjectWrapper holding an IGoal, or the casts throw.
            foreach (IGH_Goo Ighgoo in Params.Input[0].VolatileData.AllData(true))
            {
                IGoal G = (IGoal)((GH_ObjectWrapper)Ighgoo).Value;
                GoalObjects.Add(G);
            }

            DA.GetData(1, ref Reset);
            DA.GetData(2, ref KE);
            DA.GetData(3, ref ptolerance);
            DA.GetData(4, ref damping);
            DA.GetData(5, ref iters);
            DA.GetData(6, ref Running);

            // Nulling PIndex on goals that have PPos lets the next loop reassign them to the
            // freshly cleared particle list instead of keeping indices into removed particles.
            if (Reset)
            {
                foreach (IGoal g in GoalObjects)
                {
                    if (g.PPos != null)
                        g.PIndex = null;
                }
                PS.ClearParticles();
                Running = false;
            }
            // Runs on every solve, so newly connected goals get particle indices (points within
            // ptolerance share one particle) while already indexed goals are skipped.
            foreach (IGoal g in GoalObjects)
            {
                if (g.PIndex == null)
                    PS.AssignPIndex(g, ptolerance);
            }

            if (Reset)
            {
                PS.Restart();
                Running = false;
                Message = "Reset";
            }
            else if (GoalObjects.Count > 0)
            {
                // With Threshold 1e-15, a VSum of 3e-15 reports Running and triggers another pass,
                // while 4e-16 reports Converged and ends the loop.
                if (Running)
                {
                    PS.MomentumStep(GoalObjects, damping, iters);
                    VSum = PS.GetvSum();
                    if (VSum < KE) { Message = "Converged"; }
                    else { Message = "Running"; }
                }
                else
                {
                    Message = "Paused";
                }
            }
            else
            {
                Message = null;
            }
            DA.SetData(0, PS.GetIterations());
            DA.SetDataList(1, PS.GetPositionsGH());
            DA.SetDataList(2, PS.GetOutput(GoalObjects));
        }
        protected override void AfterSolveInstance()
        {
            if (Running && VSum >= KE)
            {
                GH_Document doc = OnPingDocument();
                if (doc != null)
                {
                    // The callback's ExpireSolution(false) only marks the component dirty; the
                    // solution scheduled 1 ms later recomputes it and calls SolveInstance again.
                    GH_Document.GH_ScheduleDelegate del = ScheduleCallback;
                    doc.ScheduleSolution(1, del);
                }
            }
        }
        private void ScheduleCallback(GH_Document doc)
        {
            ExpireSolution(false);
        }
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Kangaroo2Component.Properties.Resources.bounce;
            }
        }
        /// <summary>
        /// Identifies this component in saved definitions, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("0FEBDB68-70BD-4882-B5E4-F68D1CDDC4AE"); }
        }
        /// <summary>
        /// Returns null when the input is not a point parameter or holds no point structure;
        /// otherwise flattens all branches into one list.
        /// </summary>
        List<Point3d> QuickGetPoints(int ParamIndex)
        {
            var p = Params.Input[ParamIndex] as Grasshopper.Kernel.Parameters.Param_Point;
            if (p == null) return null;
            var s = p.VolatileData as GH_Structure<GH_Point>;
            if (s == null) return null;

            List<Point3d> outPts = new List<Rhino.Geometry.Point3d>(s.DataCount);
            foreach (IGH_Goo ghgoo in s.AllData(true))
            {
                GH_Point Ptemp = (GH_Point)ghgoo;
                outPts.Add(Ptemp.Value);
            }
            return outPts;
        }
        /// <summary>
        /// Counts the wires feeding the input, not the items it carries.
        /// </summary>
        int GetInputCount(int ParamIndex)
        {
            return this.Params.Input[ParamIndex].SourceCount;
        }
    }
}
