// Stand-in for the host node editor's data trees (Grasshopper.Kernel.Data), written for this
// project: a path names a branch, a structure holds branches of goo in the order they were made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IEquatable<GH_Path>
    {
        public int[] Indices { get; }
        public GH_Path(params int[] indices) { Indices = indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }
        public bool Equals(GH_Path other) => other != null && Indices.SequenceEqual(other.Indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        readonly List<GH_Path> paths = new List<GH_Path>();
        readonly List<List<T>> branches = new List<List<T>>();

        public int PathCount => paths.Count;
        public int DataCount => branches.Sum(b => b.Count);
        public IList<GH_Path> Paths => paths;
        public List<T> get_Branch(int index) => branches[index];
        IList IGH_Structure.get_Branch(int index) => branches[index];

        /// <summary>The branch at this path, made (at the end) when there is none.</summary>
        public List<T> EnsurePath(GH_Path path)
        {
            int i = paths.IndexOf(path);
            if (i >= 0) return branches[i];
            // A new path goes at the end here, so branches keep the order they were made in; the
            // host's GH_Structure keeps its branches sorted by path.
            paths.Add(path);
            branches.Add(new List<T>());
            return branches[branches.Count - 1];
        }

        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Clear() { paths.Clear(); branches.Clear(); }

        public IEnumerable<T> AllData(bool skipNulls) => branches.SelectMany(b => b).Where(g => !skipNulls || g != null);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();
    }
}
