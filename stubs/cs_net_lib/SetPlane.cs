// Replacement for cs_net_lib, the maker's helper library, which no registry serves: switching the
// model's work plane and back, with registered lists converted along.
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace cs_net_lib
{
    public class SetPlane
    {
        private readonly WorkPlaneHandler handler;
        private readonly List<List<Point>> pointLists = new List<List<Point>>();
        private readonly List<List<LineSegment>> segmentLists = new List<List<LineSegment>>();
        private TransformationPlane remembered;

        public SetPlane(Model model)
        {
            handler = model.GetWorkPlaneHandler();
        }

        /// <summary>The list's points are converted in place at every Begin and End, so they always
        /// stand in the plane that is current.</summary>
        public void AddList(List<Point> points)
        {
            pointLists.Add(points);
        }

        public void AddList(List<LineSegment> segments)
        {
            segmentLists.Add(segments);
        }

        /// <summary>Makes the given coordinate system, read in the current plane, the current plane.</summary>
        public void Begin(CoordinateSystem coordinateSystem)
        {
            remembered = handler.GetCurrentTransformationPlane();
            MoveTo(new TransformationPlane(TransformationPlane.Convert(coordinateSystem, remembered.ToGlobal)));
        }

        /// <summary>As Begin: the plane of AxisX and AxisY, with Z their normal.</summary>
        public void BeginZ(CoordinateSystem coordinateSystem)
        {
            Begin(coordinateSystem);
        }

        public void End()
        {
            MoveTo(remembered);
        }

        private void MoveTo(TransformationPlane plane)
        {
            var current = handler.GetCurrentTransformationPlane();
            foreach (var points in pointLists)
                for (var i = 0; i < points.Count; i++)
                    points[i] = plane.ToLocal(current.ToGlobal(points[i]));
            foreach (var segments in segmentLists)
                for (var i = 0; i < segments.Count; i++)
                    segments[i] = new LineSegment(plane.ToLocal(current.ToGlobal(segments[i].Point1)),
                        plane.ToLocal(current.ToGlobal(segments[i].Point2)));
            handler.SetCurrentTransformationPlane(plane);
        }
    }
}
