/*
 * Finds beams that match by profile, centre-line length and, if enabled, face geometry, then
 * copies each beam's holes or bolts onto the others in its group and tidies up the result. Each
 * BeamBolting instance is built from one beam. Its constructor reads the fitted solid's face
 * points and wraps every existing bolt group of the beam in a BoltSet, with a SetPlane set to the
 * beam's own frame while it does so. GroupConnectableBeams sorts instances into buckets.
 * ConnectGroupedBeams runs UniteHoles on every pair inside a bucket, and ProcessBeamsWithLabel
 * later inserts the resulting BoltSets into the model. The static CurrentModel, Localization and
 * StatusLabel are shared by all instances and must be set before construction and before any
 * progress reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

using cs_net_lib;
using cs_net_lib.Extensions;

/// <summary>
/// One instance per beam. Its bolts list is the working state between ConnectGroupedBeams and
/// InsertBolts: transfers append new sets to it, and overlap removal, splitting and merging replace
/// or shrink it.
/// </summary>
class BeamBolting
{
    /// <summary>
    /// Supplies MergeDistance, Tolerance, Mode, CompareGeometry, UseFixedOffsets and the progress
    /// counters. When holes are written into another beam, that beam's settings are the ones read.
    /// </summary>
    private UnifySettings settings;
    /// <summary>
    /// One point list per face of the fitted solid. HaveSameGeometry compares only the number of
    /// these lists.
    /// </summary>
    private List<List<Point>> facePoints;
    /// <summary>
    /// Starts with the beam's existing groups, which have IsExisting true. Transfers and merges
    /// append new sets that are not yet in the model.
    /// </summary>
    private List<BoltSet> bolts;
    private Beam bm;
    /// <summary>
    /// All face points flattened into one list without repeats. Compared point by point when
    /// geometry matching is on.
    /// </summary>
    private List<Point> uniqueFacePoints;
    //
    // помощь
    //
    private static Label statusLabel;
    private static CSLocalization localization;
    private static Model model;
    /// <summary>
    /// Target of every progress message. SetLabelTextSafe uses it directly, so it must be assigned
    /// before grouping, connecting or inserting.
    /// </summary>
    public static Label StatusLabel
    {
        get { return BeamBolting.statusLabel; }
        set { BeamBolting.statusLabel = value; }
    }
    /// <summary>
    /// Every label text and every validation line passes through GetText on this object.
    /// </summary>
    public static CSLocalization Localization
    {
        get { return BeamBolting.localization; }
        set { BeamBolting.localization = value; }
    }
    /// <summary>
    /// Handed to each SetPlane: in this constructor, in the BoltSet constructor and in InsertBolts.
    /// </summary>
    public static Model CurrentModel
    {
        get { return BeamBolting.model; }
        set { BeamBolting.model = value; }
    }
    //
    // конструкторы
    //
    public BeamBolting(Beam beam, UnifySettings settings)
    {
        // The face and bolt data gathered below is tied to this beam. The shared CurrentModel must
        // already be set, because the SetPlane below needs it.
        bm = beam;
        this.settings = settings;
        //
        // приведение координат
        //
        CoordinateSystem cs = bm.GetCoordinateSystem();
        // Moves the origin to the first centre-line point. GetBoltCoordinateSystem builds the same
        // frame for a Beam host, so data read here and bolts inserted later use one frame.
        cs.Origin = bm.GetCenterLine(true).ToPointList()[0];
        SetPlane sp = new SetPlane(CurrentModel);
        // Everything up to sp.End, both the face point reads and the bolt wrapping, happens with
        // cs set as the plane.
        sp.Begin(cs);
        //
        // получим координаты
        //
        facePoints = cs_net_lib.Intersect.GetPartFacesPoints(bm, Solid.SolidCreationTypeEnum.FITTED);
        uniqueFacePoints = new List<Point>();
        facePoints.ForEach(x => AddPolygonPoints(x));
        //
        // получим отверстия
        //
        bolts = new List<BoltSet>();
        // Only BoltGroup objects from the enumerator are wrapped. Any other kind of object is
        // skipped by the type test.
        ModelObjectEnumerator moe = bm.GetBolts();
        while (moe.MoveNext())
        if ((moe.Current as BoltGroup)!=null)
        {
            // A group whose identifier is 0 is passed over and never becomes a BoltSet.
            if (moe.Current.Identifier.ID == 0) continue;
            // Wrapped with IsExisting true. InsertBolt later skips such a group, and it is the
            // only kind SelectBolt selects.
            bolts.Add(new BoltSet(bm, moe.Current as BoltGroup, true));
        }
        // Closes the plane opened above. It must run after the BoltSet constructors, which open
        // and close their own planes inside this one.
        sp.End();
    }
    //
    // функции большого класса
    //
    public static int RemoveDuplicatePoints(List<Point> points, double tolerance)
    {
        // Walks the list from the end. For each point it finds the nearest other point and removes
        // that neighbour when their distance, rounded to two decimals, passes Compare.LE against
        // tolerance. The list is changed in place and its new count is returned. ndx keeps its
        // value from one iteration to the next.
        int ndx = 0;
        int j = points.Count - 1;
        while (j >= 0)
        {
            Point p = points[j];
            // Fills ndx with the index of the closest point other than j, skipping null entries.
            FindNearestPointIndex(p, points, j, ref ndx);
            bool ex = Compare3Dpoints(points[j], points[ndx], tolerance);
            if (ex)
            {
                // The removed point is the nearest neighbour, not points[j]. Only a removal below j
                // shifts points[j] down, and then the extra decrement skips it.
                points.RemoveAt(ndx);
                if (ndx < j) j--;
            }
            j--;
        }
        return points.Count;
    }
    /// <summary>
    /// Returns a pair of closest points, one for each segment. With isInfLine false both points are
    /// clamped into their segment's coordinate box. With true they stay on the infinite lines.
    /// </summary>
    public static Point[] IntersectSegments(LineSegment _l1, LineSegment _l2, bool isInfLine = false)
    {
        return Get2LinesMinDist(_l1.Point1, _l1.Point2, _l2.Point1, _l2.Point2, isInfLine, isInfLine);
    }
    /// <summary>
    /// Builds the union of the parts held by two sets, in a fixed order: a's PartToBoltTo and
    /// PartToBeBolted first, then a's other parts, then each part of b not already listed. The
    /// order matters because CreateCopyForBeam reads element 0 as PartToBoltTo and element 1 as
    /// PartToBeBolted.
    /// </summary>
    public static List<Part> MergeBoltParts(BoltSet a, BoltSet b)
    {
        List<Part> lp = new List<Part>();
        lp.Add(a.PartToBoltTo);
        lp.Add(a.PartToBeBolted);
        lp.AddRange(a.GetOtherParts().ToPartList());
        if(!lp.Contains(b.PartToBoltTo))lp.Add(b.PartToBoltTo);
        if(!lp.Contains(b.PartToBeBolted))lp.Add(b.PartToBeBolted);

        foreach(Part p in b.GetOtherParts())
        {
            if(!lp.Contains(p))lp.Add(p);
        }

        return lp;
    }
    public static List<List<BeamBolting>> GroupConnectableBeams(List<BeamBolting> beams)
    {
        // Every beam lands in exactly one group, and a group's first member is its reference beam.
        List<List<BeamBolting>> groups = new List<List<BeamBolting>>();

        int count = 0;
        // With zero or one beam nothing is grouped and an empty list comes back.
        // ConnectGroupedBeams then returns at once.
        if (beams.Count > 1)
        {
            // The progress total is set through the first beam's settings, while each beam
            // advances progress through its own settings.
            beams.First().settings.SetTotalSteps(beams.Count);
            foreach (BeamBolting k in beams)
            {
                bool added = false;
                // Each beam is compared only with the first member of each group, and the search
                // stops at the first match. The grouping therefore depends on input order, and a
                // beam similar to none starts a new group.
                for (int m = 0; m < groups.Count && !added; m++)
                {
                    if (k.IsSimilarTo(groups[m].First()))
                    {
                        groups[m].Add(k);
                        added = true;
                    }
                }

                if (!added)
                {
                    groups.Add(new List<BeamBolting> { k });
                }

                count++;
                k.settings.AdvanceProgress();
                string mess = count.ToString()+" from "+beams.Count.ToString();
                SetLabelTextSafe(StatusLabel,mess);
            }
        }
        // Clears the label after grouping, including when there was nothing to group.
        SetLabelTextSafe(StatusLabel,string.Empty);

        return groups;
    }
    public static void ConnectGroupedBeams(List<List<BeamBolting>> groups, int n)
    {
        // The final progress call uses groups.First(), so at least one group is needed past this
        // point.
        if (groups.Count == 0) return;

        int count = 0;
        string mess = string.Empty;

        foreach (List<BeamBolting> m in groups)
        if (m.Count > 1)
        {
            // Every unordered pair in a group is united once. For members 0, 1 and 2 the pairs are
            // (0,1), (0,2) and (1,2).
            for (int cm = 0; cm < m.Count - 1; cm++)
            {
                for (int im = cm + 1; im < m.Count; im++)
                {
                    // A failure on one pair is ignored, so the remaining pairs still run.
                    try
                    {
                        m[cm].UniteHoles(m[im]);
                    }
                    catch { }
                }
                // Progress moves once per outer index, not once per pair: a three-member group
                // adds 2 to count. n is only the total shown in the label.
                count++;
                m[cm].settings.AdvanceProgress();
                mess = count.ToString() + " from " + n.ToString();
                SetLabelTextSafe(StatusLabel, mess);
            }
        }

        // Forces the label to show n of n, whatever count reached.
        mess = n.ToString()+" from "+n.ToString();
        SetLabelTextSafe(StatusLabel, mess);

        // Reports progress through the first beam of the first group, even if that group had a
        // single member.
        groups.First().First().settings.ReportCurrentProgress();
    }
    public void SelectAllBolts()
    {
        // SelectBolt acts only on groups read from the model, so sets created during transfer are
        // not selected.
        foreach (BoltSet b in bolts)
            b.SelectBolt();
    }
    //
    // функции малого класса
    //
    internal static void ProcessBeamsWithLabel(List<BeamBolting> list_bh, int i, string _propertyForHoles)
    {
        // Inserts the bolts of each beam in list order. i is only the total shown in the label, as
        // "processed from i".
        int processed = 0;
        list_bh.ForEach(xx =>
            {
                xx.InsertBolts(_propertyForHoles);
                processed++;
                xx.settings.AdvanceProgress();
                string tic = processed.ToString() + " from " + i.ToString();
                SetLabelTextSafe(StatusLabel, tic);
            }
        );
    }
    /// <summary>
    /// Invoke runs the update on the thread that owns the label when called from another thread.
    /// Both paths translate the text through Localization and make the label visible.
    /// </summary>
    internal static void SetLabelTextSafe(Label _pr, string _text)
    {
        if (_pr.InvokeRequired)
        {
            _pr.Invoke(new MethodInvoker(delegate()
            {
                _pr.Text = BeamBolting.localization.GetText(_text);
                _pr.Visible = true;
            }));
            return;
        }
        _pr.Text = BeamBolting.localization.GetText(_text);
        _pr.Visible = true;
    }
    internal static string ValidateBeamGroups(List<List<BeamBolting>> groups)
    {
        // Returns an empty string unless there are exactly two groups.
        string conclusion = string.Empty;
        if (groups.Count != 2) return conclusion;
        BeamBolting bh_a = groups[0].First();
        BeamBolting bh_b = groups[1].First();
        string profile_conclusion = string.Empty;
        string parallel_conclusion = string.Empty;
        string exist_conclusion = string.Empty;
        // Only the first beam of each group is compared. The three conclusions are mutually
        // exclusive, so at most one of them is non-empty.
        if (bh_a.bm.Profile.ProfileString == bh_b.bm.Profile.ProfileString)
        {
            List<Point> cl1 = bh_a.bm.GetCenterLine(true).ToPointList();
            List<Point> cl2 = bh_b.bm.GetCenterLine(true).ToPointList();
            double dcl1 = Geo.GetDistanceBeetveenTwoPoints3D(cl1[0], cl1[1]);
            double dcl2 = Geo.GetDistanceBeetveenTwoPoints3D(cl2[0], cl2[1]);
            // The centre-line lengths are compared after rounding the difference to two decimals.
            // For example, lengths 6000.004 and 6000.001 give 0.00, which passes any non-negative
            // MergeDistance.
            if(!Compare.LE(Math.Round(Math.Abs(dcl1 - dcl2),2),bh_a.settings.MergeDistance))
            {
                parallel_conclusion = localization.GetText("intersect rough");
            }else
            {
                // Geometry is checked only when profile and length agree, regardless of the
                // CompareGeometry setting.
                if (!HaveSameGeometry(bh_a, bh_b))
                {
                    exist_conclusion = localization.GetText("maybe, no holes");
                }
            }
        }else
        {
            profile_conclusion = localization.GetText("different profilles");
        }
        // Empty conclusions still add their newline, so the message always has the same line
        // layout.
        conclusion = localization.GetText("Please, verify") + "\n" + profile_conclusion + "\n" + parallel_conclusion + "\n" + exist_conclusion + "\n" + localization.GetText("Check these rebars:"); 
        return conclusion;
    }
    //
    // функии мини класса
    //
    private static Point fixIfOutsideLineSegment(Point p, Point start, Point end)
    {
        // Clamps each coordinate into the axis-aligned box spanned by the two endpoints; it does
        // not project onto the line. Example: start (0,0,0), end (10,0,0) and p (12,3,0) give
        // (10,0,0).
        Point r = new Point();
        double minX, maxX, minY, maxY, minZ, maxZ;
        if (start.X <= end.X) { minX = start.X; maxX = end.X; } else { minX = end.X; maxX = start.X; }
        if (start.Y <= end.Y) { minY = start.Y; maxY = end.Y; } else { minY = end.Y; maxY = start.Y; }
        if (start.Z <= end.Z) { minZ = start.Z; maxZ = end.Z; } else { minZ = end.Z; maxZ = start.Z; }
        r.X = p.X < minX ? minX : (p.X > maxX ? maxX : p.X);
        r.Y = p.Y < minY ? minY : (p.Y > maxY ? maxY : p.Y);
        r.Z = p.Z < minZ ? minZ : (p.Z > maxZ ? maxZ : p.Z);
        return r;
    }
    /// <summary>
    /// Computes the closest points between two lines, each given by two points. A true flag keeps
    /// that line's point on the infinite line, and a false flag clamps it with
    /// fixIfOutsideLineSegment. Element 0 of the result lies on the first line and element 1 on the
    /// second.
    /// </summary>
    private static Point[] Get2LinesMinDist(Point line11, Point line12, Point line21, Point line22, bool lineSeg1 = false, bool lineSeg2 = false)
    {
        Point pLine1 = new Point(0, 0, 0);
        Point pLine2 = new Point(0, 0, 0);
        Vector l1 = new Vector(line12 - line11);
        Vector l2 = new Vector(line22 - line21);
        double l1sqr = l1.Dot(l1);
        double l12l2 = l1.Dot(l2);
        double l2sqr = l2.Dot(l2);
        // D is |l1|²·|l2|² − (l1·l2)². It is zero for parallel directions, so values of magnitude
        // 0.01 or less go to the fallback below.
        double D = l1sqr * l2sqr - l12l2 * l12l2;
        double nn = double.MaxValue;
        if (System.Math.Abs(D) > System.Math.Pow(10, -2))
        {
            Vector l12 = new Vector(line11 - line21);
            double l1l12 = l1.Dot(l12);
            double l2l12 = l2.Dot(l12);
            // sN and tN are the parameters of the closest points on each infinite line, using w =
            // line11 − line21. For example, l1 = (1,0,0) from the origin and l2 = (0,1,0) from
            // (0,0,5) give D = 1, sN = 0 and tN = 0, so the points are (0,0,0) and (0,0,5).
            double sN = (l12l2 * l2l12 - l1l12 * l2sqr) / D;
            double tN = (l1sqr * l2l12 - l1l12 * l12l2) / D;
            pLine1 = line11 + l1 * sN;
            pLine2 = line21 + l2 * tN;
            // nn is measured before any clamping, and this branch returns before nn is used.
            nn = Geo.GetDistanceBeetveenTwoPoints3D(pLine1, pLine2);
            if (!lineSeg1)
            {
                pLine1 = fixIfOutsideLineSegment(pLine1, line11, line12);
            }
            if (!lineSeg2)
            {
                pLine2 = fixIfOutsideLineSegment(pLine2, line21, line22);
            }
            return new Point[] { pLine1, pLine2 };
        }

        // Fallback for near-parallel lines. The midpoints join the endpoints as candidate anchor
        // points.
        Point l1p = Geo.GetCenterPoint3D(line11, line12);
        Point l2p = Geo.GetCenterPoint3D(line21, line22);

        Point[] points = new Point[] 
        { 
            Geo.GetClosestPointBetweenPointAndLineSegment3D(line21,line11, line12, lineSeg1), 
            Geo.GetClosestPointBetweenPointAndLineSegment3D(l2p, line11, line12, lineSeg1), 
            Geo.GetClosestPointBetweenPointAndLineSegment3D(line22, line11, line12, lineSeg1), 
            Geo.GetClosestPointBetweenPointAndLineSegment3D(line11, line21, line22, lineSeg2), 
            Geo.GetClosestPointBetweenPointAndLineSegment3D(l1p, line21, line22, lineSeg2), 
            Geo.GetClosestPointBetweenPointAndLineSegment3D(line12, line21, line22, lineSeg2),
        };

        // Each distance pairs one candidate with the point that produced it, in the same order as
        // points. nn is added as the last entry.
        double[] dists = new double[]
        {
            Geo.GetDistanceBeetveenTwoPoints3D(points[0], line21),
            Geo.GetDistanceBeetveenTwoPoints3D(points[1], l2p),
            Geo.GetDistanceBeetveenTwoPoints3D(points[2], line22),
            Geo.GetDistanceBeetveenTwoPoints3D(points[3], line11),
            Geo.GetDistanceBeetveenTwoPoints3D(points[4], l1p),
            Geo.GetDistanceBeetveenTwoPoints3D(points[5], line12),
            nn
        };

        // IndexOf returns the first minimum, so ties go to the lowest index. Line-2 anchors
        // therefore win over equal line-1 anchors.
        int ndx = System.Array.IndexOf(dists, dists.Min());
        if (ndx < 3)
        {
            pLine1 = points[ndx];
            switch (ndx)
            {
                case 0: { pLine2 = line21; break; }
                case 1: { pLine2 = l2p; break; }
                case 2: { pLine2 = line22; break; }

                default: { pLine2 = new Point(0, 0, 0); break; }
            }
        }
        else if (ndx < 6)
        {
            pLine2 = points[ndx];
            switch (ndx)
            {
                case 3: { pLine1 = line11; break; }
                case 4: { pLine1 = l1p; break; }
                case 5: { pLine1 = line12; break; }

                default: { pLine1 = new Point(0, 0, 0); break; }
            }
        }

        // Clamping is applied after the choice, as in the non-parallel branch.
        if (!lineSeg1)
        {
            pLine1 = fixIfOutsideLineSegment(pLine1, line11, line12);
        }

        if (!lineSeg2)
        {
            pLine2 = fixIfOutsideLineSegment(pLine2, line21, line22);
        }

        return new Point[] { pLine1, pLine2 };
    }
    private static bool Compare3Dpoints(Point a, Point b, double t)
    {
        // Rounds the distance to two decimals before comparing, so 0.004 counts as 0.00.
        return Compare.LE(Math.Round(Geo.GetDistanceBeetveenTwoPoints3D(a,b),2), t);
    }
    /// <summary>
    /// Leaves nearest unchanged when no other non-null point exists.
    /// </summary>
    private static void FindNearestPointIndex(Point _cp, List<Point> points, int skipIndex, ref int nearest)
    {
        // Scans from the end and replaces the best only on a strictly smaller distance. Among
        // equally near points, the highest index wins.
        double d_min = Double.MaxValue;
        for (int k = points.Count - 1; k >= 0; k--)
        if (k != skipIndex && points[k] != null)
        {
            double d = Geo.GetDistanceBeetveenTwoPoints3D(_cp, points[k]);
            if (d < d_min)
            {
                d_min = d;
                nearest=k;
            }
        }
    }
    private static bool HaveSameGeometry(BeamBolting a, BeamBolting b)
    {
        bool result = false;
        // Different face counts or different unique point counts settle the answer as false
        // without a point comparison.
        if (a.facePoints.Count != b.facePoints.Count) return result;
        if (a.uniqueFacePoints.Count != b.uniqueFacePoints.Count) return result;

        int n = a.uniqueFacePoints.Count;
        List<Point> all = new List<Point>(a.uniqueFacePoints);
        all.AddRange(b.uniqueFacePoints);
        // Pools both point sets (2n points) and removes near-duplicates within MergeDistance. The
        // result is true only if they collapse back to exactly n, e.g. 8 + 8 points reduced to 8.
        if (RemoveDuplicatePoints(all, a.settings.MergeDistance) == n) result = true;

        return result;
    }
    private bool IsSimilarTo(BeamBolting bh)
    {
        bool profile = false;
        bool length = false;
        bool geometry = false;

        // Profile strings must match exactly, as plain string equality.
        if (bm.Profile.ProfileString == bh.bm.Profile.ProfileString)
        {
            profile = true;
            List<Point> cl1 = bm.GetCenterLine(true).ToPointList();
            List<Point> cl2 = bh.bm.GetCenterLine(true).ToPointList();
            double dcl1 = Geo.GetDistanceBeetveenTwoPoints3D(cl1[0], cl1[1]);
            double dcl2 = Geo.GetDistanceBeetveenTwoPoints3D(cl2[0], cl2[1]);
            // Lengths match when the rounded difference passes Compare.LE against this beam's
            // MergeDistance.
            if (Compare.LE(Math.Round(Math.Abs(dcl1 - dcl2), 2), settings.MergeDistance))
            {
                length = true;
                // With CompareGeometry off, matching profile and length are enough.
                if (settings.CompareGeometry)
                geometry = HaveSameGeometry(this, bh); else
                geometry = true;
            }
        }

        // All three flags must be true.
        return profile & length & geometry;
    }
    private BoltSet MergeBoltSets(BeamBolting _bh, BoltSet a, BoltSet b)
    {
        List<BoltSet> newB = new List<BoltSet>();
        List<Part> op = MergeBoltParts(a, b);
        // The merged set sits at the midpoint of the two first positions and takes a's direction
        // and hole properties.
        Point pCommon = Geo.GetCenterPoint3D(a.Positions[0], b.Positions[0]);
        Point pDist = GetBoltDirection(a);
        a.CreateCopyForBeam(_bh, pCommon, pDist, op, ref newB);
        // CreateCopyForBeam adds exactly one set to newB, so element 0 is the merged set.
        return newB[0];
    }
    private bool ContainsPoint(Point p, List<Point> list)
    {
        bool found = false;
        for (int i = 0; i < list.Count && !found; i++)
        {
            // Compare3D decides equality, and the scan stops at the first match.
            found = list[i].Compare3D(p);
        }
        return found;
    }
    private void UniteHoles(BeamBolting _bh)
    {
        // Runs in both directions. The second call also sees the sets just added to _bh, and each
        // call then cleans up the receiving beam.
        TransferBoltsTo(_bh);
        _bh.TransferBoltsTo(this);
    }
    private void TransferBoltsTo(BeamBolting _bh)
    {
        if (bolts.Count != 0)
        {
            // An empty target receives full copies of every set. Otherwise only positions it lacks
            // get new single bolts.
            if (_bh.bolts.Count == 0)
            {
                CopyBoltSets(_bh);
            }
            else
            {
                // The target's positions are collected once, before any new bolt is added to it.
                List<Point> bInt = new List<Point>();
                foreach (BoltSet _b in _bh.bolts)
                {
                    foreach (Point _pb in _b.Positions)
                    {
                        bInt.Add(_pb);
                    }
                }

                foreach (BoltSet _new in bolts)
                {
                    if (_new != null)
                    {
                        Point dist = GetBoltDirection(_new);
                        foreach (Point p in _new.Positions)
                        {
                            if (!ContainsPoint(p, bInt))
                            {
                                // Creates a single-position set on _bh at p with this set's
                                // direction, and appends it to _bh.bolts.
                                _new.CreateBoltForBeam(p, _bh, dist);
                            }
                        }
                    }
                }
            }
        }

        // Runs even when this beam had nothing to give, so the target's own overlaps are still
        // resolved.
        RemoveOverlappingBolts(_bh);

        // Only Mode 1 with a non-zero Tolerance splits the target's sets and merges the close
        // ones.
        if (_bh.settings.Mode == 1)
        {
            if (Compare.NZ(_bh.settings.Tolerance))
            {
                SplitBolts(_bh);
                MergeNearbyBolts(_bh);
            }
        }
    }
    private void CopyBoltSets(BeamBolting _bh)
    {
        foreach (BoltSet _b in bolts)
        {
            List<BoltSet> newB = new List<BoltSet>();
            BoltSet b;
            // Multi-position sets are cloned whole. A single position goes through
            // CreateCopyForBeam with no part list, which bolts the copy to the target beam.
            if (_b.Positions.Count > 1)
            {
                // The clone keeps this set's positions and gets IsExisting false, so InsertBolt
                // will insert it later.
                b = new BoltSet(_b, false);
                b.HostPart = _bh.bm;
            }
            else
            {
                Point pDist = GetBoltDirection(_b);
                _b.CreateCopyForBeam(_bh, _b.Positions[0], pDist, null, ref newB);
                b = newB[0];
            }

            // The flags below overwrite whatever the clone carried. Fixed offsets give a plain
            // hole with no bolt, washers or nuts.
            if (settings.UseFixedOffsets)
            {
                //not a bolt
                b.HasBolt = false;
                //washers
                b.HasWasher1 = false;
                b.HasWasher2 = false;
                b.HasWasher3 = false;
                //nuts
                b.HasNut1 = false;
                b.HasNut2 = false;
                //holes
                b.HasHole1 = true;
                b.HasHole2 = false;
                b.HasHole3 = false;
                b.HasHole4 = false;
                b.HasHole5 = false;
            }else
            {
                //a bolt
                b.HasBolt = true;
                //washers
                b.HasWasher1 = false;
                b.HasWasher2 = false;
                b.HasWasher3 = true;
                //nuts
                b.HasNut1 = true;
                b.HasNut2 = false;
                //holes
                b.HasHole1 = true;
                b.HasHole2 = false;
                b.HasHole3 = false;
                b.HasHole4 = false;
                b.HasHole5 = false;
            }

            // Other parts are copied out first because removing them while enumerating the group's
            // own list would change that list.
            if (b.OtherPartsToBolt.Count != 0)
            {
                List<Part> op = new List<Part>();
                foreach (Part p in b.GetOtherParts())
                {
                    op.Add(p);
                }
                foreach (Part p in op)
                {
                    b.RemoveOtherPart(p);
                }
            }

            // Both main parts become the target beam, so the copy connects nothing but the beam
            // itself.
            b.PartToBoltTo = _bh.bm;
            b.PartToBeBolted = _bh.bm;
            _bh.bolts.Add(b);
        }
    }
        
    /// <summary>
    /// Lists PartToBoltTo and PartToBeBolted first, then the other parts. The count is used to rank
    /// overlapping sets.
    /// </summary>
    private List<Part> GetBoltedParts(BoltSet b)
    {
        List<Part> lpoe = new List<Part>(){b.PartToBoltTo, b.PartToBeBolted};
        lpoe.AddRange(b.GetOtherParts().ToPartList());
        return lpoe;
    }
    /// <summary>
    /// Returns the bolt axis, from first to second position, scaled to length 10 and held as a
    /// point. Callers add it to a position to get a SecondPosition. Example: positions (0,0,0) and
    /// (0,0,50) give (0,0,10).
    /// </summary>
    private Point GetBoltDirection(BoltSet b)
    {
        Point origin = new Point(0, 0, 0);
        Vector dir = new Vector(b.SecondPosition - b.FirstPosition);
        dir.Normalize(10);
        return origin + dir;
    }
    private void RemoveOverlappingBolts(BeamBolting _bh)
    {
        List<int> _bDelete = new List<int>();
        // Every pair i > j is visited once. Indexes are only collected here, so removal cannot
        // shift the ones still to be tested.
        for(int i=_bh.bolts.Count-1; i > 0; i--)
        {
            for(int j=i-1; j > -1; j--)
            {
                // Mode 2 also counts sets whose positions lie within Tolerance as overlapping.
                bool conclusion = _bh.bolts[i].OverlapsWith(_bh.bolts[j],_bh.settings.Tolerance,_bh.settings.Mode == 2);
                if(conclusion)
                {
                    List<Part> iParts = GetBoltedParts(_bh.bolts[i]);
                    List<Part> jParts = GetBoltedParts(_bh.bolts[j]);
                    // The set bolting more parts survives. On a tie, a set not read from the model
                    // is dropped, with j checked first. If both were read from the model, both
                    // stay.
                    if(iParts.Count > jParts.Count)
                    {
                        _bDelete.Add(j);
                    }else
                    if(jParts.Count > iParts.Count)
                    {
                        _bDelete.Add(i);
                    }else
                    {
                        if(!_bh.bolts[j].IsExisting)
                        {
                            _bDelete.Add(j);
                        }else
                        if(!_bh.bolts[i].IsExisting)
                        {
                            _bDelete.Add(i);
                        }
                    }
                }
            }
        }

        // Distinct is needed because one set can lose against several others.
        foreach(int m in _bDelete.Distinct().ToList())
        {
            _bh.bolts[m] = null;
        }
        // The null marks are removed in one pass after all assignments, keeping indexes valid
        // until then.
        _bh.bolts.RemoveAll(delegate(BoltSet x) { return x == null; });
    }
    private void MergeNearbyBolts(BeamBolting _bh)
    {
        bool again = true;
        // Repeats whole passes until none merges. Each merge adds one set and removes two, so the
        // count shrinks and the loop ends.
        while(again)
        {
            again = false;
            for (int i = 0; i < _bh.bolts.Count - 1; i++)
            {
                bool found = false;
                for (int j = i + 1; j < _bh.bolts.Count && !found; j++)
                {
                    bool conclusion = _bh.bolts[i].SharesPointWith(_bh.bolts[j], _bh.settings.Tolerance);
                    if (conclusion)
                    {
                        found = true;
                        again = true;
                        // The merged set is appended before removal. Example: [A,B,C] with A and B
                        // close becomes [A,B,C,AB], then [C,AB].
                        _bh.bolts.Add(MergeBoltSets(_bh, _bh.bolts[i], _bh.bolts[j]));
                        _bh.bolts[j].DeleteBolt();
                        _bh.bolts[i].DeleteBolt();
                        // j is removed first because j > i, so index i still points at the first
                        // set.
                        _bh.bolts.RemoveAt(j);
                        _bh.bolts.RemoveAt(i);
                        // After the loop's i++, the same index is examined again, and it now holds
                        // the set that followed the removed one.
                        i--;
                    }
                }
            }
        }
    }
    private void SplitBolts(BeamBolting _bh)
    {
        List<BoltSet> single = new List<BoltSet>();
        foreach (BoltSet b in _bh.bolts)
        {
            if (b.Positions.Count > 1)
            {
                Point dist = GetBoltDirection(b);
                List<Part> op = GetBoltedParts(b);
                foreach (Point p in b.Positions)
                {
                    // One single-position copy per position, keeping the direction and all bolted
                    // parts.
                    b.CreateCopyForBeam(_bh, p, dist, op, ref single);
                }
                // The original multi-position group is deleted from the model and left out of the
                // new list.
                b.DeleteBolt();
            }
            else
            {
                single.Add(b);
            }
        }
        // Single sets keep their relative order, and the split copies join the list in their
        // original's place.
        _bh.bolts = single;
    }
    private void InsertBolts(string _stamp)
    {
        bolts.ForEach(b =>
        {
            SetPlane sp = new SetPlane(CurrentModel);
            // Each set is inserted while the plane built from its host part is active.
            sp.Begin(b.GetBoltCoordinateSystem());
            b.InsertBolt(_stamp);
            sp.End();
        });
    }
    private void AddPolygonPoints(List<Point> list_points)
    {
        list_points.ForEach(x=> AddPolygonPoint(x));
    }
    private void AddPolygonPoint(Point _p)
    {
        // List.Contains relies on Point's own equality to skip repeats.
        if (!uniqueFacePoints.Contains(_p)) uniqueFacePoints.Add(_p);
    }
    //
    // функции микро класса
    //
    public class BoltSet
    {
        /// <summary>
        /// One segment per position, CutLength long and centred on it. OverlapsWith tests these
        /// segments.
        /// </summary>
        private List<LineSegment> points_lines;
        /// <summary>
        /// The group that this set's properties read and write. It is the source group for a
        /// wrapped existing group, and a new or cloned group otherwise.
        /// </summary>
        private BoltGroup hole;
        /// <summary>
        /// The group this set was built from, shared by all copies. Bolt settings for new sets are
        /// copied from it.
        /// </summary>
        private BoltGroup hole_bgv;

        public BoltSet(BoltSet bh, bool makeEmpty)
        {
            HostPart = bh.HostPart;
            hole_bgv = bh.hole_bgv;
            IsExisting = false;
            points_lines = new List<LineSegment>();
            //
            Positions = new List<Point>(bh.Positions);
            if (Positions.Count == 0) Positions.Add(bh.FirstPosition);
            foreach (LineSegment l in bh.points_lines)
                points_lines.Add(l);

            // An empty copy keeps the host and source group but starts with a new BoltXYList and
            // no positions or segments. The Create methods fill these in.
            if (makeEmpty)
            {
                Positions.Clear();
                points_lines.Clear();
                // The Create methods cast hole to BoltXYList, which holds only for empty copies.
                hole = new BoltXYList();
                return;
            }

            if (bh.hole_bgv is BoltArray)
                hole = (bh.hole_bgv as BoltArray).CloneObject<BoltArray>();
            else
            if (bh.hole_bgv is BoltXYList)
                hole = (bh.hole_bgv as BoltXYList).CloneObject<BoltXYList>();
            else
                hole = bh.hole_bgv.CloneObject<BoltGroup>();
        }
        /// <summary>
        /// Wraps an existing group directly: hole and hole_bgv are the same object.
        /// </summary>
        public BoltSet(Part bm, BoltGroup b, bool b_is)
        {
            HostPart = bm;
            hole_bgv = b;
            hole = b;
            IsExisting = b_is;
            points_lines = new List<LineSegment>();
            Positions = hole_bgv.BoltPositions.GetList<Point>().ToList();
            // A group that reports no positions is still represented by its FirstPosition.
            if (Positions.Count == 0) Positions.Add(hole_bgv.FirstPosition);

            SetPlane sp = new SetPlane(BeamBolting.CurrentModel);
            // Positions are registered with the SetPlane before the group's coordinate system is
            // begun.
            sp.AddList(Positions);
            sp.Begin(hole_bgv.GetCoordinateSystem());
            //
            Positions.ForEach(x => points_lines.Add(CreateLineSeg(hole_bgv, x)));
            sp.AddList(points_lines);
            sp.End();
        }

        public bool HasBolt
        {
            get { return hole.Bolt; }
            set { hole.Bolt = value; }
        }
        /// <summary>
        /// Set in a constructor. For the new single sets, the Create methods add the one position
        /// after an empty copy.
        /// </summary>
        public List<Point> Positions
        {
            get; private set;
        }
        public Point FirstPosition
        {
            get { return hole.FirstPosition; }
            set { hole.FirstPosition = value; }
        }
        public bool HasHole1
        {
            get { return hole.Hole1; }
            set { hole.Hole1 = value; }
        }
        public bool HasHole2
        {
            get { return hole.Hole2; }
            set { hole.Hole2 = value; }
        }
        public bool HasHole3
        {
            get { return hole.Hole3; }
            set { hole.Hole3 = value; }
        }
        public bool HasHole4
        {
            get { return hole.Hole4; }
            set { hole.Hole4 = value; }
        }
        public bool HasHole5
        {
            get { return hole.Hole5; }
            set { hole.Hole5 = value; }
        }
        /// <summary>
        /// True only for groups wrapped from the model. Copies always start false.
        /// </summary>
        public bool IsExisting
        {
            get; private set;
        }
        public bool HasNut1
        {
            get { return hole.Nut1; }
            set { hole.Nut1 = value; }
        }
        public bool HasNut2
        {
            get { return hole.Nut2; }
            set { hole.Nut2 = value; }
        }
        public System.Collections.ArrayList OtherPartsToBolt
        {
            get { return hole.OtherPartsToBolt; }
        }
        public Part PartToBeBolted
        {
            get { return hole.PartToBeBolted; }
            set { hole.PartToBeBolted = value; }
        }
        public Part PartToBoltTo
        {
            get { return hole.PartToBoltTo; }
            set { hole.PartToBoltTo = value; }
        }
        public Point SecondPosition
        {
            get { return hole.SecondPosition; }
            set { hole.SecondPosition = value; }
        }
        public bool HasWasher1
        {
            get { return hole.Washer1; }
            set { hole.Washer1 = value; }
        }
        public bool HasWasher2
        {
            get { return hole.Washer2; }
            set { hole.Washer2 = value; }
        }
        public bool HasWasher3
        {
            get { return hole.Washer3; }
            set { hole.Washer3 = value; }
        }

        #region
        /// <summary>
        /// The part whose frame GetBoltCoordinateSystem uses when the set is inserted.
        /// </summary>
        internal Part HostPart
        {
            get; set;
        }
        #endregion

        #region
        public void CreateBoltForBeam(Point pCross, BeamBolting b, Point dist)
        {
            // An empty copy gives a BoltXYList and keeps hole_bgv as the source of the settings
            // copied below.
            BoltSet a = new BoltSet(this, true);
            a.Positions.Add(pCross);

            // The new segment runs along the normal of this set's first segment, half of CutLength
            // to each side of pCross.
            Vector segn = Geo.GetVectorLineSegment(this.points_lines.First()).GetNormal();
            a.points_lines.Add(new LineSegment(Geo.MovePoint(pCross, -1 * segn, hole.CutLength / 2), Geo.MovePoint(pCross, segn, hole.CutLength / 2)));

            a.HostPart = b.bm;

            a.hole.PartToBoltTo = b.bm;
            a.hole.PartToBeBolted = b.bm;
            a.hole.FirstPosition = pCross;
            // dist is the direction from GetBoltDirection, so SecondPosition sets the bolt axis.
            a.hole.SecondPosition = pCross + dist;

            #region
            a.hole.BoltSize = hole_bgv.BoltSize;
            a.hole.Tolerance = hole_bgv.Tolerance;
            a.hole.BoltStandard = hole_bgv.BoltStandard;
            a.hole.BoltType = hole_bgv.BoltType;
            a.hole.CutLength = hole_bgv.CutLength;
            a.hole.Length = hole_bgv.Length;
            a.hole.ExtraLength = hole_bgv.ExtraLength;
            a.hole.ThreadInMaterial = hole_bgv.ThreadInMaterial;
            a.hole.Position.Depth = hole_bgv.Position.Depth;
            a.hole.Position.Plane = hole_bgv.Position.Plane;
            a.hole.Position.Rotation = hole_bgv.Position.Rotation;
            // Depth and plane offsets are reset to 0, while the rotation offset is kept.
            a.hole.Position.DepthOffset = 0;
            a.hole.Position.PlaneOffset = 0;
            a.hole.Position.RotationOffset = hole_bgv.Position.RotationOffset;

            // Uses the receiving beam's settings, as CopyBoltSets does.
            if (b.settings.UseFixedOffsets)
            {
                //not a bolt
                a.hole.Bolt = false;
                //washers
                a.hole.Washer1 = false;
                a.hole.Washer2 = false;
                a.hole.Washer3 = false;
                //nuts
                a.hole.Nut1 = false;
                a.hole.Nut2 = false;
                //holes
                a.hole.Hole1 = true;
                a.hole.Hole2 = false;
                a.hole.Hole3 = false;
                a.hole.Hole4 = false;
                a.hole.Hole5 = false;
            }
            else
            {
                //a bolt
                a.hole.Bolt = true;
                //washers
                a.hole.Washer1 = false;
                a.hole.Washer2 = false;
                a.hole.Washer3 = true;
                //nuts
                a.hole.Nut1 = true;
                a.hole.Nut2 = false;
                //holes
                a.hole.Hole1 = true;
                a.hole.Hole2 = false;
                a.hole.Hole3 = false;
                a.hole.Hole4 = false;
                a.hole.Hole5 = false;
            }
            a.hole.ConnectAssemblies = hole_bgv.ConnectAssemblies;
            //slots
            a.hole.RotateSlots = hole_bgv.RotateSlots;//if hole is slotted
            a.hole.SlottedHoleX = hole_bgv.SlottedHoleX;
            a.hole.SlottedHoleY = hole_bgv.SlottedHoleY;
            (a.hole as BoltXYList).AddBoltDistX(0);
            (a.hole as BoltXYList).AddBoltDistY(0);
            #endregion

            // The new set goes straight into the beam's list and is not inserted here.
            b.bolts.Add(a);
        }
        /// <summary>
        /// Same construction as CreateBoltForBeam, but the host part and settings come from the
        /// PolyBeamBoltUnifier.
        /// </summary>
        public void CreateBoltForPolyBeam(Point pCross, PolyBeamBoltUnifier b, Point dist)
        {
            BoltSet a = new BoltSet(this, true);
            a.Positions.Add(pCross);

            Vector segn = Geo.GetVectorLineSegment(this.points_lines.First()).GetNormal();
            a.points_lines.Add(new LineSegment(Geo.MovePoint(pCross, -1 * segn, hole.CutLength / 2), Geo.MovePoint(pCross, segn, hole.CutLength / 2)));

            a.HostPart = b.Beam;

            a.hole.PartToBoltTo = b.Beam;
            a.hole.PartToBeBolted = b.Beam;
            a.hole.FirstPosition = pCross;
            a.hole.SecondPosition = pCross + dist;

            #region
            a.hole.BoltSize = hole_bgv.BoltSize;
            a.hole.Tolerance = hole_bgv.Tolerance;
            a.hole.BoltStandard = hole_bgv.BoltStandard;
            a.hole.BoltType = hole_bgv.BoltType;
            a.hole.CutLength = hole_bgv.CutLength;
            a.hole.Length = hole_bgv.Length;
            a.hole.ExtraLength = hole_bgv.ExtraLength;
            a.hole.ThreadInMaterial = hole_bgv.ThreadInMaterial;
            a.hole.Position.Depth = hole_bgv.Position.Depth;
            a.hole.Position.Plane = hole_bgv.Position.Plane;
            a.hole.Position.Rotation = hole_bgv.Position.Rotation;
            a.hole.Position.DepthOffset = 0;
            a.hole.Position.PlaneOffset = 0;
            a.hole.Position.RotationOffset = hole_bgv.Position.RotationOffset;

            if (b.Settings.UseFixedOffsets)
            {
                //not a bolt
                a.hole.Bolt = false;
                //washers
                a.hole.Washer1 = false;
                a.hole.Washer2 = false;
                a.hole.Washer3 = false;
                //nuts
                a.hole.Nut1 = false;
                a.hole.Nut2 = false;
                //holes
                a.hole.Hole1 = true;
                a.hole.Hole2 = false;
                a.hole.Hole3 = false;
                a.hole.Hole4 = false;
                a.hole.Hole5 = false;
            }
            else
            {
                //a bolt
                a.hole.Bolt = true;
                //washers
                a.hole.Washer1 = false;
                a.hole.Washer2 = false;
                a.hole.Washer3 = true;
                //nuts
                a.hole.Nut1 = true;
                a.hole.Nut2 = false;
                //holes
                a.hole.Hole1 = true;
                a.hole.Hole2 = false;
                a.hole.Hole3 = false;
                a.hole.Hole4 = false;
                a.hole.Hole5 = false;
            }
            a.hole.ConnectAssemblies = hole_bgv.ConnectAssemblies;
            //slots
            a.hole.RotateSlots = hole_bgv.RotateSlots;//if hole is slotted
            a.hole.SlottedHoleX = hole_bgv.SlottedHoleX;
            a.hole.SlottedHoleY = hole_bgv.SlottedHoleY;
            (a.hole as BoltXYList).AddBoltDistX(0);
            (a.hole as BoltXYList).AddBoltDistY(0);
            #endregion

            // Collected in the unifier's BoltGroups list instead of a beam's bolts.
            b.BoltGroups.Add(a);
        }

        /// <summary>
        /// Removes the model object behind hole. Returns the result of Delete.
        /// </summary>
        public bool DeleteBolt()
        {
            return hole.Delete();
        }

        public System.Collections.ArrayList GetOtherParts()
        {
            return hole.GetOtherPartsToBolt();
        }

        /// <summary>
        /// Groups read from the model are left untouched and count as success.
        /// </summary>
        public bool InsertBolt(string _UserProperty)
        {
            if (IsExisting) return true;
            bool a = hole.Insert();
            // Sets the user property named by the argument to "Bolt Assembly", even when Insert
            // returned false.
            hole.SetUserProperty(_UserProperty, "Bolt Assembly");
            return a;
        }

        public bool RemoveOtherPart(Part b)
        {
            return hole.RemoveOtherPartToBolt(b);
        }

        /// <summary>
        /// Only groups that came from the model are selected.
        /// </summary>
        public void SelectBolt()
        {
            if (IsExisting) hole_bgv.Select();
        }
        #endregion

        #region
        /// <summary>
        /// Like CreateBoltForPolyBeam, but the parts and the receiving list come from the caller.
        /// </summary>
        internal void CreateCopyForPoly(PolyBeamBoltUnifier b, Point pCross, Point dist, List<Part> op, ref List<BoltSet> nB)
        {
            BoltSet a = new BoltSet(this, true);
            a.Positions.Add(pCross);

            Vector segn = Geo.GetVectorLineSegment(this.points_lines.First()).GetNormal();
            a.points_lines.Add(new LineSegment(Geo.MovePoint(pCross, -1 * segn, hole.CutLength / 2), Geo.MovePoint(pCross, segn, hole.CutLength / 2)));

            a.HostPart = b.Beam;

            // Without a part list, the copy bolts the host beam to itself. Otherwise op[0] and
            // op[1] are the main parts and the rest are added as other parts, so op needs at least
            // two entries.
            if (op == null)
            {
                a.hole.PartToBoltTo = b.Beam;
                a.hole.PartToBeBolted = b.Beam;
            }else
            {
                a.hole.PartToBoltTo = op[0];
                a.hole.PartToBeBolted = op[1];
                for(int i=2;i < op.Count; i++)
                a.hole.AddOtherPartToBolt(op[i]);
            }

            a.hole.FirstPosition = pCross;
            a.hole.SecondPosition = pCross + dist;

            #region
            a.hole.BoltSize = hole_bgv.BoltSize;
            a.hole.Tolerance = hole_bgv.Tolerance;
            a.hole.BoltStandard = hole_bgv.BoltStandard;
            a.hole.BoltType = hole_bgv.BoltType;
            a.hole.CutLength = hole_bgv.CutLength;
            a.hole.Length = hole_bgv.Length;
            a.hole.ExtraLength = hole_bgv.ExtraLength;
            a.hole.ThreadInMaterial = hole_bgv.ThreadInMaterial;
            a.hole.Position.Depth = hole_bgv.Position.Depth;
            a.hole.Position.Plane = hole_bgv.Position.Plane;
            a.hole.Position.Rotation = hole_bgv.Position.Rotation;
            a.hole.Position.DepthOffset = 0;
            a.hole.Position.PlaneOffset = 0;
            a.hole.Position.RotationOffset = hole_bgv.Position.RotationOffset;

            if (b.Settings.UseFixedOffsets)
            {
                //not a bolt
                a.hole.Bolt = false;
                //washers
                a.hole.Washer1 = false;
                a.hole.Washer2 = false;
                a.hole.Washer3 = false;
                //nuts
                a.hole.Nut1 = false;
                a.hole.Nut2 = false;
                //holes
                a.hole.Hole1 = true;
                a.hole.Hole2 = false;
                a.hole.Hole3 = false;
                a.hole.Hole4 = false;
                a.hole.Hole5 = false;
            }
            else
            {
                //a bolt
                a.hole.Bolt = true;
                //washers
                a.hole.Washer1 = false;
                a.hole.Washer2 = false;
                a.hole.Washer3 = true;
                //nuts
                a.hole.Nut1 = true;
                a.hole.Nut2 = false;
                //holes
                a.hole.Hole1 = true;
                a.hole.Hole2 = false;
                a.hole.Hole3 = false;
                a.hole.Hole4 = false;
                a.hole.Hole5 = false;
            }
            a.hole.ConnectAssemblies = hole_bgv.ConnectAssemblies;
            //slots
            a.hole.RotateSlots = hole_bgv.RotateSlots;//if hole is slotted
            a.hole.SlottedHoleX = hole_bgv.SlottedHoleX;
            a.hole.SlottedHoleY = hole_bgv.SlottedHoleY;
            (a.hole as BoltXYList).AddBoltDistX(0);
            (a.hole as BoltXYList).AddBoltDistY(0);
            #endregion

            nB.Add(a);
        }
        /// <summary>
        /// Like CreateCopyForPoly but for a beam. Used by CopyBoltSets, MergeBoltSets and
        /// SplitBolts.
        /// </summary>
        internal void CreateCopyForBeam(BeamBolting b, Point pCross, Point dist, List<Part> op, ref List<BoltSet> nB)
        {
            BoltSet a = new BoltSet(this, true);
            a.Positions.Add(pCross);

            Vector segn = Geo.GetVectorLineSegment(this.points_lines.First()).GetNormal();
            a.points_lines.Add(new LineSegment(Geo.MovePoint(pCross, -1 * segn, hole.CutLength / 2), Geo.MovePoint(pCross, segn, hole.CutLength / 2)));

            a.HostPart = b.bm;

            // With no part list, both main parts are the receiving beam. A list needs at least two
            // entries, and entries from index 2 on are added as other parts.
            if (op == null)
            {
                a.hole.PartToBoltTo = b.bm;
                a.hole.PartToBeBolted = b.bm;
            }else
            {
                a.hole.PartToBoltTo = op[0];
                a.hole.PartToBeBolted = op[1];
                for(int i=2;i < op.Count; i++)
                a.hole.AddOtherPartToBolt(op[i]);
            }

            a.hole.FirstPosition = pCross;
            a.hole.SecondPosition = pCross + dist;

            #region
            a.hole.BoltSize = hole_bgv.BoltSize;
            a.hole.Tolerance = hole_bgv.Tolerance;
            a.hole.BoltStandard = hole_bgv.BoltStandard;
            a.hole.BoltType = hole_bgv.BoltType;
            a.hole.CutLength = hole_bgv.CutLength;
            a.hole.Length = hole_bgv.Length;
            a.hole.ExtraLength = hole_bgv.ExtraLength;
            a.hole.ThreadInMaterial = hole_bgv.ThreadInMaterial;
            a.hole.Position.Depth = hole_bgv.Position.Depth;
            a.hole.Position.Plane = hole_bgv.Position.Plane;
            a.hole.Position.Rotation = hole_bgv.Position.Rotation;
            a.hole.Position.DepthOffset = 0;
            a.hole.Position.PlaneOffset = 0;
            a.hole.Position.RotationOffset = hole_bgv.Position.RotationOffset;

            if (b.settings.UseFixedOffsets)
            {
                //not a bolt
                a.hole.Bolt = false;
                //washers
                a.hole.Washer1 = false;
                a.hole.Washer2 = false;
                a.hole.Washer3 = false;
                //nuts
                a.hole.Nut1 = false;
                a.hole.Nut2 = false;
                //holes
                a.hole.Hole1 = true;
                a.hole.Hole2 = false;
                a.hole.Hole3 = false;
                a.hole.Hole4 = false;
                a.hole.Hole5 = false;
            }
            else
            {
                //a bolt
                a.hole.Bolt = true;
                //washers
                a.hole.Washer1 = false;
                a.hole.Washer2 = false;
                a.hole.Washer3 = true;
                //nuts
                a.hole.Nut1 = true;
                a.hole.Nut2 = false;
                //holes
                a.hole.Hole1 = true;
                a.hole.Hole2 = false;
                a.hole.Hole3 = false;
                a.hole.Hole4 = false;
                a.hole.Hole5 = false;
            }
            a.hole.ConnectAssemblies = hole_bgv.ConnectAssemblies;
            //slots
            a.hole.RotateSlots = hole_bgv.RotateSlots;//if hole is slotted
            a.hole.SlottedHoleX = hole_bgv.SlottedHoleX;
            a.hole.SlottedHoleY = hole_bgv.SlottedHoleY;
            (a.hole as BoltXYList).AddBoltDistX(0);
            (a.hole as BoltXYList).AddBoltDistY(0);
            #endregion

            // Appended to the caller's list. Callers such as MergeBoltSets read the entry they
            // just added.
            nB.Add(a);
        }
        /// <summary>
        /// Builds the plane InsertBolts sets for this set. For any host other than Beam or
        /// PolyBeam, a default CoordinateSystem is returned.
        /// </summary>
        internal CoordinateSystem GetBoltCoordinateSystem()
        {
            CoordinateSystem cs = new CoordinateSystem();
            Beam b = HostPart as Beam;
            if (b != null)
            {
                cs = HostPart.GetCoordinateSystem();
                // The same origin and axes as the BeamBolting constructor used when reading the
                // beam.
                cs.Origin = HostPart.GetCenterLine(true).ToPointList()[0];
            }
            else
            {
                PolyBeam pb = HostPart as PolyBeam;
                if (pb != null)
                {
                    // Origin and axes come from the first three contour points, so the contour
                    // needs at least three points.
                    List<Point> _l = pb.Contour.ContourPoints.ToPointList();
                    cs.Origin = _l[0];
                    cs.AxisX = new Vector(_l[1] - _l[0]);
                    cs.AxisY = new Vector(_l[2] - _l[0]);
                }
            }
            return cs;
        }
        #endregion

        #region
        internal bool OverlapsWith(BoltSet b, double tolerance, bool checkTouch)
        {
            //intersection LineSegment to LineSegment
            List<Point> output = new List<Point>();
            bool conclusion = false;

            // Stops at the first segment pair judged overlapping.
            for(int i=0;i < points_lines.Count && !conclusion;i++)
            for (int j = 0; j < b.points_lines.Count && !conclusion; j++)
            {
                //3d intersection
                conclusion = Intersect.IntersectLineSegmentToLineSegment3D(points_lines[i],b.points_lines[j],ref output);

                if (conclusion)
                {
                    // Uses the angle Geo.GetAngle3D gives for the intersection point and the two
                    // segments' first points, in degrees.
                    double _r = Geo.GetAngle3D(output[0], points_lines[i].Point1, b.points_lines[j].Point1).ToDegree();
                    // Any angle strictly between 5 and 175 clears the result, so only segments
                    // close to parallel count. For example, 90 does not count and 2 does.
                    if(Compare.GT(_r,5) && Compare.LT(_r,175))
                    {
                        conclusion = false;
                    }
                }

                // When touch checking is on, a failed segment test falls back to position
                // proximity.
                if (checkTouch && !conclusion)
                conclusion = SharesPointWith(b, tolerance);
            }
            return conclusion;
        }
        internal bool SharesPointWith(BoltSet b, double tolerance)
        {
            bool conclusion = false;

            for(int i=0;i < Positions.Count && !conclusion;i++)
            for(int j=0;j < b.Positions.Count && !conclusion;j++)
            {
                // True as soon as any two positions are strictly closer than tolerance.
                if (Compare.LT(Geo.GetDistanceBeetveenTwoPoints3D(Positions[i],b.Positions[j]),tolerance))
                    conclusion = true;
            }
            return conclusion;
        }
        #endregion

        #region
        private LineSegment CreateLineSeg(BoltGroup bh, Point bp)
        {
            Point ls_st = new Point(bp);
            // Splits CutLength evenly on each side of bp along Z. For example, CutLength 40 at Z =
            // 0 gives a segment from Z = 20 to Z = −20.
            ls_st.Z = ls_st.Z + bh.CutLength / 2;

            Point ls_en = new Point(bp);
            ls_en.Z -= bh.CutLength / 2;
            return new LineSegment(ls_st, ls_en);
        }

        #endregion
    }
}
