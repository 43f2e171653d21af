using System;
using System.Globalization;
using Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tools
{
    internal static class CountTools
    {
        // The number of positions covered by a set of spans, overlaps counted once.
        private static long Covered(System.Collections.Generic.List<long[]> spans)
        {
            // The sweep relies on spans sorted by start. The list is sorted in place, so the
            // caller's list order changes.
            spans.Sort((x, y) => x[0].CompareTo(y[0]));
            long covered = 0;
            long end = 0;
            foreach (long[] span in spans)
            {
                // A span that starts at or before the furthest end seen so far is counted only
                // from the row after that end. For example, spans 1–5 and 3–8 give 5 + 3 = 8.
                long start = Math.Max(span[0], end + 1);
                // A span wholly inside an earlier one adds nothing and leaves the end where it
                // was, so a later span is still measured against the larger end.
                if (span[1] >= start)
                {
                    covered += span[1] - start + 1;
                    end = span[1];
                }
            }
            return covered;
        }

        // A comparison key for a cell value; text is compared without case.
        private static string Key(object value)
        {
            // Numbers get a prefix of their own, so the number 1 and the text "1" stay distinct.
            // "R" formatting round-trips the double, so only values that are exactly equal share a
            // key.
            if (value is double) return "n" + ((double)value).ToString("R", CultureInfo.InvariantCulture);
            string text = value as string;
            if (text != null) return "t" + text.ToUpperInvariant();
            // Any other value type (bool, error code) is keyed by its type name as well, so it
            // cannot collide with a number or with text.
            return value.GetType().Name + Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static SelectionFacts Describe(Range selection)
        {
            SelectionFacts facts = new SelectionFacts
            {
                Cells = Sel.Count(selection),
                Areas = selection.Areas.Count
            };

            // Rows and columns are counted by union: a row reached through
            // Areas.Count alone would be wrong wherever two blocks overlapped.
            System.Collections.Generic.List<long[]> rowSpans = new System.Collections.Generic.List<long[]>();
            System.Collections.Generic.List<long[]> columnSpans = new System.Collections.Generic.List<long[]>();
            foreach (Range area in selection.Areas)
            {
                // Row and Column are Int32, so each end is widened before any
                // arithmetic that could exceed its range.
                rowSpans.Add(new long[] { area.Row, (long)area.Row + (long)area.Rows.Count - 1 });
                columnSpans.Add(new long[] { area.Column, (long)area.Column + (long)area.Columns.Count - 1 });
            }
            facts.Rows = Covered(rowSpans);
            facts.Columns = Covered(columnSpans);
            facts.Sheets = ((Workbook)selection.Worksheet.Parent).Sheets.Count;

            System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();
            foreach (Visited item in Sel.Each(Sel.InUse(selection), false))
            {
                // A cell counts as filled only if it has a value and its displayed text is
                // non-empty. A formula showing an empty string is left out of Filled, Sum and
                // Unique.
                if (item.Value == null || item.Text.Length == 0) continue;
                facts.Filled++;
                if (item.Value is double)
                {
                    facts.Numbers++;
                    facts.Sum += (double)item.Value;
                }
                seen.Add(Key(item.Value));
            }
            facts.Unique = seen.Count;
            return facts;
        }

        // The number of cells holding the text, in bulk.
        public static int CountText(Range selection, string text, bool matchCase)
        {
            int count = 0;
            // Empty or null search text would match every cell, so it counts nothing.
            if (string.IsNullOrEmpty(text)) return count;
            StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (Visited item in Sel.Each(Sel.InUse(selection), false))
            {
                // Error cells are skipped, so text such as "#N/A" is never matched against the
                // search text.
                if (item.Value == null || item.IsError) continue;
                if (item.Text.IndexOf(text, comparison) >= 0) count++;
            }
            return count;
        }

        // The distinct values of the selection, in the order first met.
        public static System.Collections.Generic.List<object> UniqueValues(Range selection)
        {
            System.Collections.Generic.List<object> values = new System.Collections.Generic.List<object>();
            System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();
            foreach (Visited item in Sel.Each(Sel.InUse(selection), false))
            {
                if (item.Value == null || item.IsError || item.Text.Length == 0) continue;
                // HashSet.Add is false for a key already seen, so only the first occurrence keeps
                // its place in the list.
                if (seen.Add(Key(item.Value))) values.Add(item.Value);
            }
            return values;
        }

        // A vertical range of `count` cells under `top`.
        public static Range Below(Range top, int count)
        {
            Range anchor = top.Cells[1, 1];
            // Widened to long so that a large count cannot overflow before it is compared with the
            // sheet's row count. For example, from row 1,048,570, a count of 8 needs row 1,048,577
            // and is refused.
            if (count < 1
                || (long)anchor.Row + (long)count - 1 > anchor.Worksheet.Rows.Count)
                return null;
            return anchor.Resize[count, 1];
        }

        // One value per row, beneath `top`, in a single write.
        public static void WriteDown(Range top, System.Collections.Generic.IList<object> values)
        {
            Range target = Below(top, values.Count);
            // An empty list also lands here, because Below refuses a count below 1.
            if (target == null) throw new InvalidOperationException("There are not enough rows below that cell for the list.");

            // Value2 takes a two-dimensional array of rows by one column. Filling it in memory
            // first makes the whole list a single interop write.
            object[,] cells = new object[values.Count, 1];
            for (int i = 0; i < values.Count; i++) cells[i, 0] = values[i];
            target.Value2 = cells;
        }
    }

    // The deletions are done from the bottom up, so that deleting one run of
    // rows never changes the row number of a run that has not been done yet.
    internal static class RowTools
    {
        public static void Fit(Range selection)
        {
            // Falls back to the whole selection when it holds nothing in use.
            Range target = Sel.InUse(selection) ?? selection;
            target.WrapText = true;
            target.EntireRow.AutoFit();
        }

        // Even visible rows of the used selection are coloured; odd rows are
        // cleared unless existing colours are kept.
        public static Outcome Band(Range selection, int color, bool keepColoured)
        {
            Outcome outcome = new Outcome();
            Range target = Sel.VisibleInUse(selection);
            if (target == null) return outcome;
            Worksheet sheet = target.Worksheet;
            Microsoft.Office.Interop.Excel.Application app = sheet.Application;

            int n = 0;
            foreach (int row in Sel.Rows(target))
            {
                n++;
                // Only the selected cells of the row are painted, not the whole sheet row.
                Range line = app.Intersect(target, (Range)sheet.Rows[row]);
                if (line == null) continue;
                // Parity follows the position among visible used rows, not the sheet row number,
                // so hidden rows do not break the banding.
                if (n % 2 == 1)
                {
                    if (!keepColoured) line.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                }
                else
                {
                    if (!keepColoured)
                    {
                        line.Interior.Color = color;
                    }
                    else
                    {
                        foreach (Range item in line.Cells)
                            if (Convert.ToInt32(item.Interior.ColorIndex) == (int)XlColorIndex.xlColorIndexNone) item.Interior.Color = color;
                    }
                    // Changed counts every even row even when keepColoured leaves all of its cells
                    // unchanged.
                    outcome.Changed++;
                }
            }
            return outcome;
        }

        public static int CountVisible(Range selection)
        {
            return Sel.Rows(Sel.VisibleInUse(selection)).Count;
        }

        public static Outcome DeleteVisible(Range selection)
        {
            Outcome outcome = new Outcome();
            Range target = Sel.VisibleInUse(selection);
            if (target == null) return outcome;
            Worksheet sheet = target.Worksheet;

            System.Collections.Generic.List<int> rows = Sel.Rows(target);
            int i = rows.Count - 1;
            // Each run is deleted as one row band, bottom up, so that removing
            // it cannot change the number of a run that has not been done yet.
            while (i >= 0)
            {
                int lo = i;
                while (lo > 0 && rows[lo - 1] == rows[lo] - 1) lo--;
                sheet.Range[rows[lo] + ":" + rows[i]].EntireRow.Delete(XlDeleteShiftDirection.xlShiftUp);
                outcome.Changed += i - lo + 1;
                i = lo - 1;
            }
            return outcome;
        }

        // The visible parts of the selection, copied to the clipboard.
        // Nothing else is touched.
        public static Outcome CopyVisible(Range selection)
        {
            Outcome outcome = new Outcome();
            Range visible = Sel.Visible(selection);
            if (visible == null) return outcome;
            visible.Copy();
            // Sel.Count is clamped so that a selection covering more than int.MaxValue cells
            // cannot overflow the int cast.
            outcome.Changed = (int)Math.Min(int.MaxValue, Sel.Count(visible));
            return outcome;
        }

        // Every merged range in the worksheet's used range.
        public static void Unmerge(Worksheet ws)
        {
            ws.UsedRange.UnMerge();
        }
    }
}
