/*
 * Shows a catalogue of calculators grouped under headings, and builds a page of input and result
 * rows for whichever one is picked. Every edit to an input, its unit or a choice runs Recalculate,
 * which converts each typed number out of its row's unit with ToSi, hands the set to the
 * calculator, and shows each result back in its row's unit with FromSi. The loading flag holds
 * calculation off while many boxes change at once, so one calculation follows each bulk change.
 * Workbook commands go through WithExcel, and cell writes go through the run delegate. CheckAll
 * drives every calculator in both unit systems.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Petroleum
{

    /// <summary>The petroleum engineering catalogue: the calculators, with their oilfield and metric units, their tables, and their checks.</summary>
    public sealed class PetroleumForm : Form
    {
        /// <summary>
        /// When null, WithExcel skips every workbook command without a message.
        /// </summary>
        private readonly Excel.Application excel;
        private readonly Action<Action> run;
        private readonly ToolTip tips = new ToolTip();
        private readonly TreeView list;
        private readonly Panel page;
        private readonly RadioButton oilfield, metricUnits;
        /// <summary>
        /// Rows of the calculator on screen, in the order of its Inputs and Outputs; Put rebuilds
        /// both, and InputsFromSelection, Fill and Table walk them in that order.
        /// </summary>
        private readonly List<Row> inputs = new List<Row>(), outputs = new List<Row>();
        private Calculator calculator;
        private Label note;
        /// <summary>
        /// Null until a calculation succeeds, and again after any failure or Put; ToCell,
        /// ResultsToSheet and ShowResults all branch on it.
        /// </summary>
        private Values results;
        /// <summary>
        /// While true, Recalculate returns at once, so setting many boxes triggers one calculation
        /// at the end, not one per box on half-updated inputs.
        /// </summary>
        private bool loading;

        /// <summary>Raised when the units are changed between oilfield and metric.</summary>
        public event EventHandler MetricChanged;

        /// <summary>True when the metric units are the ones in force.</summary>
        public bool Metric { get { return metricUnits.Checked; } }


        // ------- The form ----------------------------------------------------

        public PetroleumForm(Excel.Application excel, Icon icon, bool metric, Action<Action> run)
        {
            this.excel = excel;
            // With no run delegate given, each write is simply done at once.
            this.run = run ?? delegate(Action work) { work(); };
            Text = "Selnoren Petroleum";
            if (icon != null) Icon = icon;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(960, 680);
            MinimumSize = new Size(800, 520);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            MaximizeBox = false;

            // The catalogue, with its headings.
            list = new TreeView
            {
                Dock = DockStyle.Left,
                Width = 190,
                HideSelection = false,
                ShowLines = false,
                ShowPlusMinus = false,
                ShowRootLines = false,
                FullRowSelect = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(243, 246, 249),
                ItemHeight = 20,
            };
            // Headings appear in the order their first calculator comes in Calculators.All, and a
            // later calculator with the same Group text joins that heading. Each node's key is the
            // calculator Id, which Open finds with Nodes.Find.
            foreach (Calculator calculator in Calculators.All)
            {
                TreeNode group = null;
                foreach (TreeNode node in list.Nodes)
                    if (node.Text == calculator.Group) group = node;
                if (group == null)
                {
                    group = list.Nodes.Add(calculator.Group);
                    group.NodeFont = new Font(Font, FontStyle.Bold);
                }
                group.Nodes.Add(calculator.Id, calculator.Title).Tag = calculator;
            }
            list.ExpandAll();
            // Cancelling every collapse keeps all headings open, since no plus and minus glyphs
            // are shown to reopen them.
            list.BeforeCollapse += delegate(object sender, TreeViewCancelEventArgs e) { e.Cancel = true; };
            list.AfterSelect += delegate(object sender, TreeViewEventArgs e)
            {
                Calculator picked = e.Node.Tag as Calculator;
                // A heading carries no Calculator; selecting it moves the selection to its first
                // calculator, which raises AfterSelect again for that child.
                if (picked == null && e.Node.Nodes.Count > 0) { list.SelectedNode = e.Node.Nodes[0]; return; }
                // Put sets calculator first, so when Open selects a node and this handler builds
                // the page, Open's own check then skips a second Put.
                if (picked != null && picked != calculator) Put(picked);
            };

            // The units, and the commands.
            FlowLayoutPanel strip = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                Padding = new Padding(8, 8, 8, 4),
                BackColor = SystemColors.Control,
            };
            oilfield = new RadioButton { Text = "Oilfield units", AutoSize = true, Checked = !metric, Margin = new Padding(6, 4, 6, 0) };
            metricUnits = new RadioButton { Text = "Metric units", AutoSize = true, Checked = metric, Margin = new Padding(6, 4, 24, 0) };
            // The two buttons share a parent and so check each other off; handling metricUnits
            // alone calls ChangeSystem once per switch. The initial Checked values are set before
            // this handler is attached, so construction does not switch.
            metricUnits.CheckedChanged += delegate { ChangeSystem(); };

            Button fromSelection = Command("Inputs from Selection", "Takes the numbers in the selected cells, in reading order, as the inputs from the top down", InputsFromSelection);
            Button toSheet = Command("Results to Sheet", "Writes the inputs and the results as a small table that starts at the active cell", ResultsToSheet);
            Button close = Command("Close", null, Close);
            strip.Controls.AddRange(new Control[] { oilfield, metricUnits, fromSelection, toSheet, close });

            page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14, 10, 10, 6), BackColor = Color.White };

            Controls.Add(page);
            Controls.Add(strip);
            // The list and strip are added after the page so their left and bottom docking is
            // settled before the Fill panel takes the rest.
            Controls.Add(list);
            // Escape presses the Close button.
            CancelButton = close;

            // The page is built here so the form never opens empty; no catalogue node is selected
            // by this call.
            Put(Calculators.All[0]);
        }

        /// <summary>
        /// Builds a strip button that calls work on each click; a null tip leaves it without a
        /// tooltip.
        /// </summary>
        private Button Command(string text, string tip, Action work)
        {
            Button button = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 27,
                Margin = new Padding(4, 0, 4, 0),
                Padding = new Padding(6, 0, 6, 0),
            };
            button.Click += delegate { work(); };
            if (tip != null) tips.SetToolTip(button, tip);
            return button;
        }


        // ------- The calculator on screen ------------------------------------

        /// <summary>
        /// Puts the calculator whose id this is on screen and selects it in the catalogue.
        /// Returns false when there is no calculator with that id.
        /// </summary>
        public bool Open(string id)
        {
            Calculator wanted = Calculators.Find(id);
            // Returns before touching the selection or the page when the id is unknown.
            if (wanted == null) return false;
            TreeNode[] found = list.Nodes.Find(id, true);
            if (found.Length > 0) list.SelectedNode = found[0];
            if (calculator != wanted) Put(wanted);
            return true;
        }

        /// <summary>Puts a calculator's inputs and outputs on the page.</summary>
        private void Put(Calculator wanted)
        {
            // Set first, so the TextChanged and SelectedIndexChanged events raised while rows are
            // built do not calculate against a half-built row list.
            loading = true;
            calculator = wanted;
            // Cleared so no result of the previous calculator can reach ToCell or the sheet.
            results = null;
            inputs.Clear();
            outputs.Clear();
            page.SuspendLayout();
            while (page.Controls.Count > 0) page.Controls[0].Dispose();

            TableLayoutPanel stack = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
            };
            stack.Controls.Add(new Label
            {
                Text = wanted.Title,
                Font = new Font("Segoe UI", 13F),
                ForeColor = Color.FromArgb(27, 79, 138),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
            });
            stack.Controls.Add(new Label { Text = wanted.Summary, AutoSize = true, MaximumSize = new Size(720, 0), Margin = new Padding(2, 0, 0, 8) });

            stack.Controls.Add(Heading("Inputs"));
            TableLayoutPanel inputTable = Grid();
            // Pipe groups that already have a Pick Pipe button; only the first field of each group
            // gets one.
            List<string> filled = new List<string>();
            foreach (Field field in wanted.Inputs)
            {
                Row row = AddRow(inputTable, field, true);
                inputs.Add(row);
                Control fill = null;
                // Presets win: a field with both Presets and a PipePart gets the list, and its
                // group's button goes to a later field of that group.
                if (field.Presets != null)
                {
                    // A list of common values to pick from.
                    fill = Presets(row);
                }
                else if (field.PipePart != null && !filled.Contains(field.PipeGroup))
                {
                    filled.Add(field.PipeGroup);
                    string group = field.PipeGroup;
                    Button pick = new Button { Text = "Pick Pipe...", AutoSize = true, Height = 25, Margin = new Padding(3, 1, 3, 1) };
                    pick.Click += delegate { PickPipe(group); };
                    tips.SetToolTip(pick, "Fills in the dimensions of a standard casing, tubing or drill pipe");
                    fill = pick;
                }
                // Column 3 gets the helper, or an empty label to keep the cell filled; RowCount -
                // 1 is the row AddRow just added.
                inputTable.Controls.Add(fill ?? new Label { AutoSize = true }, 3, inputTable.RowCount - 1);
                // Choice rows get no From Cell button, since a cell number cannot be taken as a
                // choice.
                if (field.Choices == null)
                {
                    Button fromCell = new Button { Text = "From Cell", AutoSize = true, Height = 25, Margin = new Padding(3, 1, 3, 1) };
                    fromCell.Click += delegate { FromCell(row); };
                    tips.SetToolTip(fromCell, "Takes the value of the active cell");
                    inputTable.Controls.Add(fromCell, 4, inputTable.RowCount - 1);
                }
            }
            stack.Controls.Add(inputTable);

            stack.Controls.Add(Heading("Results"));
            TableLayoutPanel outputTable = Grid();
            foreach (Field field in wanted.Outputs)
            {
                Row row = AddRow(outputTable, field, false);
                outputs.Add(row);
                Button toCell = new Button { Text = "To Cell", AutoSize = true, Height = 25, Margin = new Padding(3, 1, 3, 1) };
                toCell.Click += delegate { ToCell(row); };
                tips.SetToolTip(toCell, "Puts this result into the active cell, as a number in the unit shown");
                outputTable.Controls.Add(toCell, 3, outputTable.RowCount - 1);
            }
            stack.Controls.Add(outputTable);

            // The one label Say writes to, for both problems and the calculator's note.
            note = new Label { AutoSize = true, MaximumSize = new Size(720, 0), Margin = new Padding(2, 6, 0, 6) };
            stack.Controls.Add(note);
            stack.Controls.Add(Heading("What this rests on"));
            stack.Controls.Add(new Label
            {
                Text = string.Join(Environment.NewLine, wanted.Basis),
                AutoSize = true,
                MaximumSize = new Size(720, 0),
                ForeColor = Color.FromArgb(70, 78, 90),
                Margin = new Padding(2, 0, 0, 8),
            });

            page.Controls.Add(stack);
            page.ResumeLayout();
            loading = false;
            // Run after loading is cleared, so the page opens with results from the example
            // inputs.
            Recalculate();
        }

        private Label Heading(string text)
        {
            return new Label
            {
                Text = text,
                Font = new Font(Font, FontStyle.Bold),
                ForeColor = Color.FromArgb(27, 79, 138),
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 3),
            };
        }

        /// <summary>A five-column grid for rows of a quantity.</summary>
        private static TableLayoutPanel Grid()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                ColumnCount = 5,
                RowCount = 0,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
            };
            // A fixed first column makes every label wrap at the same width, so the value boxes
            // line up down both grids.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 215F));
            for (int i = 0; i < 4; i++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return grid;
        }

        /// <summary>Adds a label, a value box and a units box to a grid, and returns the row.</summary>
        private Row AddRow(TableLayoutPanel grid, Field field, bool input)
        {
            Row row = new Row { Field = field };
            // The post-increment gives this row the old count as its index and grows the grid by
            // one.
            int line = grid.RowCount++;

            grid.Controls.Add(new Label
            {
                Text = field.Label,
                AutoSize = true,
                MaximumSize = new Size(211, 0),
                Anchor = AnchorStyles.Left,
                Margin = new Padding(2, 5, 4, 3),
            }, 0, line);

            if (field.Choices != null)
            {
                // A choice instead of a number.
                row.Options = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 212,
                    Margin = new Padding(3, 2, 3, 2),
                };
                row.Options.Items.AddRange(field.Choices);
                // Example doubles as the starting choice index, clamped into the list: an Example
                // of 5 with three choices selects index 2, and a negative one selects 0.
                row.Options.SelectedIndex = Math.Max(0, Math.Min(field.Choices.Length - 1, (int)field.Example));
                row.Options.SelectedIndexChanged += delegate { Recalculate(); };
                grid.Controls.Add(row.Options, 1, line);
                // The choice list spans the value and units columns.
                grid.SetColumnSpan(row.Options, 2);
                return row;
            }

            row.Box = new TextBox
            {
                Width = 110,
                TextAlign = HorizontalAlignment.Right,
                ReadOnly = !input,
                Margin = new Padding(3, 2, 3, 2),
            };
            if (!input) row.Box.BackColor = Color.FromArgb(243, 246, 249);
            grid.Controls.Add(row.Box, 1, line);

            // A units list appears when there are several units or the only unit has a name; a
            // single unnamed unit gets an empty label. A single named unit is shown but disabled.
            if (field.Quantity.Units.Length > 1 || field.Quantity.Units[0].Name.Length > 0)
            {
                row.Units = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 96,
                    Margin = new Padding(3, 2, 3, 2),
                };
                foreach (Unit unit in field.Quantity.Units) row.Units.Items.Add(unit);
                // Default(Metric) picks the starting unit for the system in force.
                row.Units.SelectedItem = field.Default(Metric);
                row.Units.Enabled = field.Quantity.Units.Length > 1;
                // Changing an input's unit recalculates with the same figure read in the new unit,
                // not converted; changing a result's unit only reformats the stored results.
                row.Units.SelectedIndexChanged += delegate { if (input) Recalculate(); else ShowResults(); };
                grid.Controls.Add(row.Units, 2, line);
            }
            else
            {
                grid.Controls.Add(new Label { AutoSize = true }, 2, line);
            }

            if (input)
            {
                // Example is taken in the field's Oilfield unit, converted with ToSi and then into
                // the selected unit, so a metric page shows it converted. TextChanged is attached
                // after this, and loading is true anyway.
                row.Box.Text = Figure(row.Selected.FromSi(field.Oilfield.ToSi(field.Example)));
                row.Box.TextChanged += delegate { Recalculate(); };
            }
            return row;
        }

        /// <summary>A list of common values for an input; picking one fills in the box.</summary>
        private ComboBox Presets(Row row)
        {
            ComboBox presets = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 176,
                Margin = new Padding(3, 2, 3, 2),
            };
            // A placeholder at index 0 means nothing is picked at first; the lookup below
            // subtracts one to skip it.
            presets.Items.Add("(common values)");
            foreach (KeyValuePair<string, double> preset in row.Field.Presets)
                presets.Items.Add(preset.Key);
            presets.SelectedIndex = 0;
            presets.SelectedIndexChanged += delegate
            {
                if (presets.SelectedIndex < 1) return;
                // Preset values, like Example, are taken in the field's Oilfield unit.
                double preset = row.Field.Presets[presets.SelectedIndex - 1].Value;
                // Setting the text raises TextChanged, which recalculates.
                row.Box.Text = Figure(row.Selected.FromSi(row.Field.Oilfield.ToSi(preset)));
            };
            return presets;
        }


        // ------- Reading and writing figures --------------------------------

        /// <summary>Reads whatever the person typed, in this culture or in the invariant one.</summary>
        private static bool Read(string text, out double value)
        {
            // The current culture is tried first and takes thousands separators in their places
            // (CellExchange.Styles); the invariant one takes a point as the decimal separator when
            // the culture does not.
            return double.TryParse(text, CellExchange.Styles(text), CultureInfo.CurrentCulture, out value) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A figure with about five significant digits and no trailing zeros after the
        /// decimal separator. A value too small or too large for that goes out in
        /// scientific notation.
        /// </summary>
        internal static string Figure(double value)
        {
            // Zero is handled first because Log10 of zero is negative infinity.
            if (value == 0) return "0";
            double magnitude = Math.Abs(value);
            // Outside [1e-5, 1e9) the mantissa keeps up to four decimals: 0.0000031 gives 3.1E-6.
            if (magnitude >= 1e9 || magnitude < 1e-5)
                return value.ToString("0.####E+0", CultureInfo.CurrentCulture);
            // Decimals are 4 minus the floor of the magnitude's Log10, clamped to 0..8. For
            // 1234.567 the floor is 3, giving one decimal and 1,234.6 in a comma-grouping culture;
            // for 0.012345 it is -2, giving six decimals; for 123456 it is 5, clamped to 0. The
            // smallest value here, 1e-5, would ask for nine and is held to eight.
            int decimals = Math.Max(0, Math.Min(8, 4 - (int)Math.Floor(Math.Log10(magnitude))));
            // The N format adds group separators.
            string text = value.ToString("N" + decimals, CultureInfo.CurrentCulture);
            string separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Trimming only when a decimal separator is present keeps whole-number zeros such as
            // 1,200; the second trim drops a separator left bare, so 2.50000 becomes 2.5 and 3.000
            // becomes 3.
            if (text.Contains(separator)) text = text.TrimEnd('0').TrimEnd(separator.ToCharArray());
            return text;
        }

        /// <summary>Whatever the inputs are, in whatever units they are in, gives the results.</summary>
        private void Recalculate()
        {
            if (loading) return;
            // Cleared before the attempt, so any failure leaves no results.
            results = null;
            try
            {
                Values arguments = new Values();
                foreach (Row row in inputs)
                {
                    // A choice goes to the calculator as its selected index.
                    if (row.Options != null) { arguments[row.Field.Key] = row.Options.SelectedIndex; continue; }
                    // The first blank or unreadable box in page order stops the calculation with a
                    // message for the note; an ArgumentException from Calculate is shown the same
                    // way.
                    if (row.Box.Text.Trim().Length == 0)
                        throw new ArgumentException("Fill in: " + row.Field.Label.ToLowerInvariant() + ".");
                    double value;
                    if (!Read(row.Box.Text, out value))
                        throw new ArgumentException(row.Field.Label + " is not a number.");
                    // Each number is converted out of its row's selected unit and stored under the
                    // field's Key.
                    arguments[row.Field.Key] = row.Selected.ToSi(value);
                }
                results = calculator.Calculate(arguments);
                Say(results.Note, false);
            }
            catch (ArgumentException problem)
            {
                Say(problem.Message, true);
            }
            // Runs on both paths, so a failure blanks every result box.
            ShowResults();
        }

        /// <summary>Puts the results on the page, in the units each one is shown in.</summary>
        private void ShowResults()
        {
            foreach (Row row in outputs)
                row.Box.Text = results == null ? string.Empty : Figure(row.Selected.FromSi(results[row.Field.Key]));
        }

        private void Say(string text, bool problem)
        {
            note.ForeColor = problem ? Color.FromArgb(176, 32, 32) : Color.FromArgb(70, 78, 90);
            note.Text = text ?? string.Empty;
        }

        /// <summary>Switches between oilfield and metric, keeping every value.</summary>
        private void ChangeSystem()
        {
            // Holds calculation off while every units list below is switched.
            loading = true;
            foreach (Row row in inputs)
                if (row.Units != null)
                {
                    Unit was = row.Selected;
                    Unit now = row.Field.Default(Metric);
                    double value;
                    // A readable figure is converted from the old unit to the new default so the
                    // quantity stays the same; an unreadable one keeps its text and only its unit
                    // changes.
                    if (was != now && Read(row.Box.Text, out value))
                        row.Box.Text = Figure(now.FromSi(was.ToSi(value)));
                    // Set after the conversion, since row.Selected reads this list.
                    row.Units.SelectedItem = now;
                }
            foreach (Row row in outputs)
                if (row.Units != null) row.Units.SelectedItem = row.Field.Default(Metric);
            loading = false;
            // One calculation for the whole switch, and only then is the change announced.
            Recalculate();
            EventHandler changed = MetricChanged;
            if (changed != null) changed(this, EventArgs.Empty);
        }


        // ------- In the workbook --------------------------------------------

        /// <summary>Does work that touches the sheet, and says when there is none to touch.</summary>
        private void WithExcel(Action work)
        {
            if (excel == null) return;
            try
            {
                // Commands report a condition for the user by throwing InvalidOperationException,
                // which shows as an information box; a COMException means Excel refused, as when a
                // cell is being edited.
                work();
            }
            catch (InvalidOperationException problem)
            {
                MessageBox.Show(this, problem.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                MessageBox.Show(this, "Excel would not do that right now. Finish what you are doing in the cell, or unprotect the sheet, and try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>Puts the active cell's number into one of the inputs.</summary>
        private void FromCell(Row row)
        {
            WithExcel(delegate
            {
                Excel.Range cell = excel.ActiveCell;
                if (cell == null) throw new InvalidOperationException("Open a workbook and select a cell first.");
                double? value = CellExchange.Number(cell);
                if (value == null)
                    throw new InvalidOperationException("Cell " + cell.get_Address(false, false) + " holds no number.");
                // The round-trip format puts the cell's full value in the box, not the rounded
                // Figure form; the text change recalculates.
                row.Box.Text = value.Value.ToString("R", CultureInfo.CurrentCulture);
            });
        }

        /// <summary>
        /// Takes the numbers out of the selected cells, in reading order, as the inputs
        /// from the top down.
        /// </summary>
        private void InputsFromSelection()
        {
            WithExcel(delegate
            {
                // When the selection is not a range of cells, the cast gives null.
                Excel.Range selection = excel.Selection as Excel.Range;
                if (selection == null)
                    throw new InvalidOperationException("Select the cells that hold the inputs first.");
                // Only number rows are counted, so the nth number in the selection goes to the nth
                // number input and choices are skipped.
                List<Row> boxes = new List<Row>();
                foreach (Row row in inputs)
                    if (row.Box != null) boxes.Add(row);
                // The count of number rows is passed as the limit, since each value is written to
                // boxes[i].
                List<double> values = CellExchange.Numbers(selection, boxes.Count);
                if (values.Count == 0)
                    throw new InvalidOperationException("The selected cells hold no numbers.");
                loading = true;
                for (int i = 0; i < values.Count; i++)
                    boxes[i].Box.Text = values[i].ToString("R", CultureInfo.CurrentCulture);
                loading = false;
                Recalculate();
                // With fewer numbers than inputs, the rest keep what they held; the note says how
                // many were taken, but only when the calculation worked.
                if (results != null && values.Count < boxes.Count)
                    Say("Taken from the selection: the first " + values.Count + " of the " + boxes.Count + " inputs. " + results.Note, false);
            });
        }

        /// <summary>Puts one result into the active cell, as a number in the unit it is shown in.</summary>
        private void ToCell(Row row)
        {
            // With no results, the button does nothing and shows nothing.
            if (results == null) return;
            WithExcel(delegate
            {
                Excel.Range cell = excel.ActiveCell;
                if (cell == null) throw new InvalidOperationException("Open a workbook and select a cell first.");
                if (cell.Worksheet.ProtectContents)
                    throw new InvalidOperationException("This sheet is protected. Unprotect it first.");
                // The value is taken in the unit shown before the write is handed to run.
                double value = row.Selected.FromSi(results[row.Field.Key]);
                run(delegate { cell.Value2 = value; });
            });
        }

        /// <summary>
        /// The rows of the table for the sheet: the title, then the inputs and the results,
        /// each with its label, its value and its unit.
        /// </summary>
        internal List<object[]> Table()
        {
            List<object[]> lines = new List<object[]>();
            // A one-cell title row, then one row per input and per result in page order.
            lines.Add(new object[] { calculator.Title });
            foreach (Row row in inputs)
            {
                // A choice row gets two cells: its label and the chosen text.
                if (row.Options != null) { lines.Add(new object[] { row.Field.Label, row.Options.Text }); continue; }
                double value;
                // A readable box goes out as a number, anything else as its raw text, with the
                // unit name in the third cell.
                lines.Add(new object[] { row.Field.Label, Read(row.Box.Text, out value) ? (object)value : row.Box.Text, row.Selected.Name });
            }
            foreach (Row row in outputs)
                lines.Add(new object[] { row.Field.Label, row.Selected.FromSi(results[row.Field.Key]), row.Selected.Name });
            return lines;
        }

        private void ResultsToSheet()
        {
            // Checked before WithExcel, so the message shows even without Excel; it carries the
            // current note's reason.
            if (results == null)
            {
                Say("There are no results to write yet. " + note.Text, true);
                return;
            }
            WithExcel(delegate
            {
                Excel.Range cell = excel.ActiveCell;
                if (cell == null) throw new InvalidOperationException("Open a workbook and select the cell the table is to start at first.");
                List<object[]> lines = Table();
                // Three columns, as the widest row holds a label, a value and a unit; filled cells
                // are written over only after OK.
                if (CellExchange.HoldsSomething(cell, lines.Count, 3))
                {
                    if (MessageBox.Show(this, "The " + lines.Count + " rows and 3 columns from cell " + cell.get_Address(false, false) + " on are not empty. Write over what they hold?",
                        Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                }
                run(delegate { CellExchange.Write(cell, lines); });
            });
        }


        // ------- Pipe ---------------------------------------------------------

        private void PickPipe(string group)
        {
            // The using block disposes the dialog; a null Picked means nothing was chosen.
            using (PipePicker picker = new PipePicker(Font, Icon))
            {
                if (picker.ShowDialog(this) == DialogResult.OK && picker.Picked != null)
                    Fill(group, picker.Picked);
            }
        }

        /// <summary>Puts a pipe's dimensions into the group of inputs named for them, in whatever units they are in on the page.</summary>
        internal void Fill(string group, Pipe pipe)
        {
            // A pipe's sizes are taken in the in and lb/ft units found here and converted with
            // ToSi, then into each row's shown unit; the wall uses the diameter unit.
            Unit diameter = Q.Diameter.Find("in");
            Unit linear = Q.LinearMass.Find("lb/ft");
            loading = true;
            foreach (Row row in inputs)
            {
                // Only rows of this group with a number box are filled; a part not listed below is
                // skipped.
                if (row.Field.PipeGroup != group || row.Box == null) continue;
                double si;
                switch (row.Field.PipePart)
                {
                    case "od": si = diameter.ToSi(pipe.Od); break;
                    case "id": si = diameter.ToSi(pipe.Id); break;
                    case "wall": si = diameter.ToSi(pipe.Wall); break;
                    case "weight": si = linear.ToSi(pipe.Weight); break;
                    default: continue;
                }
                row.Box.Text = Figure(row.Selected.FromSi(si));
            }
            loading = false;
            Recalculate();
        }

        /// <summary>
        /// One row of a grid: Box for a number, Options for a choice, and Units, which is null when
        /// the quantity has a single unnamed unit.
        /// </summary>
        private sealed class Row
        {
            public Field Field;
            public TextBox Box;
            public ComboBox Options, Units;

            public Unit Selected
            {
                // Falls back to the quantity's first unit when there is no units list, so every
                // number row still has a unit to convert with.
                get { return Units != null && Units.SelectedItem != null ? (Unit)Units.SelectedItem : Field.Quantity.Units[0]; }
            }
        }


        // ------- Checks ------------------------------------------------------

        /// <summary>Opens every calculator with its examples, in both unit systems, and lists what does not work.</summary>
        public string CheckAll()
        {
            // Each change of Checked below raises ChangeSystem through the handler. Oilfield runs
            // first, and the form is left in metric.
            List<string> problems = new List<string>();
            foreach (bool metric in new bool[] { false, true })
            {
                metricUnits.Checked = metric;
                // Clearing metricUnits does not check its partner, so oilfield is set as well.
                oilfield.Checked = !metric;
                foreach (Calculator calculator in Calculators.All)
                {
                    // Open returns false when the id is not a catalogue key.
                    if (!Open(calculator.Id)) { problems.Add(calculator.Id + ": not in the list"); continue; }
                    // No results means the examples failed; the note holds the reason, and only
                    // this message is tagged with the unit system.
                    if (results == null) { problems.Add(calculator.Id + (metric ? " (metric)" : string.Empty) + ": " + note.Text); continue; }
                    foreach (Row row in outputs)
                        if (row.Box.Text.Length == 0) problems.Add(calculator.Id + ": no " + row.Field.Label);
                    // One title row plus one row per input and result is expected.
                    if (Table().Count != 1 + calculator.Inputs.Length + calculator.Outputs.Length)
                        problems.Add(calculator.Id + ": the table for the sheet is short");
                }
            }
            // An empty string when every calculator passes.
            return string.Join("; ", problems.ToArray());
        }
    }

}
