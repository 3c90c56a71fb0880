/*
 * Opens a modal settings editor for the implemented parameters of seven switches and writes the
 * changed ones into an ini file. A single dictionary of values, keyed by parameter id, is the
 * state every part shares. It starts from the effective settings. ShowSection fills the grid from
 * it, grid edits write back into it, and the preview card reads it each time it repaints. Save
 * compares each value with settings.Get, checks the changed ones with the command-line validator,
 * and passes the valid ones to WriteIni. WriteIni edits the file line by line and keeps everything
 * it does not touch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Cmd4Printer.CommandLine;
using Cmd4Printer.Config;

namespace Cmd4Printer.Cli
{
    /// <summary>
    /// The -ini settings window: one section per switch, its implemented parameters in a grid, a
    /// paper preview, and Save, which writes the changed values into the settings file that
    /// Settings.Resolve reads (the -inipath file when one was given, else the user's).
    /// </summary>
    public static class SettingsWindow
    {
        /// <summary>
        /// The order here is the order of the navigation buttons from top to bottom, and
        /// Sections[0] is the section shown when the window opens.
        /// </summary>
        private static readonly string[] Sections = { "props", "options", "spops", "multipps", "postproc", "fls", "stat" };

        public static int Show(Settings settings)
        {
            // Only implemented parameters of these sections get rows. The preview below indexes
            // "props orient", "props color", "props duplex" and "props copies" directly, so those
            // ids must be in this list or the Dictionary indexer throws KeyNotFoundException.
            var defs = ParamCatalog.All.Where(p => p.Implemented && Sections.Contains(p.Switch)).ToList();
            // edited values by "switch key", starting from the effective ones
            var values = defs.ToDictionary(p => p.Id, p => settings.Get(p.Switch, p.Key));

            var form = new Form { Text = "Cmd4Printer " + App.HelpText.Version, Size = new Size(1000, 640), Font = Ui.Body, BackColor = Ui.Canvas, StartPosition = FormStartPosition.CenterScreen };
            var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            Ui.StyleGrid(grid);
            grid.Columns.Add("key", Messages.L("参数", "Parameter"));
            grid.Columns.Add("value", Messages.L("值", "Value"));
            grid.Columns.Add("help", Messages.L("说明", "Description"));
            grid.Columns[0].ReadOnly = grid.Columns[2].ReadOnly = true;
            grid.Columns[2].FillWeight = 200;

            var card = new Ui.Card { Dock = DockStyle.Right, Width = 260 };
            // The preview is landscape for "landscape", gray for "grayscale", and two-sided for
            // either "vertical" or "horizontal". Copies that do not parse fall back to 1, so "abc"
            // is drawn as one copy.
            card.Paint += (s, e) => Ui.PaintPaper(e.Graphics, card.ClientRectangle, values["props orient"] == "landscape",
                values["props color"] == "grayscale", values["props duplex"] == "vertical" || values["props duplex"] == "horizontal",
                int.TryParse(values["props copies"], out var n) ? n : 1);
            grid.CellValueChanged += (s, e) =>
            {
                // rows are tagged after they are filled, so filling them changes nothing
                if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].Tag is string id)
                {
                    // Convert.ToString turns an emptied cell (null) into an empty string. That
                    // empty value is then compared and validated by Save like any other.
                    values[id] = Convert.ToString(grid.Rows[e.RowIndex].Cells[1].Value);
                    // Repaints the preview so it follows every committed edit.
                    card.Invalidate();
                }
            };

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
            // The Fill grid is added before the docked card. WinForms lays out the last added
            // control first, so the card takes its 260 pixels and the grid gets the rest.
            content.Controls.Add(grid);
            content.Controls.Add(card);

            var nav = new Panel { Dock = DockStyle.Left, Width = 190, BackColor = Ui.NavBack };
            var navButtons = new List<Ui.NavButton>();
            // EndEdit commits an edit in progress before the rows are cleared. Without it,
            // switching sections would lose the value being typed. Rows are rebuilt from values,
            // so edits made in other sections survive.
            void ShowSection(Ui.NavButton selected, string sw)
            {
                grid.EndEdit();
                grid.Rows.Clear();
                foreach (var p in defs.Where(p => p.Switch == sw))
                    grid.Rows[grid.Rows.Add(p.Key, values[p.Id], Messages.L(p.HelpZh, p.HelpEn))].Tag = p.Id;
                foreach (var b in navButtons) b.Selected = b == selected;
            }
            // Dock.Top stacks the last added button on top, so they are added in reverse
            foreach (var sw in Sections.Reverse())
            {
                var b = new Ui.NavButton("-" + sw);
                b.Click += (s, e) => ShowSection(b, sw);
                // Because the loop runs in reverse, the list ends with the button for Sections[0].
                // The first call to ShowSection relies on that.
                navButtons.Add(b);
                nav.Controls.Add(b);
            }

            var status = Ui.Label("", Ui.Small, Ui.Muted);
            // Only values that differ from the effective setting are checked. Validate may rewrite
            // v through ref, and the rewritten form is what gets saved. Valid changes are written
            // even when other values fail.
            void Save()
            {
                grid.EndEdit();
                var errors = new List<string>();
                var changes = new List<(ParamDef, string)>();
                foreach (var p in defs)
                {
                    var v = values[p.Id];
                    if (v == settings.Get(p.Switch, p.Key)) continue;
                    // checked as the parser checks the command line; a bad value is not written
                    var err = CommandLineParser.Validate(p, ref v);
                    if (err != null) errors.Add(err); else changes.Add((p, v));
                }
                // WriteIni runs even when there are no changes. The file is then rewritten, or
                // created empty if it did not exist.
                WriteIni(settings.SavePath, changes);
                status.ForeColor = errors.Count > 0 ? Ui.Error : Ui.Ok;
                status.Text = errors.Count > 0 ? string.Join(" ", errors) : Messages.L("已保存到 ", "Saved to ") + settings.SavePath;
            }
            // With RightToLeft flow the first control added sits rightmost, so the order is Close,
            // then Save, then the status text to their left.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12), BackColor = Color.White };
            bar.Controls.Add(Ui.Button(Messages.L("关闭", "Close"), (s, e) => form.Close()));
            bar.Controls.Add(Ui.Button(Messages.L("保存", "Save"), (s, e) => Save(), primary: true));
            bar.Controls.Add(status);

            // The Fill content is added first for the same reason as the grid: the nav on the left
            // and the bar at the bottom are laid out before it.
            form.Controls.Add(content);
            form.Controls.Add(nav);
            form.Controls.Add(bar);
            // Fills the grid with the first section and highlights its button, which is the last
            // in navButtons.
            ShowSection(navButtons[navButtons.Count - 1], Sections[0]);
            // ShowDialog blocks until the window closes. The result is Ok whether or not anything
            // was saved.
            form.ShowDialog();
            return Jobs.ExitCodes.Ok;
        }

        /// <summary>Sets each key in its [switch] section of the file, keeping every other line.</summary>
        private static void WriteIni(string path, List<(ParamDef, string)> changes)
        {
            // The line endings are normalised to "\n" before splitting, so CRLF and LF files are
            // handled alike. A missing file starts as an empty list.
            var lines = File.Exists(path) ? TextDecoder.ReadAllText(path).Replace("\r\n", "\n").Split('\n').ToList() : new List<string>();
            foreach (var (def, value) in changes)
            {
                // The first header that matches ignoring case and surrounding spaces is used.
                // Later duplicate sections are not touched.
                int start = lines.FindIndex(l => l.Trim().Equals("[" + def.Switch + "]", StringComparison.OrdinalIgnoreCase));
                // A missing section is appended at the end of the file, so the key lands right
                // after it.
                if (start < 0) { lines.Add("[" + def.Switch + "]"); start = lines.Count - 1; }
                // The section runs until the next line starting with "[" or the end of the file.
                int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
                if (end < 0) end = lines.Count;
                // Only lines between the header and the section end are searched, and the key is
                // whatever comes before the first '='. Example: "[props]\ncopies=3\n" splits into
                // "[props]", "copies=3" and "". Here start is 0, end is 3, and at is 1, so that
                // line becomes "copies=2".
                int at = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim().Equals(def.Key, StringComparison.OrdinalIgnoreCase));
                // The whole line is replaced, so spacing or text after the old value is not kept.
                // A key that is not found goes just before the next section header.
                if (at >= 0) lines[at] = def.Key + "=" + value;
                else lines.Insert(end, def.Key + "=" + value);
            }
            // Creates the folder of the settings file first, so saving to a new user profile
            // works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Lines are joined with CRLF and written as UTF-8 with a byte order mark, whatever the
            // file used before.
            File.WriteAllText(path, string.Join("\r\n", lines), new UTF8Encoding(true));
        }
    }
}
