/*
 * Drives a persistent Kangaroo PhysicalSystem, one step per solution, and returns goal outputs as
 * a tree that mirrors the branch layout of the goal input. SolveInstance unwraps goals, reindexes
 * on Reset, assigns indices to new goals, and steps PS when On is true. It then splits the flat
 * GetOutput list back into the input's paths. AfterSolveInstance lets the Escape key cancel the
 * loop and otherwise queues another solution while VSum has not dropped below the threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using System.Windows.Forms;

namespace Kangaroo2Component
{
    public class KangarooGH3 : GH_Component
    {
        bool Running;
        /// <summary>
        /// Threshold input, compared with VSum after each step and before rescheduling.
        /// </summary>
        double KE;
        /// <summary>
        /// Set from PS.GetvSum() only when a step runs.
        /// </summary>
        double VSum;
        /// <summary>
        /// Persists between solutions; Reset clears and restarts it in place.
        /// </summary>
        PhysicalSystem PS = new PhysicalSystem();

        public KangarooGH3()
          : base("Solver", "Solver", "The main component where Goals are combined and applied", "Kangaroo2", "Main")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("GoalObjects", "GoalObjects", "GoalObjects", GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager.AddBooleanParameter("Reset", "Reset", "Hard Reset (completely rebuild the particle list and indexing)", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Threshold", "Threshold", "Stop when average movement is less than this (default is 1e-15)", GH_ParamAccess.item, 0.000000000000001);
            pManager.AddNumberParameter("Tolerance", "Tolerance", "Points closer than this distance will be combined into a single particle", GH_ParamAccess.item, 0.0001);
            pManager.AddBooleanParameter("On", "On", "If true, Kangaroo will continue to iterate until reaching the given threshold value", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("I", "I", "Iterations", GH_ParamAccess.item);
            pManager.AddPointParameter("V", "V", "V", GH_ParamAccess.list);
            pManager.AddGenericParameter("O", "O", "GoalFunction Output tree", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool Reset = false;
            double ptolerance = 0;
            List<IGoal> GoalObjects = new List<IGoal>();

            // Each flattened item must wrap an IGoal; this order must match the tree walk below,
            // which consumes outputs branch by branch.
            foreach (IGH_Goo Ighgoo in Params.Input[0].VolatileData.AllData(true))
            {
                IGoal G = (IGoal)((GH_ObjectWrapper)Ighgoo).Value;
                GoalObjects.Add(G);
            }

            DA.GetData(1, ref Reset);
            DA.GetData(2, ref KE);
            DA.GetData(3, ref ptolerance);
            DA.GetData(4, ref Running);
            
            // Goals with PPos lose their PIndex so the following loop reindexes them after
            // ClearParticles empties the system.
            if (Reset)
            {
                foreach (IGoal g in GoalObjects)
                {
                    if(g.PPos != null)
                        g.PIndex = null;
                }
                PS.ClearParticles();
                Running = false;
            }
            // Reached on every solve; only goals without an index are assigned, merging points
            // within ptolerance.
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
                if (Running)
                {
                    // With Threshold 1e-15, VSum 5e-15 shows Running and schedules another pass;
                    // 5e-16 shows Converged.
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
            
            // The list is expected to hold one entry per goal in the same flattened order;
            // GetRange throws if it runs short.
            List<object> objl = PS.GetOutput(GoalObjects);
            var inputTree = Params.Input[0].VolatileData as GH_Structure<IGH_Goo>;
            GH_Structure<IGH_Goo> newTree = new GH_Structure<IGH_Goo>();
            // Walks the goal input's paths in order, taking that branch's item count from the
            // front of objl each time. For example, branches {0} with 2 goals and {1} with 1 goal
            // take entries 0–1 and then entry 2.
            for (int i = 0; i < inputTree.PathCount; ++i)
            {
                Grasshopper.Kernel.Data.GH_Path path = inputTree.Paths[i];
                int branchCount = inputTree.get_Branch(i).Count;
                var list = objl.GetRange(0, branchCount);
                objl.RemoveRange(0, branchCount);
                for(int j = 0; j < list.Count; j++)
                {                   
                    // An array output is spread into separate items under the same path. A goal
                    // returning three lines therefore adds three items, so a branch can hold more
                    // items than it had goals.
                    if (list[j] is Array)
                    {
                        foreach (var k in (list[j] as Array).Cast<object>())
                        {
                            newTree.Append(GH_Convert.ToGoo(k), path);
                        }
                    }
                    else
                    {
                        newTree.Append(GH_Convert.ToGoo(list[j]), path);
                    }
                }
            }
            // Output 2 is declared with tree access, so the whole structure is set at once.
            DA.SetDataTree(2, newTree);            
        }

        protected override void AfterSolveInstance()
        {
            GH_Document doc = OnPingDocument();
            if (doc == null)
                return;

            // A held Escape key stops the loop and aborts the document solution; the next solve
            // reads On again, so stepping resumes if On is still true.
            if (GH_Document.IsEscapeKeyDown())
            {

                Running = false;
                Message = "Cancelled";
                doc.RequestAbortSolution();
            }

            if (Running && VSum >= KE)
            {
                // Escape is checked again just before scheduling, so a press after the first check
                // still stops the loop.
                if (GH_Document.IsEscapeKeyDown())
                {

                    Running = false;
                    Message = "Cancelled";
                    doc.RequestAbortSolution();
                }
                if (Running && VSum >= KE)
                {
                    // ScheduleCallback expires this component, and the solution scheduled 1 ms
                    // later recomputes it.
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
            get { return new Guid("{313490F5-8E38-4DDE-9E9A-05E4D739B35D}"); }
        }
        /// <summary>
        /// Returns null unless the input is a point parameter holding a point structure; otherwise
        /// returns all points flattened.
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
        /// Number of sources wired into the input.
        /// </summary>
        int GetInputCount(int ParamIndex)
        {
            return this.Params.Input[ParamIndex].SourceCount;
        }
    }
}
