// Stand-in for the host node editor's Grasshopper.Kernel.GH_Convert, written for this project:
// wraps a value in the goo of its type, and reads values back out of goo.
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_Conversion { Primary, Secondary, Both }

    public static class GH_Convert
    {
        /// <summary>Reads a point from a point or its goo.</summary>
        public static bool ToPoint3d(object data, ref Point3d destination, GH_Conversion conversion_level)
        {
            var raw = data is IGH_Goo goo ? goo.ScriptVariable() : data;
            if (raw is Point3d p) { destination = p; return true; }
            if (raw is Point point) { destination = point.Location; return true; }
            return false;
        }

        /// <summary>Reads a curve from a curve, polyline or line, or its goo.</summary>
        public static bool ToCurve(object data, ref Curve destination, GH_Conversion conversion_level)
        {
            switch (data is IGH_Goo goo ? goo.ScriptVariable() : data)
            {
                case Curve c: destination = c; return true;
                case Polyline pl: destination = new PolylineCurve(pl); return true;
                case Line l: destination = new PolylineCurve(new[] { l.From, l.To }); return true;
                default: return false;
            }
        }

        /// <summary>The geometry that a value or its goo holds (a point's goo a Point, a line's a curve); null for anything else.</summary>
        public static GeometryBase ToGeometryBase(object data)
        {
            GeometryBase g = data as GeometryBase;
            return data is IGH_Goo goo && !goo.CastTo(ref g) ? null : g;
        }

        /// <summary>The typed goo for a known type, a GH_ObjectWrapper for anything else.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case Point3d p: return new GH_Point(p);
                case Line l: return new GH_Line(l);
                case Circle ci: return new GH_Circle(ci);
                case Arc a: return new GH_Arc(a);
                case Curve cu: return new GH_Curve(cu);
                case Polyline pl: return new GH_Curve(new PolylineCurve(pl));
                case Mesh m: return new GH_Mesh(m);
                case Brep b: return new GH_Brep(b);
                case Surface s: return new GH_Surface(s);
                case SubD sd: return new GH_SubD(sd);
                case Point pt: return new GH_Point(pt.Location);
                case Plane pl: return new GH_Plane(pl);
                case double d: return new GH_Number(d);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                default: return new GH_ObjectWrapper(data);
            }
        }
    }
}
