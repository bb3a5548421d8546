// Replacement for cs_net_lib, the maker's helper library, which no registry serves: 3D geometry.
using System;
using Tekla.Structures.Geometry3d;

namespace cs_net_lib
{
    public static class Geo
    {
        public static Point GetCenterPoint3D(Point a, Point b)
        {
            return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
        }

        public static double GetDistanceBeetveenTwoPoints3D(Point a, Point b)
        {
            return new Vector(b - a).GetLength();
        }

        /// <summary>The point of line a-b closest to p, kept within the segment unless infinite.</summary>
        public static Point GetClosestPointBetweenPointAndLineSegment3D(Point p, Point a, Point b, bool infinite)
        {
            var line = new Vector(b - a);
            var lengthSquared = line.Dot(line);
            if (lengthSquared == 0) return new Point(a);
            var t = line.Dot(new Vector(p - a)) / lengthSquared;
            if (!infinite) t = Math.Max(0, Math.Min(1, t));
            return a + line * t;
        }

        public static Vector GetVectorLineSegment(LineSegment segment)
        {
            return new Vector(segment.Point2 - segment.Point1);
        }

        public static Point MovePoint(Point point, Vector direction, double distance)
        {
            return point + direction.GetNormal() * distance;
        }

        /// <summary>The angle at vertex between the directions to a and to b, in radians.</summary>
        public static double GetAngle3D(Point vertex, Point a, Point b)
        {
            var toA = new Vector(a - vertex);
            var toB = new Vector(b - vertex);
            var cosine = toA.Dot(toB) / (toA.GetLength() * toB.GetLength());
            return Math.Acos(Math.Max(-1, Math.Min(1, cosine)));
        }
    }
}
