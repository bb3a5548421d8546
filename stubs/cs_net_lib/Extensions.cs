// Replacement for cs_net_lib, the maker's helper library, which no registry serves: extensions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace cs_net_lib.Extensions
{
    public static class Extensions
    {
        public static List<T> GetList<T>(this IEnumerable items)
        {
            return items.Cast<T>().ToList();
        }

        public static List<Point> ToPointList(this IEnumerable items)
        {
            return items.GetList<Point>();
        }

        public static List<Part> ToPartList(this IEnumerable items)
        {
            return items.GetList<Part>();
        }

        /// <summary>A new object of the same runtime type with the public settable properties copied
        /// (lists as new lists), and no ID.</summary>
        public static T CloneObject<T>(this T source)
        {
            var clone = (T)Activator.CreateInstance(source.GetType());
            foreach (var property in source.GetType().GetProperties().Where(item => item.CanWrite && item.Name != "Identifier"))
            {
                var value = property.GetValue(source);
                property.SetValue(clone, value is IList ? Activator.CreateInstance(value.GetType(), value) : value);
            }

            return clone;
        }

        /// <summary>True when the points coincide within the epsilon of Compare.</summary>
        public static bool Compare3D(this Point point, Point other)
        {
            return !Compare.NZ(point.X - other.X) && !Compare.NZ(point.Y - other.Y) && !Compare.NZ(point.Z - other.Z);
        }

        public static double ToDegree(this double radians)
        {
            return radians * 180 / Math.PI;
        }
    }
}
