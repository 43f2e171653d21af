using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tools
{
    /// <summary>
    /// Moves text between cells and their comments, and sets the look of
    /// comments.
    /// </summary>
    static class CommentTools
    {
        /// <summary>
        /// The worksheet's comments whose cell lies in the range, or all of
        /// them where no range is given.
        /// </summary>
        /// <remarks>
        /// Comment.Parent is read late-bound, so it is cast to a range before
        /// it is intersected with the range.
        /// </remarks>
        public static List<Excel.Comment> Comments(Excel.Worksheet ws, Excel.Range within)
        {
            List<Excel.Comment> kept = new List<Excel.Comment>();
            Excel.Application app = ws.Application;
            // A range on another sheet holds none of this sheet's comments, and Intersect fails
            // across sheets.
            if (within != null && within.Worksheet.Name != ws.Name)
                return kept;

            foreach (Excel.Comment comment in ws.Comments)
            {
                if (within != null)
                {
                    // Parent is the cell the comment sits on; Intersect gives null where it is
                    // outside the range.
                    Excel.Range spot = (Excel.Range)comment.Parent;
                    if (app.Intersect(spot, within) == null)
                        continue;
                }

                kept.Add(comment);
            }
            return kept;
        }

        /// <summary>Puts a comment on a cell in place of any it had. False where Excel refuses it.</summary>
        static bool SetComment(Excel.Range cell, string text)
        {
            try
            {
                // The old comment is cleared first, since AddComment fails on a cell that already
                // has one.
                cell.ClearComments();
                cell.AddComment(text);
                return true;
            }
            catch (COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// Each selected cell's text becomes a comment on it, in place of any
        /// it had. The emptyCell switch also clears the cell; a formula cell
        /// keeps its formula.
        /// </summary>
        /// <remarks>
        /// A cell that refuses the comment is counted as skipped rather than
        /// failing the run, and every later cell still gets its comment.
        /// </remarks>
        public static Outcome FromCells(Excel.Range selection, bool emptyCell)
        {
            Outcome done = new Outcome();

            foreach (Visited visit in Sel.Each(Sel.VisibleInUse(selection), false))
            {
                if (visit.Value == null) continue;

                Excel.Range cell = visit.Cell;
                // The shown text is used, so a number keeps its format in the comment.
                string comment = Convert.ToString(cell.Text);
                if (string.IsNullOrEmpty(comment)) continue;

                if (!SetComment(cell, comment)) { done.Skipped += 1; continue; }

                done.Changed += 1;

                // A formula cell keeps its formula.
                if (emptyCell && !visit.HasFormula) cell.ClearContents();
            }
            return done;
        }

        /// <summary>
        /// Each comment in the selection becomes its cell's text, and is
        /// deleted when told to. A formula cell is left alone.
        /// </summary>
        public static Outcome ToCells(Excel.Range selection, bool deleteComment)
        {
            Outcome done = new Outcome();
            if (selection == null) return done;

            foreach (Excel.Comment comment in Comments(selection.Worksheet, selection))
            {
                Excel.Range cell = (Excel.Range)comment.Parent;

                // A formula is never written over.
                if (Convert.ToBoolean(cell.HasFormula)) { done.Formulas += 1; continue; }

                string text = comment.Text();
                // The apostrophe stops comment text that starts with these characters from being
                // read as a formula.
                if (text.Length > 0 && "=+-@".IndexOf(text[0]) >= 0)
                    text = "'" + text;
                cell.Value2 = text;

                // The comment is deleted only after its text is in the cell.
                if (deleteComment) cell.ClearComments();
                done.Changed += 1;
            }
            return done;
        }

        /// <summary>
        /// The text of the cell a given number of columns away becomes a
        /// comment on each visible selected cell in the used rows.
        /// </summary>
        public static Outcome FromColumn(Excel.Range selection, int columnOffset)
        {
            Outcome done = new Outcome();
            if (selection == null || columnOffset == 0) return done;

            Excel.Worksheet ws = selection.Worksheet;
            // The selection is cut to the used rows, so a whole-column selection does not walk
            // every row on the sheet.
            Excel.Range stretch = ws.Application.Intersect(
                selection, ws.UsedRange.EntireRow);
            stretch = Sel.Visible(stretch);
            if (stretch == null) return done;

            foreach (Excel.Range cell in stretch.Cells)
            {
                Excel.Range source = Sel.Beside(cell, columnOffset);
                // Beside gives null where the offset leaves the sheet.
                if (source == null) { done.Skipped += 1; continue; }

                string text = Convert.ToString(source.Text);
                if (string.IsNullOrEmpty(text)) continue;   // nothing to put, nothing changed

                if (SetComment(cell, text)) done.Changed += 1; else done.Skipped += 1;
            }
            return done;
        }

        /// <summary>
        /// Sets the text of every comment on the sheets, within the range
        /// where one is given, to one size. Fitting sizes each comment's shape
        /// to its text.
        /// </summary>
        public static Outcome SetFont(IEnumerable<Excel.Worksheet> sheets, Excel.Range within, double size, bool fit)
        {
            Outcome done = new Outcome();

            foreach (Excel.Worksheet ws in sheets)
            {
                foreach (Excel.Comment comment in Comments(ws, within))
                {
                    try
                    {
                        Excel.TextFrame frame = comment.Shape.TextFrame;
                        // Characters() with no arguments covers all of the comment's text.
                        frame.Characters().Font.Size = size;
                        // AutoSize resizes the shape to the new text size.
                        if (fit) frame.AutoSize = true;
                        done.Changed += 1;
                    }
                    catch (COMException)
                    {
                        done.Skipped += 1;
                    }
                }
            }
            return done;
        }

        /// <summary>
        /// Deletes every comment on the worksheet, counting them first. The
        /// cells are only touched where there is a comment to delete.
        /// </summary>
        public static Outcome DeleteAll(Excel.Worksheet ws)
        {
            // The count is read before clearing, since ClearComments leaves none to count.
            Outcome done = new Outcome { Changed = ws.Comments.Count };
            if (done.Changed > 0) ws.Cells.ClearComments();
            return done;
        }
    }
}
