// Stand-in for the host node editor's data types (Grasshopper.Kernel.Types), written for this
// project: goo wraps one value that flows along a wire, and casts it to what a component asks for.
using System;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// The real IGH_Goo also declares IsValid, TypeName, TypeDescription, Duplicate and EmitProxy.
    /// This stub has only the casting and script members, so code written against it cannot rely on
    /// those others.
    /// </summary>
    public interface IGH_Goo
    {
        bool CastFrom(object source);
        bool CastTo<Q>(ref Q target);
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }
        public virtual T Value { get; set; }

        public virtual bool CastFrom(object source)
        {
            if (source is T v) { Value = v; return true; }
            return false;
        }

        public virtual bool CastTo<Q>(ref Q target)
        {
            if (Value is Q q) { target = q; return true; }
            return false;
        }

        public virtual object ScriptVariable() => Value;
        public override string ToString() => Value?.ToString() ?? "<null>";
    }

    /// <summary>
    /// The real IGH_GeometricGoo also carries a bounding box, Transform and Morph among other
    /// members. Here only DuplicateGeometry is declared, so geometric goo in this stub cannot be
    /// moved or boxed through the interface.
    /// </summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
        IGH_GeometricGoo DuplicateGeometry();
    }

    /// <summary>Goo of geometry: its copy holds a copy of the geometry.</summary>
    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }

        public IGH_GeometricGoo DuplicateGeometry()
        {
            var copy = (GH_GeometricGoo<T>)MemberwiseClone();
            if (Value is GeometryBase g) copy.Value = (T)(object)g.Duplicate();
            return copy;
        }

        /// <summary>The value as a piece of geometry, as the host reads it when GeometryBase is asked for.</summary>
        protected virtual GeometryBase Geometry => Value as GeometryBase;

        public override bool CastTo<Q>(ref Q target)
        {
            if (base.CastTo(ref target)) return true;
            if (Geometry is Q q) { target = q; return true; }
            return false;
        }
    }

    /// <summary>Any object that has no goo of its own, e.g. a solver goal.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        protected override GeometryBase Geometry => new Point(Value);
    }

    public class GH_Line : GH_GeometricGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        protected override GeometryBase Geometry => new PolylineCurve(new[] { Value.From, Value.To });
    }

    public class GH_Circle : GH_GeometricGoo<Circle>
    {
        public GH_Circle() { }
        public GH_Circle(Circle value) : base(value) { }
    }

    public class GH_Arc : GH_GeometricGoo<Arc>
    {
        public GH_Arc() { }
        public GH_Arc(Arc value) : base(value) { }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }

        public override bool CastFrom(object source)
        {
            if (source is Polyline pl) { Value = new PolylineCurve(pl); return true; }
            return base.CastFrom(source);
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }

        /// <summary>A SubD reads as its control mesh.</summary>
        public override bool CastFrom(object source)
        {
            if (source is SubD subd) { Value = Mesh.CreateFromSubD(subd, 0); return true; }
            return base.CastFrom(source);
        }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
    }

    public class GH_Surface : GH_GeometricGoo<Surface>
    {
        public GH_Surface() { }
        public GH_Surface(Surface value) : base(value) { }
    }

    public class GH_SubD : GH_GeometricGoo<SubD>
    {
        public GH_SubD() { }
        public GH_SubD(SubD value) : base(value) { }
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }

        public override bool CastFrom(object source)
        {
            if (source is int i) { Value = i; return true; }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) == typeof(int)) { target = (Q)(object)(int)Math.Round(Value); return true; }
            return base.CastTo(ref target);
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }

        public override bool CastFrom(object source)
        {
            if (source is double d) { Value = (int)Math.Round(d); return true; }
            return base.CastFrom(source);
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) == typeof(double)) { target = (Q)(object)(double)Value; return true; }
            return base.CastTo(ref target);
        }
    }
}
