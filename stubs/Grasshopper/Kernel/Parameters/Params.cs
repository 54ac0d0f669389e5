// Stand-in for the host node editor's typed parameters (Grasshopper.Kernel.Parameters), written
// for this project: each holds the goo of its type.
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public class Param_GenericObject : GH_Param<IGH_Goo>
    {
        protected override IGH_Goo Cast(object data) => GH_Convert.ToGoo(data);
    }

    /// <summary>Holds any geometry, each item as the goo of its type.</summary>
    public class Param_Geometry : GH_Param<IGH_GeometricGoo>
    {
        protected override IGH_GeometricGoo Cast(object data) => GH_Convert.ToGoo(data) as IGH_GeometricGoo;
    }

    public class Param_Circle : GH_Param<GH_Circle> { }
    public class Param_Curve : GH_Param<GH_Curve> { }
    public class Param_Mesh : GH_Param<GH_Mesh> { }
    public class Param_Boolean : GH_Param<GH_Boolean> { }
    public class Param_Number : GH_Param<GH_Number> { }
    public class Param_Point : GH_Param<GH_Point> { }
    public class Param_Line : GH_Param<GH_Line> { }
    public class Param_Plane : GH_Param<GH_Plane> { }

    public class Param_SubD : GH_Param<GH_SubD> { }

    public class Param_Integer : GH_Param<GH_Integer>
    {
        /// <summary>Names that the host's menu offers for values of this input.</summary>
        public System.Collections.Generic.Dictionary<string, int> NamedValues { get; } = new System.Collections.Generic.Dictionary<string, int>();
        public void AddNamedValue(string name, int value) => NamedValues[name] = value;
    }
}
