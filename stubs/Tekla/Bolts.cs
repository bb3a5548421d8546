// Stand-in for Tekla Structures (the CAD host, which can't run here): bolt groups. A bolt group's
// frame has its origin at FirstPosition and X towards SecondPosition; its Z (the shaft) comes from
// PartToBoltTo's frame by Position.Rotation (FRONT/BACK: +-local Z, TOP/BELOW: +-local Y), made
// square to X. Insert() takes the positions in the current work plane and stores a global copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class Position
    {
        public enum RotationEnum
        {
            FRONT,
            TOP,
            BACK,
            BELOW
        }

        public int Depth { get; set; }
        public int Plane { get; set; }
        public RotationEnum Rotation { get; set; }
        public double DepthOffset { get; set; }
        public double PlaneOffset { get; set; }
        public double RotationOffset { get; set; }

        internal Position Clone()
        {
            return (Position)MemberwiseClone();
        }
    }

    public abstract class BoltGroup : ModelObject
    {
        public double BoltSize { get; set; }
        public double Tolerance { get; set; }
        public string BoltStandard { get; set; } = string.Empty;
        public string BoltType { get; set; } = string.Empty;
        public double CutLength { get; set; }
        public double Length { get; set; }
        public double ExtraLength { get; set; }
        public bool ThreadInMaterial { get; set; }
        public Position Position { get; set; } = new Position();
        public bool ConnectAssemblies { get; set; }
        public int RotateSlots { get; set; }
        public double SlottedHoleX { get; set; }
        public double SlottedHoleY { get; set; }
        public bool Bolt { get; set; }
        public bool Washer1 { get; set; }
        public bool Washer2 { get; set; }
        public bool Washer3 { get; set; }
        public bool Nut1 { get; set; }
        public bool Nut2 { get; set; }
        public bool Hole1 { get; set; }
        public bool Hole2 { get; set; }
        public bool Hole3 { get; set; }
        public bool Hole4 { get; set; }
        public bool Hole5 { get; set; }
        public Point FirstPosition { get; set; } = new Point();
        public Point SecondPosition { get; set; } = new Point();
        public Part PartToBoltTo { get; set; }
        public Part PartToBeBolted { get; set; }
        public ArrayList OtherPartsToBolt { get; set; } = new ArrayList();
        public List<double> BoltDistX { get; set; } = new List<double>();
        public List<double> BoltDistY { get; set; } = new List<double>();

        /// <summary>The bolt points, in the same plane as FirstPosition.</summary>
        public ArrayList BoltPositions
        {
            get
            {
                var frame = GetCoordinateSystem();
                return new ArrayList(Offsets().Select(offset =>
                    FirstPosition + frame.AxisX * offset.X + frame.AxisY * offset.Y).ToList());
            }
        }

        /// <summary>Each bolt's offset from FirstPosition along the group's X and Y.</summary>
        internal abstract IEnumerable<Point> Offsets();

        public void AddBoltDistX(double distance)
        {
            BoltDistX.Add(distance);
        }

        public void AddBoltDistY(double distance)
        {
            BoltDistY.Add(distance);
        }

        public bool AddOtherPartToBolt(Part part)
        {
            OtherPartsToBolt.Add(part);
            return true;
        }

        public bool RemoveOtherPartToBolt(Part part)
        {
            OtherPartsToBolt.Remove(part);
            return true;
        }

        public ArrayList GetOtherPartsToBolt()
        {
            return new ArrayList(OtherPartsToBolt);
        }

        public CoordinateSystem GetCoordinateSystem()
        {
            var part = PartToBoltTo.GetCoordinateSystem();
            var axisX = new Vector(SecondPosition - FirstPosition).GetNormal();
            var rotation = Position.Rotation;
            var shaft = rotation == Position.RotationEnum.FRONT || rotation == Position.RotationEnum.BACK
                ? part.AxisX.Cross(part.AxisY)
                : part.AxisY;
            if (rotation == Position.RotationEnum.BACK || rotation == Position.RotationEnum.BELOW) shaft = shaft * -1;
            var axisZ = new Vector(shaft - axisX * shaft.Dot(axisX)).GetNormal();
            return new CoordinateSystem(FirstPosition, axisX, axisZ.Cross(axisX));
        }

        /// <summary>
        /// This stub always returns true and checks neither the parts nor the values. In Tekla
        /// Structures, Insert returns false when the object cannot be inserted.
        /// </summary>
        public bool Insert()
        {
            var stored = Copy(WorkPlaneHandler.Plane.ToGlobal);
            Identifier.ID = Model.Objects.Select(item => item.Identifier.ID).DefaultIfEmpty(0).Max() + 1;
            stored.Identifier.ID = Identifier.ID;
            Model.Objects.Add(stored);
            return true;
        }

        public bool Delete()
        {
            return Model.Objects.Remove(Model.Find(Identifier.ID));
        }

        /// <summary>Reads the stored group again, in the current work plane; false when it is gone.</summary>
        public bool Select()
        {
            var stored = Model.Find(Identifier.ID) as BoltGroup;
            if (stored == null) return false;
            var fresh = stored.Copy(WorkPlaneHandler.Plane.ToLocal);
            for (var type = GetType(); type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(this, field.GetValue(fresh));
            return true;
        }

        internal BoltGroup Copy(Func<Point, Point> convert)
        {
            var copy = (BoltGroup)MemberwiseClone();
            copy.Identifier = new Identifier { ID = Identifier.ID };
            copy.UserProperties = new Dictionary<string, string>(UserProperties);
            copy.Position = Position.Clone();
            copy.OtherPartsToBolt = new ArrayList(OtherPartsToBolt);
            copy.BoltDistX = new List<double>(BoltDistX);
            copy.BoltDistY = new List<double>(BoltDistY);
            copy.FirstPosition = convert(FirstPosition);
            copy.SecondPosition = convert(SecondPosition);
            return copy;
        }
    }

    /// <summary>A grid: X offsets 0 and the running sums of BoltDistX, likewise in Y (none: one row).</summary>
    public class BoltArray : BoltGroup
    {
        internal override IEnumerable<Point> Offsets()
        {
            return RunningSums(BoltDistX).SelectMany(x => RunningSums(BoltDistY).Select(y => new Point(x, y, 0)));
        }

        private static IEnumerable<double> RunningSums(List<double> distances)
        {
            var sum = 0.0;
            yield return sum;
            foreach (var distance in distances)
                yield return sum += distance;
        }
    }

    /// <summary>One bolt for each pair (BoltDistX[i], BoltDistY[i]).</summary>
    public class BoltXYList : BoltGroup
    {
        internal override IEnumerable<Point> Offsets()
        {
            return BoltDistX.Zip(BoltDistY, (x, y) => new Point(x, y, 0));
        }
    }
}
