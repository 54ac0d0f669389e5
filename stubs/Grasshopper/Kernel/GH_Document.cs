// Stand-in for the host node editor's Grasshopper.Kernel.GH_Document, written for this project:
// holds components, solves the expired ones upstream first, and runs the solutions that
// components schedule until none is left or one is aborted.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();
        readonly List<GH_ScheduleDelegate> scheduled = new List<GH_ScheduleDelegate>();
        bool running;
        bool abort;

        public IList<IGH_DocumentObject> Objects => objects;
        /// <summary>How many solutions this document has run.</summary>
        public int SolutionCount { get; private set; }
        /// <summary>Raised after each solution, as the host's SolutionEnd.</summary>
        public event EventHandler SolutionEnd;

        /// <summary>Stands for the keyboard: whether Escape is held down.</summary>
        public static bool EscapeKeyDown { get; set; }
        public static bool IsEscapeKeyDown() => EscapeKeyDown;

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (objects.Contains(obj)) return false;
            objects.Add(obj);
            if (obj is GH_Component c)
            {
                c.Document = this;
                _ = c.Icon_24x24; // the host draws the component with its icon
                c.ExpireSolution(false);
            }
            if (update) NewSolution(false);
            return true;
        }

        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback) => scheduled.Add(callback);

        /// <summary>Ends the current run: the objects not yet solved wait, and no scheduled solution follows.</summary>
        public void RequestAbortSolution()
        {
            abort = true;
            scheduled.Clear();
        }

        /// <summary>
        /// Solves every expired object, then, while any is scheduled or expired again, calls the
        /// scheduled callbacks and solves once more. Called during a run, it leaves the expired
        /// objects to the run's next pass.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects)
                foreach (var c in objects.OfType<GH_Component>()) c.ExpireSolution(false);
            if (running) return;
            running = true;
            abort = false;
            try
            {
                do
                {
                    var callbacks = scheduled.ToList();
                    scheduled.Clear();
                    foreach (var cb in callbacks) cb(this);
                    Solve();
                } while (!abort && (scheduled.Count > 0 || objects.OfType<GH_Component>().Any(c => c.Expired)));
            }
            finally { running = false; }
        }

        void Solve()
        {
            foreach (var c in WireOrder())
            {
                if (abort) break;
                if (c.Expired) c.ComputeData();
            }
            SolutionCount++;
            SolutionEnd?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The components, each after every component wired into it.</summary>
        List<GH_Component> WireOrder()
        {
            var order = new List<GH_Component>();
            var seen = new HashSet<GH_Component>();
            void Visit(GH_Component c)
            {
                if (c == null || !seen.Add(c)) return;
                foreach (var input in c.Params.Input)
                    foreach (var source in input.Sources) Visit(source.Owner);
                order.Add(c);
            }
            foreach (var c in objects.OfType<GH_Component>()) Visit(c);
            return order;
        }
    }
}
