/*
 * A hidden variant of the anchor component that caches one Anchor goal per data iteration in
 * Anchors, so repeated solves update the same goal objects. SolveInstance first empties the cache
 * when the stored Instance guid differs from this component's InstanceGuid. It then either updates
 * the cached anchor for DA.Iteration or, when an explicit index is given, outputs a fresh uncached
 * Anchor tied to that index. Any call that lacks a point or strength empties the cache.
 */
using Grasshopper.Kernel;
using KangarooSolver.Goals;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kangaroo2Component.GoalComponents
{

    /// <summary>
    /// This goal forces a particle towards an anchor point
    /// </summary>
    public class AnchorComponent : GH_Component
    {
        /// <summary>
        /// Guid of the component that filled the Anchors cache. It is compared with InstanceGuid at
        /// the start of each solve.
        /// </summary>
        public System.Guid Instance;

        /// <summary>
        /// Anchors indexed by DA.Iteration and kept across solves. Only the branch without an
        /// explicit index reads or fills this list.
        /// </summary>
        public List<Anchor> Anchors = new List<Anchor>();
        ///<summary>
        ///Initializes a new instance of the Anchor class
        ///</summary>
        public AnchorComponent()
            : base("Anchor", "Anchor", "Anchor", "Kangaroo2", "Goals-Pt")
        { 
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.hidden; }
        }

        public override System.Guid ComponentGuid
        {
            get { return new System.Guid("b476d3d0-4daf-489c-b91a-49f5dd72a256"); }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "P", "Point to anchor", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddIntegerParameter("Index", "I", "Optional explicit index", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Strength", "Strength", "Strength", GH_ParamAccess.item, 1000.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.Register_GenericParam("A", "A", "Anchor out");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            // A mismatch means this instance did not fill the cache, so its entries are dropped
            // before any are reused.
            if (InstanceGuid != Instance)
            {
                Anchors.Clear();
            }
            Instance = InstanceGuid;
            var inputP = new Point3d();
            int inputI = 0;
            double strength = 0.0;

            if (DA.GetData(0, ref inputP) && DA.GetData(2, ref strength))
            {
                if (!DA.GetData(1, ref inputI))
                {
                    var index = DA.Iteration;
                    // An empty item clears the list, so entries are added until Anchors[index]
                    // is valid.
                    while (Anchors.Count < index + 1)
                    {
                        // Example: at iteration 2 with an empty list, three anchors are added at
                        // indices 0, 1 and 2, all built from this iteration's point. Entries 0 and
                        // 1 get their own values when those iterations next run.
                        Anchors.Add(new Anchor(inputP, strength));
                    }
                    var anchor = Anchors[index];
                    // The cached anchor is updated in place rather than replaced, so the object
                    // output for this iteration is the same reference across solves. PPos[0] and
                    // Pt are both set to the new point.
                    anchor.Strength = strength;
                    anchor.PPos[0] = inputP;
                    anchor.Pt = inputP;
                    
                    DA.SetData(0, anchor);
                }
                else
                {
                    // With an explicit index, the anchor is built from that index and is not
                    // stored, so this branch leaves the cache untouched.
                    DA.SetData(0, new Anchor(inputI, inputP, strength));
                }
            }
            else { Anchors.Clear(); }
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.anchor;
    }
}
