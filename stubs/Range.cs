// A stand-in of Excel, so that the add-in runs off Windows: ranges of cells, their areas and looks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>What a range counts and walks: its cells, its rows or its columns.</summary>
    internal enum Along
    {
        Cells,
        Rows,
        Columns
    }

    /// <summary>An indexed property of COM, such as Range.Offset[r, c], as an object with an indexer.</summary>
    public sealed class Indexed<T>
    {
        readonly Func<object[], T> get;

        internal Indexed(Func<object[], T> get)
        {
            this.get = get;
        }

        public T this[object a, object b = null, object c = null, object d = null, object e = null] => get(new[] { a, b, c, d, e });
    }

    /// <summary>One block of cells or several (the areas), on one worksheet.</summary>
    public sealed class Range : IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal readonly List<Rect> Rects;
        readonly Along along;

        internal Range(Worksheet sheet, IEnumerable<Rect> rects, Along along = Along.Cells)
        {
            Sheet = sheet;
            Rects = rects.ToList();
            this.along = along;
            if (Rects.Count == 0 || Rects.Any(r => !r.OnSheet))
                throw Refs.Fail("The range is not on the sheet.");
        }

        internal Range(Worksheet sheet, Rect rect, Along along = Along.Cells) : this(sheet, new[] { rect }, along)
        {
        }

        Rect First => Rects[0];
        static int Int(object value, int none = 0) => Refs.Given(value) ? Convert.ToInt32(value) : none;

        public Application Application => Sheet.Application;
        public Worksheet Worksheet => Sheet;
        public dynamic Parent => Sheet;
        public Areas Areas => new Areas(this);
        public int Row => First.Top;
        public int Column => First.Left;
        public Range Cells => new Range(Sheet, Rects, Along.Cells);
        public Range Rows => new Range(Sheet, Rects, Along.Rows);
        public Range Columns => new Range(Sheet, Rects, Along.Columns);

        long Size => along == Along.Rows ? First.Rows : along == Along.Columns ? First.Columns : Rects.Sum(r => r.Cells);

        public int Count => Size > int.MaxValue ? throw Refs.Fail("Overflow") : (int)Size;
        public dynamic CountLarge => Size;

        /// <summary>[i]: the i-th cell (or row or column); [r, c]: the cell r rows and c columns from the top-left, counted from 1.</summary>
        public dynamic this[object RowIndex, object ColumnIndex = null] => At(RowIndex, ColumnIndex);

        Range At(object row, object column)
        {
            int i = Int(row) - 1;
            Rect f = First;
            if (Refs.Given(column))
            {
                int c = column is string letters ? Refs.Parse(letters + "1")?[0].Left ?? 0 : Int(column);
                return Cell(f.Top + i, f.Left + c - 1);
            }
            if (along == Along.Rows)
                return new Range(Sheet, new Rect(f.Top + i, f.Left, f.Top + i, f.Right), along);
            if (along == Along.Columns)
                return new Range(Sheet, new Rect(f.Top, f.Left + i, f.Bottom, f.Left + i), along);
            int down = (int)Math.Floor((double)i / f.Columns);
            return Cell(f.Top + down, f.Left + i - down * f.Columns);
        }

        Range Cell(int row, int column) => new Range(Sheet, new Rect(row, column, row, column));

        /// <summary>Address[rowAbsolute, columnAbsolute, style, external]: "$A$1", "A1:B2", "$3:$4", "$A:$B", areas joined by ",".</summary>
        public Indexed<string> Address => new Indexed<string>(a => get_Address(a[0], a[1], a[2] == null ? XlReferenceStyle.xlA1 : (XlReferenceStyle)a[2], a[3], a[4]));

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            string text = Refs.Format(Rects, !Refs.Given(RowAbsolute) || Convert.ToBoolean(RowAbsolute),
                !Refs.Given(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute));
            if (Refs.Given(External) && Convert.ToBoolean(External))
                text = "[" + Sheet.Book.Name + "]" + Sheet.Name + "!" + text;
            return text;
        }

        /// <summary>Offset[rows, columns]: the same shape moved.</summary>
        public Indexed<Range> Offset => new Indexed<Range>(a =>
            new Range(Sheet, Rects.Select(r => new Rect(r.Top + Int(a[0]), r.Left + Int(a[1]), r.Bottom + Int(a[0]), r.Right + Int(a[1])))));

        /// <summary>Resize[rows, columns]: the block of that size from the top-left cell.</summary>
        public Indexed<Range> Resize => new Indexed<Range>(a =>
            new Range(Sheet, new Rect(Row, Column, Row + Int(a[0], First.Rows) - 1, Column + Int(a[1], First.Columns) - 1)));

        public Range EntireRow => new Range(Sheet, Rects.Select(r => new Rect(r.Top, 1, r.Bottom, Refs.MaxColumns)), Along.Rows);
        public Range EntireColumn => new Range(Sheet, Rects.Select(r => new Rect(1, r.Left, Refs.MaxRows, r.Right)), Along.Columns);

        /// <summary>The block of filled cells around the top-left cell, up to empty rows and columns.</summary>
        public Range CurrentRegion
        {
            get
            {
                Rect r = new Rect(Row, Column, Row, Column);
                for (bool grown = true; grown;)
                {
                    Rect wider = new Rect(Math.Max(1, r.Top - 1), Math.Max(1, r.Left - 1),
                        Math.Min(Refs.MaxRows, r.Bottom + 1), Math.Min(Refs.MaxColumns, r.Right + 1));
                    Rect next = r;
                    foreach (Cell cell in Sheet.In(wider))
                        if (cell.HasContent && !r.Contains(cell.Row, cell.Column))
                            next = Rect.Bound(next, new Rect(cell.Row, cell.Column, cell.Row, cell.Column));
                    grown = !next.Equals(r);
                    r = next;
                }
                return new Range(Sheet, r);
            }
        }

        // --------------------------------------------------------------- values

        /// <summary>One cell gives its value, a block an object[,] from 1; numbers double, text, bool, errors as Int32.</summary>
        public dynamic Value2 { get => Read(false); set => Write((object)value); }

        /// <summary>As Value2, but a cell with a date format gives a DateTime.</summary>
        public dynamic Value { get => Read(true); set => Write((object)value); }

        public dynamic get_Value(object RangeValueDataType) => Read(true);

        public void set_Value(object RangeValueDataType, object value) => Write(value);

        /// <summary>The formula, or for a constant its value as typed ("" when empty); setting types it in.</summary>
        public dynamic Formula
        {
            get => Each((row, column) => Sheet.Find(row, column) is Cell cell
                ? cell.Formula ?? Values.FormulaText(cell.Value, cell.Format) : "");
            set => Write((object)value);
        }

        /// <summary>True, false, or null for a block where only some cells have formulas.</summary>
        public dynamic HasFormula => All(cell => cell.Formula != null);

        public dynamic HasArray => All(cell => cell.Array);

        /// <summary>What the cell shows through its number format; null for a block whose cells show different things.</summary>
        public dynamic Text => Same((row, column) => Sheet.Find(row, column) is Cell cell ? Values.Shown(cell.Value, cell.Format) : "");

        public dynamic NumberFormat
        {
            get => Same((row, column) => Sheet.FormatAt(row, column));
            set => Look(cell => cell.Format = Convert.ToString((object)value));
        }

        /// <summary>
        /// The hook for a host: stores a formula with the value it shows, as a file read from disk
        /// has it. The value is a number, bool, DateTime, text, or an error as its Int32 code or its name ("#N/A").
        /// </summary>
        public void SetFormulaShowing(string formula, object value)
        {
            object shown = value is string text && Values.Error(text) != 0 ? Values.Error(text) : value;
            Fill((cell, row, column) =>
            {
                Values.Put(cell, shown is string || shown is int ? null : shown);
                cell.Value = shown is string || shown is int ? shown : cell.Value;
                cell.Formula = formula.StartsWith("=", StringComparison.Ordinal) ? formula : "=" + formula;
            });
        }

        object Read(bool dates) => Each((row, column) =>
        {
            Cell cell = Sheet.Find(row, column);
            if (dates && cell?.Value is double serial && Values.IsDate(cell.Format) && serial > -657435 && serial < 2958466)
                return DateTime.FromOADate(serial);
            return cell?.Value;
        });

        /// <summary>A value per cell of the first area: one value for one cell, else an object[,] from 1.</summary>
        object Each(Func<int, int, object> get)
        {
            Rect f = First;
            if (f.Cells == 1)
                return get(f.Top, f.Left);
            object[,] block = (object[,])System.Array.CreateInstance(typeof(object), new[] { f.Rows, f.Columns }, new[] { 1, 1 });
            for (int row = 0; row < f.Rows; row++)
                for (int column = 0; column < f.Columns; column++)
                    block[row + 1, column + 1] = get(f.Top + row, f.Left + column);
            return block;
        }

        /// <summary>The value all cells share, or null.</summary>
        object Same(Func<int, int, object> get)
        {
            object first = null;
            bool any = false;
            foreach (Rect r in Rects)
                for (int row = r.Top; row <= r.Bottom; row++)
                    for (int column = r.Left; column <= r.Right; column++)
                    {
                        object value = get(row, column);
                        if (any && !Equals(value, first))
                            return null;
                        first = value;
                        any = true;
                    }
            return first;
        }

        /// <summary>True when the test holds for every cell, false for none, null for some.</summary>
        object All(Func<Cell, bool> test)
        {
            long holding = Rects.Sum(r => Sheet.In(r).LongCount(test));
            return holding == 0 ? false : holding == Rects.Sum(r => r.Cells) ? true : (object)null;
        }

        /// <summary>Writes a value to every cell, or an array (from 0 or 1) across each area, #N/A past its end; null clears.</summary>
        void Write(object value)
        {
            if (value == null)
                ClearContents();
            else if (value is System.Array array)
            {
                bool two = array.Rank == 2;
                int rows = two ? array.GetLength(0) : 1, columns = two ? array.GetLength(1) : array.Length;
                Fill((cell, row, column) =>
                {
                    int i = rows == 1 ? 0 : row, j = columns == 1 ? 0 : column;
                    Put(cell, i >= rows || j >= columns ? "#N/A" : two ? array.GetValue(array.GetLowerBound(0) + i, array.GetLowerBound(1) + j)
                        : array.GetValue(array.GetLowerBound(0) + j));
                });
            }
            else
                Fill((cell, row, column) => Put(cell, value));
        }

        /// <summary>Puts a value in a cell; a formula shows #NAME? where it calls a function nobody provides, else nothing.</summary>
        void Put(Cell cell, object value)
        {
            Values.Put(cell, value);
            if (cell.Formula != null)
                cell.Value = Values.CallsUnknown(cell.Formula, Application.AddInFunctions) ? Values.Error("#NAME?") : (object)null;
        }

        /// <summary>Runs a change on every cell of every area, with the cell's row and column in its area from 0.</summary>
        void Fill(Action<Cell, int, int> change)
        {
            Sheet.Edit();
            foreach (Rect r in Rects)
                for (int row = r.Top; row <= r.Bottom; row++)
                    for (int column = r.Left; column <= r.Right; column++)
                    {
                        Cell cell = Sheet.Make(row, column);
                        change(cell, row - r.Top, column - r.Left);
                        Sheet.Tidy(cell);
                    }
        }

        void Look(Action<Cell> set)
        {
            foreach (Rect r in Rects)
                Sheet.SetLook(r, set);
        }

        /// <summary>Changes the cells that exist in the areas.</summary>
        void Existing(Action<Cell> change)
        {
            Sheet.Edit();
            foreach (Rect r in Rects)
                foreach (Cell cell in Sheet.In(r))
                {
                    change(cell);
                    Sheet.Tidy(cell);
                }
        }

        public void ClearContents() => Existing(cell =>
        {
            cell.Value = cell.Formula = null;
            cell.Array = cell.Prefix = false;
            cell.Runs = null;
        });

        // ---------------------------------------------------------------- looks

        /// <summary>Characters[start, length]: a run of the cell's text, whose Font.Color colours it.</summary>
        public Indexed<Characters> Characters => new Indexed<Characters>(a => new Characters(new Font(
            property => property != "Color" ? null : Sheet.Find(Row, Column)?.Runs?.LastOrDefault(r => r[0] <= Int(a[0], 1)
                && r[0] + r[1] >= (Refs.Given(a[1]) ? Int(a[0], 1) + Int(a[1]) : int.MaxValue))?[2],
            (property, value) => Colour(Int(a[0], 1), a[1], property == "Color" ? Convert.ToInt32(value)
                : throw new NotSupportedException("The stand-in colours runs of a cell's text only.")))));

        void Colour(int start, object length, int colour) => Fill((cell, row, column) => (cell.Runs = cell.Runs ?? new List<int[]>())
            .Add(new[] { start, Refs.Given(length) ? Int(length) : Values.Shown(cell.Value, cell.Format).Length - start + 1, colour }));

        public Interior Interior => new Interior(
            () => Same((row, column) => Sheet.LookAt(row, column, c => (object)c.Fill) ?? Values.NoFill),
            fill => Look(cell => cell.Fill = fill));

        public dynamic WrapText
        {
            get => Same((row, column) => Sheet.LookAt(row, column, c => (object)c.Wrap) ?? false);
            set => Look(cell => cell.Wrap = Convert.ToBoolean((object)value));
        }

        /// <summary>Whether whole columns (EntireColumn) or whole rows go across the areas.</summary>
        bool OfColumns => along == Along.Columns || along == Along.Cells && First.WholeColumns && !First.WholeRows;

        /// <summary>On whole rows or columns: hidden when all of them are. Showing rows also shows those a filter hid.</summary>
        public dynamic Hidden
        {
            get => Lines().All(OfColumns ? Sheet.hiddenColumns.Contains : (Func<int, bool>)Sheet.HiddenRows().Contains);
            set
            {
                Sheet.Edit();
                foreach (int line in Lines())
                    if (Convert.ToBoolean((object)value))
                        (OfColumns ? Sheet.hiddenColumns : Sheet.hiddenRows).Add(line);
                    else if (OfColumns)
                        Sheet.hiddenColumns.Remove(line);
                    else
                        foreach (HashSet<int> rows in Sheet.Filters().Select(f => f.Hidden).Concat(new[] { Sheet.hiddenRows }))
                            rows.Remove(line);
            }
        }

        /// <summary>The rows, or the columns, that the range covers in full.</summary>
        IEnumerable<int> Lines()
        {
            if (!OfColumns && along != Along.Rows && !First.WholeRows)
                throw Refs.Fail("Hidden works on whole rows or columns only.");
            foreach (Rect r in Rects)
                for (int at = OfColumns ? r.Left : r.Top; at <= (OfColumns ? r.Right : r.Bottom); at++)
                    yield return at;
        }

        /// <summary>The height of the rows in points (0 when hidden); null when they differ.</summary>
        public dynamic RowHeight
        {
            get
            {
                List<double> heights = Rects.SelectMany(r => Enumerable.Range(r.Top, r.Rows)).Select(Sheet.Height).Distinct().Take(2).ToList();
                return heights.Count == 1 ? heights[0] : (double?)null;
            }
        }

        /// <summary>Fits the heights of whole rows, or the widths of whole columns, to what they show.</summary>
        public void AutoFit()
        {
            foreach (Rect r in Rects)
                if (OfColumns) Sheet.FitColumns(r.Left, r.Right);
                else if (along == Along.Rows || r.WholeRows) Sheet.FitRows(r.Top, r.Bottom);
                else throw Refs.Fail("AutoFit method of Range class failed");
        }

        // ------------------------------------------------------------- comments

        public void ClearComments() => Existing(cell => cell.Note = null);

        /// <summary>Gives the cell a comment; fails where it has one.</summary>
        public Comment AddComment(object Text = null)
        {
            if (Size != 1 || along != Along.Cells)
                throw Refs.Fail("AddComment method of Range class failed");
            Sheet.Edit();
            Cell cell = Sheet.Make(Row, Column);
            if (cell.Note != null)
                throw Refs.Fail("AddComment method of Range class failed");
            return cell.Note = new Comment(Sheet, cell, Refs.Given(Text) ? Convert.ToString(Text) : "");
        }

        // --------------------------------------------------------------- other

        /// <summary>Marks the range as copied (Application.CutCopyMode); the system clipboard is not touched.</summary>
        public void Copy()
        {
            if (Rects.Count > 1 && Rects.Any(r => r.Left != First.Left || r.Right != First.Right)
                                && Rects.Any(r => r.Top != First.Top || r.Bottom != First.Bottom))
                throw Refs.Fail("This action won't work on multiple selections.");
            Application.Copied(this);
        }

        /// <summary>Deletes the cells; those below move up.</summary>
        public void Delete(object Shift = null)
        {
            foreach (Rect r in Rects.OrderByDescending(r => r.Top))
                Sheet.DeleteRows(r.Top, r.Bottom, r.Left, r.Right);
        }

        /// <summary>True when every cell of the range is in a merged block, false when none is, null for some.</summary>
        public dynamic MergeCells
        {
            get
            {
                long merged = Rects.Sum(r => Sheet.merged.Sum(m => r.Meet(m)?.Cells ?? 0));
                return merged == 0 ? false : merged == Rects.Sum(r => r.Cells) ? true : (object)null;
            }
        }

        /// <summary>Splits the merged blocks that touch the range into single cells.</summary>
        public void UnMerge()
        {
            Sheet.Edit();
            Sheet.merged.RemoveAll(m => Rects.Any(r => r.Meet(m) != null));
        }

        /// <summary>Selects the range on its sheet, activating the sheet and its workbook.</summary>
        public void Select() => Sheet.Select(Rects);

        /// <summary>The cells on no hidden row or column, as areas; only xlCellTypeVisible is known.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            HashSet<int> rows = Sheet.HiddenRows();
            List<Rect> found = new List<Rect>();
            foreach (Rect r in Size == 1 ? Sheet.UsedRange.Rects : Rects)
                foreach (int[] across in Runs(r.Top, r.Bottom, rows))
                    foreach (int[] down in Runs(r.Left, r.Right, Sheet.hiddenColumns))
                        found.Add(new Rect(across[0], down[0], across[1], down[1]));
            return found.Count > 0 ? new Range(Sheet, found) : throw Refs.Fail("No cells were found.");
        }

        /// <summary>The runs of numbers from first to last that are not hidden.</summary>
        static List<int[]> Runs(int first, int last, HashSet<int> hidden)
        {
            List<int[]> runs = new List<int[]>();
            int start = first;
            foreach (int cut in hidden.Where(h => h >= first && h <= last).OrderBy(h => h).Concat(new[] { last + 1 }))
            {
                if (cut > start)
                    runs.Add(new[] { start, cut - 1 });
                start = cut + 1;
            }
            return runs;
        }

        /// <summary>The rules of the sheet that apply to any cell of the range.</summary>
        public FormatConditions FormatConditions => new FormatConditions(this);

        /// <summary>The table the top-left cell is in, or null.</summary>
        public ListObject ListObject => Sheet.tables.FirstOrDefault(t => t.Rect.Contains(Row, Column));

        public IEnumerator GetEnumerator()
        {
            foreach (Rect r in Rects)
                if (along == Along.Rows)
                    for (int row = r.Top; row <= r.Bottom; row++)
                        yield return new Range(Sheet, new Rect(row, r.Left, row, r.Right), along);
                else if (along == Along.Columns)
                    for (int column = r.Left; column <= r.Right; column++)
                        yield return new Range(Sheet, new Rect(r.Top, column, r.Bottom, column), along);
                else
                    for (int row = r.Top; row <= r.Bottom; row++)
                        for (int column = r.Left; column <= r.Right; column++)
                            yield return Cell(row, column);
        }
    }

    /// <summary>The blocks of a range.</summary>
    public sealed class Areas : IEnumerable
    {
        readonly Range range;

        internal Areas(Range range)
        {
            this.range = range;
        }

        public int Count => range.Rects.Count;

        public Range this[int Index] => Index >= 1 && Index <= Count
            ? new Range(range.Sheet, range.Rects[Index - 1]) : throw Refs.Fail("Unable to get the Item property of the Areas class");

        public IEnumerator GetEnumerator() => range.Rects.Select(r => new Range(range.Sheet, r)).ToList().GetEnumerator();
    }

    /// <summary>A fill: Color is an OLE (BGR) colour, ColorIndex -4142 for none.</summary>
    public sealed class Interior
    {
        readonly Func<object> read;
        readonly Action<int> write;

        /// <summary>Reads the fill (a colour, NoFill, or null where mixed) and writes one.</summary>
        internal Interior(Func<object> read, Action<int> write)
        {
            this.read = read;
            this.write = write;
        }

        public dynamic Color
        {
            get => read() is int fill ? (fill == Values.NoFill ? 16777215 : fill) : (object)null;
            set => write(Convert.ToInt32((object)value));
        }

        public dynamic ColorIndex
        {
            get => read() is int fill ? (fill == Values.NoFill ? Values.NoFill : Palette.Nearest(fill)) : (object)null;
            set
            {
                int index = Convert.ToInt32((object)value);
                write(index == Values.NoFill || index == -4105 ? Values.NoFill
                    : index >= 1 && index <= 56 ? Palette.Colors[index - 1] : throw Refs.Fail("Unable to set the ColorIndex property of the Interior class"));
            }
        }
    }

    /// <summary>A font: each property reads and writes what it belongs to.</summary>
    public sealed class Font
    {
        readonly Func<string, object> read;
        readonly Action<string, object> write;

        internal Font(Func<string, object> read, Action<string, object> write)
        {
            this.read = read;
            this.write = write;
        }

        public dynamic Bold { get => read("Bold"); set => write("Bold", (object)value); }
        public dynamic Color { get => read("Color"); set => write("Color", (object)value); }
        public dynamic Size { get => read("Size"); set => write("Size", (object)value); }
    }

    /// <summary>A run of text in a cell or a comment.</summary>
    public sealed class Characters
    {
        internal Characters(Font font)
        {
            Font = font;
        }

        public Font Font { get; }
    }

    /// <summary>Excel's 56 standard colours, by ColorIndex.</summary>
    internal static class Palette
    {
        public static readonly int[] Colors = (
            "000000 FFFFFF FF0000 00FF00 0000FF FFFF00 FF00FF 00FFFF 800000 008000 000080 808000 800080 008080 C0C0C0 808080 " +
            "9999FF 993366 FFFFCC CCFFFF 660066 FF8080 0066CC CCCCFF 000080 FF00FF FFFF00 00FFFF 800080 800000 008080 0000FF " +
            "00CCFF CCFFFF CCFFCC FFFF99 99CCFF FF99CC CC99FF FFCC99 3366FF 33CCCC 99CC00 FFCC00 FF9900 FF6600 666699 969696 " +
            "003366 339966 003300 333300 993300 993366 333399 333333")
            .Split(' ').Select(rgb => Convert.ToInt32(rgb.Substring(4, 2) + rgb.Substring(2, 2) + rgb.Substring(0, 2), 16)).ToArray();

        /// <summary>The index of the standard colour nearest to an OLE colour.</summary>
        public static int Nearest(int color)
        {
            Func<int, int, int> part = (c, shift) => (c >> shift) & 255;
            return 1 + Enumerable.Range(0, Colors.Length).OrderBy(i =>
                Enumerable.Range(0, 3).Sum(k => Math.Pow(part(Colors[i], 8 * k) - part(color, 8 * k), 2))).First();
        }
    }
}
