/*
 * Maps command ids to handler methods and runs them for Excel. Run looks the id up in the table
 * and makes sure a workbook is open. It then passes the handler and its MovesSheets flag to
 * Globals.ThisAddIn.RunTool and turns InvalidOperationException and COMException into message
 * boxes. Most handlers read the selection or the active sheet, ask for options through a
 * ToolDialog, and hand the work to a worker class such as CellTools, CommentTools, RowTools,
 * CountTools, SheetTools, WorkbookTools or FormulaTools. They then report the Outcome or Gathered
 * result. The static last* fields carry each dialog's answers over to its next opening.
 * InsertFunction is a second entry point that puts one function into the active cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Linq;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tools
{
    // Runs the Selnoren Tools commands.
    internal static class ToolCommands
    {
        /// <summary>
        /// The single table behind Ids, Has, AsksNothing and Run. Keys use the default string
        /// comparer, so a lookup must match the id exactly, including case. Every entry flagged
        /// AsksNothing points at a handler that opens no ToolDialog. The MovesSheets flag is handed
        /// to RunTool unchanged.
        /// </summary>
        private static readonly Dictionary<string, Tool> tools = new Dictionary<string, Tool>
        {
            { "toolAddText", new Tool { Run = AddText } },
            { "toolFillVisible", new Tool { Run = FillVisible } },
            { "toolMarkOk", new Tool { Run = MarkOk, AsksNothing = true } },
            { "toolFlagText", new Tool { Run = FlagText } },
            { "toolExtractSentences", new Tool { Run = ExtractSentences } },
            { "toolColorText", new Tool { Run = ColorText } },
            { "toolClearEmptyText", new Tool { Run = ClearEmptyText } },
            { "toolDropSpaces", new Tool { Run = DropSpaces } },
            { "toolRound", new Tool { Run = Round } },
            { "toolExtractNumbers", new Tool { Run = ExtractNumbers } },
            { "toolAddDays", new Tool { Run = AddDays } },
            { "toolCellToComment", new Tool { Run = CellToComment } },
            { "toolCommentToCell", new Tool { Run = CommentToCell } },
            { "toolCommentFromColumn", new Tool { Run = CommentFromColumn } },
            { "toolCommentFont", new Tool { Run = CommentFont } },
            { "toolDeleteComments", new Tool { Run = DeleteComments } },
            { "toolFitRows", new Tool { Run = FitRows, AsksNothing = true } },
            { "toolBandRows", new Tool { Run = BandRows } },
            { "toolDeleteVisibleRows", new Tool { Run = DeleteVisibleRows } },
            { "toolCopyVisible", new Tool { Run = CopyVisible, AsksNothing = true } },
            { "toolUnmerge", new Tool { Run = Unmerge } },
            { "toolSelectionInfo", new Tool { Run = SelectionInfo } },
            { "toolCountText", new Tool { Run = CountText } },
            { "toolListUnique", new Tool { Run = ListUnique } },
            { "toolKeepSheets", new Tool { Run = KeepSheets, MovesSheets = true } },
            { "toolMoveSheets", new Tool { Run = MoveSheets, MovesSheets = true } },
            { "toolShowAllRows", new Tool { Run = ShowAllRows } },
            { "toolNormalView", new Tool { Run = NormalView, AsksNothing = true } },
            { "toolZoomSheets", new Tool { Run = ZoomSheets } },
            { "toolAllToA1", new Tool { Run = AllToA1, AsksNothing = true } },
            { "toolDeleteNames", new Tool { Run = DeleteNames } },
            { "toolCombineWorkbooks", new Tool { Run = CombineWorkbooks, MovesSheets = true } },
            { "toolMergeIntoOneSheet", new Tool { Run = MergeIntoOneSheet, MovesSheets = true } },
            { "toolFunctionsToValues", new Tool { Run = FunctionsToValues } }
        };

        /// <summary>
        /// One entry of the table. The fields are public so the collection initializer above can
        /// set them. A flag left unset stays false.
        /// </summary>
        private sealed class Tool
        {
            /// <summary>
            /// The handler. Run calls it only through Globals.ThisAddIn.RunTool, never directly.
            /// </summary>
            public Action Run;
            /// <summary>
            /// Passed as RunTool's second argument. It is set only for the handlers that delete,
            /// move, copy or gather sheets and workbooks.
            /// </summary>
            public bool MovesSheets;
            /// <summary>
            /// Read only through the public AsksNothing(id). It marks handlers that act at once
            /// without a dialog.
            /// </summary>
            public bool AsksNothing;
        }

        /// <summary>
        /// The fill value handed to RowTools.Band for the banded rows.
        /// </summary>
        private const int BandGrey = 14277081;

        /// <summary>
        /// The last* fields persist for the whole process because they are static. Each handler
        /// writes its fields only after its own dialog is confirmed and its required entries pass
        /// their checks, so a cancelled dialog leaves the previous answers in place. Integer fields
        /// named Where, Scope, Which, Into or Cells hold combo box indexes, where 0 is the first
        /// choice listed.
        /// </summary>
        private static string lastAddedText = string.Empty;
        private static int lastAddedWhere;
        private static string lastFill = string.Empty;
        private static string lastFlagText = string.Empty;
        private static bool lastFlagCase;
        /// <summary>
        /// Default mark written by Flag Text until the user types another one.
        /// </summary>
        private static string lastFlagValue = "1";
        private static int lastFlagOffset = 1;
        /// <summary>
        /// Default separator for Extract Sentences, so text is split into sentences at each full
        /// stop.
        /// </summary>
        private static string lastSplitAt = ".";
        private static string lastSplitWord = string.Empty;
        private static int lastSplitOffset = 1;
        private static string lastColoredText = string.Empty;
        private static bool lastColoredCase;
        /// <summary>
        /// Starting color of the picker in Color Text. It is overwritten by each accepted pick.
        /// </summary>
        private static Color lastColor = Color.Red;
        /// <summary>
        /// Index into the Drop Spaces choices, cast straight to CellTools.Spaces.
        /// </summary>
        private static int lastSpaces;
        private static int lastDigits = 2;
        /// <summary>
        /// These four indexes are cast to CellTools.Ends and CellTools.Which, or compared with 0,
        /// in ExtractNumbers.
        /// </summary>
        private static int lastNumberStart;
        private static int lastNumberEnd;
        private static int lastNumberWhich;
        private static int lastNumberTarget;
        private static bool lastNumberAsText;
        private static int lastDays = 1;
        private static int lastCommentOffset = 1;
        private static int lastCommentScope;
        /// <summary>
        /// Starting font size for Comment Font. It lies inside the box's allowed range of 6 to 72.
        /// </summary>
        private static int lastCommentSize = 9;
        private static string lastCountedText = string.Empty;
        private static bool lastCountedCase;
        private static int lastZoomColumns = 10;
        /// <summary>
        /// Last folder browsed. AskFolder reuses it as the browser's starting path, even when that
        /// folder turned out to hold no workbooks.
        /// </summary>
        private static string lastFolder = string.Empty;
        private static int lastCombineInto;
        private static string lastExcept = string.Empty;
        private static bool lastNameAfterFile = true;
        private static int lastValuesScope;
        private static int lastMergeWhich;
        private static string lastMergeName = string.Empty;
        private static int lastMergeCells;
        /// <summary>
        /// Default range for Merge Into One Sheet. It is replaced only by a non-empty, trimmed
        /// entry.
        /// </summary>
        private static string lastMergeRange = "A1:Z70";

        public static IEnumerable<string> Ids => tools.Keys;

        public static bool Has(string id) => tools.ContainsKey(id);

        /// <summary>
        /// Returns false for an unknown id as well as for a tool that asks questions.
        /// </summary>
        public static bool AsksNothing(string id) =>
            tools.TryGetValue(id, out Tool tool) && tool.AsksNothing;

        public static void Run(string id)
        {
            // An unknown id is ignored silently, with no message.
            if (!tools.TryGetValue(id, out Tool tool))
                return;

            // Every handler assumes an active workbook, and several dereference App.ActiveWorkbook
            // without a null check. The check is done here once, before any of them runs.
            if (App.ActiveWorkbook == null)
            {
                Say("Open a workbook first.");
                return;
            }
            try
            {
                // The handler runs inside RunTool. Any exception that escapes RunTool and is one
                // of the two types below becomes a message box. Other exception types pass on to
                // Run's caller.
                Globals.ThisAddIn.RunTool(tool.Run, tool.MovesSheets);
            }
            catch (InvalidOperationException error)
            {
                // The exception's message is shown to the user word for word, so its text must
                // read as a user message.
                Say(error.Message);
            }
            catch (COMException error)
            {
                // Nothing here undoes work. Changes made before the COM failure remain in the
                // workbook, which is what the message tells the user.
                Say("Excel would not let the tool finish:\n\n" + error.Message
                    + "\n\nWhat it had done until then stays done.");
            }
        }

        /// <summary>
        /// Read anew on each use from the add-in's Application object.
        /// </summary>
        private static Excel.Application App => Globals.ThisAddIn.Application;

        /// <summary>
        /// Builds a new ExcelWindow from Excel's main window handle on every access. Message boxes
        /// and dialogs are owned by Excel's window and stay in front of it.
        /// </summary>
        private static IWin32Window Owner => new ExcelWindow(App.Hwnd);

        // ---------------------------------------------------------------- helpers

        private static void Say(string text)
        {
            MessageBox.Show(Owner, text, "Selnoren Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static bool Confirm(string text)
        {
            // The second button, Cancel, is the default, so pressing Enter declines. Only an
            // explicit OK returns true.
            return MessageBox.Show(Owner, text, "Selnoren Tools", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK;
        }

        /// <summary>
        /// Formats with group separators in the current culture and adds a plain "s" unless the
        /// count is exactly 1. Count(1, "cell") gives "1 cell", Count(0, "cell") gives "0 cells",
        /// and Count(1234, "whole row") gives "1,234 whole rows" under an English culture.
        /// </summary>
        private static string Count(long count, string thing) =>
            count.ToString("N0", CultureInfo.CurrentCulture) + " " + thing + (count == 1 ? string.Empty : "s");

        /// <summary>
        /// Builds a summary from an Outcome's Changed, Formulas and Skipped counts. With the
        /// defaults, Changed 3, Formulas 1 and Skipped 0 give "3 cells changed." and then "1 cell
        /// with a formula left alone." on a new line. With Changed 0 the text is "Nothing to do: no
        /// cell was changed.". The Formulas line always says "cell", whatever thing is.
        /// </summary>
        private static void Report(Outcome done, string thing = "cell", string verb = "changed",
            string whySkipped = "could not be changed")
        {
            StringBuilder text = new StringBuilder();
            text.Append(done.Changed > 0
                ? Count(done.Changed, thing) + " " + verb + "."
                : "Nothing to do: no " + thing + " was " + verb + ".");
            if (done.Formulas > 0)
                text.Append("\n" + Count(done.Formulas, "cell") + " with a formula left alone.");
            if (done.Skipped > 0)
                text.Append("\n" + Count(done.Skipped, thing) + " " + whySkipped + ".");
            Say(text.ToString());
        }

        /// <summary>
        /// Selection is null or some other object when no cell range is selected, for example when
        /// a chart or a shape is. The cast then yields null. The user is told before null is
        /// returned, so callers just return without saying anything more.
        /// </summary>
        private static Excel.Range Selected()
        {
            Excel.Range range = App.Selection as Excel.Range;
            if (range == null)
                Say("Select the cells to work on first.");
            return range;
        }

        /// <summary>
        /// Adds a content-protection check to Selected for tools that write. A protected sheet gets
        /// its own message, and null is returned like a missing selection.
        /// </summary>
        private static Excel.Range SelectedToChange()
        {
            Excel.Range range = Selected();
            if (range != null && range.Worksheet.ProtectContents)
            {
                Say("This sheet is protected. Unprotect it first.");
                return null;
            }
            return range;
        }

        /// <summary>
        /// With all false, the result holds only the workbook's active sheet, and is empty when
        /// that sheet is a chart sheet. With all true, it holds every worksheet in tab order. Chart
        /// sheets are not in the Worksheets collection.
        /// </summary>
        private static List<Excel.Worksheet> Worksheets(Excel.Workbook workbook, bool all)
        {
            List<Excel.Worksheet> sheets = new List<Excel.Worksheet>();
            if (!all)
            {
                Excel.Worksheet active = workbook.ActiveSheet as Excel.Worksheet;
                if (active != null)
                    sheets.Add(active);
                return sheets;
            }
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
                sheets.Add(sheet);
            return sheets;
        }

        /// <summary>
        /// Each line starts with a newline and three spaces, so the result can be appended straight
        /// after a sentence. With 20 lines and most 15, it lists 15 and then "... and 5 more".
        /// Nothing is added for an empty list.
        /// </summary>
        private static string Listed(IList<string> lines, int most)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < lines.Count && i < most; i++)
                text.Append("\n   " + lines[i]);
            if (lines.Count > most)
                text.Append("\n   ... and " + (lines.Count - most).ToString() + " more");
            return text.ToString();
        }

        // ---------------------------------------------------------------- cells

        private static void AddText()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            string text;
            int where;
            using (ToolDialog dialog = new ToolDialog("Add Text",
                "Adds text to every visible cell of the selection that holds something. "
                + "Cells with a formula are left alone."))
            {
                TextBox textBox = dialog.AskText("Text to add:", lastAddedText);
                ComboBox whereBox = dialog.AskChoice("Where:", lastAddedWhere,
                    "After what the cell holds", "Before what the cell holds");
                // Cancelling or leaving the text empty ends the tool without storing anything.
                if (!dialog.Ask(Owner) || textBox.Text.Length == 0)
                    return;
                // The chained assignment stores the answers for the next time the dialog opens and
                // uses them for this run.
                text = lastAddedText = textBox.Text;
                where = lastAddedWhere = whereBox.SelectedIndex;
            }
            // Index 1 is the second choice, "Before what the cell holds", so true means the text
            // is placed before the cell's content.
            Report(CellTools.AddText(range, text, where == 1));
        }

        private static void FillVisible()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            string text;
            using (ToolDialog dialog = new ToolDialog("Fill Visible Cells",
                "Writes the same thing into every visible cell of the selection, over what is there. "
                + "Rows hidden by a filter are not touched."))
            {
                TextBox textBox = dialog.AskText("Write:", lastFill);
                if (!dialog.Ask(Owner) || textBox.Text.Length == 0)
                    return;
                text = lastFill = textBox.Text;
            }
            // Only the verb differs from the default report, so results read as "N cells filled.".
            Report(CellTools.Fill(range, text), verb: "filled");
        }

        /// <summary>
        /// This tool opens no dialog and shows no report. The Outcome from Fill is discarded.
        /// </summary>
        private static void MarkOk()
        {
            Excel.Range range = SelectedToChange();
            if (range != null)
                CellTools.Fill(range, "OK");
        }

        private static void FlagText()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            string text;
            int offset;
            string value;
            bool matchCase;
            using (ToolDialog dialog = new ToolDialog("Flag Text",
                "Looks for a text in the visible cells of the selection and, in each row where it is "
                + "found, writes a mark into another column."))
            {
                TextBox textBox = dialog.AskText("Text to look for:", lastFlagText);
                CheckBox caseBox = dialog.AskYesNo("Match case", lastFlagCase);
                // The range of -500 to 500 allows columns on either side. Negative values point to
                // the left.
                NumericUpDown offsetBox = dialog.AskNumber("Columns to the right:", lastFlagOffset, -500, 500);
                TextBox valueBox = dialog.AskText("Write there:", lastFlagValue);
                // An offset of 0 would name the searched column itself. It is treated like a
                // cancel, with no message.
                if (!dialog.Ask(Owner) || textBox.Text.Length == 0 || offsetBox.Value == 0)
                    return;
                text = lastFlagText = textBox.Text;
                matchCase = lastFlagCase = caseBox.Checked;
                offset = lastFlagOffset = (int)offsetBox.Value;
                value = lastFlagValue = valueBox.Text;
            }
            // Counts are reported per row. Skipped rows are those CellTools could not mark because
            // the target column would fall off the sheet.
            Report(CellTools.FlagText(range, text, offset, value, matchCase), "row", "marked",
                "skipped: that column is off the sheet");
        }

        private static void ExtractSentences()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            string at;
            string word;
            int offset;
            using (ToolDialog dialog = new ToolDialog("Extract Sentences",
                "Splits the text of each visible cell and writes the parts that mention a word into "
                + "another column, over what is there."))
            {
                TextBox atBox = dialog.AskText("Split the text at:", lastSplitAt);
                TextBox wordBox = dialog.AskText("Keep parts that mention:", lastSplitWord);
                NumericUpDown offsetBox = dialog.AskNumber("Columns to the right:", lastSplitOffset, -500, 500);
                // Every entry is required. An empty separator, an empty word or a zero offset ends
                // the tool silently.
                if (!dialog.Ask(Owner) || atBox.Text.Length == 0 || wordBox.Text.Length == 0
                    || offsetBox.Value == 0)
                    return;
                at = lastSplitAt = atBox.Text;
                word = lastSplitWord = wordBox.Text;
                offset = lastSplitOffset = (int)offsetBox.Value;
            }
            Report(CellTools.ExtractSentences(range, at, word, offset), verb: "written",
                whySkipped: "skipped: that column is off the sheet");
        }

        private static void ColorText()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            string text;
            bool matchCase;
            using (ToolDialog dialog = new ToolDialog("Color Text",
                "Gives every occurrence of a text inside the visible cells of the selection a font "
                + "color. You pick the color next."))
            {
                TextBox textBox = dialog.AskText("Text to color:", lastColoredText);
                CheckBox caseBox = dialog.AskYesNo("Match case", lastColoredCase);
                if (!dialog.Ask(Owner) || textBox.Text.Length == 0)
                    return;
                // The text and the case choice are stored before the color picker opens, so they
                // are kept even if the picker is then cancelled.
                text = lastColoredText = textBox.Text;
                matchCase = lastColoredCase = caseBox.Checked;
            }

            int color;
            using (ColorDialog picker = new ColorDialog
            {
                Color = lastColor,
                FullOpen = true
            })
            {
                if (picker.ShowDialog(Owner) != DialogResult.OK)
                    return;
                // Stores the picked color for next time. It also converts the color to an OLE
                // color integer, the form Excel font colors take, for CellTools.ColorText.
                color = ColorTranslator.ToOle(lastColor = picker.Color);
            }
            Report(CellTools.ColorText(range, text, color, matchCase));
        }

        private static void ClearEmptyText()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            // This choice is not remembered. The box starts unchecked on every run.
            bool deleteEmptyFormulas;
            using (ToolDialog dialog = new ToolDialog("Clear Empty Text",
                "Some cells look empty but hold a text of no length, left behind when formulas were "
                + "pasted as values. They count as filled and stop Ctrl+arrow. This empties them for real."))
            {
                CheckBox formulaBox = dialog.AskYesNo(
                    "Also delete formulas whose result is an empty text", false);
                if (!dialog.Ask(Owner))
                    return;
                deleteEmptyFormulas = formulaBox.Checked;
            }
            Report(CellTools.ClearEmptyText(range, deleteEmptyFormulas), verb: "emptied");
        }

        private static void DropSpaces()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            using (ToolDialog dialog = new ToolDialog("Drop Spaces",
                "Takes spaces out of the text in the visible cells of the selection. "
                + "Cells in hidden rows and columns are not touched, and cells with a formula are left "
                + "alone. What is left stays text: 007 does not become 7."))
            {
                ComboBox spacesBox = dialog.AskChoice("Spaces to drop:", lastSpaces,
                    "At the start and the end", "At the ends, and doubled ones", "All of them");
                if (!dialog.Ask(Owner))
                    return;
                lastSpaces = spacesBox.SelectedIndex;
            }
            // The combo index is cast to CellTools.Spaces, so the order of the three choices above
            // must match the order of that enum's values.
            Report(CellTools.DropSpaces(range, (CellTools.Spaces)lastSpaces));
        }

        private static void Round()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            bool includeFormulas;
            using (ToolDialog dialog = new ToolDialog("Round",
                "Rounds the numbers in the visible cells of the selection. "
                + "The numbers themselves change, not just how they are shown."))
            {
                // The box accepts -9 to 12 decimal places. The value is stored and passed on
                // unchanged.
                NumericUpDown digitsBox = dialog.AskNumber("Decimal places:", lastDigits, -9, 12);
                CheckBox formulaBox = dialog.AskYesNo(
                    "Also cells with a formula (the formula is replaced by its rounded result)", false);
                if (!dialog.Ask(Owner))
                    return;
                lastDigits = (int)digitsBox.Value;
                includeFormulas = formulaBox.Checked;
            }
            Report(CellTools.Round(range, lastDigits, includeFormulas), "number", "rounded");
        }

        private static void ExtractNumbers()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            using (ToolDialog dialog = new ToolDialog("Extract Numbers",
                "Takes a number out of the text of each cell in the selection, for example 12 out of "
                + "\"N12-345\"."))
            {
                // One list serves both the start box and the end box. Its order must match
                // CellTools.Ends, because both indexes are cast to it.
                string[] endings =
                {
                    "Anything", "A digit", "Something else than a digit"
                };
                ComboBox startBox = dialog.AskChoice("Only cells that start with:", lastNumberStart, endings);
                ComboBox endBox = dialog.AskChoice("... and end with:", lastNumberEnd, endings);
                ComboBox whichBox = dialog.AskChoice("Take:", lastNumberWhich,
                    "The first number", "The numbers between first and last", "The last number");
                ComboBox whereBox = dialog.AskChoice("Write it:", lastNumberTarget,
                    "Into the next column", "Over the cell itself");
                CheckBox asTextBox = dialog.AskYesNo("Keep it as text (leading zeros stay)", lastNumberAsText);
                if (!dialog.Ask(Owner))
                    return;
                lastNumberStart = startBox.SelectedIndex;
                lastNumberEnd = endBox.SelectedIndex;
                lastNumberWhich = whichBox.SelectedIndex;
                lastNumberTarget = whereBox.SelectedIndex;
                lastNumberAsText = asTextBox.Checked;
            }
            // True for the fourth argument means index 0, "Into the next column". Skipped cells
            // are reported as having no next column. The three indexes are cast to CellTools
            // enums, so each choice order must match its enum.
            Report(CellTools.ExtractNumbers(range, (CellTools.Ends)lastNumberStart,
                (CellTools.Ends)lastNumberEnd, (CellTools.Which)lastNumberWhich,
                lastNumberTarget == 0, lastNumberAsText),
                "number", "written", "skipped: there is no next column");
        }

        private static void AddDays()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            bool allSheets;
            using (ToolDialog dialog = new ToolDialog("Shift Dates",
                "Moves the dates in the visible cells of the selection on by a number of days. "
                + "A negative number moves them back. Dates worked out by a formula are left alone."))
            {
                NumericUpDown daysBox = dialog.AskNumber("Days:", lastDays, -100000, 100000);
                CheckBox sheetsBox = dialog.AskYesNo(
                    "Do the same in these cells on every sheet of the workbook", false);
                // A shift of 0 days changes nothing and ends the tool silently.
                if (!dialog.Ask(Owner) || daysBox.Value == 0)
                    return;
                lastDays = (int)daysBox.Value;
                allSheets = sheetsBox.Checked;
            }
            if (!allSheets)
            {
                Report(CellTools.AddDays(range, lastDays), "date", "moved");
                return;
            }

            Outcome done = new Outcome();
            // The absolute A1 address, for example $B$2:$D$10, is read from the active sheet's
            // selection. It is resolved again on every worksheet, so each sheet is changed at the
            // same place.
            string address = range.Address[true, true, Excel.XlReferenceStyle.xlA1];
            // The workbook is taken from the selection's sheet, whose Parent is its workbook. The
            // list includes worksheets only.
            foreach (Excel.Worksheet sheet in Worksheets((Excel.Workbook)range.Worksheet.Parent, true))
            {
                if (sheet.ProtectContents)
                {
                    // Here Skipped counts protected sheets, one per sheet, not dates. Only Changed
                    // and Formulas are summed from each sheet's Outcome.
                    done.Skipped++;
                    continue;
                }
                Outcome one = CellTools.AddDays(sheet.Range[address], lastDays);
                done.Changed += one.Changed;
                done.Formulas += one.Formulas;
            }
            Report(done, "date", "moved", "skipped: a protected sheet");
        }

        // ------------------------------------------------------------- comments

        private static void CellToComment()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            bool emptyCells;
            using (ToolDialog dialog = new ToolDialog("Cell to Comment",
                "Makes what each visible, filled cell of the selection shows its comment. "
                + "A comment the cell had is replaced."))
            {
                // Not remembered, so the box starts unticked on each run.
                CheckBox emptyBox = dialog.AskYesNo("Empty the cells afterwards", false);
                if (!dialog.Ask(Owner))
                    return;
                emptyCells = emptyBox.Checked;
            }
            // Counted per comment. Cells the worker could not handle are reported as comments that
            // could not be written.
            Report(CommentTools.FromCells(range, emptyCells), "comment", "written", "could not be written");
        }

        private static void CommentToCell()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            bool deleteComments;
            using (ToolDialog dialog = new ToolDialog("Comment to Cell",
                "Writes each comment in the selection into its cell, over what the cell holds. "
                + "Cells without a comment are not touched."))
            {
                // Starts ticked on every run, so comments are removed unless the user unticks the
                // box.
                CheckBox deleteBox = dialog.AskYesNo("Delete the comments afterwards", true);
                if (!dialog.Ask(Owner))
                    return;
                deleteComments = deleteBox.Checked;
            }
            Report(CommentTools.ToCells(range, deleteComments), verb: "written");
        }

        private static void CommentFromColumn()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            using (ToolDialog dialog = new ToolDialog("Comment from Column",
                "Gives each visible cell of the selection a comment that says what a cell in another "
                + "column of its row shows. A comment the cell had is replaced."))
            {
                NumericUpDown offsetBox = dialog.AskNumber("Columns to the right:", lastCommentOffset, -500, 500);
                // An offset of 0 would point at the cell itself, so it ends the tool without a
                // message.
                if (!dialog.Ask(Owner) || offsetBox.Value == 0)
                    return;
                lastCommentOffset = (int)offsetBox.Value;
            }
            Report(CommentTools.FromColumn(range, lastCommentOffset), "comment", "written",
                "could not be written");
        }

        private static void CommentFont()
        {
            // Uses Selected, not SelectedToChange, so no protection check is made here before
            // comment fonts are changed.
            Excel.Range range = Selected();
            if (range == null)
                return;

            bool fitBoxes;
            using (ToolDialog dialog = new ToolDialog("Comment Font Size", "Sets the font size of comments."))
            {
                ComboBox scopeBox = dialog.AskChoice("Which comments:", lastCommentScope,
                    "Those in the selection", "All on this sheet", "All in the workbook");
                NumericUpDown sizeBox = dialog.AskNumber("Font size:", lastCommentSize, 6, 72);
                CheckBox fitBox = dialog.AskYesNo("Make each comment box fit its text", true);
                if (!dialog.Ask(Owner))
                    return;
                lastCommentScope = scopeBox.SelectedIndex;
                lastCommentSize = (int)sizeBox.Value;
                fitBoxes = fitBox.Checked;
            }
            // Scope 0 passes the selection and limits the work to it. Scope 1 passes the active
            // sheet and no range. Scope 2 passes every worksheet of the selection's workbook and
            // no range. Only index 2 asks Worksheets for all sheets.
            Report(CommentTools.SetFont(Worksheets((Excel.Workbook)range.Worksheet.Parent, lastCommentScope == 2),
                lastCommentScope == 0 ? range : null, lastCommentSize, fitBoxes), "comment");
        }

        private static void DeleteComments()
        {
            Excel.Worksheet sheet = App.ActiveSheet as Excel.Worksheet;
            if (sheet == null)
                return;

            // The comments are counted before confirming, so the question can name the number. An
            // empty sheet ends with a message, and no confirmation is asked.
            int count = sheet.Comments.Count;
            if (count == 0)
            {
                Say("This sheet has no comments.");
                return;
            }
            if (!Confirm("Delete all " + Count(count, "comment") + " on sheet \"" + sheet.Name
                + "\"?\n\nThis cannot be undone."))
                return;
            // Runs after confirmation, with no report and no protection check here.
            CommentTools.DeleteAll(sheet);
        }

        // ----------------------------------------------------------------- rows

        private static void FitRows()
        {
            Excel.Range range = SelectedToChange();
            if (range != null)
                RowTools.Fit(range);
        }

        private static void BandRows()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            bool keepFilled;
            using (ToolDialog dialog = new ToolDialog("Band Rows",
                "Fills every second visible row of the selection with light grey. The rows in between "
                + "lose their fill, so that the bands come out clean again after filtering or sorting."))
            {
                CheckBox keepBox = dialog.AskYesNo("Keep cells that already have a fill color as they are", false);
                if (!dialog.Ask(Owner))
                    return;
                keepFilled = keepBox.Checked;
            }
            // The light fill and the keep flag go to RowTools, which bands the visible rows of the
            // selection.
            RowTools.Band(range, BandGrey, keepFilled);
        }

        private static void DeleteVisibleRows()
        {
            Excel.Range range = SelectedToChange();
            if (range == null)
                return;

            // Rows are counted first so the confirmation can give the exact number. The same
            // selection is then passed to DeleteVisible, so the count and the deletion work on the
            // same range.
            int rows = RowTools.CountVisible(range);
            if (rows == 0)
            {
                Say("The selection has no visible rows with anything in them.");
                return;
            }
            if (!Confirm("Delete " + Count(rows, "whole row") + " of sheet \"" + range.Worksheet.Name
                + "\"?\n\nThese are the visible rows the selection touches. Rows hidden by a filter stay. "
                + "This cannot be undone."))
                return;
            RowTools.DeleteVisible(range);
        }

        private static void CopyVisible()
        {
            // Uses Selected rather than SelectedToChange, so a selection on a protected sheet can
            // still be copied.
            Excel.Range range = Selected();
            if (range != null)
                RowTools.CopyVisible(range);
        }

        private static void Unmerge()
        {
            Excel.Worksheet sheet = App.ActiveSheet as Excel.Worksheet;
            if (sheet == null)
                return;

            // This tool works on the whole active sheet, not the selection, so it checks
            // protection itself instead of using SelectedToChange.
            if (sheet.ProtectContents)
            {
                Say("This sheet is protected. Unprotect it first.");
                return;
            }
            if (!Confirm("Split every merged block of cells on sheet \"" + sheet.Name
                + "\" back into single cells?\n\nThis cannot be undone."))
                return;
            RowTools.Unmerge(sheet);
        }

        // ----------------------------------------------------------- inspection

        private static void SelectionInfo()
        {
            Excel.Range range = Selected();
            if (range == null)
                return;

            // CountTools.Describe supplies every figure shown. This method only formats them.
            SelectionFacts facts = CountTools.Describe(range);
            StringBuilder text = new StringBuilder();
            // Uses false, false so the address appears without dollar signs, for example B2:D10.
            text.Append("Selection " + range.Address[false, false, Excel.XlReferenceStyle.xlA1] + "\n\n");
            text.Append(Count(facts.Cells, "cell") + " in " + Count(facts.Rows, "row") + " and "
                + Count(facts.Columns, "column"));
            // The number of separate blocks is mentioned only for a selection made of more than
            // one area.
            if (facts.Areas > 1)
                text.Append(", in " + Count(facts.Areas, "separate block"));
            text.Append(".\n" + Count(facts.Filled, "cell") + " filled, with "
                + Count(facts.Unique, "different value") + ".");
            // The average is Sum divided by Numbers, so it is computed only when at least one
            // number was found, which avoids dividing by zero. Sum 10 over 4 numbers shows an
            // average of 2.50.
            if (facts.Numbers > 0)
                text.Append("\n" + Count(facts.Numbers, "number") + ": sum "
                    + facts.Sum.ToString("N2", CultureInfo.CurrentCulture) + ", average "
                    + (facts.Sum / facts.Numbers).ToString("N2", CultureInfo.CurrentCulture) + ".");
            text.Append("\n\nThe workbook has " + Count(facts.Sheets, "sheet") + ".");
            Say(text.ToString());
        }

        private static void CountText()
        {
            Excel.Range range = Selected();
            if (range == null)
                return;

            using (ToolDialog dialog = new ToolDialog("Count Text",
                "Counts the cells of the selection that hold a text somewhere in what they hold."))
            {
                TextBox textBox = dialog.AskText("Text to look for:", lastCountedText);
                CheckBox caseBox = dialog.AskYesNo("Match case", lastCountedCase);
                // The text to look for is required. The case setting is remembered along with it.
                if (!dialog.Ask(Owner) || textBox.Text.Length == 0)
                    return;
                lastCountedText = textBox.Text;
                lastCountedCase = caseBox.Checked;
            }
            Say(Count(CountTools.CountText(range, lastCountedText, lastCountedCase), "cell")
                + " hold \"" + lastCountedText + "\".");
        }

        private static void ListUnique()
        {
            Excel.Range range = Selected();
            if (range == null)
                return;

            // Values are collected before asking for a target, so an empty selection ends before
            // any prompt.
            List<object> values = CountTools.UniqueValues(range);
            if (values.Count == 0)
            {
                Say("The selection holds no values.");
                return;
            }
            // Type 8 makes Excel's InputBox return a cell reference as a Range. When the user
            // cancels, the box returns false, the cast gives null, and the tool ends.
            Excel.Range start = App.InputBox("The selection holds " + Count(values.Count, "different value")
                + ".\nSelect the cell where the list is to start:", "List Unique Values", Type: 8) as Excel.Range;
            if (start == null)
                return;
            // The chosen cell may be on another sheet, so that sheet's protection is checked
            // separately from the selection's.
            if (start.Worksheet.ProtectContents)
            {
                Say("That sheet is protected. Unprotect it first.");
                return;
            }
            // Null means the list would run past the last row of the sheet.
            Excel.Range target = CountTools.Below(start, values.Count);
            if (target == null)
            {
                Say("There are not enough rows below that cell for the list.");
                return;
            }
            // Confirmation is asked only when CountA finds at least one non-empty cell in the
            // target block. A fully empty block is written without a question.
            if (App.WorksheetFunction.CountA(target) > 0
                && !Confirm("The " + Count(values.Count, "cell") + " from "
                    + target.Address[false, false, Excel.XlReferenceStyle.xlA1]
                    + " down are not all empty. Write over them?"))
                return;
            CountTools.WriteDown(start, values);
        }

        // --------------------------------------------------------------- sheets

        private static bool AskHowManySheets(string title, string explanation, out int keep)
        {
            Excel.Workbook workbook = App.ActiveWorkbook;
            keep = 0;
            // Sheets counts every sheet, including chart sheets. At least two are needed so that
            // one can stay and one can go.
            if (workbook.Sheets.Count < 2)
            {
                Say("This workbook has only one sheet.");
                return false;
            }
            Excel.Worksheet active = workbook.ActiveSheet as Excel.Worksheet;
            using (ToolDialog dialog = new ToolDialog(title, explanation))
            {
                // The box starts at the active worksheet's tab position, or at 1 when a chart
                // sheet is active. Its maximum is one less than the sheet count, so at least one
                // sheet always lies after the number kept. With 5 sheets and the third active, it
                // starts at 3 and allows 1 to 4.
                NumericUpDown keepBox = dialog.AskNumber("Sheets to keep here:",
                    active != null ? active.Index : 1, 1, workbook.Sheets.Count - 1);
                if (!dialog.Ask(Owner))
                    return false;
                keep = (int)keepBox.Value;
            }
            return true;
        }

        private static void KeepSheets()
        {
            Excel.Workbook workbook = App.ActiveWorkbook;
            if (!AskHowManySheets("Keep First Sheets",
                "Deletes every sheet after the first ones, counted from the left. Hidden sheets count too.",
                out int keep))
                return;

            // The names are read first so the confirmation can list up to 15 of them. DeleteAfter
            // is then given the same keep count.
            List<string> names = SheetTools.NamesAfter(workbook, keep);
            if (!Confirm("Delete these " + Count(names.Count, "sheet") + " of \"" + workbook.Name + "\"?"
                + Listed(names, 15) + "\n\nThis cannot be undone."))
                return;
            SheetTools.DeleteAfter(workbook, keep);
        }

        private static void MoveSheets()
        {
            Excel.Workbook workbook = App.ActiveWorkbook;
            if (!AskHowManySheets("Move Sheets Out",
                "Moves every sheet after the first ones, counted from the left, into a new workbook. "
                + "Hidden sheets count too.", out int keep))
                return;
            // Nothing is asked beyond the count, and the out result is discarded. No report
            // follows.
            SheetTools.MoveAfter(workbook, keep, out _);
        }

        private static void ShowAllRows()
        {
            Excel.Workbook workbook = App.ActiveWorkbook;
            bool allSheets;
            using (ToolDialog dialog = new ToolDialog("Show All Rows",
                "Shows the rows that filters hide. The filter arrows stay where they are."))
            {
                // The box always starts on "On this sheet". This choice is not remembered.
                ComboBox whereBox = dialog.AskChoice("Where:", 0,
                    "On this sheet", "On every sheet of the workbook");
                if (!dialog.Ask(Owner))
                    return;
                allSheets = whereBox.SelectedIndex == 1;
            }
            // Counted per sheet, and protected sheets are reported as skipped.
            Report(SheetTools.ShowAllRows(Worksheets(workbook, allSheets)), "sheet", whySkipped: "skipped: protected");
        }

        private static void NormalView()
        {
            // The Quiet object lives only for the SheetTools call. The using block disposes it
            // afterwards, even when the call throws.
            using (new Quiet(App, false))
                SheetTools.NormalView(App.ActiveWorkbook);
        }

        private static void ZoomSheets()
        {
            using (ToolDialog dialog = new ToolDialog("Zoom All Sheets",
                "Sets the zoom of every visible sheet so that its first columns just fill the window."))
            {
                NumericUpDown columnsBox = dialog.AskNumber("Columns to fit:", lastZoomColumns, 1, 500);
                if (!dialog.Ask(Owner))
                    return;
                lastZoomColumns = (int)columnsBox.Value;
            }
            // The column count is stored first, then used inside the Quiet scope in the same way
            // as NormalView.
            using (new Quiet(App, false))
                SheetTools.ZoomToColumns(App.ActiveWorkbook, lastZoomColumns);
        }

        private static void AllToA1()
        {
            using (new Quiet(App, false))
                SheetTools.AllToA1(App.ActiveWorkbook);
        }

        // -------------------------------------------------------------- names

        private static void DeleteNames()
        {
            Excel.Workbook workbook = App.ActiveWorkbook;
            bool keepPrinting;
            bool hidden;
            using (ToolDialog dialog = new ToolDialog("Delete Names",
                "Deletes the defined names of this workbook. Formulas that use a deleted name show "
                + "#NAME? afterwards."))
            {
                CheckBox printingBox = dialog.AskYesNo("Keep print areas and print titles", true);
                CheckBox hiddenBox = dialog.AskYesNo("Also delete hidden names", false);
                if (!dialog.Ask(Owner))
                    return;
                keepPrinting = printingBox.Checked;
                hidden = hiddenBox.Checked;
            }

            List<string> names = new List<string>();
            // The names are listed first with the same two flags that DeleteNames uses below. That
            // way the confirmation shows exactly the set about to be deleted.
            foreach (Excel.Name name in SheetTools.NamesToDelete(workbook, keepPrinting, hidden))
                names.Add(name.Name);
            // An empty list ends with a message before any confirmation.
            if (names.Count == 0)
            {
                Say("There are no such names in this workbook.");
                return;
            }
            if (!Confirm("Delete these " + Count(names.Count, "name") + " from \"" + workbook.Name + "\"?"
                + Listed(names, 15) + "\n\nThis cannot be undone."))
                return;
            // Counted per name. Names the worker could not remove are reported as could not be
            // deleted.
            Report(SheetTools.DeleteNames(workbook, keepPrinting, hidden), "name", "deleted", "could not be deleted");
        }

        // -------------------------------------------------------- workbooks

        // Asks for the folder and refuses a folder that has no workbooks in it.
        private static string AskFolder(string what)
        {
            using (FolderBrowserDialog browser = new FolderBrowserDialog
            {
                Description = what,
                SelectedPath = lastFolder,
                ShowNewFolderButton = false
            })
            {
                // Cancelling returns null and leaves lastFolder as it was.
                if (browser.ShowDialog(Owner) != DialogResult.OK)
                    return null;
                // Stored before the check below, so the next browse starts here even when this
                // folder is rejected.
                lastFolder = browser.SelectedPath;
            }
            // WorkbookTools.In lists the folder's workbooks. An empty list is reported here, so
            // callers only have to test for null.
            if (WorkbookTools.In(lastFolder).Count == 0)
            {
                Say("There are no Excel workbooks in\n" + lastFolder);
                return null;
            }
            return lastFolder;
        }

        /// <summary>
        /// Activates the target workbook only when it exists and at least one sheet reached it. The
        /// summary is followed by up to 10 problems under "Left out:".
        /// </summary>
        private static void Report(Gathered result, string summary)
        {
            if (result.Target != null && result.Sheets > 0)
                result.Target.Activate();
            StringBuilder text = new StringBuilder(summary);
            if (result.Problems.Count > 0)
                text.Append("\n\nLeft out:" + Listed(result.Problems, 10));
            Say(text.ToString());
        }

        private static void CombineWorkbooks()
        {
            // The active workbook is captured before any dialog opens. It is only used as the
            // target when the second choice, "This workbook", was picked.
            Excel.Workbook target = App.ActiveWorkbook;
            string folder;
            Gathered done;
            using (ToolDialog dialog = new ToolDialog("Combine Workbooks",
                "Copies every sheet of every workbook in a folder into one workbook. "
                + "The workbooks in the folder are only read. You pick the folder next."))
            {
                ComboBox intoBox = dialog.AskChoice("Copy the sheets into:", lastCombineInto,
                    "A new workbook", "This workbook, after its last sheet");
                TextBox exceptBox = dialog.AskText("Leave out sheets called:", lastExcept);
                CheckBox namesBox = dialog.AskYesNo(
                    "Name each copy after its workbook and sheet", lastNameAfterFile);
                if (!dialog.Ask(Owner))
                    return;
                lastCombineInto = intoBox.SelectedIndex;
                // Trimmed before storing, so surrounding spaces never become part of the sheet
                // name to leave out.
                lastExcept = exceptBox.Text.Trim();
                lastNameAfterFile = namesBox.Checked;
            }

            folder = AskFolder("The folder with the workbooks to combine");
            if (folder == null)
                return;

            // Passing null for the target means the first choice, a new workbook.
            done = WorkbookTools.CombineSheets(App, folder, lastCombineInto == 1 ? target : null,
                lastExcept, lastNameAfterFile);
            Report(done, Count(done.Sheets, "sheet") + " copied from " + Count(done.Files, "workbook") + ".");
        }

        /// <summary>
        /// Checks that an address is one Excel can resolve by asking the first worksheet of the
        /// active workbook for that range. The loop always returns on its first pass. A workbook
        /// with no worksheets, an empty text, or an address that makes Excel raise COMException all
        /// give false, while "A1:Z70" gives true.
        /// </summary>
        private static bool IsRange(string address)
        {
            if (address.Length == 0)
                return false;
            try
            {
                foreach (Excel.Worksheet sheet in App.ActiveWorkbook.Worksheets)
                    return sheet.Range[address] != null;
                return false;
            }
            catch (COMException)
            {
                return false;
            }
        }

        private static void MergeIntoOneSheet()
        {
            string folder;
            Gathered done;
            using (ToolDialog dialog = new ToolDialog("Merge Into One Sheet",
                "Writes what the workbooks in a folder hold, values only, one below the other on one sheet "
                + "of a new workbook. Each row starts with the workbook, the sheet and when the file was "
                + "saved. You pick the folder next."))
            {
                ComboBox whichBox = dialog.AskChoice("Take from each workbook:", lastMergeWhich,
                    "Its first sheet", "Every sheet with this in its name:");
                TextBox nameBox = dialog.AskText("Text in the sheet name:", lastMergeName);
                ComboBox cellsBox = dialog.AskChoice("Take from each sheet:", lastMergeCells,
                    "Everything it has in use", "Only this range:");
                TextBox rangeBox = dialog.AskText("Range, for example A1:Z70:", lastMergeRange);
                if (!dialog.Ask(Owner))
                    return;
                // The name text is required only when the second sheet choice is picked. The range
                // is checked only when the second cell choice is picked, so a blank range text is
                // accepted with the first choice.
                if (whichBox.SelectedIndex == 1 && nameBox.Text.Trim().Length == 0)
                {
                    Say("Type the text the sheet names have to contain.");
                    return;
                }
                if (cellsBox.SelectedIndex == 1 && !IsRange(rangeBox.Text.Trim()))
                {
                    Say("\"" + rangeBox.Text.Trim() + "\" is not a range. Type it the way a formula names "
                        + "cells, for example A1:Z70.");
                    return;
                }
                // Reached only after both checks pass, so a rejected entry leaves every remembered
                // answer unchanged.
                lastMergeWhich = whichBox.SelectedIndex;
                lastMergeName = nameBox.Text.Trim();
                lastMergeCells = cellsBox.SelectedIndex;
                // A blank range entry keeps the previous range rather than storing an empty one.
                if (rangeBox.Text.Trim().Length > 0)
                    lastMergeRange = rangeBox.Text.Trim();
            }

            folder = AskFolder("The folder with the workbooks to merge");
            if (folder == null)
                return;

            // Null for the name means each workbook's first sheet. Null for the range means
            // everything the sheet has in use.
            done = WorkbookTools.MergeIntoOneSheet(App, folder, lastMergeWhich == 1 ? lastMergeName : null,
                lastMergeCells == 1 ? lastMergeRange : null);
            Report(done, Count(done.Rows, "row") + " from " + Count(done.Sheets, "sheet") + " of "
                + Count(done.Files, "workbook") + ".");
        }

        // -------------------------------------------------- formulas and values

        // Converted to the values they show now
        private static void FunctionsToValues()
        {
            // Selected is used here because protection is checked per range further down, once the
            // scope is known.
            Excel.Range selection = Selected();
            if (selection == null)
                return;

            // The Worksheet's Parent is assigned to a Workbook without a cast. The conversion
            // happens at run time.
            Excel.Workbook workbook = selection.Worksheet.Parent;
            using (ToolDialog dialog = new ToolDialog("Functions to Values",
                "Replaces the formulas that use Selnoren functions, such as GetWell or CountUnique, by "
                + "what they show now. The workbook then also works for people who do not have Selnoren "
                + "Tools. Other formulas are not touched."))
            {
                ComboBox where = dialog.AskChoice("Where:", lastValuesScope,
                    "In the selection", "On this sheet", "In the whole workbook");
                if (!dialog.Ask(Owner))
                    return;
                lastValuesScope = where.SelectedIndex;
            }

            List<Excel.Range> ranges = new List<Excel.Range>();
            // Scope 0 works on the selection alone. Scope 1 uses the active sheet's UsedRange.
            // Scope 2 uses the UsedRange of every worksheet.
            if (lastValuesScope == 0)
            {
                ranges.Add(selection);
            }
            else
            {
                foreach (Excel.Worksheet sheet in Worksheets(workbook, lastValuesScope == 2))
                    ranges.Add(sheet.UsedRange);
            }

            // One pattern is built from the ribbon's function names and the prefix constant. It is
            // used for both the counting pass and the replacing pass, so both look for the same
            // calls.
            Regex calls = FormulaTools.Calls(FunctionNames, FormerFunctionPrefix);
            // The first pass only counts. This gives the confirmation its number, and it ends
            // early with a message when there is nothing to replace.
            int found = 0;
            foreach (Excel.Range range in ranges)
                found += FormulaTools.Count(range, calls);
            if (found == 0)
            {
                Say("There are no formulas with Selnoren functions there that show a result.");
                return;
            }
            if (!Confirm("Replace " + Count(found, "formula") + " by what "
                + (found == 1 ? "it shows" : "they show") + " now?\n\nThis cannot be undone."))
                return;

            Outcome done = new Outcome();
            foreach (Excel.Range range in ranges)
            {
                if (range.Worksheet.ProtectContents)
                {
                    // Protected sheets are not changed. Their matching formulas are counted again
                    // and added to Skipped, so they appear in the report as left as formulas.
                    done.Skipped += FormulaTools.Count(range, calls);
                    continue;
                }
                // Each range contributes its changed count and its own skipped count, for cells
                // the worker left as formulas.
                Outcome one = FormulaTools.ToValues(range, calls);
                done.Changed += one.Changed;
                done.Skipped += one.Skipped;
            }
            Report(done, "formula", "turned into values", "left as formulas: an error, an array formula or "
                + "a protected sheet");
        }

        /// <summary>
        /// Passed to FormulaTools.Calls together with the function names when the pattern is built.
        /// </summary>
        private const string FormerFunctionPrefix = "ZenraRo.Functions.";

        /// <summary>
        /// Parses Ribbon1.Definition as XML every time the sequence is enumerated. The parse is
        /// deferred until the first item is requested. It yields the tag attribute of each element
        /// whose onAction is OnFunction_Click, in document order. An element without a tag yields
        /// null, because the string cast of a missing attribute gives null.
        /// </summary>
        public static IEnumerable<string> FunctionNames
        {
            get
            {
                XDocument document = XDocument.Parse(Ribbon1.Definition);
                foreach (XElement element in document.Descendants())
                    if ((string)element.Attribute("onAction") == "OnFunction_Click")
                        yield return (string)element.Attribute("tag");
            }
        }

        /// <summary>
        /// Compared with the cell's Value2 right after the formula is written. An int equal to it
        /// is taken to mean that Excel does not know the function.
        /// </summary>
        private const int NameError = unchecked((int)0x800A07ED);

        /// <summary>
        /// Puts "=name()" into the active cell and opens Excel's Function Wizard on it. For name
        /// GetWell the formula is =GetWell(). The cell goes back to its previous formula if Excel
        /// does not recognize the name or the wizard is cancelled.
        /// </summary>
        public static void InsertFunction(string name)
        {
            if (App.ActiveWorkbook == null)
            {
                Say("Open a workbook first.");
                return;
            }
            Excel.Range cell = App.ActiveCell;
            if (cell == null)
            {
                Say("Select the cell the function is to go into first.");
                return;
            }
            if (cell.Worksheet.ProtectContents)
            {
                Say("This sheet is protected. Unprotect it first.");
                return;
            }

            // The formula text is saved before anything changes. An empty cell gives an empty
            // string, which both skips the confirmation and is what gets written back on a
            // restore.
            string before = Convert.ToString(cell.Formula, CultureInfo.InvariantCulture);
            if (before.Length > 0 && !Confirm("Cell " + cell.Address[false, false, Excel.XlReferenceStyle.xlA1]
                + " is not empty. Replace what it holds by the function " + name + "?"))
                return;

            try
            {
                // Runs through RunTool with false for its second argument, the same slot Run fills
                // from a tool's MovesSheets flag.
                Globals.ThisAddIn.RunTool(() =>
                {
                    cell.Formula = "=" + name + "()";
                    // The name is tested right after writing, before the wizard opens. This way an
                    // unknown function is caught with a clear message instead of leaving the cell
                    // showing an error.
                    if (cell.Value2 is int value && value == NameError)
                    {
                        cell.Formula = before;
                        Say("Excel does not know the Selnoren functions right now.\n\n"
                            + "Close all Excel windows and start Excel again. If that does not help, "
                            + "run the Selnoren Tools Setup once more.");
                        return;
                    }
                    // Show returns false when the user cancels the wizard. The saved formula is
                    // then written back, so the cell is as it was.
                    if (!App.Dialogs[Excel.XlBuiltInDialog.xlDialogFunctionWizard].Show())
                        cell.Formula = before;
                }, false);
            }
            catch (COMException error)
            {
                // A COMException from writing the formula or opening the wizard ends here. Any
                // change made before it stays, because no restore is done on this path.
                Say("Excel would not put the function there:\n\n" + error.Message);
            }
        }
    }
}
