// Stand-in for the host node editor's Grasshopper.Kernel.GH_Convert, written for this project:
// wraps a value in the goo of its type, and reads values back out of goo.
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public static class GH_Convert
    {
        /// <summary>The typed goo for a known type, a GH_ObjectWrapper for anything else.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case Point3d p: return new GH_Point(p);
                case Line l: return new GH_Line(l);
                case Plane pl: return new GH_Plane(pl);
                case double d: return new GH_Number(d);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                default: return new GH_ObjectWrapper(data);
            }
        }
    }
}
