// Replacement for cs_net_lib, the maker's helper library, which no registry serves: intersections.
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace cs_net_lib
{
    public static class Intersect
    {
        /// <summary>
        /// True where the two segments meet, a collinear overlap included. output[0] is then a point
        /// where they meet; for an overlap, the middle of the overlap.
        /// </summary>
        public static bool IntersectLineSegmentToLineSegment3D(LineSegment first, LineSegment second, ref List<Point> output)
        {
            output = new List<Point>();
            var u = Geo.GetVectorLineSegment(first);
            var v = Geo.GetVectorLineSegment(second);
            var uu = u.Dot(u);
            if (Compare.NZ(u.Cross(v).GetLength()))
            {
                // Closest points of the two lines; they meet when both lie on the segments and coincide.
                var w = new Vector(first.Point1 - second.Point1);
                var uv = u.Dot(v);
                var vv = v.Dot(v);
                var denominator = uu * vv - uv * uv;
                var s = (uv * v.Dot(w) - vv * u.Dot(w)) / denominator;
                var t = (uu * v.Dot(w) - uv * u.Dot(w)) / denominator;
                var onFirst = first.Point1 + u * s;
                if (!IsWithin(s, uu) || !IsWithin(t, vv) ||
                    Compare.NZ(Geo.GetDistanceBeetveenTwoPoints3D(onFirst, second.Point1 + v * t))) return false;
                output.Add(onFirst);
                return true;
            }

            // Parallel: they meet only on one line, where their spans along the first overlap.
            var start = Geo.GetClosestPointBetweenPointAndLineSegment3D(second.Point1, first.Point1, first.Point2, true);
            if (Compare.NZ(Geo.GetDistanceBeetveenTwoPoints3D(start, second.Point1))) return false;
            var spans = new[] { second.Point1, second.Point2 }.Select(p => u.Dot(new Vector(p - first.Point1)) / uu).ToList();
            var from = Math.Max(0, spans.Min());
            var to = Math.Min(1, spans.Max());
            if (Compare.LT(to * Math.Sqrt(uu), from * Math.Sqrt(uu))) return false;
            output.Add(first.Point1 + u * ((from + to) / 2));
            return true;
        }

        /// <summary>The corner points of each face of the part's solid, in the current work plane.</summary>
        public static List<List<Point>> GetPartFacesPoints(Part part, Solid.SolidCreationTypeEnum type)
        {
            return part.GetSolid(type).Faces;
        }

        private static bool IsWithin(double parameter, double lengthSquared)
        {
            var length = Math.Sqrt(lengthSquared);
            return Compare.LE(0, parameter * length) && Compare.LE(parameter * length, length);
        }
    }
}
