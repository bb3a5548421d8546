// Stand-in for Tekla Structures (the CAD host, which can't run here): one open model per process,
// its work plane, and the plain-text model file named by the setting (environment variable)
// TEKLA_MODEL. `new Model()` opens that file, again only when the name has changed;
// CommitChanges() writes the model back to it.
//
// Model file: one object a line, `Kind;name=value;name=value...`, in global millimetres. Kind is
// Beam, PolyBeam, BoltArray or BoltXYList. id=N is the object's Identifier.ID, selected=True marks
// what ModelObjectSelector.GetSelectedObjects() returns, user.NAME=value is a user property, and
// every other field is a public property by name, a nested one by its path (Profile.ProfileString,
// Position.Rotation). A point is x,y,z; a part is its id; a list is its items separated by spaces.
// Blank lines and lines starting with # are skipped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class Model
    {
        private static string openedFile;

        public Model()
        {
            var file = Environment.GetEnvironmentVariable("TEKLA_MODEL");
            if (file == openedFile) return;
            openedFile = file;
            Objects = file == null ? new List<ModelObject>() : ModelFile.Read(file);
        }

        internal static List<ModelObject> Objects { get; private set; } = new List<ModelObject>();

        public bool CommitChanges()
        {
            if (openedFile == null) return false;
            ModelFile.Write(openedFile, Objects);
            return true;
        }

        public WorkPlaneHandler GetWorkPlaneHandler()
        {
            return new WorkPlaneHandler();
        }

        internal static ModelObject Find(int id)
        {
            return id == 0 ? null : Objects.Find(item => item.Identifier.ID == id);
        }
    }

    /// <summary>The one model-wide work plane: what parts and bolts return is read in it.</summary>
    public class WorkPlaneHandler
    {
        internal static TransformationPlane Plane { get; private set; } = new TransformationPlane();

        public TransformationPlane GetCurrentTransformationPlane()
        {
            return Plane;
        }

        public bool SetCurrentTransformationPlane(TransformationPlane plane)
        {
            Plane = plane;
            return true;
        }
    }

    /// <summary>A plane built from a coordinate system given in global coordinates; its axes are made
    /// orthonormal, Z = X x Y.</summary>
    public class TransformationPlane
    {
        private readonly Point origin;
        private readonly Vector axisX;
        private readonly Vector axisY;
        private readonly Vector axisZ;

        public TransformationPlane() : this(new CoordinateSystem())
        {
        }

        public TransformationPlane(CoordinateSystem coordinateSystem)
        {
            origin = new Point(coordinateSystem.Origin);
            axisX = coordinateSystem.AxisX.GetNormal();
            axisZ = axisX.Cross(coordinateSystem.AxisY).GetNormal();
            axisY = axisZ.Cross(axisX);
        }

        internal static CoordinateSystem Convert(CoordinateSystem coordinateSystem, Func<Point, Point> convert)
        {
            var newOrigin = convert(coordinateSystem.Origin);
            return new CoordinateSystem(newOrigin,
                new Vector(convert(coordinateSystem.Origin + coordinateSystem.AxisX) - newOrigin),
                new Vector(convert(coordinateSystem.Origin + coordinateSystem.AxisY) - newOrigin));
        }

        internal Point ToLocal(Point point)
        {
            var offset = new Vector(point - origin);
            return new Point(offset.Dot(axisX), offset.Dot(axisY), offset.Dot(axisZ));
        }

        internal Point ToGlobal(Point point)
        {
            return origin + axisX * point.X + axisY * point.Y + axisZ * point.Z;
        }
    }

    public class Identifier
    {
        public int ID { get; set; }
    }

    public abstract class ModelObject
    {
        public Identifier Identifier { get; set; } = new Identifier();
        internal bool Selected { get; set; }
        internal Dictionary<string, string> UserProperties { get; set; } = new Dictionary<string, string>();

        /// <summary>Writes the property on this object and on the stored one with the same ID.</summary>
        public bool SetUserProperty(string name, string value)
        {
            UserProperties[name] = value;
            var stored = Model.Find(Identifier.ID);
            if (stored != null) stored.UserProperties[name] = value;
            return true;
        }
    }

    public class ModelObjectEnumerator
    {
        private readonly IEnumerator<ModelObject> objects;

        internal ModelObjectEnumerator(IEnumerable<ModelObject> objects)
        {
            this.objects = objects.ToList().GetEnumerator();
        }

        public ModelObject Current
        {
            get { return objects.Current; }
        }

        public bool MoveNext()
        {
            return objects.MoveNext();
        }
    }

    internal static class ModelFile
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        internal static List<ModelObject> Read(string file)
        {
            var lines = File.ReadAllLines(file).Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(';')).ToList();
            var objects = lines.Select(fields => (ModelObject)Activator.CreateInstance(
                Type.GetType(typeof(ModelObject).Namespace + "." + fields[0].Trim(), true))).ToList();
            // Ids are read first, so that a bolt can name a part of a later line.
            foreach (var idsOnly in new[] { true, false })
                for (var i = 0; i < lines.Count; i++)
                    foreach (var pair in lines[i].Skip(1).Select(field => field.Split(new[] { '=' }, 2)))
                        if ((pair[0].Trim() == "id") == idsOnly)
                            SetField(objects[i], pair[0].Trim(), pair[1], objects);
            return objects;
        }

        internal static void Write(string file, List<ModelObject> objects)
        {
            File.WriteAllLines(file, objects.Select(item => string.Join(";",
                new[] { item.GetType().Name, "id=" + item.Identifier.ID, "selected=" + item.Selected }
                    .Concat(Fields(item, string.Empty))
                    .Concat(item.UserProperties.Select(property => "user." + property.Key + "=" + property.Value)))));
        }

        private static void SetField(ModelObject item, string name, string text, List<ModelObject> objects)
        {
            if (name == "id") item.Identifier.ID = int.Parse(text, Invariant);
            else if (name == "selected") item.Selected = bool.Parse(text);
            else if (name.StartsWith("user.")) item.UserProperties[name.Substring(5)] = text;
            else
            {
                object target = item;
                var path = name.Split('.');
                foreach (var step in path.Take(path.Length - 1))
                    target = target.GetType().GetProperty(step).GetValue(target);
                var property = target.GetType().GetProperty(path.Last());
                property.SetValue(target, Parse(property.PropertyType, text, objects));
            }
        }

        private static IEnumerable<string> Fields(object target, string prefix)
        {
            foreach (var property in target.GetType().GetProperties().Where(item => item.CanWrite && item.Name != "Identifier"))
            {
                var value = property.GetValue(target);
                if (value == null) continue;
                var nested = property.PropertyType.IsClass && property.PropertyType.Namespace == typeof(Model).Namespace
                             && !typeof(ModelObject).IsAssignableFrom(property.PropertyType);
                if (nested)
                    foreach (var field in Fields(value, prefix + property.Name + "."))
                        yield return field;
                else
                    yield return prefix + property.Name + "=" + Format(value);
            }
        }

        private static string Format(object value)
        {
            var point = value as Point;
            if (point != null) return Format(point.X) + "," + Format(point.Y) + "," + Format(point.Z);
            if (value is ModelObject) return Format(((ModelObject)value).Identifier.ID);
            if (value is double) return ((double)value).ToString("R", Invariant);
            if (value is IList) return string.Join(" ", ((IList)value).Cast<object>().Select(Format));
            return Convert.ToString(value, Invariant);
        }

        private static object Parse(Type type, string text, List<ModelObject> objects)
        {
            if (typeof(Point).IsAssignableFrom(type))
            {
                var point = (Point)Activator.CreateInstance(type);
                var coordinates = text.Split(',').Select(item => double.Parse(item, Invariant)).ToList();
                point.X = coordinates[0];
                point.Y = coordinates[1];
                point.Z = coordinates[2];
                return point;
            }
            if (typeof(ModelObject).IsAssignableFrom(type))
                return objects.Find(item => item.Identifier.ID == int.Parse(text, Invariant));
            if (typeof(IList).IsAssignableFrom(type))
            {
                // The one untyped list in the file is BoltGroup.OtherPartsToBolt, a list of parts.
                var itemType = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(Part);
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    list.Add(Parse(itemType, item, objects));
                return list;
            }
            if (type.IsEnum) return Enum.Parse(type, text.Trim());
            return Convert.ChangeType(text, type, Invariant);
        }
    }
}

namespace Tekla.Structures.Model.UI
{
    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects()
        {
            return new ModelObjectEnumerator(Model.Objects.Where(item => item.Selected));
        }
    }
}
