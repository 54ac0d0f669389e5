// Stand-in for the CAD host's Rhino.Collections.Point3dList, written for this project.
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class Point3dList : List<Point3d>
    {
        /// <summary>The index of the point nearest the test point; -1 for an empty list.</summary>
        public static int ClosestIndexInList(IList<Point3d> list, Point3d testPoint)
        {
            int best = -1;
            for (int i = 0; i < list.Count; i++)
                if (best < 0 || list[i].DistanceToSquared(testPoint) < list[best].DistanceToSquared(testPoint)) best = i;
            return best;
        }
    }
}
