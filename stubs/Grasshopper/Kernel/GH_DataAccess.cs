// Stand-in for the host node editor's Grasshopper.Kernel.IGH_DataAccess, written for this
// project: what one iteration of a component reads from its inputs and writes to its outputs.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
    }

    /// <summary>
    /// Item inputs match by the longest list over their flattened data (a shorter one repeats its
    /// last item, and an empty item keeps its place but gives no data); list inputs give one list
    /// per branch. Outputs go to the branch that the leading
    /// input's current item or list came from.
    /// </summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component component;
        readonly IGH_Param leading;

        public GH_DataAccess(GH_Component component)
        {
            this.component = component;
            IterationCount = 1;
            foreach (var p in component.Params.Input)
            {
                int n = Count(p);
                if (n > IterationCount) { IterationCount = n; leading = p; }
            }
        }

        public int Iteration { get; set; }
        public int IterationCount { get; }

        static int Count(IGH_Param p) =>
            p.Access == GH_ParamAccess.item ? p.VolatileDataCount :
            p.Access == GH_ParamAccess.list ? p.VolatileData.PathCount : 1;

        static bool Convert<T>(object item, ref T destination)
        {
            if (item is T t) { destination = t; return true; }
            return item is IGH_Goo goo && goo.CastTo(ref destination);
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var items = component.Params.Input[index].VolatileData.AllData(false).ToList();
            if (items.Count == 0) return false;
            return Convert(items[System.Math.Min(Iteration, items.Count - 1)], ref destination);
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var data = component.Params.Input[index].VolatileData;
            if (data.DataCount == 0) return false;
            foreach (object item in data.get_Branch(System.Math.Min(Iteration, data.PathCount - 1)))
            {
                T value = default(T);
                if (Convert(item, ref value)) list.Add(value);
            }
            return true;
        }

        GH_Path OutputPath()
        {
            if (leading == null) return new GH_Path(0);
            var data = leading.VolatileData;
            if (leading.Access == GH_ParamAccess.list) return data.Paths[Iteration];
            int seen = 0;
            for (int b = 0; b < data.PathCount; b++)
            {
                seen += data.get_Branch(b).Count;
                if (Iteration < seen) return data.Paths[b];
            }
            return data.Paths[data.PathCount - 1];
        }

        public bool SetData(int paramIndex, object data)
        {
            component.Params.Output[paramIndex].AddVolatileData(OutputPath(), data);
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var path = OutputPath();
            foreach (object item in data) component.Params.Output[paramIndex].AddVolatileData(path, item);
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            component.Params.Output[paramIndex].SetVolatileTree(tree);
            return true;
        }
    }
}
