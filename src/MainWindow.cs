/*
 * Shows five unify settings, one row each, and a button that starts a unify run on a thread-pool
 * task. The run reads the selected model objects, keeping only beams and polybeams, and handles
 * each kind in two passes: first grouped, with the bar's total set to the group steps, then part
 * by part, with the total reset to the part count. BeamBolting's static model, localization and
 * status label are set on the UI thread before the task starts. The progress methods hand their
 * work to the UI thread, so the worker task can call them. The model is committed once, after both
 * kinds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using cs_net_lib;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace CS_Unify_Bolt_Holes_ML103
{
    /// <summary>
    /// The settings of a unify run, the button that unifies the bolt holes of the selected beams and
    /// polybeams, and the run's progress.
    /// </summary>
    public class MainWindow : Form
    {
        // The user property that marks the bolts that a run inserts.
        private const string BoltUserProperty = "USER_FIELD_1";

        /// <summary>
        /// Keyed by the string-table text passed to AddSetting, not by the visible label.
        /// GetTeklaAttributeValue looks controls up by this key, and a repeated key would make
        /// Dictionary.Add throw.
        /// </summary>
        internal readonly Dictionary<string, Control> SettingControls = new Dictionary<string, Control>();
        internal readonly ProgressBar ProgressBar = new ProgressBar();
        internal readonly Label StatusLabel = new Label();
        internal readonly Label MessageLabel = new Label { AutoSize = true };

        public MainWindow()
        {
            Text = "Unify bolt holes";
            ClientSize = new Size(300, 340);
            // List(1, ...) preselects index 1, so this setting starts at "No". The other lists
            // start at index 0.
            AddSetting(StringTable.GetString(37304), "Use fixed offsets", List(1, "Yes", "No"));
            AddSetting(StringTable.GetString(37316), "Compare geometry", List(0, "Yes", "No"));
            AddSetting(StringTable.GetString(37332), "Mode", List(0, "0", "1", "2"));
            // Box texts are converted with the invariant culture, so a decimal part is written
            // with a point, e.g. "1.5".
            AddSetting(StringTable.GetString(37358), "Tolerance", new TextBox { Text = "1" });
            AddSetting(StringTable.GetString(37368), "Merge distance", new TextBox { Text = "1" });
            // Sits in the control column below the last setting row, which starts at 12 + 30 * 4 =
            // 132.
            var unifyButton = new Button { Text = "Unify", Bounds = new Rectangle(150, 170, 130, 26) };
            // Unify returns as soon as the task is started, and the returned Task is not kept.
            unifyButton.Click += (sender, args) => Unify();
            ProgressBar.Bounds = new Rectangle(12, 210, 268, 20);
            StatusLabel.Bounds = new Rectangle(12, 240, 268, 20);
            MessageLabel.Location = new Point(12, 265);
            Controls.AddRange(new Control[] { unifyButton, ProgressBar, StatusLabel, MessageLabel });
        }

        /// <summary>The value of the setting control bound to name: a list's selected index, a box's text.</summary>
        public T GetTeklaAttributeValue<T>(string name)
        {
            // An unknown name throws KeyNotFoundException.
            var control = SettingControls[name];
            var list = control as ComboBox;
            // A list gives its index and not its text, so "Yes" reads as 0 and "No" as 1, and Mode
            // "2" reads as 2. A text box gives its raw text.
            var value = list != null ? (object)list.SelectedIndex : control.Text;
            // For example, a box text of "1.5" read as double gives 1.5. Text that does not parse
            // as T throws FormatException.
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void SetUpReportProgress(int max)
        {
            // Invoke waits until the UI thread has run this, so the bar is reset before the caller
            // goes on.
            OnUiThread(() =>
            {
                ProgressBar.Maximum = max;
                ProgressBar.Value = 0;
            });
        }

        public void ReportProgress(int value)
        {
            // ProgressBar throws ArgumentOutOfRangeException for a value outside 0 to the Maximum
            // that SetUpReportProgress last set.
            OnUiThread(() => ProgressBar.Value = value);
        }

        /// <summary>Reads the settings here, then unifies the selected parts off the UI thread.</summary>
        internal Task Unify()
        {
            // Clears the previous run's message here, on the UI thread, before the worker starts.
            MessageLabel.Text = string.Empty;
            // These statics are set before Task.Run, so they are in place when the worker reads
            // them.
            BeamBolting.CurrentModel = new Model();
            BeamBolting.Localization = new CSLocalization();
            BeamBolting.StatusLabel = StatusLabel;
            // Built on the UI thread, before the task starts.
            var settings = new UnifySettings(this);
            return Task.Run(() => UnifySelected(settings));
        }

        private void UnifySelected(UnifySettings settings)
        {
            var beams = new List<BeamBolting>();
            var polyBeams = new List<PolyBeamBoltUnifier>();
            // The selection is read once, at the start of the worker. Objects other than Beam and
            // PolyBeam are skipped.
            var selected = new ModelObjectSelector().GetSelectedObjects();
            while (selected.MoveNext())
            {
                if (selected.Current is Beam)
                    beams.Add(new BeamBolting((Beam)selected.Current, settings));
                else if (selected.Current is PolyBeam)
                    polyBeams.Add(new PolyBeamBoltUnifier((PolyBeam)selected.Current, settings));
            }

            // With no beams selected, both beam passes are skipped, and the polybeam block below
            // works the same way.
            if (beams.Count > 0)
            {
                var groups = BeamBolting.GroupConnectableBeams(beams);
                var conclusion = BeamBolting.ValidateBeamGroups(groups);
                // A non-empty conclusion is shown, and the bolts of each group's first part are
                // selected. The run then still goes on to connect the groups.
                if (conclusion.Length > 0)
                {
                    // This runs on the worker thread, where the label is not set directly.
                    BeamBolting.SetLabelTextSafe(MessageLabel, conclusion);
                    groups.ForEach(group => group.First().SelectAllBolts());
                }

                // A group of k parts takes k-1 steps.
                var steps = groups.Sum(group => group.Count - 1);
                // Example: groups of 3, 1 and 2 parts give 2 + 0 + 1 = 3 steps. A part with no
                // partner adds nothing.
                settings.SetTotalSteps(steps);
                BeamBolting.ConnectGroupedBeams(groups, steps);
                // The total is reset from group steps to one step per beam for the second pass.
                settings.SetTotalSteps(beams.Count);
                BeamBolting.ProcessBeamsWithLabel(beams, beams.Count, BoltUserProperty);
            }

            if (polyBeams.Count > 0)
            {
                var groups = PolyBeamBoltUnifier.GroupSimilarBeams(polyBeams);
                var steps = groups.Sum(group => group.Count - 1);
                settings.SetTotalSteps(steps);
                PolyBeamBoltUnifier.UnifyGroups(groups, steps);
                settings.SetTotalSteps(polyBeams.Count);
                PolyBeamBoltUnifier.RunNameUpdate(polyBeams, polyBeams.Count, BoltUserProperty);
            }

            // The model is committed once, after both passes, and this happens even when nothing
            // was selected.
            BeamBolting.CurrentModel.CommitChanges();
        }

        /// <summary>
        /// DropDownList allows only the given items and no typed text. An index outside the items
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static ComboBox List(int selectedIndex, params string[] items)
        {
            var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            list.Items.AddRange(items);
            list.SelectedIndex = selectedIndex;
            return list;
        }

        private void AddSetting(string name, string text, Control control)
        {
            // The n-th setting, counting from 0, starts at 12 + 30n, so the fifth starts at 132.
            // Its label sits 3 pixels lower to line up with the control's text.
            var top = 12 + 30 * SettingControls.Count;
            Controls.Add(new Label { Text = text, Bounds = new Rectangle(12, top + 3, 130, 20) });
            control.Bounds = new Rectangle(150, top, 130, 22);
            Controls.Add(control);
            // Added last, so the Count read above gives this row's own index.
            SettingControls.Add(name, control);
        }

        private void OnUiThread(MethodInvoker action)
        {
            // Called directly when already on the UI thread. Otherwise Invoke runs it there and
            // blocks until it is done.
            if (InvokeRequired) Invoke(action);
            else action();
        }
    }
}
