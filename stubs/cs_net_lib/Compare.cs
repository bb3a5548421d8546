// Replacement for cs_net_lib, the maker's helper library, which no registry serves: number
// comparisons with one small epsilon.
using System;

namespace cs_net_lib
{
    public static class Compare
    {
        private const double Epsilon = 1e-6;

        public static bool LE(double a, double b)
        {
            return a <= b + Epsilon;
        }

        public static bool LT(double a, double b)
        {
            return a < b - Epsilon;
        }

        public static bool GT(double a, double b)
        {
            return a > b + Epsilon;
        }

        public static bool NZ(double a)
        {
            return Math.Abs(a) > Epsilon;
        }
    }
}
