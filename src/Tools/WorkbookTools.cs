// WorkbookTools.cs — the tools that work on files that are NOT the active workbook: collect
// sheets, or their data, from every workbook in a folder.
//
// Some workbooks are already open. Opening the same file twice and then closing the copy we
// opened would close THEIR workbook, so: look for it among the workbooks already open first;
// open it read-only only if it isn't there, and close only what we opened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ZenraRo;
using Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tools
{
    internal static class WorkbookTools
    {
        /// <summary>
        /// The Excel files in a folder — by extension, skipping the "~$..." lock files Excel
        /// leaves behind while a workbook is open. No file is opened here.
        /// </summary>
        public static List<string> In(string folder)
        {
            var found = new List<string>();
            // The pattern also returns odd extensions such as ".xlsx_old", so the exact extension
            // test below is still needed.
            foreach (string file in Directory.GetFiles(folder, "*.xls*"))
            {
                string name = Path.GetFileName(file);
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Ordinal comparison, so the "~$" prefix is matched without culture rules.
                if (name.StartsWith("~$", StringComparison.Ordinal)) continue;
                if (ext == ".xls" || ext == ".xlsx" || ext == ".xlsm" || ext == ".xlsb")
                    found.Add(file);
            }
            // Sorted case-insensitively so the order of files, and so of the output, stays the
            // same from one run to the next.
            found.Sort(StringComparer.OrdinalIgnoreCase);   // the same order every run
            return found;
        }

        /// <summary>
        /// Hand back a handle on <paramref name="file"/>: the one already open if there is one,
        /// otherwise a fresh read-only open that updates no links and stays off the recent list.
        /// `wasOpen` tells the caller that the workbook was already open and must not be closed.
        /// </summary>
        private static Workbook OpenToRead(Application app, string file, out bool wasOpen)
        {
            foreach (Workbook open in app.Workbooks)
            {
                // The match is on the full path, case-insensitive. A workbook open under another
                // path to the same file is not found here.
                if (string.Equals(open.FullName, file, StringComparison.OrdinalIgnoreCase))
                {
                    wasOpen = true;
                    return open;
                }
            }
            wasOpen = false;
            return app.Workbooks.Open(
                file,
                UpdateLinks: 0,
                ReadOnly: true,
                Password: string.Empty,
                AddToMru: false);
        }

        /// <summary>
        /// A sheet name Excel will accept: the characters : \ / ? * [ ] become '_', leading and
        /// trailing quotes and spaces go, names are capped at 31 characters, and a name that is
        /// already taken gets a number on the end.
        /// </summary>
        private static string FreeSheetName(Workbook wb, string wanted)
        {
            foreach (char bad in @":\/?*[]")
                wanted = wanted.Replace(bad, '_');
            wanted = wanted.Trim('\'', ' ');
            if (wanted.Length == 0) wanted = "Sheet";

            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Chart sheets count too, because worksheets and chart sheets share one namespace in a
            // workbook.
            foreach (dynamic sheet in wb.Sheets)
                taken.Add(sheet is Worksheet ? sheet.Name : ((Chart)sheet).Name);

            string candidate = wanted.Length > 31 ? wanted.Substring(0, 31) : wanted;
            // The suffix starts at " (2)". The base name is shortened so name plus suffix stays
            // within 31 characters, and the next number is tried for as long as the result is
            // taken, compared case-insensitively.
            for (int copy = 2; taken.Contains(candidate); copy++)
            {
                string tag = " (" + copy + ")";
                candidate =
                    (wanted.Length > 31 - tag.Length ? wanted.Substring(0, 31 - tag.Length) : wanted)
                    + tag;
            }
            return candidate;
        }

        // ------------------------------------------------------------------
        // Combine: every worksheet of every file, as worksheets of one file
        // ------------------------------------------------------------------

        /// <summary>
        /// Every worksheet and chart sheet of every workbook in the folder becomes a sheet of one
        /// file: <paramref name="target"/> if given, otherwise a new workbook. A sheet named
        /// <paramref name="exceptSheet"/> is skipped; with <paramref name="nameAfterFile"/> each
        /// copy is renamed "&lt;file&gt; &lt;sheet&gt;".
        /// </summary>
        public static Gathered CombineSheets(Application app, string folder,
                                             Workbook target, string exceptSheet,
                                             bool nameAfterFile)
        {
            var g = new Gathered();
            using (new Quiet(app, true))
            {
                Worksheet placeholder = null;           // the empty sheet a new file opens with
                if (target == null)
                {
                    target = app.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                    placeholder = (Worksheet)target.Sheets[1];
                }
                g.Target = target;

                foreach (string file in In(folder))
                {
                    // When the target is saved inside the folder it would show up in the file
                    // list, so it is skipped.
                    if (string.Equals(file, target.FullName, StringComparison.OrdinalIgnoreCase))
                        continue;                       // we never take the sheets we write to

                    Workbook src = null;
                    bool wasOpen = false;
                    try
                    {
                        src = OpenToRead(app, file, out wasOpen);
                        int taken = 0;
                        foreach (dynamic sheet in src.Sheets)
                        {
                            Worksheet plain = sheet as Worksheet;
                            Chart chart = sheet as Chart;
                            if (plain == null && chart == null) continue;   // dialog and macro sheets
                            string name = plain != null ? plain.Name : chart.Name;
                            if (!string.IsNullOrEmpty(exceptSheet)
                                && string.Equals(name, exceptSheet, StringComparison.OrdinalIgnoreCase))
                                continue;

                            // append after the LAST sheet, so the sheet order is: file order,
                            // sheet order within the file
                            object after = target.Sheets[target.Sheets.Count];
                            try
                            {
                                if (plain != null) plain.Copy(Type.Missing, after);
                                else chart.Copy(Type.Missing, after);
                            }
                            catch (COMException e)
                            {
                                g.Problems.Add(Path.GetFileName(file) + ", sheet " + name
                                               + ": " + e.Message);
                                // One sheet that fails to copy is reported, and the other sheets
                                // of the same file are still tried.
                                continue;
                            }

                            if (nameAfterFile)          // "<file> <sheet>" tells which is which
                            {
                                // After a copy placed after the last sheet, the copy is now the
                                // last sheet.
                                dynamic fresh = target.Sheets[target.Sheets.Count];
                                string tidy = FreeSheetName(target,
                                    Path.GetFileNameWithoutExtension(file) + " " + name);
                                if (fresh is Worksheet) ((Worksheet)fresh).Name = tidy;
                                else ((Chart)fresh).Name = tidy;
                            }
                            taken++;
                        }
                        // A file counts only if at least one of its sheets was copied, so files
                        // that were skipped or gave nothing do not add to the totals.
                        if (taken > 0) { g.Files++; g.Sheets += taken; }
                    }
                    catch (COMException e)              // a file we couldn't open or copy
                    {
                        g.Problems.Add(Path.GetFileName(file) + ": " + e.Message);
                    }
                    finally
                    {
                        // Only a workbook this method opened is closed, without saving. One that
                        // was already open stays as it was.
                        if (src != null && !wasOpen) src.Close(false);
                    }
                }

                // The starting sheet is removed only when something was copied, because a workbook
                // cannot be left with no sheets.
                if (placeholder != null && g.Sheets > 0)
                    placeholder.Delete();               // the extra empty sheet a new file opens with
            }
            return g;
        }

        // ------------------------------------------------------------------
        // Collect: data from many sheets, one sheet underneath another
        // ------------------------------------------------------------------

        /// <summary>True for the used range of an empty sheet: one cell, and it holds
        /// nothing.</summary>
        private static bool IsEmpty(Range used)
        {
            // An empty sheet still reports a one-cell used range, so both a count of one and a
            // null value are needed to tell it apart from a sheet with a single filled cell.
            return Sel.Count(used) == 1 && used.Value2 == null;
        }

        /// <summary>
        /// The cells to carry from one sheet: its used range — or, when <paramref name="only"/>
        /// names a block, that block cut off at the last row of the used range. Null when the
        /// sheet is empty, when the block starts below the used range, or when the block holds
        /// nothing.
        /// </summary>
        private static Range CellsToTake(Worksheet ws, string only)
        {
            Range used = ws.UsedRange;
            if (IsEmpty(used)) return null;
            if (string.IsNullOrEmpty(only)) return used;     // the whole block: columns and all

            Range asked = ws.Range[only];                    // e.g. "B1:B500" or "AA1:AC1"
            int limit = used.Row + used.Rows.Count - 1;      // the used range's last row
            int last = asked.Row + asked.Rows.Count - 1;      // the named block's last row

            // A block lying wholly below the used range holds nothing, so it is dropped before any
            // range is built.
            if (asked.Row > limit)               // the block starts below anything in use
                return null;

            // The block keeps its own columns but is cut at whichever comes first, its own last
            // row or the used range's last row. For "B1:B500" with a used range ending at row 40,
            // this gives B1:B40.
            Range block = ws.Range[asked.Cells[1, 1], ws.Cells[Math.Min(limit, last),
                                   asked.Column + asked.Columns.Count - 1]];
            // A block made only of empty cells is treated like an empty sheet.
            return block.Worksheet.Application.WorksheetFunction.CountA(block) == 0 ? null : block;
        }

        /// <summary>
        /// Merge what the first worksheet of every file — or every worksheet whose name CONTAINS
        /// <paramref name="sheetNameHas"/> — has in its block into one sheet of a new file,
        /// one BELOW another.
        ///
        /// Three columns in front mark where each piece came from: the file name, the sheet
        /// name and the file's last-saved time. <paramref name="only"/> optionally names the
        /// block to take from each sheet (e.g. "B1:D500"). A piece that doesn't fit on the
        /// sheet, or a file that can't be read, is skipped and named in
        /// <see cref="Gathered.Problems"/>.
        /// </summary>
        public static Gathered MergeIntoOneSheet(Application app, string folder,
                                                 string sheetNameHas, string only = null)
        {
            var g = new Gathered();
            using (new Quiet(app, true))
            {
                g.Target = app.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                Worksheet ws = (Worksheet)g.Target.Sheets[1];
                ws.Name = "Merged";
                // Row advances by each block's height, so pieces sit directly under one another
                // with no gap and no repeated header.
                int row = 1;                                    // first free row
                int sheetRows = ws.Rows.Count;                  // the merged sheet's row limit
                int sheetCols = ws.Columns.Count;               // and its column limit
                foreach (string file in In(folder))
                {
                    Workbook src = null;
                    bool wasOpen = false;
                    try
                    {
                        src = OpenToRead(app, file, out wasOpen);
                        var sheetsToRead = new List<Worksheet>();
                        foreach (dynamic sheet in src.Worksheets)    // worksheets only: chart
                        {                                            // sheets have no cells
                            if (string.IsNullOrEmpty(sheetNameHas))
                            { sheetsToRead.Add(sheet); break; }      // no name given: the first sheet only
                            if (sheet.Name.IndexOf(sheetNameHas,
                                                  StringComparison.OrdinalIgnoreCase) >= 0)
                                sheetsToRead.Add(sheet);
                        }
                        int taken = 0;   // of this file
                        foreach (Worksheet srcSheet in sheetsToRead)
                        {
                            Range block = CellsToTake(srcSheet, only);
                            if (block == null) continue;

                            int rows = block.Rows.Count;
                            int columns = block.Columns.Count;
                            // The check is done in long so row + rows cannot overflow int; columns
                            // + 3 counts the three source columns in front. A block that would
                            // pass the sheet's last row or column is reported and skipped, and row
                            // is left unchanged.
                            if ((long)row + rows - 1 > sheetRows || columns + 3 > sheetCols)
                            {
                                // say which sheet of what didn't fit, and go on
                                g.Problems.Add(Path.GetFileName(file) + ", sheet " + srcSheet.Name
                                               + ": no room left on the sheet for it.");
                                continue;
                            }

                            object values = block.Value;            // one COM round trip, not one
                            object[,] grid = values as object[,];  // per cell
                            // Decimals are written as doubles; dates come back as DateTime, and
                            // each run of dates in a column gets its source number format back
                            // once the values are written.
                            var formatRuns = new List<int[]>();     // startRow, startCol (1-based), count
                            if (grid != null)
                            {
                                int lr = grid.GetLowerBound(0), ur = grid.GetUpperBound(0);
                                int lc = grid.GetLowerBound(1), uc = grid.GetUpperBound(1);
                                for (int c = lc; c <= uc; c++)
                                {
                                    int runStart = -1;
                                    // The loop runs one row past the upper bound so a date run
                                    // touching the bottom of the column is flushed without a
                                    // separate check after the loop.
                                    for (int r = lr; r <= ur + 1; r++)
                                    {
                                        bool dated = r <= ur && grid[r, c] is DateTime;
                                        // Decimal (currency) values are turned into doubles before
                                        // the write, in the same pass that finds the date runs.
                                        if (r <= ur && grid[r, c] is decimal)
                                            grid[r, c] = Convert.ToDouble(grid[r, c]);
                                        if (dated && runStart < 0) runStart = r;
                                        if (!dated && runStart >= 0)
                                        { formatRuns.Add(new[] { runStart - lr + 1, c - lc + 1, r - runStart }); runStart = -1; }
                                    }
                                }
                            }
                            else if (values is decimal) values = Convert.ToDouble(values);
                            // a one-cell block holding a date
                            else if (values is DateTime) { formatRuns.Add(new[] { 1, 1, 1 }); }

                            Range dest = (Range)ws.Cells[row, 1];
                            dest = dest.Resize[rows, 1];
                            // The file name, sheet name and time are written into every row of the
                            // piece, so each row keeps its source when sorted or filtered.
                            dest.Value = Path.GetFileName(file);
                            dest.Offset[0, 1].Value = srcSheet.Name;
                            // when this piece's file was last saved
                            Sel.WriteTyped(dest.Offset[0, 2], System.IO.File.GetLastWriteTime(file));
                            Range dataDest = (Range)ws.Cells[row, 4];
                            dataDest = dataDest.Resize[rows, columns];
                            if (grid != null) Sel.WriteTyped(dataDest, grid);
                            else Sel.WriteTyped(dataDest, values);
                            foreach (int[] run in formatRuns)
                            {
                                Range col = (Range)dataDest.Cells[run[0], run[1]];
                                col = col.Resize[run[2], 1];
                                // The format is read from the source cell at the same offset in
                                // the block, so each date run gets back the source's format for
                                // its top cell.
                                col.NumberFormat = block.Cells[run[0], run[1]].NumberFormat;
                            }
                            row += rows;        // the next block goes straight below
                            g.Rows += rows;
                            taken++;
                        }
                        if (taken > 0) { g.Files++; g.Sheets += taken; }
                    }
                    catch (COMException e)
                    {
                        g.Problems.Add(Path.GetFileName(file) + ": " + e.Message);
                    }
                    finally
                    {
                        if (src != null && !wasOpen) src.Close(false);
                    }
                }
                // Columns are fitted only when something was written.
                if (g.Rows > 0) ws.Columns.AutoFit();
            }
            return g;
        }
    }
}
