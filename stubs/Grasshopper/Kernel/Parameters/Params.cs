// Stand-in for the host node editor's typed parameters (Grasshopper.Kernel.Parameters), written
// for this project: each holds the goo of its type.
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public class Param_GenericObject : GH_Param<IGH_Goo>
    {
        protected override IGH_Goo Cast(object data) => GH_Convert.ToGoo(data);
    }

    public class Param_Boolean : GH_Param<GH_Boolean> { }
    public class Param_Number : GH_Param<GH_Number> { }
    public class Param_Point : GH_Param<GH_Point> { }
    public class Param_Line : GH_Param<GH_Line> { }
    public class Param_Plane : GH_Param<GH_Plane> { }

    public class Param_Integer : GH_Param<GH_Integer> { }
}
