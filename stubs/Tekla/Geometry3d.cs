// Stand-in for Tekla Structures (the CAD host, which can't run here): the geometry types that the
// program calls. Plain value arithmetic in millimetres; see README.
using System;

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public double X;
        public double Y;
        public double Z;

        public Point()
        {
        }

        public Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point(Point point) : this(point.X, point.Y, point.Z)
        {
        }

        public static Point operator +(Point a, Point b)
        {
            return new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Point operator -(Point a, Point b)
        {
            return new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Point;
            return other != null && X == other.X && Y == other.Y && Z == other.Z;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        }
    }

    public class Vector : Point
    {
        public Vector()
        {
        }

        public Vector(double x, double y, double z) : base(x, y, z)
        {
        }

        public Vector(Point point) : base(point)
        {
        }

        public double Dot(Vector other)
        {
            return X * other.X + Y * other.Y + Z * other.Z;
        }

        public Vector Cross(Vector other)
        {
            return new Vector(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        }

        public double GetLength()
        {
            return Math.Sqrt(Dot(this));
        }

        /// <summary>Scales the vector to the given length (a zero vector stays zero) and returns its new length.</summary>
        public double Normalize(double length)
        {
            var current = GetLength();
            if (current == 0) return 0;
            X *= length / current;
            Y *= length / current;
            Z *= length / current;
            return GetLength();
        }

        public Vector GetNormal()
        {
            var normal = new Vector(this);
            normal.Normalize(1);
            return normal;
        }

        public static Vector operator *(Vector vector, double factor)
        {
            return new Vector(vector.X * factor, vector.Y * factor, vector.Z * factor);
        }

        public static Vector operator *(double factor, Vector vector)
        {
            return vector * factor;
        }
    }

    public class CoordinateSystem
    {
        public CoordinateSystem()
            : this(new Point(0, 0, 0), new Vector(1, 0, 0), new Vector(0, 1, 0))
        {
        }

        public CoordinateSystem(Point origin, Vector axisX, Vector axisY)
        {
            Origin = origin;
            AxisX = axisX;
            AxisY = axisY;
        }

        public Point Origin { get; set; }
        public Vector AxisX { get; set; }
        public Vector AxisY { get; set; }
    }

    public class LineSegment
    {
        public LineSegment(Point point1, Point point2)
        {
            Point1 = point1;
            Point2 = point2;
        }

        public Point Point1 { get; set; }
        public Point Point2 { get; set; }
    }
}
