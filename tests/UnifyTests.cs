/*
 * Runs the window end to end with xUnit on models written by TestModel: each test opens a model,
 * changes settings by their string-table keys, unifies, and checks the bolt groups read back from
 * the committed copy. In most tests only part 1 has bolts, and the checks look at what part 2
 * gains. One test reads UnifySettings straight from the window, one records the status text, and
 * one calls BeamBolting.IntersectSegments directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CS_Unify_Bolt_Holes_ML103;
using Tekla.Structures.Geometry3d;
using Xunit;
using static TestModel;

public class UnifyTests
{
    // Beam 1 runs along X, beam 2 along Y; beam 1's bolt array lies 500, 600 and 700 along it.
    private static readonly string[] AlikeBeams =
    {
        Beam(1, "HEA300", "0,0,0", "6000,0,0"),
        Beam(2, "HEA300", "10000,0,0", "10000,6000,0"),
        Bolt(4, 1, "500,0,0", "600,0,0", "100 100", "", "BoltArray")
    };

    [Fact]
    public void WindowHandsItsSettingsToUnifySettings()
    {
        var window = new MainWindow();
        window.Set(37304, "0");
        window.Set(37316, "1");
        window.Set(37332, "2");
        window.Set(37358, "-5");
        window.Set(37368, "2.5");

        var settings = new UnifySettings(window);

        Assert.True(settings.UseFixedOffsets);
        Assert.False(settings.CompareGeometry);
        Assert.Equal(2, settings.Mode);
        Assert.Equal(1, settings.Tolerance);
        Assert.Equal(2.5, settings.MergeDistance);
        // Setting the same control to "-1" gives a MergeDistance of 1, so a negative text is not
        // passed through the way 2.5 was.
        window.Set(37368, "-1");
        Assert.Equal(1, new UnifySettings(window).MergeDistance);
    }

    [Fact]
    public void AlikeBeamsGetTheSameHolesInTheirOwnFrame()
    {
        var lines = AlikeBeams.Concat(new[]
        {
            Beam(3, "IPE200", "0,3000,0", "4000,3000,0"),
            Beam(5, "HEA300", "0,5000,0", "7000,5000,0")
        }).ToArray();
        Open(lines).UnifyAndReopen();

        // Beam 1's holes, 500 to 700 from its start along X, reappear 500 to 700 from beam 2's
        // start along Y, in one group.
        Assert.Equal(new[] { "10000,500,0 10000,600,0 10000,700,0" }, BoltPoints(2));
        Assert.True(Bolts(2).Single().Bolt);
        Assert.Contains(";user.USER_FIELD_1=", File.ReadAllLines(System.Environment.GetEnvironmentVariable("TEKLA_MODEL")).Last());
        Assert.Single(Bolts(1));
        // Beam 3 differs in profile and beam 5 in length (7000 against 6000), so neither gains
        // bolts.
        Assert.Empty(Bolts(3));
        Assert.Empty(Bolts(5));
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData("0", false)]
    public void AlikePolyBeamsGetTheSameHolesInTheModel(string fixedOffsets, bool bolt)
    {
        var window = Open(PolyBeam(1, PolyBeamContour), PolyBeam(2, TurnedPolyBeamContour),
            Bolt(3, 1, "1000,0,0", "1100,0,0"), Bolt(4, 1, "3000,1000,0", "3000,1100,0"));
        window.Set(37304, fixedOffsets);
        window.UnifyAndReopen();

        // The turned contour maps (x, y) to (10000 - y, 5000 + x): bolt 3 at 1000,0 lands at
        // 10000,6000 and bolt 4 at 3000,1000 lands at 9000,8000.
        Assert.Equal(new[] { "10000,6000,0", "9000,8000,0" }, BoltPoints(2));
        Assert.All(Bolts(2), group => Assert.Equal(bolt, group.Bolt));
        Assert.All(Bolts(2), group => Assert.True(group.Hole1));
        Assert.Equal(2, Bolts(1).Count);
    }

    [Theory]
    [InlineData("0", 0)]
    [InlineData("1", 2)]
    public void PolyBeamsAreGroupedByGeometryWhenAsked(string compareGeometry, int copies)
    {
        // Part 2's legs are 3000 and 2500, against part 1's 3000 and 2000; with the setting at "1"
        // both groups are copied to it, and with "0" none are.
        var window = Open(PolyBeam(1, PolyBeamContour), PolyBeam(2, "0,5000,0 3000,5000,0 3000,7500,0"),
            Bolt(3, 1, "1000,0,0", "1100,0,0"), Bolt(4, 1, "3000,1000,0", "3000,1100,0"));
        window.Set(37316, compareGeometry);
        window.UnifyAndReopen();

        Assert.Equal(copies, Bolts(2).Count);
    }

    [Theory]
    [InlineData("IPE200", "6000", "different profilles")]
    [InlineData("HEA300", "7000", "intersect rough")]
    public void BeamsThatDidNotMatchAreNamed(string profile, string length, string reason)
    {
        var window = Open(Beam(1, "HEA300", "0,0,0", "6000,0,0"), Beam(2, profile, "0,2000,0", length + ",2000,0"),
            Bolt(4, 1, "500,0,0", "600,0,0"));
        window.UnifyAndReopen();

        // The reason is either a different profile or, with the same profile, a length of 7000
        // against 6000.
        Assert.Contains(reason, window.MessageLabel.Text);
        Assert.Empty(Bolts(2));
    }

    [Fact]
    public void ProgressFollowsEachPhase()
    {
        var window = Open(AlikeBeams);
        var texts = new List<string>();
        window.StatusLabel.TextChanged += (sender, args) => texts.Add(window.StatusLabel.Text);
        window.UnifyAndReopen();

        // The status runs "i from n" through phases of 2, 1 and 2 steps, with an empty text after
        // the first phase.
        Assert.Equal(new[] { "1 from 2", "2 from 2", "", "1 from 1", "1 from 2", "2 from 2" }, texts);
        Assert.Equal(2, window.ProgressBar.Maximum);
        Assert.Equal(2, window.ProgressBar.Value);
    }

    [Theory]
    [InlineData("20,-5,3", "20,5,3", false, "10,0,0 20,0,3")]
    [InlineData("20,-5,3", "20,5,3", true, "20,0,0 20,0,3")]
    [InlineData("2,1,0", "4,1,0", false, "2,0,0 2,1,0")]
    public void IntersectSegmentsGivesTheClosestPoints(string start, string end, bool infinite, string expected)
    {
        // The result pairs the closest point on the first segment, which runs 0 to 10 along X,
        // with the closest point on the second; when finite, the first segment clamps x = 20 to
        // its end at 10.
        var points = BeamBolting.IntersectSegments(new LineSegment(new Point(0, 0, 0), new Point(10, 0, 0)),
            new LineSegment(ToPoint(start), ToPoint(end)), infinite);

        Assert.Equal(expected, string.Join(" ", points.Select(Format)));
    }

    [Fact]
    public void AHoleThatIsThereIsNotDoubled()
    {
        Open(Beam(1, "HEA300", "0,0,0", "6000,0,0"), Beam(2, "HEA300", "10000,0,0", "10000,6000,0"),
            Bolt(3, 1, "500,0,0", "600,0,0"), Bolt(4, 1, "1500,0,0", "1600,0,0"), Bolt(5, 2, "10000,500,0", "10000,600,0")).UnifyAndReopen();

        // Part 2's existing hole at 500 is kept and not doubled, so it gains only the hole at
        // 1500.
        Assert.Equal(new[] { "10000,1500,0", "10000,500,0" }, BoltPoints(2));
        Assert.Equal(2, Bolts(1).Count);
    }

    [Fact]
    public void Mode1SplitsGroupsIntoSinglesInTheModel()
    {
        // distX "0 200" gives one group with holes at 1000 and 1200; mode 1 leaves two single-hole
        // groups on each part.
        var window = Open(PolyBeam(1, PolyBeamContour), PolyBeam(2, TurnedPolyBeamContour), Bolt(3, 1, "1000,0,0", "1100,0,0", "0 200", "0 0"));
        window.Set(37332, "1");
        window.UnifyAndReopen();

        Assert.Equal(new[] { "1000,0,0", "1200,0,0" }, BoltPoints(1));
        Assert.Equal(new[] { "10000,6000,0", "10000,6200,0" }, BoltPoints(2));
    }

    [Theory]
    [InlineData("1", new[] { "505,0,0" }, new[] { "10000,505,0" })]
    [InlineData("2", new[] { "500,0,0", "510,0,0" }, new[] { "10000,510,0" })]
    [InlineData("0", new[] { "500,0,0", "510,0,0" }, new[] { "10000,500,0", "10000,510,0" })]
    public void NearbyHolesAreMergedInMode1AndTouchingOnesDroppedInMode2(string mode, string[] first, string[] second)
    {
        // The two holes lie 10 apart: mode 1 merges them at 505 on both parts, mode 2 copies only
        // 510, and mode 0 copies both.
        var window = Open(Beam(1, "HEA300", "0,0,0", "6000,0,0"), Beam(2, "HEA300", "10000,0,0", "10000,6000,0"),
            Bolt(3, 1, "500,0,0", "600,0,0"), Bolt(4, 1, "510,0,0", "610,0,0"));
        window.Set(37332, mode);
        window.Set(37358, "20");
        window.UnifyAndReopen();

        Assert.Equal(first, BoltPoints(1));
        Assert.Equal(second, BoltPoints(2));
    }
}
