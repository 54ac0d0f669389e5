/*
 * Hosts a persistent Kangaroo PhysicalSystem that steps once per solution and reschedules itself
 * until converged; it is hidden from the toolbar. SolveInstance casts each wrapped goal, rebuilds
 * particle indices on Reset, and assigns indices to new goals. When On is true it calls PS.Step
 * with the threshold, then publishes iterations, positions and a flat list of goal outputs.
 * AfterSolveInstance uses the Running and VSum fields from that solve to decide whether to queue
 * another solution.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Rhino.NodeInCode;
using Rhino.Geometry;
using Rhino.FileIO;
using Rhino;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using KangarooSolver;
using KangarooSolver.Goals;

namespace Kangaroo2Component
{
    public class KangarooGH2 : GH_Component
    {
        /// <summary>
        /// Overwritten from the On input each solve and cleared by Reset; it gates both stepping
        /// and rescheduling.
        /// </summary>
        bool Running;
        /// <summary>
        /// Stores the Threshold input; it is passed to PS.Step and used as the convergence test.
        /// </summary>
        double KE;
        /// <summary>
        /// Only updated after a step, so a paused component keeps the previous value.
        /// </summary>
        double VSum;
        /// <summary>
        /// Shared by every solve of this component instance; reset clears its particles and
        /// restarts it rather than replacing the object.
        /// </summary>
        PhysicalSystem PS = new PhysicalSystem();

        public KangarooGH2()
          : base("Solver", "Solver", "The main component where Goals are combined and applied", "Kangaroo2", "Main")
        {
        }
        public override GH_Exposure Exposure
        {
            // Hidden exposure keeps the component off the ribbon while existing definitions can
            // still load it.
            get { return GH_Exposure.hidden; }
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("GoalObjects", "GoalObjects", "GoalObjects", GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager.AddBooleanParameter("Reset", "Reset", "Hard Reset (completely rebuild the particle list and indexing)", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Threshold", "Threshold", "Stop when average movement is less than this (default is 1e-15)", GH_ParamAccess.item, 0.000000000000001);
            // The default merge distance here is 0.01, so points closer than that become one
            // particle.
            pManager.AddNumberParameter("Tolerance", "Tolerance", "Points closer than this distance will be combined into a single particle", GH_ParamAccess.item, 0.01);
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
            List<IGoal> GoalObjects = new List<IGoal>();

            // Every flattened item is unwrapped from GH_ObjectWrapper and cast to IGoal; any other
            // item type makes the cast throw.
            foreach (IGH_Goo Ighgoo in Params.Input[0].VolatileData.AllData(true))
            {
                IGoal G = (IGoal)((GH_ObjectWrapper)Ighgoo).Value;
                GoalObjects.Add(G);
            }

            DA.GetData(1, ref Reset);
            DA.GetData(2, ref KE);
            DA.GetData(3, ref ptolerance);
            DA.GetData(4, ref Running);

            // Index clearing must happen before the assignment loop below, so goals are reindexed
            // against the emptied particle list.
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
            // Goals that still have an index are left alone, so only new goals are added between
            // resets.
            foreach (IGoal g in GoalObjects)
            {
                if (g.PIndex == null)
                    PS.AssignPIndex(g, ptolerance);
            }

            // Restart follows reassignment so the restarted system sees the rebuilt particles;
            // Running stays false, so no further pass is scheduled.
            if (Reset)
            {
                PS.Restart();
                Running = false;
                Message = "Reset";
            }
            else if (GoalObjects.Count > 0)
            {
                if (Running)
                {
                    // For example, with Threshold 1e-15 a resulting VSum of 2e-15 shows Running
                    // and keeps the loop alive, while 1e-16 shows Converged.
                    PS.Step(GoalObjects, true, KE);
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
            // One flat list of goal outputs, in the order the goals were gathered.
            DA.SetDataList(2, PS.GetOutput(GoalObjects));
        }
        protected override void AfterSolveInstance()
        {
            if (Running && VSum >= KE)
            {
                GH_Document doc = OnPingDocument();
                // Scheduling with a 1 ms delay lets the current solution finish before
                // ScheduleCallback expires this component for the next pass.
                if (doc != null)
                {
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
                return Kangaroo2Component.Properties.Resources.kangicon;
            }
        }
        public override Guid ComponentGuid
        {
            get { return new Guid("{8F9F19C0-207A-419D-90F6-2FCADAA845F9}"); }
        }
        /// <summary>
        /// Yields null for non-point inputs or non-point structures; otherwise returns every point
        /// from all branches in order.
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
        /// Returns the number of sources wired into the input.
        /// </summary>
        int GetInputCount(int ParamIndex)
        {
            return this.Params.Input[ParamIndex].SourceCount;
        }
    }
}
