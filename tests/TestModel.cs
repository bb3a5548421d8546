/*
 * Writes a test model as text lines of the form kind;key=value into a temporary file named by
 * TEKLA_MODEL, then opens the window on it. After a unify run, the committed file is copied to a
 * fresh temporary file, the variable is pointed at the copy and a new Model is created. The
 * helpers then read the bolt groups of selected parts back and format their positions as rounded,
 * invariant text for comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CS_Unify_Bolt_Holes_ML103;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Xunit;

// The host stand-in has one open model per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Writes a small model, runs the window on it and reads back what it committed.</summary>
internal static class TestModel
{
    /// <summary>
    /// An L-shaped contour of three space-separated points: 3000 along X, then 2000 along Y.
    /// </summary>
    internal const string PolyBeamContour = "0,0,0 3000,0,0 3000,2000,0";
    // The same contour turned a quarter round Z and moved: (x, y) goes to (10000 - y, 5000 + x).
    internal const string TurnedPolyBeamContour = "10000,5000,0 10000,8000,0 8000,8000,0";

    internal static string Beam(int id, string profile, string start, string end)
    {
        // selected=True keeps the part among the objects that GetSelectedObjects returns, which
        // Bolts relies on to find it by ID.
        return "Beam;id=" + id + ";selected=True;Profile.ProfileString=" + profile + ";StartPoint=" + start + ";EndPoint=" + end;
    }

    internal static string PolyBeam(int id, string contour)
    {
        return "PolyBeam;id=" + id + ";selected=True;Profile.ProfileString=PL20*200;Contour.ContourPoints=" + contour;
    }

    internal static string Bolt(int id, int part, string first, string second, string distX = "0", string distY = "0", string kind = "BoltXYList")
    {
        // The one part is both bolted to and bolted; distX and distY are passed on as unparsed
        // text, as in "100 100".
        return kind + ";id=" + id + ";PartToBoltTo=" + part + ";PartToBeBolted=" + part + ";FirstPosition=" + first +
               ";SecondPosition=" + second + ";BoltDistX=" + distX + ";BoltDistY=" + distY + ";CutLength=100;Bolt=True;Hole1=True";
    }

    internal static MainWindow Open(params string[] lines)
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        Environment.SetEnvironmentVariable("TEKLA_MODEL", file);
        return new MainWindow();
    }

    internal static void Set(this MainWindow window, int setting, string value)
    {
        var control = window.SettingControls[StringTable.GetString(setting)];
        // A combo box takes the value as an item index, so "2" selects its third item; every other
        // control takes the text unchanged, negative numbers included.
        if (control is ComboBox) ((ComboBox)control).SelectedIndex = int.Parse(value);
        else control.Text = value;
    }

    /// <summary>Unifies as the button does, then opens a copy of the committed file.</summary>
    internal static void UnifyAndReopen(this MainWindow window)
    {
        var run = window.Unify();
        while (!run.IsCompleted) Application.DoEvents();
        run.GetAwaiter().GetResult();
        var committed = Path.GetTempFileName();
        // Overwrite is needed because GetTempFileName has already created the empty target file.
        File.Copy(Environment.GetEnvironmentVariable("TEKLA_MODEL"), committed, true);
        Environment.SetEnvironmentVariable("TEKLA_MODEL", committed);
        new Model();
    }

    internal static List<BoltGroup> Bolts(int part)
    {
        var bolts = new List<BoltGroup>();
        var selected = new ModelObjectSelector().GetSelectedObjects();
        while (selected.MoveNext())
            if (selected.Current.Identifier.ID == part)
            {
                // Only the selected object whose ID matches is cast to Part; with no match the
                // list stays empty.
                var enumerator = ((Part)selected.Current).GetBolts();
                while (enumerator.MoveNext()) bolts.Add((BoltGroup)enumerator.Current);
            }

        return bolts;
    }

    /// <summary>The bolt points of each group of the part, global and rounded, sorted.</summary>
    internal static List<string> BoltPoints(int part)
    {
        // Each group becomes one string of its positions in order, and groups sort as text, so
        // "10000,1500,0" comes before "10000,500,0".
        return Bolts(part).Select(bolt => string.Join(" ", bolt.BoltPositions.Cast<Point>().Select(Format))).OrderBy(text => text).ToList();
    }

    internal static Point ToPoint(string text)
    {
        var coordinates = text.Split(',').Select(item => double.Parse(item, CultureInfo.InvariantCulture)).ToArray();
        return new Point(coordinates[0], coordinates[1], coordinates[2]);
    }

    internal static string Format(Point point)
    {
        // Adding 0.0 turns negative zero into positive zero, so -0.0001, which rounds to -0,
        // prints as "0".
        return string.Join(",", new[] { point.X, point.Y, point.Z }.Select(value => (Math.Round(value, 3) + 0.0).ToString(CultureInfo.InvariantCulture)));
    }
}
