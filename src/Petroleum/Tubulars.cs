/*
 * Describes the standard tubulars and lets the user pick one. Pipe holds one size's figures, with
 * the inside diameter worked out from the outside diameter and the wall. Tubulars keeps two fixed
 * tables: the steel grades, each paired with a drop-down label, and the pipe sizes. PipePicker
 * lists every entry of Tubulars.Pipes in a details view and keeps OK disabled until a row is
 * selected. As the dialog closes it sets Picked, so the caller reads Picked only after the dialog
 * has been shown and closed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZenraRo.Petroleum
{
    /// <summary>A standard pipe: its kind, its size, and its dimensions in inches and pounds per foot.</summary>
    public sealed class Pipe
    {
        /// <summary>
        /// Every entry of Tubulars.Pipes sets Kind to one of the Casing, Tubing or DrillPipe
        /// constants, though the constructor itself takes any string.
        /// </summary>
        public readonly string Kind;
        /// <summary>
        /// Size is display text such as 4 1/2" and is never parsed; the numeric outside diameter is
        /// in Od.
        /// </summary>
        public readonly string Size;

        /// <summary>Nominal weight, lb/ft.</summary>
        public readonly double Weight;

        /// <summary>Outside diameter, wall and inside diameter, in.</summary>
        public readonly double Od;
        public readonly double Wall;
        public readonly double Id;

        public Pipe(string kind, string size, double weight, double od, double wall)
        {
            Kind = kind;
            Size = size;
            Weight = weight;
            Od = od;
            // Id below is computed from these two: for a 4.5 in OD and a 0.205 in wall, 4.5 - 2 ×
            // 0.205 = 4.09 in.
            Wall = wall;
            // The inside diameter is worked out, so the three always agree.
            Id = od - 2d * wall;
        }
    }

    /// <summary>The steel grades and the standard sizes of casing, tubing and drill pipe.</summary>
    public static class Tubulars
    {
        /// <summary>
        /// These strings are both the Kind stored in each table entry and the text the picker shows
        /// in its Kind column.
        /// </summary>
        public const string Casing = "Casing";
        public const string Tubing = "Tubing";
        public const string DrillPipe = "Drill pipe";

        /// <summary>
        /// The grades of API Specification 5CT (casing and tubing) and 5DP (drill
        /// pipe), with their minimum yield strength in psi.
        /// </summary>
        public static readonly KeyValuePair<string, double>[] Grades =
        {
            Grade("H40", 40000d),
            Grade("J55", 55000d),
            Grade("K55", 55000d),
            Grade("M65", 65000d),
            Grade("N80", 80000d),
            Grade("L80", 80000d),
            Grade("C90", 90000d),
            Grade("R95", 95000d),
            Grade("T95", 95000d),
            Grade("C110", 110000d),
            Grade("P110", 110000d),
            Grade("Q125", 125000d),
            Grade("E75 drill pipe", 75000d),
            Grade("X95 drill pipe", 95000d),
            Grade("G105 drill pipe", 105000d),
            Grade("S135 drill pipe", 135000d),
        };

        /// <summary>
        /// Common sizes of API Specification 5CT and 5DP: nominal weight in lb/ft,
        /// outside diameter and wall in inches.
        /// </summary>
        public static readonly Pipe[] Pipes =
        {
            new Pipe(Casing, "4 1/2\"", 9.5d, 4.5d, 0.205d),
            new Pipe(Casing, "4 1/2\"", 11.6d, 4.5d, 0.25d),
            new Pipe(Casing, "4 1/2\"", 13.5d, 4.5d, 0.29d),
            new Pipe(Casing, "5\"", 15d, 5d, 0.296d),
            new Pipe(Casing, "5\"", 18d, 5d, 0.362d),
            new Pipe(Casing, "5 1/2\"", 15.5d, 5.5d, 0.275d),
            new Pipe(Casing, "5 1/2\"", 17d, 5.5d, 0.304d),
            new Pipe(Casing, "5 1/2\"", 20d, 5.5d, 0.361d),
            new Pipe(Casing, "5 1/2\"", 23d, 5.5d, 0.415d),
            new Pipe(Casing, "7\"", 23d, 7d, 0.317d),
            new Pipe(Casing, "7\"", 26d, 7d, 0.362d),
            new Pipe(Casing, "7\"", 29d, 7d, 0.408d),
            new Pipe(Casing, "7\"", 32d, 7d, 0.453d),
            new Pipe(Casing, "7 5/8\"", 29.7d, 7.625d, 0.375d),
            new Pipe(Casing, "8 5/8\"", 32d, 8.625d, 0.352d),
            new Pipe(Casing, "8 5/8\"", 36d, 8.625d, 0.4d),
            new Pipe(Casing, "9 5/8\"", 40d, 9.625d, 0.395d),
            new Pipe(Casing, "9 5/8\"", 43.5d, 9.625d, 0.435d),
            new Pipe(Casing, "9 5/8\"", 47d, 9.625d, 0.472d),
            new Pipe(Casing, "9 5/8\"", 53.5d, 9.625d, 0.545d),
            new Pipe(Casing, "10 3/4\"", 45.5d, 10.75d, 0.4d),
            new Pipe(Casing, "13 3/8\"", 54.5d, 13.375d, 0.38d),
            new Pipe(Casing, "13 3/8\"", 61d, 13.375d, 0.43d),
            new Pipe(Casing, "13 3/8\"", 68d, 13.375d, 0.48d),
            new Pipe(Casing, "20\"", 94d, 20d, 0.438d),
            new Pipe(Tubing, "2 3/8\"", 4.7d, 2.375d, 0.19d),
            new Pipe(Tubing, "2 3/8\"", 5.95d, 2.375d, 0.254d),
            new Pipe(Tubing, "2 7/8\"", 6.5d, 2.875d, 0.217d),
            new Pipe(Tubing, "2 7/8\"", 8.7d, 2.875d, 0.308d),
            new Pipe(Tubing, "3 1/2\"", 9.3d, 3.5d, 0.254d),
            new Pipe(Tubing, "4 1/2\"", 12.75d, 4.5d, 0.271d),
            new Pipe(DrillPipe, "2 7/8\"", 10.4d, 2.875d, 0.362d),
            new Pipe(DrillPipe, "3 1/2\"", 13.3d, 3.5d, 0.368d),
            new Pipe(DrillPipe, "3 1/2\"", 15.5d, 3.5d, 0.449d),
            new Pipe(DrillPipe, "4\"", 14d, 4d, 0.33d),
            new Pipe(DrillPipe, "4 1/2\"", 16.6d, 4.5d, 0.337d),
            new Pipe(DrillPipe, "4 1/2\"", 20d, 4.5d, 0.43d),
            new Pipe(DrillPipe, "5\"", 19.5d, 5d, 0.362d),
            new Pipe(DrillPipe, "5\"", 25.6d, 5d, 0.5d),
            new Pipe(DrillPipe, "5 1/2\"", 21.9d, 5.5d, 0.361d),
            new Pipe(DrillPipe, "6 5/8\"", 25.2d, 6.625d, 0.33d),
        };

        /// <summary>A grade named with its yield strength, as the drop down shows it.</summary>
        private static KeyValuePair<string, double> Grade(string name, double yield)
        {
            // The key is the label and the value stays the bare yield, so the label follows the
            // current culture but the number does not; in an en-US culture 55000 gives "J55
            // (55,000 psi)". Grades sharing a yield, such as J55 and K55, still get distinct
            // labels through their names.
            return new KeyValuePair<string, double>(
                name + " (" + yield.ToString("N0", CultureInfo.CurrentCulture) + " psi)", yield);
        }
    }

    /// <summary>A list of the standard pipes to pick one from.</summary>
    public sealed class PipePicker : Form
    {
        /// <summary>
        /// One row per entry of Tubulars.Pipes, in table order; each row's Tag is its Pipe.
        /// </summary>
        private readonly ListView list;
        /// <summary>
        /// A field rather than a local because the selection handler enables it. That handler is
        /// attached before the button is made, and it reads the field only when a selection
        /// changes.
        /// </summary>
        private readonly Button ok;

        /// <summary>The pipe picked when the list was closed with OK; null otherwise.</summary>
        public Pipe Picked { get; private set; }

        /// <summary>
        /// A null font falls back to Segoe UI 9 pt, and a null icon leaves the form's default icon.
        /// </summary>
        public PipePicker(Font font, Icon icon)
        {
            Text = "Pick Pipe";
            Font = font ?? new Font("Segoe UI", 9f);
            if (icon != null)
            {
                Icon = icon;
            }
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 480);
            MinimumSize = new Size(460, 320);
            Padding = new Padding(12);

            // Three rows: the wrapped label sized to its text, the list filling what is left, and
            // the buttons sized to fit.
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(body);

            // A height of 0 in MaximumSize lets the label grow downward while it wraps at 530 px,
            // which is the 560 px client width less 12 px padding on each side and the label's 3
            // px side margins.
            body.Controls.Add(new Label
            {
                Text = "Standard sizes of casing, tubing and drill pipe (API Specification 5CT and 5DP). "
                    + "Pick one to fill in its dimensions.",
                AutoSize = true,
                MaximumSize = new Size(530, 0),
                Margin = new Padding(3, 0, 3, 10),
            });

            // With MultiSelect off, at most one row is selected, so SelectedItems[0] is the pick.
            // HideSelection off keeps the row highlighted while focus is on the buttons.
            list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Dock = DockStyle.Fill,
            };
            list.Columns.Add("Kind", 100);
            list.Columns.Add("Size", 70);
            // The number columns are right-aligned so the decimals line up.
            list.Columns.Add("Weight lb/ft", 90, HorizontalAlignment.Right);
            list.Columns.Add("OD in", 70, HorizontalAlignment.Right);
            list.Columns.Add("Wall in", 70, HorizontalAlignment.Right);
            list.Columns.Add("ID in", 70, HorizontalAlignment.Right);
            foreach (Pipe pipe in Tubulars.Pipes)
            {
                // The Tag carries the Pipe itself, so the closing handler returns the object
                // rather than reading back the formatted text.
                ListViewItem item = new ListViewItem(pipe.Kind) { Tag = pipe };
                item.SubItems.Add(pipe.Size);
                // Weight gets two decimals and the dimensions get three, in the current culture:
                // 9.5 shows as 9.50, and a 0.205 wall as 0.205.
                item.SubItems.Add(pipe.Weight.ToString("0.00", CultureInfo.CurrentCulture));
                item.SubItems.Add(pipe.Od.ToString("0.000", CultureInfo.CurrentCulture));
                item.SubItems.Add(pipe.Wall.ToString("0.000", CultureInfo.CurrentCulture));
                item.SubItems.Add(pipe.Id.ToString("0.000", CultureInfo.CurrentCulture));
                list.Items.Add(item);
            }
            // OK starts disabled and follows the selection, so OK can only close the dialog with a
            // row picked.
            list.SelectedIndexChanged += delegate { ok.Enabled = list.SelectedItems.Count > 0; };
            // A double-click on a pipe is the same as picking it and clicking OK.
            list.DoubleClick += delegate
            {
                if (list.SelectedItems.Count > 0)
                {
                    // Setting DialogResult on a form shown with ShowDialog closes it, which runs
                    // the FormClosing handler below.
                    DialogResult = DialogResult.OK;
                }
            };
            body.Controls.Add(list);

            // Right-to-left flow, anchored right, keeps the buttons against the right edge as the
            // form is resized.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 10, 0, 0),
            };
            // Cancel's DialogResult closes the dialog with Cancel, so Picked ends up null.
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, Enabled = false };
            // Right to left: Cancel is added first so it sits right-most.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            body.Controls.Add(buttons);
            // Enter acts as OK and Esc acts as Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            // The pipe is taken as the dialog closes, and only when it closes with OK.
            FormClosing += delegate
            {
                // Closing by the title bar or Esc leaves a DialogResult other than OK, so Picked
                // is null. Each close sets Picked again, so a pick left over from an earlier
                // showing does not survive a cancel.
                Picked = DialogResult == DialogResult.OK && list.SelectedItems.Count > 0
                    ? (Pipe)list.SelectedItems[0].Tag
                    : null;
            };
        }
    }
}
