using Rhino.Geometry;

namespace KangarooSolver
{
    /// <summary>A point that the solver moves; goals share it through its index.</summary>
    public class Particle
    {
        public Point3d StartPosition;
        public Point3d Position;
        /// <summary>The last movement, which a momentum step carries on.</summary>
        public Vector3d Velocity;

        public Particle(Point3d position)
        {
            StartPosition = position;
            Position = position;
        }
    }
}
