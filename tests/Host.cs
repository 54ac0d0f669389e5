// The host's part for the tests: places components in a document, sets and wires their inputs
// as a user does, runs solutions, and reads outputs.
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

static class Host
{
    public static GH_Document Place(params GH_Component[] components)
    {
        var doc = new GH_Document();
        foreach (var c in components) doc.AddObject(c, false);
        return doc;
    }

    public static void Set(this GH_Component c, int input, params object[] values) => c.Params.Input[input].SetPersistentData(values);

    /// <summary>Sets a point input to one branch per array, at paths {0}, {1}, ...</summary>
    public static void SetTree(this GH_Component c, int input, params Point3d[][] branches)
    {
        var data = ((Param_Point)c.Params.Input[input]).PersistentData;
        data.Clear();
        for (int b = 0; b < branches.Length; b++)
            foreach (var p in branches[b]) data.Append(new GH_Point(p), new GH_Path(b));
    }

    public static void Wire(this GH_Component to, int input, GH_Component from, int output = 0) => to.Params.Input[input].AddSource(from.Params.Output[output]);

    /// <summary>Expires the watched component and runs solutions until none is scheduled; returns its Message after each.</summary>
    public static List<string> Run(this GH_Document doc, GH_Component watched)
    {
        var messages = new List<string>();
        void Record(object s, System.EventArgs e) => messages.Add(watched.Message);
        doc.SolutionEnd += Record;
        watched.ExpireSolution(true);
        doc.SolutionEnd -= Record;
        return messages;
    }

    /// <summary>A flat grid of n × n unit quads at Z = 0.</summary>
    public static Mesh Grid(int n)
    {
        var m = new Mesh();
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++) m.Vertices.Add(i, j, 0);
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++) m.Faces.AddFace(j * (n + 1) + i, j * (n + 1) + i + 1, (j + 1) * (n + 1) + i + 1, (j + 1) * (n + 1) + i);
        return m;
    }

    public static void Near(Point3d expected, Point3d actual, double tolerance = 1e-9) =>
        Xunit.Assert.True(expected.DistanceTo(actual) < tolerance, $"expected {expected}, got {actual}");

    public static List<T> Out<T>(this GH_Component c, int output) =>
        c.Params.Output[output].VolatileData.AllData(true).Select(g => (T)g.ScriptVariable()).ToList();
}
