/*
 * Drives one persistent Kangaroo PhysicalSystem with two goal inputs, soft goals and hard goals,
 * and steps it once per solution until converged. Both goal lists are unwrapped from their inputs
 * and indexed into the same PS with a shared tolerance, soft goals first. When On is true and Ctrl
 * is not held, PS.SoftHardStep runs with the HardIterations and SoftMultiplier inputs. Output O is
 * rebuilt as a tree following the soft-goal input's branches, and AfterSolveInstance keeps queuing
 * solutions while Running is true and VSum is at or above the threshold.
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
    public class KangarooSoftHard : GH_Component
    {
        /// <summary>
        /// Read from the On input at index 7 each solve; Reset or a held Ctrl key sets it false,
        /// which stops rescheduling.
        /// </summary>
        bool Running;
        /// <summary>
        /// Threshold input at index 5, compared against VSum for convergence.
        /// </summary>
        double KE;
        /// <summary>
        /// Only refreshed by a step, so it holds the last stepped value while paused or cancelled.
        /// </summary>
        double VSum;
        /// <summary>
        /// Shared by soft and hard goals alike, so a point used by both maps to one particle when
        /// within tolerance.
        /// </summary>
        PhysicalSystem PS = new PhysicalSystem();

        public KangarooSoftHard()
          : base("Soft & Hard Solver", "Soft&HardSolver", "Solver with separate inputs for soft goals, and hard constraint type goals", "Kangaroo2", "Main")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are read by index in SolveInstance, so the registration order here (0 soft, 1
            // hard, 2 HardIterations, 3 SoftMultiplier, 4 Reset, 5 Threshold, 6 Tolerance, 7 On)
            // must stay in step with those reads.
            pManager.AddGenericParameter("SoftGoals", "SoftGoals", "These goals will be met only if they do not conflict with the hard goals", GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager.AddGenericParameter("HardGoals", "HardGoals", "These goals will override the soft goals", GH_ParamAccess.list);
            pManager[1].Optional = true;
            pManager.AddIntegerParameter("HardIterations", "HardIterations", "The number of hard iterations performed after each soft step", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("SoftMultiplier", "SoftMultiplier", "Multiplier for the soft movement. This can be decreased to zero at the end if you want maximum accuracy", GH_ParamAccess.item, 1);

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
            int HardIterations = 0;
            double softMultiplier = 0;

            List<IGoal> SoftGoalObjects = new List<IGoal>();
            List<IGoal> HardGoalObjects = new List<IGoal>();

            // Both inputs are flattened across branches; any item that is not a GH_ObjectWrapper
            // holding an IGoal makes the cast throw.
            foreach (IGH_Goo Ighgoo in Params.Input[0].VolatileData.AllData(true))
            {
                IGoal G = (IGoal)((GH_ObjectWrapper)Ighgoo).Value;
                SoftGoalObjects.Add(G);
            }
            foreach (IGH_Goo Ighgoo in Params.Input[1].VolatileData.AllData(true))
            {
                IGoal G = (IGoal)((GH_ObjectWrapper)Ighgoo).Value;
                HardGoalObjects.Add(G);
            }
            DA.GetData(2, ref HardIterations);
            DA.GetData(3, ref softMultiplier);
            DA.GetData(4, ref Reset);
            DA.GetData(5, ref KE);
            DA.GetData(6, ref ptolerance);
            DA.GetData(7, ref Running);

            // Indices are dropped on goals in both lists before ClearParticles, so the assignment
            // loops below rebuild them against the empty system.
            if (Reset)
            {
                foreach (IGoal g in SoftGoalObjects)
                {
                    if (g.PPos != null)
                        g.PIndex = null;
                }
                foreach (IGoal g in HardGoalObjects)
                {
                    if (g.PPos != null)
                        g.PIndex = null;
                }
                PS.ClearParticles();
                Running = false;
            }

            // Soft goals are indexed before hard goals, so particle numbering follows that order;
            // goals that already have an index are skipped.
            foreach (IGoal g in SoftGoalObjects)
            {
                if (g.PIndex == null)
                    PS.AssignPIndex(g, ptolerance);
            }
            foreach (IGoal g in HardGoalObjects)
            {
                if (g.PIndex == null)
                    PS.AssignPIndex(g, ptolerance);
            }

            // After reassignment the system is restarted and Running stays false, so
            // AfterSolveInstance schedules nothing.
            if (Reset)
            {
                PS.Restart();
                Running = false;
                Message = "Reset";
            }
            else if (SoftGoalObjects.Count > 0 || HardGoalObjects.Count > 0)
            {
                OnPingDocument();
                // Requires exactly Control among the modifier keys; Ctrl combined with Shift does
                // not match. When it matches, no step is taken and Running turns false, which ends
                // rescheduling until the next solve reads On again.
                if (System.Windows.Forms.Control.ModifierKeys == Keys.Control)
                {
                    Running = false;
                    Message = "Cancelled";
                }
                else if (Running)
                {
                    // Each call is told to run HardIterations passes of the hard goals, and the
                    // soft movement is scaled by softMultiplier; a multiplier of 0 leaves the soft
                    // goals with no effect.
                    PS.SoftHardStep(SoftGoalObjects, HardGoalObjects, HardIterations, softMultiplier);
                    VSum = PS.GetvSum();
                    // With Threshold 1e-15, VSum 2e-15 shows Running and another pass is queued;
                    // 2e-16 shows Converged.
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
            // Only soft-goal outputs are collected, one entry per soft goal in flattened order;
            // hard goals contribute nothing to O.
            List<object> objl = PS.GetOutput(SoftGoalObjects);
            var inputTree = Params.Input[0].VolatileData as GH_Structure<IGH_Goo>;
            GH_Structure<IGH_Goo> newTree = new GH_Structure<IGH_Goo>();
            // Each branch of the soft input takes its goal count from the front of objl. For
            // example, branches {0} with 3 goals and {1} with 2 goals consume entries 0–2 and then
            // 3–4.
            for (int i = 0; i < inputTree.PathCount; ++i)
            {
                Grasshopper.Kernel.Data.GH_Path path = inputTree.Paths[i];
                int branchCount = inputTree.get_Branch(i).Count;
                var list = objl.GetRange(0, branchCount);
                objl.RemoveRange(0, branchCount);
                for (int j = 0; j < list.Count; j++)
                {
                    // Array outputs are expanded into one tree item per element under the same
                    // path, so a branch may end up holding more items than goals.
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
            DA.SetDataTree(2, newTree);
        }
        protected override void AfterSolveInstance()
        {
            // Repeats the solve's Running and VSum checks so the loop continues only while
            // stepping is enabled and not yet below the threshold.
            if (Running && VSum >= KE)
            {
                GH_Document doc = OnPingDocument();
                if (doc != null)
                {
                    // ScheduleCallback expires this component, and the solution scheduled 1 ms
                    // later runs SolveInstance again.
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
                return Kangaroo2Component.Properties.Resources.softhard;
            }
        }
        public override Guid ComponentGuid
        {
            // This fixed identifier is what saved definitions use to find the component.
            get { return new Guid("{35C49588-244D-43A4-81B2-FD3EF59C1B1D}"); }
        }
        /// <summary>
        /// Returns null for inputs that are not point parameters or that lack a point structure;
        /// otherwise returns all points flattened.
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
        /// Reports how many sources are wired into the input, not how many items it holds.
        /// </summary>
        int GetInputCount(int ParamIndex)
        {
            return this.Params.Input[ParamIndex].SourceCount;
        }
    }
}
