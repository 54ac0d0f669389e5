// Does the host's part for the plug-in: builds a document, places an Anchor component and the
// Solver, wires the anchors into the Solver's GoalObjects, runs solutions until nothing more is
// scheduled, and prints what the Solver outputs.
using System;
using System.Linq;
using Grasshopper.Kernel;
using Kangaroo2Component;
using Kangaroo2Component.GoalComponents;
using Rhino.Geometry;

static class Program
{
    static void Main()
    {
        var doc = new GH_Document();
        var anchors = new Anchor2Component();
        // Three anchors: the third point lies within the Solver's Tolerance of the first, so the
        // two share one particle, which ends half way between their targets.
        anchors.Params.Input[0].SetPersistentData(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(0, 0, 0.00005));
        anchors.Params.Input[1].SetPersistentData(new Point3d(0, 0, 2), new Point3d(3, 1, 0), new Point3d(2, 0, 2));
        var solver = new KangarooGH3();
        solver.Params.Input[0].AddSource(anchors.Params.Output[0]);
        doc.AddObject(anchors, false);
        doc.AddObject(solver, false);

        string last = null;
        doc.SolutionEnd += (s, e) =>
        {
            if (solver.Message != last) Console.WriteLine($"solution {doc.SolutionCount}: {solver.Message}");
            last = solver.Message;
        };
        doc.NewSolution(false);

        Console.WriteLine($"Message: {solver.Message}");
        Console.WriteLine($"I: {solver.Params.Output[0].VolatileData.AllData(true).Single()}");
        foreach (var v in solver.Params.Output[1].VolatileData.AllData(true)) Console.WriteLine($"V: {v}");
        for (int i = 0; i < solver.Params.Output[2].VolatileData.PathCount; i++)
            Console.WriteLine($"O {solver.Params.Output[2].VolatileData.Paths[i]}: {string.Join("  ", solver.Params.Output[2].VolatileData.get_Branch(i).Cast<object>())}");
    }
}
