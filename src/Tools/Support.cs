using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tools
{
    /// <summary>
    ///     A plain HWND wrapped so a Windows Forms dialog can take Excel as its
    ///     parent.
    /// </summary>
    sealed class ExcelWindow : IWin32Window
    {
        /// <summary>
        /// The handle arrives as an int, as Excel's Hwnd property returns it, and is widened here
        /// into an IntPtr.
        /// </summary>
        public ExcelWindow(int handle)
        {
            Handle = new IntPtr(handle);
        }

        public IntPtr Handle { get; private set; }
    }

    /// <summary>
    ///     A small modal dialog built in code: one row per question, a label
    ///     beside its answer, with OK and Cancel at the bottom.
    /// </summary>
    sealed class ToolDialog : Form
    {
        const int AnswerWidth = 240;
        readonly TableLayoutPanel rows;

        public ToolDialog(String title, String explanation)
        {
            Text = title;
            Font = new Font("Segoe UI", 9f);
            Icon = Properties.Resources.Selnoren_Icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            rows = new TableLayoutPanel {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill
            };
            // Both columns are auto-sized, so the label column fits its longest label.
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Controls.Add(rows);

            if (!String.IsNullOrEmpty(explanation))
            {
                Label note = new Label {
                    Text = explanation,
                    AutoSize = true,
                    MaximumSize = new Size(410, 0),
                    Margin = new Padding(3, 0, 3, 12)
                };
                rows.Controls.Add(note);
                rows.SetColumnSpan(note, 2);
            }
        }

        T Row<T>(String label, T answer) where T : Control
        {
            rows.Controls.Add(new Label {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 6, 8, 6)
            });
            // Every answer gets the same width, so the answer column lines up whatever the control
            // type.
            answer.Width = AnswerWidth;
            answer.Anchor = AnchorStyles.Left;
            rows.Controls.Add(answer);
            return answer;
        }

        public TextBox AskText(String label, String value)
        {
            return Row(label, new TextBox { Text = value ?? String.Empty });
        }

        public NumericUpDown AskNumber(String label, decimal value, decimal least, decimal most)
        {
            NumericUpDown answer = new NumericUpDown { Minimum = least, Maximum = most };
            // The start value is clamped first, because assigning a Value outside Minimum and
            // Maximum throws.
            answer.Value = Math.Max(least, Math.Min(most, value));
            return Row(label, answer);
        }

        public ComboBox AskChoice(String label, int chosen, params String[] choices)
        {
            ComboBox answer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            answer.Items.AddRange(choices);
            // The index is clamped into range. With an empty choices array this gives -1, which
            // leaves nothing selected.
            answer.SelectedIndex = Math.Max(0, Math.Min(choices.Length - 1, chosen));
            return Row(label, answer);
        }

        /// <summary>
        ///     A check box spans both columns rather than sitting beside a label:
        ///     its own text is the label, as it is everywhere else in Windows.
        /// </summary>
        public CheckBox AskYesNo(String text, bool value)
        {
            CheckBox answer = new CheckBox {
                Text = text,
                Checked = value,
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 6)
            };
            rows.Controls.Add(answer);
            rows.SetColumnSpan(answer, 2);
            return answer;
        }

        /// <summary>
        ///     Adds the OK and Cancel buttons, shows the dialog modally against
        ///     <paramref name="owner"/> and reports whether it was confirmed.
        /// </summary>
        public bool Ask(IWin32Window owner)
        {
            FlowLayoutPanel buttons = new FlowLayoutPanel {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 12, 0, 0)
            };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            buttons.Controls.Add(cancel); // Right to Left: Cancel is added first so it sits right-most.
            buttons.Controls.Add(ok);
            // The buttons are added only here, after every question, so they always end up as the
            // last row.
            rows.Controls.Add(buttons);
            rows.SetColumnSpan(buttons, 2);
            // Mono gives the auto-sized columns no width for controls that span both, so the table
            // is made as wide as its widest control, as Windows lays it out anyway.
            int widest = 0;
            foreach (Control control in rows.Controls)
                widest = Math.Max(widest, control.PreferredSize.Width + control.Margin.Horizontal);
            rows.MinimumSize = new Size(widest, 0);

            // Enter confirms and Escape cancels the dialog.
            AcceptButton = ok;
            CancelButton = cancel;
            // Any way of closing other than OK, including the title-bar close box, counts as not
            // confirmed.
            return ShowDialog(owner) == DialogResult.OK;
        }
    }

    /// <summary>
    ///     One cell that the range walk found, addressed through the area it
    ///     belongs to (<see cref="Area"/>) and its position inside that area.
    /// </summary>
    struct Visited
    {
        public Excel.Range Area;
        public int Row;
        public int Column;
        public Object Value;
        public Boolean HasFormula;
        public String Formula;

        public Excel.Range Cell {
            get { return (Excel.Range)Area.Cells[Row, Column]; }
        }

        /// <summary>True when the cell stands for an Excel error rather than a value.</summary>
        public Boolean IsError {
            // Value2 and Value return an Excel error as an Int32 code, whereas numbers come back
            // as Double, so Int32 only ever means an error.
            get { return Value is Int32; }
        }

        /// <summary>
        ///     The value of the cell as text, converted with the current culture;
        ///     empty when the cell has no value.
        /// </summary>
        public String Text {
            get { return Value == null ? String.Empty : Convert.ToString(Value, System.Globalization.CultureInfo.CurrentCulture); }
        }
    }

    /// <summary>
    ///     Small, late-bound helpers over an Excel Range.
    /// </summary>
    static class Sel
    {
        /// <summary>Excel's constant for "no fill".</summary>
        public const Int32 NoFill = (Int32)Excel.XlColorIndex.xlColorIndexNone;

        /// <summary>Number of cells, or 0 when there is no selection.</summary>
        public static Int64 Count(Excel.Range range)
        {
            return range == null ? 0 : Convert.ToInt64(range.CountLarge);
        }

        /// <summary>
        ///     The part of a range that lies within its worksheet's UsedRange. A
        ///     full-column or full-sheet selection would otherwise make every tool
        ///     walk a million cells.
        /// </summary>
        public static Excel.Range InUse(Excel.Range range)
        {
            if (range == null) return null;
            Excel.Worksheet sheet = range.Worksheet;
            // Intersect returns null when the range lies wholly outside the used area, and Visible
            // then passes that null on.
            return sheet.Application.Intersect(range, sheet.UsedRange);
        }

        /// <summary>
        ///     The cells of <paramref name="range"/> that are not on hidden rows or
        ///     columns, or null when none are.
        /// </summary>
        /// <remarks>
        ///     SpecialCells(xlCellTypeVisible) throws when nothing visible remains,
        ///     which is reported as null.
        /// </remarks>
        public static Excel.Range Visible(Excel.Range range)
        {
            if (range == null) return null;
            // Count is checked before SpecialCells, because a single-cell range makes SpecialCells
            // look at the whole sheet.
            if (Count(range) == 1)
            {
                // One cell: it is either hidden or itself; SpecialCells on a
                // single cell would look at the whole sheet instead.
                return Convert.ToBoolean(range.EntireRow.Hidden)
                    || Convert.ToBoolean(range.EntireColumn.Hidden)
                    ? null : range;
            }
            try { return range.SpecialCells(Excel.XlCellType.xlCellTypeVisible); }
            catch (System.Runtime.InteropServices.COMException) { return null; }
        }

        /// <summary><see cref="InUse"/> then <see cref="Visible"/> - what reading walks.</summary>
        public static Excel.Range VisibleInUse(Excel.Range range)
        {
            return Visible(InUse(range));
        }

        /// <summary>
        ///     Every cell of <paramref name="cells"/> with its value <b>and</b> its
        ///     formula, read once per contiguous area rather than cell by cell.
        ///     With <paramref name="dates"/> the values are read through Value, so
        ///     dates arrive as DateTime; otherwise through Value2.
        /// </summary>
        public static IEnumerable<Visited> Each(Excel.Range cells, Boolean dates = false)
        {
            if (cells == null) yield break;
            // A multi-area selection is walked one area at a time, because Value2 on a multi-area
            // range gives only its first area.
            foreach (Excel.Range area in cells.Areas)
            {
                Object values = dates ? area.get_Value(Excel.XlRangeValueDataType.xlRangeValueDefault) : area.Value2;
                // Formula is read for the whole area at once, like the values; a cell without a
                // formula comes back as its constant, which IsFormula rejects.
                Object formulas = area.Formula;
                Object[,] valueBlock = values as Object[,];
                Object[,] formulaBlock = formulas as Object[,];

                // Without this branch a one-cell area would fail the cast to Object[,] and the
                // walk could not index it.
                if (valueBlock == null)
                {
                    // Single-cell areas may be scalars rather than 1x1 arrays.
                    yield return new Visited { Area = area, Row = 1, Column = 1,
                        Value = values, HasFormula = IsFormula(formulas),
                        Formula = IsFormula(formulas) ? (String)formulas : null };
                    continue;
                }
                // The arrays from Excel are normally 1-based, but the bounds are read rather than
                // assumed, and Row and Column are rebased so that 1,1 is always the top-left cell
                // of the area.
                Int32 row0 = valueBlock.GetLowerBound(0);
                Int32 col0 = valueBlock.GetLowerBound(1);
                for (Int32 r = row0; r <= valueBlock.GetUpperBound(0); r++)
                {
                    for (Int32 c = col0; c <= valueBlock.GetUpperBound(1); c++)
                    {
                        yield return new Visited {
                            Area = area, Row = r - row0 + 1, Column = c - col0 + 1,
                            Value = valueBlock[r, c],
                            HasFormula = formulaBlock != null && IsFormula(formulaBlock[r, c]),
                            Formula = formulaBlock != null && IsFormula(formulaBlock[r, c])
                                ? (String)formulaBlock[r, c] : null
                        };
                    }
                }
            }
        }

        static Boolean IsFormula(Object formula)
        {
            String text = formula as String;
            // A lone "=" is text, not a formula, so at least one character must follow it.
            return text != null && text.Length > 1 && text[0] == '=';
        }

        /// <summary>The cell <paramref name="columns"/> columns away, or null when that falls off the sheet.</summary>
        public static Excel.Range Beside(Excel.Range cell, Int32 columns)
        {
            Int32 column = cell.Column + columns;
            // This is checked before Offset, which would throw on a column that falls off the
            // sheet; column 1 with -1 gives null.
            if (column < 1 || column > cell.Worksheet.Columns.Count) return null;
            return cell.Offset[0, columns];
        }

        /// <summary>
        ///     Writes a .NET value to <paramref name="target"/> through Range.Value
        ///     with xlRangeValueDefault.
        /// </summary>
        public static void WriteTyped(Excel.Range target, Object value)
        {
            target.set_Value(Excel.XlRangeValueDataType.xlRangeValueDefault, value);
        }

        /// <summary>The rows touched by <paramref name="cells"/>, increasing distinct 1-based indices.</summary>
        public static List<Int32> Rows(Excel.Range cells)
        {
            // A SortedSet removes rows shared by overlapping or stacked areas; with areas A1:A3
            // and A2:B5 the result is 1,2,3,4,5.
            SortedSet<Int32> rows = new SortedSet<Int32>();
            // Null gives an empty list rather than null, so callers can loop over the result
            // directly.
            if (cells == null) return new List<Int32>();
            foreach (Excel.Range area in cells.Areas)
            {
                Int32 first = Convert.ToInt32(area.Row), count = Convert.ToInt32(area.Rows.Count);
                for (Int32 row = first; row < first + count; row++) rows.Add(row);
            }
            return new List<Int32>(rows);
        }
    }

    /// <summary>
    ///     Runs a block with screen updating suspended, and while workbooks are
    ///     being opened also with events, alerts and macros suspended. Everything
    ///     is restored on dispose.
    /// </summary>
    sealed class Quiet : IDisposable
    {
        readonly Excel.Application app;
        readonly Boolean openingFiles, screenUpdating, enableEvents, displayAlerts;
        readonly Microsoft.Office.Core.MsoAutomationSecurity security;

        public Quiet(Excel.Application app, Boolean openingFiles = false)
        {
            this.app = app;
            this.openingFiles = openingFiles;
            // Only the setting that was really in force is saved, so a nested Quiet hands back the
            // outer block's state rather than forcing updating back on.
            screenUpdating = app.ScreenUpdating;
            app.ScreenUpdating = false;
            if (openingFiles)
            {
                enableEvents = app.EnableEvents;
                displayAlerts = app.DisplayAlerts;
                security = app.AutomationSecurity;
                app.EnableEvents = false;
                app.DisplayAlerts = false;
                // Macros stay disabled for as long as the block runs, so auto-run code in the
                // workbooks being opened does not fire.
                app.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
            }
        }

        public void Dispose()
        {
            if (openingFiles)
            {
                try { app.AutomationSecurity = security; } catch (COMException) { }
                try { app.DisplayAlerts = displayAlerts; } catch (COMException) { }
                try { app.EnableEvents = enableEvents; } catch (COMException) { }
            }
            try { app.ScreenUpdating = screenUpdating; } catch (COMException) { }
        }
    }

    sealed class Gathered
    {
        public readonly List<String> Problems = new List<String>();
        public Excel.Workbook Target;
        public Int32 Files, Sheets, Rows;
    }
}
