using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo
{
    /// <summary>
    /// Shares the Excel application, which Join needs for Union, with two pieces of state that
    /// persist between calls: a cache of what was last written to each sheet, and the set of sheet
    /// keys that RemoveCore has already handled.
    /// </summary>
    internal sealed class RowHighlightEngine
    {
        /// <summary>
        /// HasMarker checks for this text in a rule's Formula1 with an ordinal search, and that
        /// check is the only test by which a rule is treated as the engine's own.
        /// </summary>
        public const string Marker = "RowHighlighterAddInRule_v1.1";
        /// <summary>
        /// The expression compares the marker text with empty text, so it is true in every cell.
        /// Which cells get painted therefore depends only on the rule's AppliesTo range, and not on
        /// anything in the cells.
        /// </summary>
        private const string RuleFormula = "=\"RowHighlighterAddInRule_v1.1\"<>\"\"";
        /// <summary>
        /// A selection with more areas than this collapses to the active cell's row.
        /// RangeWithoutCell and CoversExactly refuse rule ranges with more areas than this.
        /// </summary>
        private const int MaxSelectionAreas = 50;
        /// <summary>
        /// Sweep checks this budget before each probe cell and returns the count removed so far
        /// once the elapsed time passes it.
        /// </summary>
        private const int SweepBudgetMs = 5000;
        /// <summary>
        /// Bounds several retry loops: the passes of RemoveKnownRule, the number of rules
        /// CarveEmptyCell may cut one cell out of, and the restore attempts made for each carving.
        /// </summary>
        private const int MaxCarvings = 8;

        /// <summary>
        /// An inclusive span of 1-based sheet rows. It is a mutable struct, so MergeBands widens
        /// Last on its local copy before adding that copy to the result.
        /// </summary>
        private struct RowBand
        {
            public int First;
            public int Last;

            public RowBand(int first, int last)
            {
                this.First = first;
                this.Last = last;
            }
        }

        /// <summary>
        /// Records what Apply last wrote to a sheet. Rows holds the DescribeRows text of Bands, for
        /// example "3:5,9:9", so that a change of rows is found by comparing strings. RuleCount is
        /// the sheet-wide rule count read just after writing, so a rule added or deleted by anyone
        /// else shows up as a mismatch. Style is the style actually applied, which may have Bold
        /// cleared.
        /// </summary>
        private sealed class SheetState
        {
            public string Rows;
            public List<RowBand> Bands;
            public int RuleCount;
            public HighlightStyle Style;
        }

        /// <summary>
        /// Bundles a worksheet with its Cells range and its total row and column counts, all read
        /// once by Open. Cells is the only member that Close releases.
        /// </summary>
        private sealed class Sheet
        {
            public Excel.Worksheet Ws;
            public Excel.Range Cells;
            public int Rows;
            public int Columns;
        }

        /// <summary>
        /// Describes one change made to another rule's range in order to free a cell. ReducedRange
        /// is the DescribeRange text of the range after the cut. Original is the range before the
        /// cut, held until it is restored. The anchor is the top-left cell of the reduced range,
        /// and that cell's rules are searched to find the cut rule again.
        /// </summary>
        private sealed class Carving
        {
            public string ReducedRange;
            public Excel.Range Original;
            public int AnchorRow;
            public int AnchorColumn;
        }

        /// <summary>
        /// A cell that holds no rules, together with every carving needed to empty it.
        /// ReturnEmptyCell undoes these carvings in reverse order and then releases the cell.
        /// </summary>
        private sealed class EmptyCell
        {
            public Excel.Range Cell;
            public readonly List<Carving> Carvings = new List<Carving>();
        }

        private readonly Excel.Application application;
        /// <summary>
        /// Keys are "workbook path|sheet name" strings from GetSheetKey, compared without regard to
        /// case.
        /// </summary>
        private readonly Dictionary<string, SheetState> sheetStates =
            new Dictionary<string, SheetState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// RemoveCore adds the sheet's key on every call. This limits the automatic sweep of a
        /// sheet with no cached state to once per key, until ForgetWorkbook clears the key.
        /// </summary>
        private readonly HashSet<string> sweptSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public RowHighlightEngine(Excel.Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Entry point for highlighting the selection. Every exception is swallowed, the sheet's
        /// Cells range is released in the finally block, and the workbook's Saved flag is restored
        /// once anything has been written.
        /// </summary>
        public void Apply(Excel.Worksheet ws, Excel.Range selection, Excel.Range activeCell,
            HighlightStyle style, bool verify, bool cutCopyPending)
        {
            if (ws == null || selection == null)
            {
                return;
            }

            Sheet sheet = null;

            try
            {
                sheet = Open(ws);
                // Merged and sorted bands; null or empty means there is nothing to highlight.
                List<RowBand> bands = GetTargetRows(selection, activeCell, sheet.Rows);
                if (bands == null || bands.Count == 0)
                {
                    return;
                }

                string rows = DescribeRows(bands);
                string sheetKey = GetSheetKey(ws);
                SheetState state;
                sheetStates.TryGetValue(sheetKey, out state);
                // This is the sheet-wide count. A failed read gives -1, which will not match a
                // count cached from a successful read, so the fast paths below are skipped.
                int ruleCount = CountRules(sheet.Cells);

                // While a cut or copy is pending, the style that gets written has Bold cleared.
                HighlightStyle applyStyle = style;
                if (cutCopyPending)
                {
                    applyStyle.Bold = false;
                }

                // The cached style may equal either the requested style or its bold-cleared form,
                // so switching cut/copy mode on or off does not by itself force a rewrite.
                bool stateMatches = state != null &&
                    (state.Style.Equals(style) || state.Style.Equals(applyStyle));

                // Fast path: the same style, the same rows text and an unchanged rule count mean
                // the sheet already shows this highlight. With verify set, FindOurRules must also
                // find exactly one matching rule.
                if (stateMatches && state.Rows == rows && ruleCount == state.RuleCount)
                {
                    if (!verify || IsRuleInPlace(sheet, state))
                    {
                        return;
                    }
                }

                // A sheet whose contents are protected, and not in user-interface-only mode, is
                // left untouched, and its cache entry is left as it was.
                if (IsLocked(ws))
                {
                    return;
                }

                // The Saved flag is read before any rule is edited, so that the finally block can
                // undo the dirty flag those edits set.
                bool wasSaved = IsSaved(ws);

                try
                {
                    // The cheapest update re-targets the known rule onto the new rows. An
                    // unchanged rule count is required so that the cached bands still describe the
                    // rule's current range.
                    if (stateMatches && ruleCount == state.RuleCount &&
                        TryMoveRule(sheet, state, bands))
                    {
                        state.Rows = rows;
                        state.Bands = bands;
                        return;
                    }

                    // The old rule is removed before writing afresh; with no cached state this may
                    // sweep the whole sheet on its first visit.
                    RemoveCore(sheet, sheetKey, state, false);

                    // A parked rule is reused before a new one is added. If both fail, no state is
                    // stored, so the next Apply takes the full path again. The stored RuleCount is
                    // re-read after the write.
                    if (TryReviveParkedRule(sheet, bands, applyStyle) || TryCreateRule(sheet, bands, applyStyle))
                    {
                        sheetStates[sheetKey] = new SheetState
                        {
                            Rows = rows,
                            Bands = bands,
                            RuleCount = CountRules(sheet.Cells),
                            Style = applyStyle
                        };
                    }
                }
                finally
                {
                    if (wasSaved)
                    {
                        MarkSaved(ws);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Close(sheet);
            }
        }

        /// <summary>
        /// Clears the highlight from a sheet. With deep set, a full sweep runs even when nothing is
        /// cached for the sheet. On a locked sheet only the cache entry is dropped, and the rule
        /// stays in place.
        /// </summary>
        public void Remove(Excel.Worksheet ws, bool deep)
        {
            if (ws == null)
            {
                return;
            }

            Sheet sheet = null;

            try
            {
                string sheetKey = GetSheetKey(ws);
                SheetState state;
                sheetStates.TryGetValue(sheetKey, out state);
                // With no cached rule and no deep request there is nothing known to remove, so the
                // sheet is not opened.
                if (state == null && !deep)
                {
                    return;
                }

                if (IsLocked(ws))
                {
                    // The cache is dropped because the rule cannot be edited now; the next Apply
                    // will therefore not trust stale state.
                    sheetStates.Remove(sheetKey);
                    return;
                }

                sheet = Open(ws);

                bool wasSaved = IsSaved(ws);

                try
                {
                    RemoveCore(sheet, sheetKey, state, deep);
                }
                finally
                {
                    if (wasSaved)
                    {
                        MarkSaved(ws);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Close(sheet);
            }
        }

        /// <summary>
        /// Drops every cache entry and swept mark whose key starts with this workbook's full name.
        /// Keys are gathered first because a Dictionary cannot be changed while its keys are being
        /// enumerated.
        /// </summary>
        public void ForgetWorkbook(Excel.Workbook wb)
        {
            if (wb == null)
            {
                return;
            }

            string prefix;
            try
            {
                // The trailing separator stops the prefix from matching a different path that
                // merely begins with this one.
                prefix = wb.FullName + "|";
            }
            catch (COMException)
            {
                return;
            }

            List<string> stale = new List<string>();
            foreach (string key in sheetStates.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    stale.Add(key);
                }
            }

            foreach (string key in stale)
            {
                sheetStates.Remove(key);
            }

            sweptSheets.RemoveWhere(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Counting the rows and columns of ws.Cells gives the sheet's full grid size, for example
        /// 1048576 by 16384 in a modern workbook. Later code uses these counts as the last row and
        /// column.
        /// </summary>
        private static Sheet Open(Excel.Worksheet ws)
        {
            Sheet sheet = new Sheet();
            sheet.Ws = ws;
            sheet.Cells = ws.Cells;
            sheet.Rows = CountRows(sheet.Cells);
            sheet.Columns = CountColumns(sheet.Cells);
            return sheet;
        }

        private static void Close(Sheet sheet)
        {
            if (sheet == null)
            {
                return;
            }

            Release(sheet.Cells);
        }

        // Returns the selected rows, merged and sorted.
        //
        // Three selections collapse to the active cell's row alone: more than
        // MaxSelectionAreas areas, an area spanning every row of the sheet, and a
        // single multi-row area that is exactly the active cell's data block.
        //
        // The test is "is this the active cell's entire data block", not "is it the whole
        // sheet", so an explicit selection that merely covers every row of the table in
        // some of its columns still highlights exactly those rows.
        private static List<RowBand> GetTargetRows(Excel.Range selection, Excel.Range activeCell, int sheetRows)
        {
            List<RowBand> bands = new List<RowBand>();
            bool collapse = false;

            Excel.Areas areas = null;

            try
            {
                areas = selection.Areas;
                int count = areas.Count;

                if (count > MaxSelectionAreas)
                {
                    collapse = true;
                }

                // The loop stops early once any condition has forced a collapse.
                for (int index = 1; index <= count && !collapse; index++)
                {
                    Excel.Range area = null;

                    try
                    {
                        area = areas[index];
                        int first = area.Row;
                        int rows = CountRows(area);
                        // An area covering every row, such as a whole column selected, collapses
                        // the selection to a single row.
                        if (rows >= sheetRows)
                        {
                            collapse = true;
                            continue;
                        }

                        // For example, the area A3:C5 gives the band 3:5; columns play no part
                        // here.
                        bands.Add(new RowBand(first, first + rows - 1));
                    }
                    finally
                    {
                        Release(area);
                    }
                }

                // Only a single area spanning several rows is compared against the active cell's
                // data block.
                if (!collapse && count == 1 && bands[0].Last > bands[0].First &&
                    IsAllOfActiveData(selection, activeCell))
                {
                    collapse = true;
                }

                if (collapse)
                {
                    // Without an active cell, the top row of the selection is used.
                    int row = activeCell != null ? activeCell.Row : selection.Row;
                    bands.Clear();
                    bands.Add(new RowBand(row, row));
                }
            }
            finally
            {
                Release(areas);
            }

            return MergeBands(bands);
        }

        // True when the selection has the same bounds as the active cell's table body,
        // its whole table, or its current region.
        private static bool IsAllOfActiveData(Excel.Range selection, Excel.Range activeCell)
        {
            if (activeCell == null)
            {
                return false;
            }

            Excel.ListObject table = null;
            Excel.Range candidate = null;

            try
            {
                // ListObject is null outside a table. Inside a table, the body without the header
                // is tried first, and then the whole table range.
                table = activeCell.ListObject;
                if (table != null)
                {
                    candidate = table.DataBodyRange;
                    if (SameBounds(selection, candidate))
                    {
                        return true;
                    }

                    // Each candidate is released before the variable is reused, so the finally
                    // block only has to release the last one.
                    Release(candidate);
                    candidate = null;

                    candidate = table.Range;
                    if (SameBounds(selection, candidate))
                    {
                        return true;
                    }

                    Release(candidate);
                    candidate = null;
                }

                // The current region is tested for every active cell, whether or not the cell is
                // inside a table.
                candidate = activeCell.CurrentRegion;
                return SameBounds(selection, candidate);
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                Release(candidate);
                Release(table);
            }
        }

        /// <summary>
        /// Compares the top-left corners and the counts reported by Rows and Columns; a null
        /// argument on either side never matches.
        /// </summary>
        private static bool SameBounds(Excel.Range a, Excel.Range b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            return a.Row == b.Row && a.Column == b.Column &&
                CountRows(a) == CountRows(b) && CountColumns(a) == CountColumns(b);
        }

        /// <summary>
        /// Sorts the given list in place by First, then merges bands that overlap or touch. For
        /// example, 7:9, 2:4 and 5:5 sort to 2:4, 5:5, 7:9; 5 is at most 4+1, so the first two
        /// merge into 2:5, and 7 is greater than 5+1, so the result is 2:5, 7:9. Lists of fewer
        /// than two bands are returned as they are.
        /// </summary>
        private static List<RowBand> MergeBands(List<RowBand> bands)
        {
            if (bands.Count < 2)
            {
                return bands;
            }

            bands.Sort((x, y) => x.First.CompareTo(y.First));

            List<RowBand> merged = new List<RowBand>();
            RowBand current = bands[0];

            for (int index = 1; index < bands.Count; index++)
            {
                // Touching bands merge too, so 2:4 followed by 5:5 becomes a single band.
                if (bands[index].First <= current.Last + 1)
                {
                    if (bands[index].Last > current.Last)
                    {
                        current.Last = bands[index].Last;
                    }
                }
                else
                {
                    merged.Add(current);
                    current = bands[index];
                }
            }

            merged.Add(current);
            return merged;
        }

        /// <summary>
        /// Builds the canonical text "first:last" for each band, joined by commas, for example
        /// "2:5,7:9". Apply and CoversExactly compare these strings instead of comparing the lists.
        /// </summary>
        private static string DescribeRows(List<RowBand> bands)
        {
            StringBuilder builder = new StringBuilder();
            foreach (RowBand band in bands)
            {
                if (builder.Length > 0)
                {
                    builder.Append(',');
                }

                builder.Append(band.First).Append(':').Append(band.Last);
            }

            return builder.ToString();
        }

        /// <summary>
        /// A null list means there are no rows to avoid.
        /// </summary>
        private static bool IsInBands(List<RowBand> bands, int row)
        {
            if (bands == null)
            {
                return false;
            }

            foreach (RowBand band in bands)
            {
                if (row >= band.First && row <= band.Last)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unions one block per band, each running from column 1 to the sheet's last column. Join
        /// releases the partial unions along the way, so only the returned range needs releasing;
        /// it is null when there are no bands.
        /// </summary>
        private Excel.Range BuildRowsRange(Sheet sheet, List<RowBand> bands)
        {
            Excel.Range range = null;
            foreach (RowBand band in bands)
            {
                range = Join(range, Block(sheet, band.First, 1, band.Last, sheet.Columns));
            }

            return range;
        }

        /// <summary>
        /// Builds the range from its two corner cells. The corners are released here, and the
        /// caller owns the returned range.
        /// </summary>
        private static Excel.Range Block(Sheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            Excel.Range first = null;
            Excel.Range last = null;

            try
            {
                first = sheet.Cells[firstRow, firstColumn];
                last = sheet.Cells[lastRow, lastColumn];
                return sheet.Ws.Range[first, last];
            }
            finally
            {
                Release(last);
                Release(first);
            }
        }

        // Returns the union of both ranges and releases the inputs. When either
        // input is null the other is returned as it is.
        private Excel.Range Join(Excel.Range a, Excel.Range b)
        {
            if (a == null)
            {
                return b;
            }

            if (b == null)
            {
                return a;
            }

            try
            {
                // Application.Union takes thirty range arguments; only the first two are used and
                // the rest are passed as Type.Missing.
                return application.Union(a, b, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            finally
            {
                Release(a);
                Release(b);
            }
        }

        // Walks the first banded cell's rules by Count and Item(index), releasing each
        // one not kept, and returns those that cover exactly the bands in the given fill.
        // When every rule there was readable, only marked rules are kept; otherwise more
        // than one candidate counts as none.
        private static List<Excel.FormatCondition> FindOurRules(Sheet sheet, List<RowBand> bands, int fillColor)
        {
            List<Excel.FormatCondition> owned = new List<Excel.FormatCondition>();

            Excel.Range first = null;
            Excel.FormatConditions conditions = null;

            try
            {
                // Rules are read from the cell in the first band's first row and the sheet's last
                // column. A rule that covers the bands across the full width must include this
                // cell.
                first = sheet.Cells[bands[0].First, sheet.Columns];
                conditions = first.FormatConditions;
                int count = conditions.Count;
                bool unreadable = false;

                for (int index = 1; index <= count; index++)
                {
                    object item = conditions.Item(index);
                    Excel.FormatCondition rule = item as Excel.FormatCondition;
                    // A rule is kept only when its range merges to exactly the given bands and its
                    // fill equals the given colour.
                    if (rule != null && CoversExactly(rule, bands, sheet.Columns) &&
                        PaintsWith(rule, fillColor))
                    {
                        owned.Add(rule);
                    }
                    else
                    {
                        // Only a rule that cannot be read as a FormatCondition sets this flag; a
                        // rule that merely fails the match does not. Marker filtering below then
                        // runs whenever every rule on the cell was readable.
                        unreadable |= rule == null;
                        Release(item);
                    }
                }

                if (!unreadable)
                {
                    // The loop runs backwards so that RemoveAt does not shift entries that have
                    // not been visited yet.
                    for (int index = owned.Count - 1; index >= 0; index--)
                    {
                        if (!HasMarker(owned[index]))
                        {
                            Release(owned[index]);
                            owned.RemoveAt(index);
                        }
                    }
                }
                else if (owned.Count > 1)
                {
                    ReleaseAll(owned);
                    owned.Clear();
                }

                return owned;
            }
            catch (COMException)
            {
                // On any COM failure, the rules already collected are released and an empty list
                // is returned, which callers read as "not found".
                ReleaseAll(owned);
                owned.Clear();
                return owned;
            }
            finally
            {
                Release(conditions);
                Release(first);
            }
        }

        /// <summary>
        /// The rule is in place only when exactly one rule matches the cached bands and the cached
        /// fill colour.
        /// </summary>
        private static bool IsRuleInPlace(Sheet sheet, SheetState state)
        {
            List<Excel.FormatCondition> rules = FindOurRules(sheet, state.Bands, state.Style.FillColor);
            bool inPlace = rules.Count == 1;
            ReleaseAll(rules);
            return inPlace;
        }

        /// <summary>
        /// The rule is looked up by the old cached bands and moved onto the new ones, keeping its
        /// formats and priority. Any count other than one leaves everything unchanged and returns
        /// false.
        /// </summary>
        private bool TryMoveRule(Sheet sheet, SheetState state, List<RowBand> bands)
        {
            List<Excel.FormatCondition> rules = FindOurRules(sheet, state.Bands, state.Style.FillColor);
            Excel.Range range = null;

            try
            {
                if (rules.Count != 1)
                {
                    return false;
                }

                range = BuildRowsRange(sheet, bands);
                rules[0].ModifyAppliesToRange(range);
                return true;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                Release(range);
                ReleaseAll(rules);
            }
        }

        /// <summary>
        /// Adds the marker rule to a single holder cell and only afterwards widens it to the bands.
        /// Font formats are set only when the rule starts on a cell with no other rules. So when
        /// the first banded cell already has rules and bold or a font colour is wanted, an empty
        /// cell is borrowed as the holder. If none can be borrowed, the rule gets its fill only. A
        /// CountRules result of -1 also counts as "not alone".
        /// </summary>
        private bool TryCreateRule(Sheet sheet, List<RowBand> bands, HighlightStyle style)
        {
            Excel.Range first = null;
            Excel.Range range = null;
            Excel.FormatConditions conditions = null;
            Excel.FormatCondition rule = null;
            EmptyCell fontHolder = null;
            bool success = false;

            try
            {
                first = sheet.Cells[bands[0].First, sheet.Columns];
                Excel.Range holder = first;
                bool alone = CountRules(first) == 0;

                if (!alone && (style.Bold || style.UseFontColor))
                {
                    fontHolder = BorrowEmptyCell(sheet, bands);
                    if (fontHolder != null)
                    {
                        holder = fontHolder.Cell;
                        alone = true;
                    }
                }

                conditions = holder.FormatConditions;
                // The new rule applies to the holder cell alone until ModifyAppliesToRange widens
                // it below.
                rule = conditions.Add(
                    Excel.XlFormatConditionType.xlExpression,
                    Type.Missing, RuleFormula, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing);

                try
                {
                    // A failure to set the fill is ignored, and the rule is still widened without
                    // that fill.
                    rule.Interior.Color = style.FillColor;
                }
                catch (COMException)
                {
                }

                rule.StopIfTrue = false;

                if (alone)
                {
                    try
                    {
                        if (style.Bold)
                        {
                            rule.Font.Bold = true;
                        }
                    }
                    catch (COMException)
                    {
                    }

                    try
                    {
                        if (style.UseFontColor)
                        {
                            rule.Font.Color = style.FontColor;
                        }
                    }
                    catch (COMException)
                    {
                    }
                }

                range = BuildRowsRange(sheet, bands);
                // Widening to the full-width bands is the last step that can fail. Only after it
                // has run is the creation counted as a success.
                rule.ModifyAppliesToRange(range);
                success = true;
            }
            catch (Exception)
            {
                if (rule != null && !success)
                {
                    try
                    {
                        // The half-made rule is deleted from the cell it was added to, but only
                        // when it is still that cell's sole rule and confined to it. Otherwise it
                        // is parked so that a later Apply can revive it.
                        if (!DeleteSoleRule(fontHolder != null ? fontHolder.Cell : first, false))
                        {
                            ParkRule(sheet, rule);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                Release(rule);
                Release(conditions);
                Release(range);
                // The rule and its collection are released before the borrowed cell is returned.
                // Returning the cell restores the ranges of the rules that were cut around it.
                ReturnEmptyCell(sheet, fontHolder);
                Release(first);
            }

            // Priority is set only after every COM object above has been released. ApplyPriority
            // finds the rule again through FindOurRules.
            if (success && style.PlaceOnTop)
            {
                ApplyPriority(sheet, bands, style);
            }

            return success;
        }

        /// <summary>
        /// Moves the single matching rule to the first or the last priority according to
        /// PlaceOnTop. TryReviveParkedRule calls this for either setting, while TryCreateRule calls
        /// it only when PlaceOnTop is set.
        /// </summary>
        private static void ApplyPriority(Sheet sheet, List<RowBand> bands, HighlightStyle style)
        {
            List<Excel.FormatCondition> rules = FindOurRules(sheet, bands, style.FillColor);

            try
            {
                if (rules.Count != 1)
                {
                    // Without exactly one rule of ours in view, the priority is left alone.
                    return;
                }

                if (style.PlaceOnTop)
                {
                    rules[0].SetFirstPriority();
                }
                else
                {
                    rules[0].SetLastPriority();
                }
            }
            catch (COMException)
            {
            }
            finally
            {
                ReleaseAll(rules);
            }
        }

        /// <summary>
        /// Removal runs in three stages. The cached rule is removed first, and the removal counts
        /// as clean only when exactly one pass found it and the sheet's rule count fell by the
        /// number deleted. For example, a cached count of 5, one deletion and a new count of 4 is
        /// clean. Otherwise rules of the cached fill colour are hunted across the sheet. The cache
        /// entry is dropped whatever the outcome.
        /// </summary>
        private void RemoveCore(Sheet sheet, string sheetKey, SheetState state, bool deep)
        {
            if (state != null)
            {
                int deleted;
                bool cleared = RemoveKnownRule(sheet, state, out deleted) == 1 &&
                    CountRules(sheet.Cells) == state.RuleCount - deleted;
                sheetStates.Remove(sheetKey);
                if (!cleared)
                {
                    RemoveStrays(sheet, state.Style.FillColor);
                }
            }

            // A full sweep runs on request, or the first time a sheet with no cached state goes
            // through here.
            if (deep || (state == null && !sweptSheets.Contains(sheetKey)))
            {
                Sweep(sheet);
            }

            sweptSheets.Add(sheetKey);
        }

        /// <summary>
        /// Each pass looks up the rule by the cached bands and fill colour again. When it is the
        /// first banded cell's only rule, it is shrunk onto that cell and deleted there. Otherwise
        /// it is moved onto a borrowed empty cell and deleted, or parked when no cell can be
        /// borrowed. The return value counts the passes that found a rule, and deleted counts the
        /// actual deletions. Passes continue because a second rule may still match.
        /// </summary>
        private int RemoveKnownRule(Sheet sheet, SheetState state, out int deleted)
        {
            int found = 0;
            deleted = 0;

            for (int pass = 0; pass < MaxCarvings; pass++)
            {
                Excel.Range first = null;
                List<Excel.FormatCondition> rules = null;
                EmptyCell holder = null;

                try
                {
                    rules = FindOurRules(sheet, state.Bands, state.Style.FillColor);
                    if (rules.Count == 0)
                    {
                        break;
                    }

                    found++;
                    first = sheet.Cells[state.Bands[0].First, sheet.Columns];

                    // The rule is the cell's only rule here. DeleteSoleRule also needs the rule
                    // confined to the cell, so the rule is shrunk onto it first.
                    if (CountRules(first) == 1)
                    {
                        rules[0].ModifyAppliesToRange(first);
                        if (DeleteSoleRule(first, false))
                        {
                            deleted++;
                        }
                        continue;
                    }

                    // References are released before borrowing, because carving a cell changes
                    // other rules' ranges. The rule is then looked up again.
                    ReleaseAll(rules);
                    rules = null;

                    // The bands' rows are passed so that carving never cuts a cell out of the rule
                    // being removed.
                    holder = BorrowEmptyCell(sheet, state.Bands);

                    rules = FindOurRules(sheet, state.Bands, state.Style.FillColor);
                    if (rules.Count == 0)
                    {
                        break;
                    }

                    if (holder != null)
                    {
                        rules[0].ModifyAppliesToRange(holder.Cell);
                        if (DeleteSoleRule(holder.Cell, false))
                        {
                            deleted++;
                        }
                    }
                    else
                    {
                        // A parked rule no longer covers the bands, so the next pass finds nothing
                        // and the loop ends.
                        ParkRule(sheet, rules[0]);
                    }
                }
                catch (COMException)
                {
                    break;
                }
                finally
                {
                    if (rules != null)
                    {
                        ReleaseAll(rules);
                    }
                    ReturnEmptyCell(sheet, holder);
                    Release(first);
                }
            }

            return found;
        }

        /// <summary>
        /// Removes rules in the given fill colour from anywhere on the sheet, within 64 steps. The
        /// givenUp set holds DescribeRange texts that later lookups skip. A candidate whose marker
        /// is confirmed missing is skipped. Otherwise it is moved onto a borrowed cell and deleted
        /// only if it carries the marker; when the delete fails, its range is put back.
        /// </summary>
        private void RemoveStrays(Sheet sheet, int fillColor)
        {
            HashSet<string> givenUp = new HashSet<string>();
            EmptyCell holder = null;
            bool holderSearched = false;

            try
            {
                for (int step = 0; step < 64; step++)
                {
                    Excel.FormatCondition rule = null;
                    Excel.Range applies = null;

                    try
                    {
                        string range;
                        rule = FindCandidateByColor(sheet, fillColor, givenUp, out range);
                        if (rule == null)
                        {
                            break;
                        }

                        applies = rule.AppliesTo;

                        // The result is true or false when the marker could be read, and null when
                        // the rule could not be matched reliably on its own first cell.
                        bool? marked = HasMarkerInPlace(sheet, applies, range);
                        if (marked == false)
                        {
                            givenUp.Add(range);
                            continue;
                        }

                        // The cell is borrowed only once a candidate actually needs it. The step
                        // then ends without adding anything to givenUp, so the next step finds the
                        // same candidate again, since borrowing may have changed ranges.
                        if (!holderSearched)
                        {
                            holder = BorrowEmptyCell(sheet, null);
                            holderSearched = true;
                            continue;
                        }

                        if (holder == null)
                        {
                            givenUp.Add(range);
                            // With no cell to borrow, only a confirmed rule is parked, and the
                            // last cell's text is added to givenUp as well. An unconfirmed rule is
                            // only skipped.
                            if (marked == true)
                            {
                                ParkRule(sheet, rule);
                                givenUp.Add(DescribeParkingLot(sheet));
                            }
                            continue;
                        }

                        rule.ModifyAppliesToRange(holder.Cell);
                        if (!DeleteSoleRule(holder.Cell, true))
                        {
                            // The delete fails, for example, when the marker cannot be confirmed
                            // on the holder cell. The rule's original range is then restored and
                            // its range text is added to givenUp.
                            RestoreSoleRule(holder.Cell, applies);
                            givenUp.Add(range);
                        }
                    }
                    catch (COMException)
                    {
                        break;
                    }
                    finally
                    {
                        Release(applies);
                        Release(rule);
                    }
                }
            }
            finally
            {
                ReturnEmptyCell(sheet, holder);
            }
        }

        // Each rule is reached by index and released unless it is the one returned:
        // the first in the given fill whose range is readable and not to be skipped.
        private static Excel.FormatCondition FindCandidateByColor(Sheet sheet, int fillColor,
            HashSet<string> skip, out string range)
        {
            range = null;
            Excel.FormatConditions conditions = null;

            try
            {
                // Scans the sheet-wide collection in index order, so the first match by index is
                // the one returned.
                conditions = sheet.Cells.FormatConditions;
                int count = conditions.Count;

                for (int index = 1; index <= count; index++)
                {
                    object item = conditions.Item(index);
                    Excel.FormatCondition rule = item as Excel.FormatCondition;
                    if (rule != null && PaintsWith(rule, fillColor))
                    {
                        string described = DescribeRuleRange(rule);
                        if (described != null && !skip.Contains(described))
                        {
                            range = described;
                            return rule;
                        }
                    }
                    Release(item);
                }

                return null;
            }
            finally
            {
                Release(conditions);
            }
        }

        /// <summary>
        /// Returns the marker check of the rule found on the range's first cell whose range text
        /// matches. It returns null when that cell's rules are not all readable and do not all
        /// share one range, when none matches, or on a COM error.
        /// </summary>
        private static bool? HasMarkerInPlace(Sheet sheet, Excel.Range range, string described)
        {
            // Re-read from the range's own first cell rather than trusting the
            // sheet-wide index the caller found it under.
            Excel.Range start = null;
            List<Excel.FormatCondition> remaining = null;

            try
            {
                start = sheet.Cells[range.Row, range.Column];
                remaining = ReadableRulesAt(start);
                if (remaining == null)
                {
                    return null;
                }

                foreach (Excel.FormatCondition candidate in remaining)
                {
                    if (DescribeRuleRange(candidate) == described)
                    {
                        return HasMarker(candidate);
                    }
                }

                return null;
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                if (remaining != null)
                {
                    ReleaseAll(remaining);
                }
                Release(start);
            }
        }

        // Deletes the cell's rule only when it is the cell's sole rule and applies to
        // that cell alone. With mustHaveMarker the rule must also carry our marker,
        // so a rule of someone else's that landed there is kept.
        private static bool DeleteSoleRule(Excel.Range cell, bool mustHaveMarker)
        {
            Excel.FormatConditions conditions = null;
            object item = null;

            try
            {
                conditions = cell.FormatConditions;
                // An empty cell, or one holding several rules, is left alone. COM errors raised
                // here are not caught in this method and reach the caller's own handler.
                if (conditions.Count != 1)
                {
                    return false;
                }

                item = conditions.Item(1);
                Excel.FormatCondition rule = item as Excel.FormatCondition;
                if (rule == null || !AppliesToCellOnly(rule, cell))
                {
                    return false;
                }

                if (mustHaveMarker && !HasMarker(rule))
                {
                    return false;
                }

                rule.Delete();
                return true;
            }
            finally
            {
                Release(item);
                Release(conditions);
            }
        }

        /// <summary>
        /// Undoes the move of a rule onto the holder cell: the holder's single rule is widened back
        /// to its original range. If the holder no longer has exactly one rule, nothing changes.
        /// </summary>
        private static void RestoreSoleRule(Excel.Range cell, Excel.Range original)
        {
            Excel.FormatConditions conditions = null;
            object item = null;

            try
            {
                conditions = cell.FormatConditions;
                if (conditions.Count != 1)
                {
                    return;
                }

                item = conditions.Item(1);
                Excel.FormatCondition rule = item as Excel.FormatCondition;
                if (rule != null)
                {
                    rule.ModifyAppliesToRange(original);
                }
            }
            finally
            {
                Release(item);
                Release(conditions);
            }
        }

        /// <summary>
        /// Tries six fixed cells near the sheet's corners and middle; on a 1048576 by 16384 grid
        /// the last one is row 524295, column 16382. The first candidate is the same last cell
        /// where rules are parked. The first pass accepts any candidate that already has no rules,
        /// without checking the rows to avoid. A CountRules result of -1 never counts as empty.
        /// </summary>
        private EmptyCell BorrowEmptyCell(Sheet sheet, List<RowBand> avoidRows)
        {
            int[,] candidates = new int[,]
            {
                { sheet.Rows, sheet.Columns },
                { sheet.Rows, 1 },
                { 1, sheet.Columns },
                { sheet.Rows - 1, sheet.Columns - 1 },
                { sheet.Rows - 2, 2 },
                { sheet.Rows / 2 + 7, sheet.Columns - 2 }
            };

            // First a candidate cell that already holds no rule.
            for (int pass = 0; pass < candidates.GetLength(0); pass++)
            {
                Excel.Range cell = sheet.Cells[candidates[pass, 0], candidates[pass, 1]];
                if (CountRules(cell) == 0)
                {
                    return new EmptyCell { Cell = cell };
                }

                Release(cell);
            }

            // Otherwise carve one out of the rules covering it, skipping candidates that
            // sit in the rows to avoid.
            for (int index = 0; index < candidates.GetLength(0); index++)
            {
                // The rows to avoid matter only here, because carving changes the ranges of the
                // rules that cover the candidate.
                if (IsInBands(avoidRows, candidates[index, 0]))
                {
                    continue;
                }

                EmptyCell holder = CarveEmptyCell(sheet, candidates[index, 0], candidates[index, 1]);
                if (holder != null)
                {
                    return holder;
                }
            }

            return null;
        }

        // Frees the cell by taking it out of each rule that covers it, recording every
        // change so that ReturnEmptyCell can put the rules back.
        private EmptyCell CarveEmptyCell(Sheet sheet, int row, int column)
        {
            EmptyCell holder = new EmptyCell { Cell = sheet.Cells[row, column] };
            bool borrowed = false;

            try
            {
                // Each pass takes the cell's first rule and cuts the cell out of that rule's
                // range, until the cell holds no rules. It gives up once MaxCarvings rules have
                // been cut and the cell is still occupied, or when a rule is unreadable or has no
                // reduced range. A rule that covers only this cell has no reduced range.
                for (int remove = 0; remove <= MaxCarvings; remove++)
                {
                    Excel.FormatConditions conditions = null;
                    object item = null;
                    Excel.Range covered = null;
                    Excel.Range reduced = null;

                    try
                    {
                        conditions = holder.Cell.FormatConditions;
                        if (conditions.Count == 0)
                        {
                            borrowed = true;
                            break;
                        }

                        if (remove == MaxCarvings)
                        {
                            break;
                        }

                        item = conditions.Item(1);
                        Excel.FormatCondition rule = item as Excel.FormatCondition;
                        if (rule == null)
                        {
                            break;
                        }

                        covered = rule.AppliesTo;
                        reduced = RangeWithoutCell(sheet, covered, row, column);
                        if (reduced == null)
                        {
                            break;
                        }

                        Carving carving = new Carving
                        {
                            ReducedRange = DescribeRange(reduced),
                            Original = covered,
                            AnchorRow = reduced.Row,
                            AnchorColumn = reduced.Column
                        };
                        // Without a readable text for the reduced range the rule could not be
                        // found again to restore it, so it is not modified.
                        if (carving.ReducedRange == null)
                        {
                            break;
                        }

                        rule.ModifyAppliesToRange(reduced);
                        holder.Carvings.Add(carving);
                        // Clearing covered hands the range over to carving.Original, which stops
                        // the finally block from releasing it. ReturnEmptyCell releases it after
                        // restoring.
                        covered = null;
                    }
                    finally
                    {
                        Release(reduced);
                        Release(covered);
                        Release(item);
                        Release(conditions);
                    }
                }
            }
            catch (COMException)
            {
            }

            if (borrowed)
            {
                return holder;
            }

            // When the cell could not be emptied, the carvings made so far are undone right away.
            ReturnEmptyCell(sheet, holder);
            return null;
        }

        /// <summary>
        /// Undoes the carvings from the last to the first, since each later cut was computed on
        /// ranges the earlier cuts had already changed. Each carving is retried while a rule still
        /// reads as its reduced range, so several rules carved to the same text are all restored.
        /// Null is accepted.
        /// </summary>
        private static void ReturnEmptyCell(Sheet sheet, EmptyCell lease)
        {
            if (lease == null)
            {
                return;
            }

            for (int index = lease.Carvings.Count - 1; index >= 0; index--)
            {
                Carving carving = lease.Carvings[index];
                try
                {
                    for (int attempt = 0; attempt <= MaxCarvings; attempt++)
                    {
                        if (!RestoreOneCarvedRule(sheet, carving))
                        {
                            break;
                        }
                    }
                }
                catch (COMException)
                {
                }

                Release(carving.Original);
            }

            lease.Carvings.Clear();
            Release(lease.Cell);
        }

        // Restores exactly ONE rule, the first whose range still reads as the one it
        // was carved to. Returns false when no such rule is left.
        private static bool RestoreOneCarvedRule(Sheet sheet, Carving carving)
        {
            Excel.Range anchor = null;
            Excel.FormatConditions conditions = null;

            try
            {
                // The anchor is the top-left cell of the reduced range, so the carved rule is
                // among the rules at that cell.
                anchor = sheet.Cells[carving.AnchorRow, carving.AnchorColumn];
                conditions = anchor.FormatConditions;

                int count = conditions.Count;
                for (int index = 1; index <= count; index++)
                {
                    object item = conditions.Item(index);
                    try
                    {
                        Excel.FormatCondition rule = item as Excel.FormatCondition;
                        if (rule != null && DescribeRuleRange(rule) == carving.ReducedRange)
                        {
                            rule.ModifyAppliesToRange(carving.Original);
                            return true;
                        }
                    }
                    finally
                    {
                        Release(item);
                    }
                }

                return false;
            }
            finally
            {
                Release(conditions);
                Release(anchor);
            }
        }

        /// <summary>
        /// Returns the union of the range without one cell. Areas that do not hold the cell are
        /// copied as they are. The area that does is split into full-width blocks above and below
        /// the cell's row, plus the left and right parts of that row. For example, B2:D4 without C3
        /// becomes B2:D2, B4:D4, B3 and D3. The result is null when nothing remains, when there are
        /// too many areas, or on a COM error.
        /// </summary>
        private Excel.Range RangeWithoutCell(Sheet sheet, Excel.Range range, int row, int column)
        {
            Excel.Areas areas = null;
            Excel.Range covered = null;

            try
            {
                areas = range.Areas;
                int count = areas.Count;
                if (count > MaxSelectionAreas)
                {
                    return null;
                }

                for (int index = 1; index <= count; index++)
                {
                    Excel.Range area = null;
                    try
                    {
                        area = areas[index];
                        int firstRow = area.Row;
                        int firstColumn = area.Column;
                        int lastRow = firstRow + CountRows(area) - 1;
                        int lastColumn = firstColumn + CountColumns(area) - 1;

                        if (row < firstRow || row > lastRow || column < firstColumn || column > lastColumn)
                        {
                            covered = Join(covered, Block(sheet, firstRow, firstColumn, lastRow, lastColumn));
                            continue;
                        }

                        if (row > firstRow)
                        {
                            covered = Join(covered, Block(sheet, firstRow, firstColumn, row - 1, lastColumn));
                        }
                        if (row < lastRow)
                        {
                            covered = Join(covered, Block(sheet, row + 1, firstColumn, lastRow, lastColumn));
                        }
                        if (column > firstColumn)
                        {
                            covered = Join(covered, Block(sheet, row, firstColumn, row, column - 1));
                        }
                        if (column < lastColumn)
                        {
                            covered = Join(covered, Block(sheet, row, column + 1, row, lastColumn));
                        }
                    }
                    finally
                    {
                        Release(area);
                    }
                }

                return covered;
            }
            catch (COMException)
            {
                Release(covered);
                return null;
            }
            finally
            {
                Release(areas);
            }
        }

        // Fallback when nothing can be deleted: the rule loses its fill and is moved
        // onto the sheet's last cell, where TryReviveParkedRule can pick it up again.
        private static void ParkRule(Sheet sheet, Excel.FormatCondition rule)
        {
            Excel.Range last = null;

            try
            {
                last = sheet.Cells[sheet.Rows, sheet.Columns];
                try
                {
                    // ColorIndex none removes the fill, so the parked rule paints nothing on the
                    // cell it sits on.
                    rule.Interior.ColorIndex = (int)Excel.XlColorIndex.xlColorIndexNone;
                }
                catch (COMException)
                {
                }
                rule.ModifyAppliesToRange(last);
            }
            finally
            {
                Release(last);
            }
        }

        /// <summary>
        /// Gives the last cell's range text for RemoveStrays to skip. Empty text stands in for an
        /// unreadable address, so that something can still be added to the set.
        /// </summary>
        private static string DescribeParkingLot(Sheet sheet)
        {
            Excel.Range last = null;

            try
            {
                last = sheet.Cells[sheet.Rows, sheet.Columns];
                return DescribeRange(last) ?? string.Empty;
            }
            finally
            {
                Release(last);
            }
        }

        /// <summary>
        /// Looks on the sheet's last cell for a parked rule. When that cell holds exactly one rule,
        /// the rule is deleted if it is marked and confined there, and false is returned, so Apply
        /// creates a new rule instead. With two or more rules, the first marked rule confined to
        /// the cell gets its fill back and is widened to the bands. Its font formats stay as they
        /// were when it was parked.
        /// </summary>
        private bool TryReviveParkedRule(Sheet sheet, List<RowBand> bands, HighlightStyle style)
        {
            Excel.Range last = null;
            Excel.Range range = null;
            Excel.FormatConditions conditions = null;
            Excel.FormatCondition parked = null;

            try
            {
                last = sheet.Cells[sheet.Rows, sheet.Columns];
                conditions = last.FormatConditions;
                int count = conditions.Count;

                if (count == 0)
                {
                    return false;
                }

                if (count == 1)
                {
                    DeleteSoleRule(last, true);
                    return false;
                }

                // The parked rule is the first marked one confined to the last cell alone.
                for (int index = 1; index <= count && parked == null; index++)
                {
                    object item = conditions.Item(index);
                    Excel.FormatCondition rule = item as Excel.FormatCondition;
                    if (rule != null && AppliesToCellOnly(rule, last) && HasMarker(rule))
                    {
                        parked = rule;
                    }
                    else
                    {
                        Release(item);
                    }
                }

                if (parked == null)
                {
                    return false;
                }

                parked.Interior.Color = style.FillColor;
                parked.StopIfTrue = false;
                range = BuildRowsRange(sheet, bands);
                parked.ModifyAppliesToRange(range);
                ApplyPriority(sheet, bands, style);
                return true;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                Release(parked);
                Release(conditions);
                Release(range);
                Release(last);
            }
        }

        // Removes leftover rules of ours across the sheet, in up to four passes and
        // within a fixed time budget, stopping once a pass removes nothing.
        //
        // The probe list is captured as packed cell addresses BEFORE any rule is
        // touched, so no rule or range reference is held across a change.
        private int Sweep(Sheet sheet)
        {
            Stopwatch watch = Stopwatch.StartNew();
            int removed = 0;

            for (int pass = 0; pass < 4; pass++)
            {
                // The probe cells are collected again on every pass, because the previous pass
                // changed the sheet's rules.
                List<long[]> probes = CollectProbeCells(sheet);
                HashSet<long> seen = new HashSet<long>();
                int before = removed;

                foreach (long[] address in probes)
                {
                    // A rule's corners are tried in turn. Once a corner's rules could be read, the
                    // result is non-negative and the other corner is skipped. The seen set stops
                    // any cell being handled twice in one pass.
                    foreach (long value in address)
                    {
                        if (watch.ElapsedMilliseconds > SweepBudgetMs)
                        {
                            return removed;
                        }

                        if (!seen.Add(value))
                        {
                            continue;
                        }

                        Excel.Range cell = null;
                        try
                        {
                            // The row is unpacked from the bits above 16 and the column from the
                            // low 16 bits.
                            cell = sheet.Cells[(int)(value >> 16), (int)(value & 0xFFFF)];
                            int delta = RemoveLeftoversAt(sheet, cell);
                            if (delta >= 0)
                            {
                                removed += delta;
                                break;
                            }
                        }
                        catch (COMException)
                        {
                        }
                        finally
                        {
                            Release(cell);
                        }
                    }
                }

                // A pass that removed nothing ends the sweep early.
                if (removed == before)
                {
                    break;
                }
            }

            return removed;
        }

        // The probes are the TOP-LEFT and BOTTOM-RIGHT corners of every readable rule,
        // packed as row<<16|column, NOT every cell those rules cover. A rule confined
        // to one cell yields a single probe.
        private static List<long[]> CollectProbeCells(Sheet sheet)
        {
            List<long[]> probes = new List<long[]>();
            Excel.FormatConditions conditions = null;

            try
            {
                conditions = sheet.Cells.FormatConditions;
                int count = conditions.Count;

                for (int index = 1; index <= count; index++)
                {
                    object item = null;
                    Excel.Range applies = null;

                    try
                    {
                        item = conditions.Item(index);
                        Excel.FormatCondition rule = item as Excel.FormatCondition;
                        if (rule == null)
                        {
                            continue;
                        }

                        applies = rule.AppliesTo;
                        int firstRow = applies.Row;
                        int firstColumn = applies.Column;
                        // For example, row 5 and column 3 pack to (5 << 16) | 3 = 327683. Any
                        // column up to 16384 fits in the low 16 bits.
                        long first = ((long)firstRow << 16) | (uint)firstColumn;
                        long last = ((long)(firstRow + CountRows(applies) - 1) << 16) |
                                    (uint)(firstColumn + CountColumns(applies) - 1);
                        probes.Add(first == last ? new long[] { first } : new long[] { first, last });
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        Release(applies);
                        Release(item);
                    }
                }
            }
            catch (COMException)
            {
            }
            finally
            {
                Release(conditions);
            }

            return probes;
        }

        /// <summary>
        /// Returns -1 when the cell's rules cannot all be read and do not all share one range, so
        /// Sweep moves on to the rule's other corner. Otherwise it returns 0 when none of the rules
        /// are marked, or the number of marked rules deleted or moved away.
        /// </summary>
        private int RemoveLeftoversAt(Sheet sheet, Excel.Range cell)
        {
            List<Excel.FormatCondition> rules = ReadableRulesAt(cell);
            if (rules == null)
            {
                return -1;
            }

            int total = rules.Count;
            int ours = 0;
            foreach (Excel.FormatCondition rule in rules)
            {
                if (HasMarker(rule))
                {
                    ours++;
                }
            }
            ReleaseAll(rules);

            if (ours == 0)
            {
                return 0;
            }

            // All the readable rules here share one range, as ReadableRulesAt requires, so
            // shrinking each onto this cell leaves rules that DeleteAllConfinedTo can delete.
            if (ours == total)
            {
                // Every rule here is ours: shrink each onto this cell alone, then
                // delete them all.
                for (int shrink = 0; shrink < 256 && ShrinkOneRuleOnto(cell); shrink++)
                {
                }
                return DeleteAllConfinedTo(cell);
            }

            // Ours shares the cell with other rules: move each of ours onto a borrowed
            // empty cell and delete it there, or park it when no cell can be borrowed.
            int moved = 0;
            // The cell is borrowed once for the whole loop. Each iteration reads the cell's rules
            // again and handles the first marked one. A failed delete, or rules that can no longer
            // be read, ends the loop.
            EmptyCell holder = BorrowEmptyCell(sheet, null);
            try
            {
                for (int guard = 0; guard < 256; guard++)
                {
                    rules = ReadableRulesAt(cell);
                    if (rules == null)
                    {
                        break;
                    }

                    try
                    {
                        Excel.FormatCondition marked = null;
                        foreach (Excel.FormatCondition rule in rules)
                        {
                            if (HasMarker(rule))
                            {
                                marked = rule;
                                break;
                            }
                        }

                        if (marked == null)
                        {
                            break;
                        }

                        if (holder != null)
                        {
                            marked.ModifyAppliesToRange(holder.Cell);
                            if (!DeleteSoleRule(holder.Cell, true))
                            {
                                break;
                            }
                        }
                        else
                        {
                            ParkRule(sheet, marked);
                        }

                        moved++;
                    }
                    finally
                    {
                        ReleaseAll(rules);
                    }
                }
            }
            finally
            {
                ReturnEmptyCell(sheet, holder);
            }

            return moved;
        }

        /// <summary>
        /// Returns every rule at the cell only when each one is a FormatCondition with a readable
        /// range and all of them share the same range text. Otherwise it returns null after
        /// releasing what it had collected. A cell with no rules gives an empty list, and the
        /// caller owns the list.
        /// </summary>
        private static List<Excel.FormatCondition> ReadableRulesAt(Excel.Range cell)
        {
            List<Excel.FormatCondition> rules = new List<Excel.FormatCondition>();
            Excel.FormatConditions conditions = null;
            bool read = false;

            try
            {
                conditions = cell.FormatConditions;
                int count = conditions.Count;
                string range = null;

                for (int index = 1; index <= count; index++)
                {
                    object item = conditions.Item(index);
                    Excel.FormatCondition rule = item as Excel.FormatCondition;
                    if (rule == null)
                    {
                        Release(item);
                        return null;
                    }

                    rules.Add(rule);
                    string describedRange = DescribeRuleRange(rule);
                    if (describedRange == null || (range != null && describedRange != range))
                    {
                        return null;
                    }
                    range = describedRange;
                }

                read = true;
                return rules;
            }
            finally
            {
                if (!read)
                {
                    ReleaseAll(rules);
                }
                Release(conditions);
            }
        }

        /// <summary>
        /// Shrinks the first rule that covers more than this cell, and returns true so the caller
        /// repeats the call. It returns false once every rule is confined here, or when a rule is
        /// unreadable.
        /// </summary>
        private static bool ShrinkOneRuleOnto(Excel.Range cell)
        {
            Excel.FormatConditions conditions = null;

            try
            {
                conditions = cell.FormatConditions;
                int count = conditions.Count;

                for (int index = 1; index <= count; index++)
                {
                    object item = conditions.Item(index);
                    try
                    {
                        Excel.FormatCondition rule = item as Excel.FormatCondition;
                        if (rule == null)
                        {
                            return false;
                        }

                        if (!AppliesToCellOnly(rule, cell))
                        {
                            rule.ModifyAppliesToRange(cell);
                            return true;
                        }
                    }
                    finally
                    {
                        Release(item);
                    }
                }

                return false;
            }
            finally
            {
                Release(conditions);
            }
        }

        /// <summary>
        /// Deletes the last rule by index as long as every rule on the cell is confined to it. At
        /// the first rule that covers more than the cell, or cannot be read, it stops and returns
        /// the number deleted so far.
        /// </summary>
        private static int DeleteAllConfinedTo(Excel.Range cell)
        {
            int deleted = 0;

            for (int guard = 0; guard < 256; guard++)
            {
                Excel.FormatConditions conditions = null;
                object item = null;

                try
                {
                    conditions = cell.FormatConditions;
                    int count = conditions.Count;
                    if (count == 0)
                    {
                        break;
                    }

                    for (int index = 1; index <= count; index++)
                    {
                        object probe = conditions.Item(index);
                        try
                        {
                            Excel.FormatCondition rule = probe as Excel.FormatCondition;
                            if (rule == null || !AppliesToCellOnly(rule, cell))
                            {
                                return deleted;
                            }
                        }
                        finally
                        {
                            Release(probe);
                        }
                    }

                    item = conditions.Item(count);
                    ((Excel.FormatCondition)item).Delete();
                    deleted++;
                }
                finally
                {
                    Release(item);
                    Release(conditions);
                }
            }

            return deleted;
        }

        // True when every area of the rule's range spans the full used width from
        // column 1 and the areas merge to exactly the given bands.
        private static bool CoversExactly(Excel.FormatCondition rule, List<RowBand> bands, int lastColumn)
        {
            Excel.Range applies = null;
            Excel.Areas areas = null;

            try
            {
                applies = rule.AppliesTo;
                areas = applies.Areas;
                int areaCount = areas.Count;
                if (areaCount > MaxSelectionAreas)
                {
                    return false;
                }

                List<RowBand> covered = new List<RowBand>();
                for (int index = 1; index <= areaCount; index++)
                {
                    Excel.Range area = null;
                    try
                    {
                        area = areas[index];
                        // lastColumn is the sheet's column count, so every area has to span the
                        // full width of the sheet.
                        if (area.Column != 1 || CountColumns(area) != lastColumn)
                        {
                            return false;
                        }

                        int first = area.Row;
                        covered.Add(new RowBand(first, first + CountRows(area) - 1));
                    }
                    finally
                    {
                        Release(area);
                    }
                }

                // Comparing the merged text means that areas split differently still match; areas
                // 2:3 and 4:5 match the band 2:5.
                return DescribeRows(MergeBands(covered)) == DescribeRows(bands);
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                Release(areas);
                Release(applies);
            }
        }

        private static bool PaintsWith(Excel.FormatCondition rule, int fillColor)
        {
            try
            {
                // Interior.Color comes back as a variant and is converted. Any failure counts as a
                // different colour.
                return Convert.ToInt32(rule.Interior.Color) == fillColor;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // A rule is ours when its formula carries the marker and it is an expression
        // rule. Any doubt must read as NOT OURS, so that a user's rule is never deleted.
        private static bool HasMarker(Excel.FormatCondition rule)
        {
            try
            {
                string formula = rule.Formula1;
                if (formula == null || formula.IndexOf(Marker, StringComparison.Ordinal) < 0)
                {
                    return false;
                }

                // The marker text alone is not enough; only an expression rule counts.
                return rule.Type == (int)Excel.XlFormatConditionType.xlExpression;
            }
            catch (COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// True only for a single-area range of one row and one column whose top-left cell is the
        /// given cell. Any COM failure reads as false.
        /// </summary>
        private static bool AppliesToCellOnly(Excel.FormatCondition rule, Excel.Range cell)
        {
            Excel.Range applies = null;
            Excel.Areas areas = null;

            try
            {
                applies = rule.AppliesTo;
                areas = applies.Areas;
                return areas.Count == 1 &&
                    applies.Row == cell.Row && applies.Column == cell.Column &&
                    CountRows(applies) == 1 && CountColumns(applies) == 1;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                Release(areas);
                Release(applies);
            }
        }

        /// <summary>
        /// Null when the rule's range cannot be read.
        /// </summary>
        private static string DescribeRuleRange(Excel.FormatCondition rule)
        {
            Excel.Range applies = null;
            try
            {
                applies = rule.AppliesTo;
                return DescribeRange(applies);
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                Release(applies);
            }
        }

        private static string DescribeRange(Excel.Range range)
        {
            try
            {
                // A relative A1 address with no sheet name, for example "A1:C2". For a multi-area
                // range the areas are separated by commas.
                string a1 = range.get_Address(
                    false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                // The cell count is appended, giving "A1:C2|6". CountLarge is used because Count
                // overflows an int on ranges as large as a whole sheet.
                return a1 + "|" + Convert.ToString(range.CountLarge, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (COMException)
            {
                return null;
            }
        }

        private static bool IsLocked(Excel.Worksheet ws)
        {
            try
            {
                // A failed read counts as not locked.
                return ws.ProtectContents && !ws.ProtectionMode;
            }
            catch (COMException)
            {
                return false;
            }
        }

        private static bool IsSaved(Excel.Worksheet ws)
        {
            Excel.Workbook workbook = null;

            try
            {
                // A worksheet's Parent is its workbook. When it is not, or when the read fails,
                // the result is false, so no restore happens.
                workbook = ws.Parent as Excel.Workbook;
                return workbook != null && workbook.Saved;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                Release(workbook);
            }
        }

        private static void MarkSaved(Excel.Worksheet ws)
        {
            Excel.Workbook workbook = null;

            try
            {
                workbook = ws.Parent as Excel.Workbook;
                // Saved is written only when the edits have actually cleared it.
                if (workbook != null && !workbook.Saved)
                {
                    workbook.Saved = true;
                }
            }
            catch (COMException)
            {
            }
            finally
            {
                Release(workbook);
            }
        }

        private static int CountRules(Excel.Range range)
        {
            Excel.FormatConditions conditions = null;

            try
            {
                conditions = range.FormatConditions;
                return conditions.Count;
            }
            catch (COMException)
            {
                // -1 stands for unreadable. It never equals 0 or 1, so such a cell is never
                // treated as empty or as having a sole rule.
                return -1;
            }
            finally
            {
                Release(conditions);
            }
        }

        /// <summary>
        /// COM errors are not caught here, so they reach the caller's handler.
        /// </summary>
        private static int CountRows(Excel.Range range)
        {
            Excel.Range rows = null;
            try
            {
                rows = range.Rows;
                return rows.Count;
            }
            finally
            {
                Release(rows);
            }
        }

        private static int CountColumns(Excel.Range range)
        {
            Excel.Range columns = null;
            try
            {
                columns = range.Columns;
                return columns.Count;
            }
            finally
            {
                Release(columns);
            }
        }

        /// <summary>
        /// The key is the workbook's full path, or its name, or "(unknown)", followed by "|" and
        /// the sheet name. Any exception gives the key "(unknown)|" plus the sheet name.
        /// </summary>
        private static string GetSheetKey(Excel.Worksheet ws)
        {
            try
            {
                Excel.Workbook workbook = ws.Parent as Excel.Workbook;
                string path = workbook != null ? workbook.FullName : null;
                if (path == null)
                {
                    path = workbook != null ? workbook.Name : null;
                    if (path == null)
                    {
                        path = "(unknown)";
                    }
                }

                string key = path + "|" + ws.Name;
                if (workbook != null)
                {
                    Release(workbook);
                }
                return key;
            }
            catch
            {
                return "(unknown)|" + ((ws != null ? ws.Name : null) ?? "(null)");
            }
        }

        /// <summary>
        /// Decrements the runtime-callable wrapper's reference count. Null and errors are ignored,
        /// and the object must not be used after this call.
        /// </summary>
        private static void Release(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The list keeps its entries, so callers that reuse it clear it themselves.
        /// </summary>
        private static void ReleaseAll(List<Excel.FormatCondition> rules)
        {
            foreach (Excel.FormatCondition rule in rules)
            {
                Release(rule);
            }
        }
    }
}
