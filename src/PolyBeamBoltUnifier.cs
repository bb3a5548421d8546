/*
 * Unifies bolt holes across polybeams of the same shape. Each instance records a beam's fitted
 * face points and its bolt groups in a local plane built from the beam's contour.
 * GroupSimilarBeams sorts instances into groups by profile, contour point count and, optionally,
 * face geometry. UnifyGroups then exchanges bolts between every pair in a group, and RunNameUpdate
 * inserts each beam's resulting bolt sets into the model. An exchange copies or adds missing hole
 * positions and drops overlapping sets; in mode 1 it also splits sets into single bolts and merges
 * those that share a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cs_net_lib.Extensions;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using cs_net_lib;

// ReSharper disable once CheckNamespace
internal class PolyBeamBoltUnifier
{
    #region Fields

    /// <summary>
    /// Point lists of the fitted solid, one list per face, taken in the beam's local plane;
    /// HasSameGeometry compares only how many lists there are.
    /// </summary>
    private List<List<Point>> partFacesPoints;
    /// <summary>
    /// The face points with repeats removed, filled through the AddToList overloads while the local
    /// plane is active.
    /// </summary>
    private List<Point> uniqueFacePoints;

    #endregion

    #region constructors

    public PolyBeamBoltUnifier(PolyBeam part, UnifySettings ownSetup)
    {
        Beam = part;
        Settings = ownSetup;

        var contour_points = Beam.Contour.ContourPoints.ToPointList();
        // The local system needs at least three contour points: its origin is the first point, X
        // runs toward the second and Y toward the third. Because of this, beams placed or rotated
        // differently in the model give comparable face points.
        var cSys = new CoordinateSystem
        {
            Origin = contour_points[0],
            AxisX = new Vector(contour_points[1] - contour_points[0]),
            AxisY = new Vector(contour_points[2] - contour_points[0])
        };

        var setPlane = new SetPlane(new Model());
        // The work plane stays set while the face points and bolt groups are read, so both are
        // expressed in the local system; End restores the previous plane.
        setPlane.BeginZ(cSys);

        partFacesPoints = Intersect.GetPartFacesPoints(Beam, Solid.SolidCreationTypeEnum.FITTED);
        uniqueFacePoints = new List<Point>();
        partFacesPoints.ForEach(AddToList);

        //process the holegroups
        BoltGroups = new List<BeamBolting.BoltSet>();
        var enumerator = Beam.GetBolts();
        while (enumerator.MoveNext())
        {
            // Only bolt groups with a non-zero ID are read; any other bolt objects from the
            // enumerator are skipped.
            if (!(enumerator.Current is BoltGroup)) continue;
            if (enumerator.Current.Identifier.ID == 0)
                continue;

            BoltGroups.Add(new BeamBolting.BoltSet(Beam, (BoltGroup)enumerator.Current, true));
        }

        setPlane.End();
    }

    #endregion

    #region properties

    public UnifySettings Settings { get; private set; }
    /// <summary>
    /// Set in the constructor, and replaced as a whole by SplitBoltSets when this instance is the
    /// target of a transfer.
    /// </summary>
    public List<BeamBolting.BoltSet> BoltGroups { get; private set; }
    public PolyBeam Beam { get; private set; }

    #endregion

    #region methods

    public static List<List<PolyBeamBoltUnifier>> GroupSimilarBeams(List<PolyBeamBoltUnifier> beams)
    {
        var groups = new List<List<PolyBeamBoltUnifier>>();

        var i = 0;
        // With zero or one beam no group is built, an empty list is returned and only the status
        // label is cleared.
        if (beams.Count > 1)
        {
            beams.First().Settings.SetTotalSteps(beams.Count);

            foreach (var beam in beams)
            {
                var added_to_group_cnt = 0;
                // A beam joins the first group whose first member it matches; it is compared with
                // that member only, so group membership can depend on list order.
                for (var group_cnt = 0; group_cnt < groups.Count && added_to_group_cnt == 0; group_cnt++)
                {
                    if (beam.IsSimilarTo(groups[group_cnt].First()))
                    {
                        groups[group_cnt].Add(beam);
                        added_to_group_cnt = 1;
                    }
                }

                if (added_to_group_cnt == 0)
                {
                    groups.Add(new List<PolyBeamBoltUnifier> { beam });
                }

                i = i + 1;
                beam.Settings.AdvanceProgress();
                // For example, the third of ten beams shows 3, the looked-up string, then 10.
                var details = i + StringTable.GetString(37142) + beams.Count;
                BeamBolting.SetLabelTextSafe(BeamBolting.StatusLabel, details);
            }
        }

        BeamBolting.SetLabelTextSafe(BeamBolting.StatusLabel, string.Empty);

        return groups;
    }

    public static void UnifyGroups(List<List<PolyBeamBoltUnifier>> groups, int total)
    {
        if (groups.Count != 0)
        {
            var j = 0;
            foreach (var group in groups)
            {
                if (group.Count > 1)
                {
                    // Every pair in a group is unified once. A group of 4 gives 6 pairs but only 3
                    // progress steps, because a step is counted per j1 row, not per pair.
                    for (var j1 = 0; j1 < group.Count - 1; j1++)
                    {
                        for (var j2 = j1 + 1; j2 < group.Count; j2++)
                        {
                            try
                            {
                                // An exception from one pair is caught and ignored, and the loop
                                // goes on with the next pair.
                                group[j1].UnifyWith(group[j2]);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        j++;
                        group[j1].Settings.AdvanceProgress();
                        // total is shown after the separator, so callers pass the overall
                        // step count.
                        var details = j + StringTable.GetString(37142) + total;
                        BeamBolting.SetLabelTextSafe(BeamBolting.StatusLabel, details);
                    }
                }
            }

            // After all groups, the label shows total of total whatever j reached.
            var finalSummary = total + StringTable.GetString(37142) + total;
            BeamBolting.SetLabelTextSafe(BeamBolting.StatusLabel, finalSummary);

            // groups is non-empty here, and each group from GroupSimilarBeams holds at least one
            // beam.
            groups.First().First().Settings.ReportCurrentProgress();
        }
    }

    /// <summary>
    /// Inserts each beam's bolt sets under propertyName, counting one progress step and one label
    /// update per beam.
    /// </summary>
    internal static void RunNameUpdate(List<PolyBeamBoltUnifier> beams, int total, string propertyName)
    {
        var cnt = 0;
        beams.ForEach(
            item =>
            {
                item.InsertBolts(propertyName);
                cnt = cnt + 1;
                item.Settings.AdvanceProgress();
                var details = cnt + StringTable.GetString(37142) + total;
                BeamBolting.SetLabelTextSafe(BeamBolting.StatusLabel, details);
            });
    }

    private bool IsSimilarTo(PolyBeamBoltUnifier other)
    {
        var result = false;
        if (Beam.Profile.ProfileString == other.Beam.Profile.ProfileString)
        {
            var sameGeometry = false;
            var contour_points_count = Beam.Contour.ContourPoints.Count;
            var contour_points_count_of_compared_part = other.Beam.Contour.ContourPoints.Count;
            if (contour_points_count == contour_points_count_of_compared_part)
            {
                // When CompareGeometry is off, a matching profile string and contour point count
                // are enough.
                if (Settings.CompareGeometry)
                {
                    if (HasSameGeometry(other))
                        sameGeometry = true;
                }
                else
                {
                    sameGeometry = true;
                }
            }

            if (sameGeometry)
            {
                result = true;
            }
        }

        return result;
    }

    private BeamBolting.BoltSet MergeBoltSets(PolyBeamBoltUnifier other, BeamBolting.BoltSet first, BeamBolting.BoltSet second)
    {
        var created = new List<BeamBolting.BoltSet>();

        var parts = BeamBolting.MergeBoltParts(first, second);

        // The merged set is placed midway between the first positions of the two sets, with the
        // bolted parts of both sets.
        var center = Geo.GetCenterPoint3D(first.FirstPosition, second.FirstPosition);
        var extrusionDirection = GetExtrusionDirection(first);
        // CreateCopyForPoly fills created through ref, and its first item is returned, so at least
        // one copy must be produced.
        first.CreateCopyForPoly(other, center, extrusionDirection, parts, ref created);

        return created.First();
    }

    /// <summary>
    /// Linear search that stops at the first point for which Compare3D reports equality.
    /// </summary>
    private bool ContainsPoint(Point point, List<Point> points)
    {
        var found = false;
        var index = 0;
        while (index < points.Count)
        {
            var equal = points[index].Compare3D(point);
            if (equal)
            {
                found = true;
                break;
            }

            index++;
        }

        return found;
    }

    private void CopyBoltSets(PolyBeamBoltUnifier other)
    {
        foreach (var holeGroup in BoltGroups)
        {
            var created = new List<BeamBolting.BoltSet>();
            BeamBolting.BoltSet newHoleGroup;
            // Sets with several positions are cloned and moved onto the target beam;
            // single-position sets are rebuilt at their one point along the derived extrusion
            // direction.
            if (holeGroup.Positions.Count > 1)
            {
                newHoleGroup = new BeamBolting.BoltSet(holeGroup, false);
                newHoleGroup.HostPart = other.Beam;
            }
            else
            {
                var extrusionDirection = GetExtrusionDirection(holeGroup);
                var point = holeGroup.Positions[0];

                holeGroup.CreateCopyForPoly(other, point, extrusionDirection, null, ref created);
                newHoleGroup = created[0];
            }

            #region set cloned HoleGroup

            // With fixed offsets the copy keeps only the first hole; otherwise it carries a bolt
            // with the third washer, the first nut and the first hole.
            if (Settings.UseFixedOffsets)
            {
                newHoleGroup.HasBolt = false;
                newHoleGroup.HasWasher1 = false;
                newHoleGroup.HasWasher2 = false;
                newHoleGroup.HasWasher3 = false;
                newHoleGroup.HasNut1 = false;
                newHoleGroup.HasNut2 = false;
                newHoleGroup.HasHole1 = true;
                newHoleGroup.HasHole2 = false;
                newHoleGroup.HasHole3 = false;
                newHoleGroup.HasHole4 = false;
                newHoleGroup.HasHole5 = false;
            }
            else
            {
                newHoleGroup.HasBolt = true;
                newHoleGroup.HasWasher1 = false;
                newHoleGroup.HasWasher2 = false;
                newHoleGroup.HasWasher3 = true;
                newHoleGroup.HasNut1 = true;
                newHoleGroup.HasNut2 = false;
                newHoleGroup.HasHole1 = true;
                newHoleGroup.HasHole2 = false;
                newHoleGroup.HasHole3 = false;
                newHoleGroup.HasHole4 = false;
                newHoleGroup.HasHole5 = false;
            }

            if (newHoleGroup.OtherPartsToBolt.Count > 0)
            {
                // A copy, so that removing parts does not change the list being walked.
                foreach (var part in newHoleGroup.GetOtherParts().ToPartList())
                {
                    newHoleGroup.RemoveOtherPart(part);
                }
            }

            // Both ends point at the target beam after the extra parts are removed, so the copy
            // bolts only that beam.
            newHoleGroup.PartToBoltTo = other.Beam;
            newHoleGroup.PartToBeBolted = other.Beam;
            #endregion
            other.BoltGroups.Add(newHoleGroup);
        }
    }

    private void TransferBoltsTo(PolyBeamBoltUnifier other)
    {
        if (BoltGroups.Count != 0)
        {
            if (other.BoltGroups.Count == 0)
            {
                CopyBoltSets(other);
            }
            else
            {
                //find existing holes 
                var otherHolepoints = new List<Point>();
                // All target positions are collected before any bolt is added, so holes are
                // checked against the target's state before this transfer.
                foreach (var otherHoleGroup in other.BoltGroups)
                {
                    foreach (var otherholePoint in otherHoleGroup.Positions)
                    {
                        otherHolepoints.Add(otherholePoint);
                    }
                }

                foreach (var holeGroup in BoltGroups)
                {
                    var extrusionDirection = GetExtrusionDirection(holeGroup);

                    foreach (var hole in holeGroup.Positions)
                    {
                        // A hole whose position already exists on the target is not added again.
                        if (ContainsPoint(hole, otherHolepoints))
                            continue;

                        holeGroup.CreateBoltForPolyBeam(hole, other, extrusionDirection);
                    }
                }
            }
        }

        // This runs even when this beam has no bolt groups, so the target's own overlapping sets
        // are still cleaned up.
        RemoveOverlappingBolts(other);

        // Only mode 1 with a tolerance that passes Compare.NZ splits and re-merges; mode 2 only
        // changes the overlap test.
        if (other.Settings.Mode == 1)
        {
            if (Compare.NZ(other.Settings.Tolerance))
            {
                SplitBoltSets(other);
                MergeNearbyBolts(other);
            }
        }
    }

    private List<Part> GetBoltedParts(BeamBolting.BoltSet holeGroup)
    {
        // When both ends are the same beam, as in copied sets, it appears twice, and the count is
        // used as-is when overlaps are resolved.
        var parts = new List<Part> { holeGroup.PartToBoltTo, holeGroup.PartToBeBolted };
        parts.AddRange(holeGroup.GetOtherParts().ToPartList());
        return parts;
    }

    private Point GetExtrusionDirection(BeamBolting.BoltSet holeGroup)
    {
        Point point1 = new Point(0.0, 0.0, 0.0);
        var direction = new Vector(holeGroup.SecondPosition - holeGroup.FirstPosition);
        // Normalize scales the vector to length 10; for positions (0,0,0) and (0,0,50) the result
        // is the point (0,0,10).
        direction.Normalize(10.0);
        return point1 + direction;
    }

    private void RemoveOverlappingBolts(PolyBeamBoltUnifier other)
    {
        var toRemove = new List<int>();
        var index1 = other.BoltGroups.Count - 1;
        // Each pair of sets is tested once, walking both indices down from the end of the list.
        while (index1 > 0)
        {
            var index2 = index1 - 1;
            while (index2 > -1)
            {
                var overlaps = other.BoltGroups[index1].OverlapsWith(other.BoltGroups[index2], other.Settings.Tolerance, other.Settings.Mode == 2);
                if (overlaps)
                {
                    var index1Parts = GetBoltedParts(other.BoltGroups[index1]);
                    var index2Parts = GetBoltedParts(other.BoltGroups[index2]);
                    // The set with more bolted parts is kept. On a tie, a set that is not yet
                    // existing is removed, the lower index first; if both exist, both stay.
                    if (index1Parts.Count > index2Parts.Count)
                        toRemove.Add(index2);
                    else if (index2Parts.Count > index1Parts.Count)
                        toRemove.Add(index1);
                    else if (other.BoltGroups[index2].IsExisting == false)
                        toRemove.Add(index2);
                    else if (other.BoltGroups[index1].IsExisting == false)
                        toRemove.Add(index1);
                }

                --index2;
            }

            --index1;
        }

        // Marked indices are nulled first and removed together afterwards, so removals do not
        // shift indices still waiting to be nulled.
        foreach (var index in toRemove.Distinct().ToList())
            other.BoltGroups[index] = null;
        other.BoltGroups.RemoveAll(item => item == null);
    }

    private void MergeNearbyBolts(PolyBeamBoltUnifier other)
    {
        var result = true;
        // Passes repeat until a whole pass merges nothing. The merged set is appended at the end,
        // so it is compared result later in the same pass.
        while (result)
        {
            result = false;
            var current = 0;
            while (current < other.BoltGroups.Count - 1)
            {
                var merged = false;
                for (var index = current + 1;
                    index < other.BoltGroups.Count && !merged;
                    ++index)
                {
                    if (!other.BoltGroups[current].SharesPointWith(other.BoltGroups[index], other.Settings.Tolerance))
                        continue;

                    result = true;
                    merged = true;
                    // The two source sets are deleted from the model and replaced in the list by
                    // the merged set.
                    other.BoltGroups.Add(MergeBoltSets(other, other.BoltGroups[current], other.BoltGroups[index]));
                    other.BoltGroups[index].DeleteBolt();
                    other.BoltGroups[current].DeleteBolt();
                    // The higher index is removed first so that current still points at its set.
                    // --current, followed by ++current, makes the next check start at the same
                    // position, which now holds the following set.
                    other.BoltGroups.RemoveAt(index);
                    other.BoltGroups.RemoveAt(current);
                    --current;
                }

                ++current;
            }
        }
    }

    private bool HasSameGeometry(PolyBeamBoltUnifier other)
    {
        var result = false;
        // Beams match only with equal face counts, equal unique point counts, and a combined list
        // that collapses back to one beam's count within MergeDistance. For example, 8 plus 8
        // points must reduce to 8, so every point needs a partner on the other beam.
        if (partFacesPoints.Count == other.partFacesPoints.Count)
        {
            if (uniqueFacePoints.Count == other.uniqueFacePoints.Count)
            {
                var count = uniqueFacePoints.Count;
                var second = new List<Point>(uniqueFacePoints);
                second.AddRange(other.uniqueFacePoints);
                if (BeamBolting.RemoveDuplicatePoints(second, Settings.MergeDistance) == count)
                {
                    result = true;
                }
            }
        }
        return result;
    }

    private void InsertBolts(string name)
    {
        BoltGroups.ForEach(boltSet => InsertBoltSet(boltSet, name));
    }

    private void InsertBoltSet(BeamBolting.BoltSet obj, string name)
    {
        var setPlane = new SetPlane(new Model());
        // Each set is inserted with the work plane set to that set's own bolt coordinate system,
        // and the previous plane is restored afterwards.
        setPlane.BeginZ(obj.GetBoltCoordinateSystem());
        obj.InsertBolt(name);
        setPlane.End();
    }

    private void UnifyWith(PolyBeamBoltUnifier other)
    {
        // Transfers run both ways, so each beam receives the holes it lacked from the other.
        TransferBoltsTo(other);
        other.TransferBoltsTo(this);
    }

    private void SplitBoltSets(PolyBeamBoltUnifier other)
    {
        var singleSets = new List<BeamBolting.BoltSet>(other.BoltGroups.Count);
        foreach (var holeGroup in other.BoltGroups)
        {
            var num = holeGroup.Positions.Count;
            if (num > 1)
            {
                // Each position of a multi-hole set becomes its own set, keeping the set's
                // direction and bolted parts; the original is then deleted from the model.
                var extrusionDirection = GetExtrusionDirection(holeGroup);
                var parts = GetBoltedParts(holeGroup);
                foreach (var point in holeGroup.Positions)
                    holeGroup.CreateCopyForPoly(other, point, extrusionDirection, parts, ref singleSets);
                holeGroup.DeleteBolt();
            }
            else
            {
                singleSets.Add(holeGroup);
            }
        }
        // Single-position sets are carried over unchanged, and the list replaces the target's bolt
        // groups as a whole.
        other.BoltGroups = singleSets;
    }

    private void AddToList(List<Point> list)
    {
        list.ForEach(AddToList);
    }

    private void AddToList(Point item)
    {
        // Contains uses the Point type's own equality, not MergeDistance.
        if (!uniqueFacePoints.Contains(item))
        {
            uniqueFacePoints.Add(item);
        }
    }

    #endregion
}
