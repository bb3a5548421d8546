// Stand-in for Tekla Structures (the CAD host, which can't run here): parts. Parts keep global
// coordinates and are not converted; what their methods return is read in the current work plane.
// A part's frame is that of its first centre-line segment: origin at its start, X along it, Y the
// global Z made square to X (global X for a vertical segment). Its solid is a box per centre-line
// segment, the profile's first number along local Y and its second (else the first) along local Z.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class Profile
    {
        public string ProfileString { get; set; } = string.Empty;
    }

    public class ContourPoint : Point
    {
    }

    public class Contour
    {
        public List<ContourPoint> ContourPoints { get; set; } = new List<ContourPoint>();
    }

    public class Solid
    {
        public enum SolidCreationTypeEnum
        {
            FITTED
        }

        /// <summary>Each face as its four corner points.</summary>
        public List<List<Point>> Faces { get; } = new List<List<Point>>();
    }

    public abstract class Part : ModelObject
    {
        public Profile Profile { get; set; } = new Profile();

        /// <summary>The centre line in global coordinates.</summary>
        internal abstract List<Point> CenterLine { get; }

        public CoordinateSystem GetCoordinateSystem()
        {
            var centerLine = CenterLine;
            return TransformationPlane.Convert(Frame(centerLine[0], centerLine[1]), WorkPlaneHandler.Plane.ToLocal);
        }

        public ArrayList GetCenterLine(bool withCutsFittings)
        {
            return new ArrayList(CenterLine.Select(WorkPlaneHandler.Plane.ToLocal).ToList());
        }

        public Solid GetSolid(Solid.SolidCreationTypeEnum type)
        {
            var sizes = Regex.Matches(Profile.ProfileString, @"\d+(\.\d+)?").Cast<Match>()
                .Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture)).ToList();
            var height = sizes[0];
            var width = sizes.Count > 1 ? sizes[1] : height;
            var solid = new Solid();
            var centerLine = CenterLine;
            for (var segment = 1; segment < centerLine.Count; segment++)
            {
                var frame = Frame(centerLine[segment - 1], centerLine[segment]);
                var axisZ = frame.AxisX.Cross(frame.AxisY);
                // Corner c: bit 0 picks the segment's end, bit 1 the side along Y, bit 2 the side along Z.
                var corners = Enumerable.Range(0, 8).Select(c => WorkPlaneHandler.Plane.ToLocal(
                    centerLine[segment - 1 + (c & 1)] + frame.AxisY * ((c & 2) == 0 ? -height / 2 : height / 2)
                                                      + axisZ * ((c & 4) == 0 ? -width / 2 : width / 2))).ToList();
                // A face keeps one bit fixed; its corners run round the other two.
                for (var bit = 0; bit < 3; bit++)
                    for (var side = 0; side < 2; side++)
                        solid.Faces.Add(new[] { 0, 1, 3, 2 }.Select(uv =>
                            corners[((uv >> bit) << (bit + 1)) | (side << bit) | (uv & ((1 << bit) - 1))]).ToList());
            }

            return solid;
        }

        /// <summary>Copies of the bolt groups that bolt this part, read in the current work plane.</summary>
        public ModelObjectEnumerator GetBolts()
        {
            return new ModelObjectEnumerator(Model.Objects.OfType<BoltGroup>()
                .Where(bolt => bolt.PartToBoltTo == this || bolt.PartToBeBolted == this || bolt.OtherPartsToBolt.Contains(this))
                .Select(bolt => bolt.Copy(WorkPlaneHandler.Plane.ToLocal)));
        }

        private static CoordinateSystem Frame(Point start, Point end)
        {
            var axisX = new Vector(end - start).GetNormal();
            var up = Math.Abs(axisX.Z) > 1 - 1e-9 ? new Vector(1, 0, 0) : new Vector(0, 0, 1);
            return new CoordinateSystem(start, axisX, new Vector(up - axisX * up.Dot(axisX)).GetNormal());
        }
    }

    public class Beam : Part
    {
        public Point StartPoint { get; set; } = new Point();
        public Point EndPoint { get; set; } = new Point();

        internal override List<Point> CenterLine
        {
            get { return new List<Point> { StartPoint, EndPoint }; }
        }
    }

    public class PolyBeam : Part
    {
        public Contour Contour { get; set; } = new Contour();

        internal override List<Point> CenterLine
        {
            get { return Contour.ContourPoints.Cast<Point>().ToList(); }
        }
    }
}
