// Stand-in for the host node editor's Grasshopper.Kernel.GH_Component, written for this project:
// a node with registered inputs and outputs, solved by its document once per iteration.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel
{
    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        string Name { get; }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract partial class GH_Component : IGH_DocumentObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(this, Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(this, Params.Output));
        }

        public string Name { get; }
        public string NickName { get; set; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        /// <summary>The text the host shows under the component.</summary>
        public string Message { get; set; }
        public bool Expired { get; private set; } = true;
        internal GH_Document Document { get; set; }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        /// <summary>The icon as the host's toolbar and canvas show it.</summary>
        public Bitmap Icon_24x24 => Icon;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public GH_Document OnPingDocument() => Document;

        /// <summary>The document's absolute tolerance: a setting of the host, 0.001 unless set.</summary>
        public static double Tolerance { get; set; } = 0.001;
        public static double DocumentTolerance() => Tolerance;

        /// <summary>Marks this component and everything downstream of it for the next solution; with recompute, starts one.</summary>
        public void ExpireSolution(bool recompute)
        {
            Expire();
            if (recompute) Document?.NewSolution(false);
        }

        void Expire()
        {
            Expired = true;
            foreach (var output in Params.Output)
                foreach (var recipient in output.Recipients)
                    if (recipient.Owner != null && !recipient.Owner.Expired) recipient.Owner.Expire();
        }

        /// <summary>One solution of this component: collect the inputs, run each iteration, then AfterSolveInstance.</summary>
        internal void ComputeData()
        {
            Expired = false;
            foreach (var p in Params.Input) p.CollectData();
            foreach (var p in Params.Output) p.ClearData();
            // A required input with no data stops the solution here without any message; the host
            // also attaches a warning to the component saying that the input failed to collect
            // data.
            if (Params.Input.Any(p => !p.Optional && p.VolatileDataCount == 0)) return;

            var access = new GH_DataAccess(this);
            BeforeSolveInstance();
            for (int i = 0; i < access.IterationCount; i++)
            {
                access.Iteration = i;
                // An exception thrown by SolveInstance propagates out of this stub to the document
                // and the caller. The host instead catches it and shows it on the component as a
                // runtime error.
                SolveInstance(access);
            }
            AfterSolveInstance();
        }

        public abstract class GH_ParamManager
        {
            protected readonly GH_Component owner;
            protected readonly List<IGH_Param> list;
            internal GH_ParamManager(GH_Component owner, List<IGH_Param> list) { this.owner = owner; this.list = list; }

            public IGH_Param this[int index] => list[index];

            protected int Add<P>(string name, string nickname, string description, GH_ParamAccess access, params object[] defaults) where P : IGH_Param, new()
            {
                var p = new P { Name = name, NickName = nickname, Description = description, Access = access };
                p.Owner = owner;
                if (defaults.Length > 0) p.SetPersistentData(defaults);
                list.Add(p);
                return list.Count - 1;
            }
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner, List<IGH_Param> list) : base(owner, list) { }

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_GenericObject>(name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Boolean>(name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add<Param_Boolean>(name, nickname, description, access, @default);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Number>(name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add<Param_Number>(name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Integer>(name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add<Param_Integer>(name, nickname, description, access, @default);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Point>(name, nickname, description, access);
            public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access, Rhino.Geometry.Circle @default) => Add<Param_Circle>(name, nickname, description, access, @default);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Mesh>(name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Geometry>(name, nickname, description, access);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Line>(name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Plane>(name, nickname, description, access);
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner, List<IGH_Param> list) : base(owner, list) { }

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_GenericObject>(name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Integer>(name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Point>(name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Geometry>(name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Curve>(name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Mesh>(name, nickname, description, access);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Line>(name, nickname, description, access);
            public int AddSubDParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_SubD>(name, nickname, description, access);
            /// <summary>Hides the output's preview in the host's viewport.</summary>
            public void HideParameter(int index) => list[index].Hidden = true;
            public void Register_GenericParam(string name, string nickname, string description) => Add<Param_GenericObject>(name, nickname, description, GH_ParamAccess.item);
        }
    }
}
