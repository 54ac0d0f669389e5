using Rhino.Geometry;

namespace KangarooSolver
{
    /// <summary>
    /// A point that the solver moves; goals share it through its index. It also carries an
    /// orientation, which goals on rigid bodies turn.
    /// </summary>
    public class Particle
    {
        public Point3d StartPosition;
        public Point3d Position;
        /// <summary>The last movement, which a momentum step carries on.</summary>
        public Vector3d Velocity;
        public Plane StartOrientation;
        /// <summary>The body's frame; its origin is kept at Position.</summary>
        public Plane Orientation;

        public Particle(Point3d position, Plane orientation)
        {
            StartPosition = position;
            Position = position;
            orientation.Origin = position;
            StartOrientation = orientation;
            Orientation = orientation;
        }
    }
}
