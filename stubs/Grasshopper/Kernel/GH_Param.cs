// Stand-in for the host node editor's parameters (Grasshopper.Kernel.IGH_Param), written for
// this project: an input or output of a component, with its wires and the data it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128 }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        bool Hidden { get; set; }
        GH_Component Owner { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void SetPersistentData(params object[] values);
        void AddSource(IGH_Param source);
        void RemoveAllSources();
        /// <summary>Fills VolatileData from the wires, or from the data set on the param.</summary>
        void CollectData();
        void ClearData();
        /// <summary>Adds one value, as this param's goo, to the branch at the path.</summary>
        void AddVolatileData(GH_Path path, object data);
        void SetVolatileTree(IGH_Structure tree);
    }

    /// <summary>A param holding goo of type T: its volatile data, and data set on it directly (with the default).</summary>
    public abstract class GH_Param<T> : IGH_Param where T : class, IGH_Goo
    {
        readonly List<IGH_Param> sources = new List<IGH_Param>();
        readonly List<IGH_Param> recipients = new List<IGH_Param>();

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public bool Hidden { get; set; }
        public GH_Component Owner { get; set; }
        public IList<IGH_Param> Sources => sources;
        public IList<IGH_Param> Recipients => recipients;
        public int SourceCount => sources.Count;

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        public GH_Structure<T> m_data = new GH_Structure<T>();
        public IGH_Structure VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        /// <summary>Replaces the data set on the param with these values, as internalised data.</summary>
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values) PersistentData.Append(Cast(v));
        }

        /// <summary>The value as this param's goo; null when it does not convert.</summary>
        protected virtual T Cast(object data)
        {
            if (data == null || data is T) return (T)data;
            var goo = Activator.CreateInstance<T>();
            object raw = data is IGH_Goo g ? g.ScriptVariable() : data;
            return goo.CastFrom(raw) ? goo : null;
        }

        public void AddSource(IGH_Param source)
        {
            sources.Add(source);
            source.Recipients.Add(this);
        }

        public void RemoveAllSources()
        {
            foreach (var s in sources) s.Recipients.Remove(this);
            sources.Clear();
        }

        public void CollectData()
        {
            m_data = new GH_Structure<T>();
            if (sources.Count == 0)
            {
                for (int i = 0; i < PersistentData.PathCount; i++)
                    m_data.AppendRange(PersistentData.get_Branch(i), PersistentData.Paths[i]);
                return;
            }
            foreach (var source in sources)
                for (int i = 0; i < source.VolatileData.PathCount; i++)
                    foreach (object item in source.VolatileData.get_Branch(i))
                        AddVolatileData(source.VolatileData.Paths[i], item);
        }

        public void ClearData() => m_data = new GH_Structure<T>();
        public void AddVolatileData(GH_Path path, object data) => m_data.Append(Cast(data), path);

        public void SetVolatileTree(IGH_Structure tree)
        {
            m_data = new GH_Structure<T>();
            for (int i = 0; i < tree.PathCount; i++)
                foreach (object item in tree.get_Branch(i))
                    AddVolatileData(tree.Paths[i], item);
        }
    }
}
