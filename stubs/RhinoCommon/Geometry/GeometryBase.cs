// Stand-in for the CAD host's Rhino.Geometry.GeometryBase and the simplest geometry on it,
// written for this project: geometry that can be copied, boxed and moved point by point.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType { None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, SubD = 0x40000 }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract DocObjects.ObjectType ObjectType { get; }
        public abstract GeometryBase Duplicate();
        /// <summary>The points that define the geometry's shape.</summary>
        internal abstract IEnumerable<Point3d> ControlPoints { get; }
        /// <summary>Moves every point that defines the geometry through f.</summary>
        internal abstract void MovePoints(Func<Point3d, Point3d> f);
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(ControlPoints);
    }

    [Serializable]
    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Vector3d Diagonal => Max - Min;

        public BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }
    }

    /// <summary>A point as a piece of geometry.</summary>
    public class Point : GeometryBase
    {
        public Point3d Location { get; set; }
        public Point(Point3d location) { Location = location; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Point;
        public override GeometryBase Duplicate() => new Point(Location);
        internal override IEnumerable<Point3d> ControlPoints => new[] { Location };
        internal override void MovePoints(Func<Point3d, Point3d> f) => Location = f(Location);
    }

    /// <summary>A deformation of space, applied point by point.</summary>
    public abstract class SpaceMorph
    {
        public bool PreserveStructure { get; set; }
        public abstract Point3d MorphPoint(Point3d point);

        /// <summary>Moves the geometry in place through MorphPoint: points, curves by their points, meshes by their vertices.</summary>
        public bool Morph(GeometryBase geometry)
        {
            if (geometry == null) return false;
            geometry.MovePoints(MorphPoint);
            return true;
        }
    }
}
