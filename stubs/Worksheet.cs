// A stand-in of Excel, so that the add-in runs off Windows: a worksheet and the cells it keeps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A worksheet: its cells, rows, rules, comments, filters, protection and view.</summary>
    public sealed class Worksheet : ISheet
    {
        internal Workbook Book;
        string name;
        XlSheetVisibility visible = XlSheetVisibility.xlSheetVisible;
        internal Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
        /// <summary>The looks given to whole rows and whole columns, which their new cells take.</summary>
        internal Dictionary<int, Cell> rowLooks = new Dictionary<int, Cell>(), columnLooks = new Dictionary<int, Cell>();
        internal HashSet<int> hiddenRows = new HashSet<int>(), hiddenColumns = new HashSet<int>();
        /// <summary>Row heights in points and column widths in characters, where not the default.</summary>
        internal Dictionary<int, double> heights = new Dictionary<int, double>(), widths = new Dictionary<int, double>();
        internal List<Rect> merged = new List<Rect>();
        /// <summary>The conditional-format rules, first priority first.</summary>
        internal List<FormatCondition> rules = new List<FormatCondition>();
        internal AutoFilter filter;
        internal List<ListObject> tables = new List<ListObject>();
        internal bool locked, interfaceOnly;
        string password;
        internal XlWindowView view = XlWindowView.xlNormalView;
        internal int zoom = 100, scrollRow = 1, scrollColumn = 1;
        internal List<Rect> selection = new List<Rect> { new Rect(1, 1, 1, 1) };
        internal int activeRow = 1, activeColumn = 1;

        internal Worksheet(Workbook book, string name)
        {
            Book = book;
            this.name = name;
        }

        Workbook ISheet.Book { get => Book; set => Book = value; }
        string ISheet.SheetName { get => name; set => name = value; }
        XlSheetVisibility ISheet.Shown { get => visible; set => visible = value; }
        ISheet ISheet.CloneFor(Workbook into) => Clone(into);

        public string Name { get => name; set => Book.Rename(this, value); }
        public int Index => Book.IndexOf(this);
        public XlSheetVisibility Visible { get => visible; set => Book.Show(this, value); }
        public dynamic Parent => Book;
        public Application Application => Book.Application;

        public void Activate() => Book.Activate(this);
        public void Delete() => Book.Delete(this);
        public void Copy(object Before = null, object After = null) => Book.Place(this, Before, After, false);
        public void Move(object Before = null, object After = null) => Book.Place(this, Before, After, true);

        static readonly Rect Whole = new Rect(1, 1, Refs.MaxRows, Refs.MaxColumns);
        public Range Cells => new Range(this, Whole, Along.Cells);
        public Range Rows => new Range(this, Whole, Along.Rows);
        public Range Columns => new Range(this, Whole, Along.Columns);

        /// <summary>Range["A1:B2"], Range["Sheet1!A1"], or Range[cell1, cell2] for the block between two cells.</summary>
        public Indexed<Range> Range => new Indexed<Range>(args => Block(args[0], args[1]));

        Range Block(object cell1, object cell2)
        {
            List<Rect> first = Rects(cell1);
            return Refs.Given(cell2) ? new Range(this, first.Concat(Rects(cell2)).Aggregate(Rect.Bound)) : new Range(this, first);
        }

        List<Rect> Rects(object address)
        {
            if (address is Range range)
            {
                if (range.Sheet != this)
                    throw Refs.Fail("Method 'Range' of object '_Worksheet' failed");
                return range.Rects;
            }
            string text = address as string ?? throw Refs.Fail("Method 'Range' of object '_Worksheet' failed");
            string sheet = Refs.SplitSheet(text.Trim(), out string rest);
            List<Rect> rects = sheet == null || string.Equals(sheet, name, StringComparison.OrdinalIgnoreCase) ? Refs.Parse(rest) : null;
            return rects ?? throw Refs.Fail("Method 'Range' of object '_Worksheet' failed");
        }

        /// <summary>The block from the first to the last row and column that hold anything or are merged; A1 when none do.</summary>
        public Range UsedRange
        {
            get
            {
                Rect? used = null;
                foreach (Cell cell in cells.Values)
                    if (!cell.IsEmpty)
                    {
                        Rect one = new Rect(cell.Row, cell.Column, cell.Row, cell.Column);
                        used = used == null ? one : Rect.Bound(used.Value, one);
                    }
                foreach (Rect block in merged)
                    used = used == null ? block : Rect.Bound(used.Value, block);
                return new Range(this, used ?? new Rect(1, 1, 1, 1));
            }
        }

        public Comments Comments => new Comments(this);
        public ListObjects ListObjects => new ListObjects(this);

        /// <summary>True while the sheet's AutoFilter hides rows.</summary>
        public bool FilterMode => filter != null && filter.FilterMode;

        public void ShowAllData()
        {
            if (!FilterMode)
                throw Refs.Fail("ShowAllData method of Worksheet class failed");
            filter.ShowAllData();
        }

        public bool ProtectContents => locked;
        /// <summary>True when the protection is for the user interface only, so code may still change the sheet.</summary>
        public bool ProtectionMode => locked && interfaceOnly;

        /// <summary>
        /// DrawingObjects and Scenarios are ignored in this stub, and Contents alone decides the
        /// lock; in Excel those arguments also protect shapes and scenarios.
        /// </summary>
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null,
            object Scenarios = null, object UserInterfaceOnly = null)
        {
            if (locked && password != null && !Equals(Password as string, password))
                throw Refs.Fail("The password you supplied is not correct.");
            locked = !Refs.Given(Contents) || Convert.ToBoolean(Contents);
            interfaceOnly = Refs.Given(UserInterfaceOnly) && Convert.ToBoolean(UserInterfaceOnly);
            password = Password as string;
            Book.Touch();
        }

        public void Unprotect(object Password = null)
        {
            // A missing or wrong password on a sheet protected with one throws here, whereas Excel
            // asks the user for the password when Password is omitted.
            if (locked && !string.IsNullOrEmpty(password) && !Equals(Password as string, password))
                throw Refs.Fail("The password you supplied is not correct.");
            locked = interfaceOnly = false;
            password = null;
            Book.Touch();
        }

        // ---------------------------------------------------------------- cells

        internal static long Key(int row, int column) => ((long)row << 14) | (uint)(column - 1);

        internal Cell Find(int row, int column) => cells.TryGetValue(Key(row, column), out Cell cell) ? cell : null;

        /// <summary>The cell, made where there was none; a new cell takes its row's or column's look.</summary>
        internal Cell Make(int row, int column)
        {
            Cell cell = Find(row, column);
            if (cell != null)
                return cell;
            cell = new Cell { Row = row, Column = column };
            foreach (Cell look in new[] { Look(columnLooks, column), Look(rowLooks, row) })
                if (look != null)
                {
                    cell.Format = look.Format ?? cell.Format;
                    cell.Fill = look.Fill ?? cell.Fill;
                    cell.Wrap = look.Wrap ?? cell.Wrap;
                }
            return cells[Key(row, column)] = cell;
        }

        /// <summary>Forgets a cell that no longer holds anything.</summary>
        internal void Tidy(Cell cell)
        {
            if (cell.IsEmpty)
                cells.Remove(Key(cell.Row, cell.Column));
        }

        static Cell Look(Dictionary<int, Cell> looks, int at) => looks.TryGetValue(at, out Cell look) ? look : null;

        /// <summary>A property of the cell, or of its row or column where it has none.</summary>
        internal T LookAt<T>(int row, int column, Func<Cell, T> get) where T : class
            => (Find(row, column) is Cell cell ? get(cell) : null) ?? (Look(rowLooks, row) is Cell r ? get(r) : null)
               ?? (Look(columnLooks, column) is Cell c ? get(c) : null);

        internal string FormatAt(int row, int column) => LookAt(row, column, c => c.Format) ?? Values.General;

        /// <summary>The cells in a block that exist, row by row.</summary>
        internal List<Cell> In(Rect r)
        {
            List<Cell> found = new List<Cell>();
            if (r.Cells <= cells.Count * 4L)
            {
                for (int row = r.Top; row <= r.Bottom; row++)
                    for (int column = r.Left; column <= r.Right; column++)
                        if (Find(row, column) is Cell cell)
                            found.Add(cell);
                return found;
            }
            foreach (Cell cell in cells.Values)
                if (r.Contains(cell.Row, cell.Column))
                    found.Add(cell);
            found.Sort((a, b) => a.Row != b.Row ? a.Row.CompareTo(b.Row) : a.Column.CompareTo(b.Column));
            return found;
        }

        /// <summary>Gives a block a look: whole rows and columns keep it for their cells to come.</summary>
        internal void SetLook(Rect r, Action<Cell> set)
        {
            Edit();
            if (r.WholeColumns || r.WholeRows)
            {
                bool columns = r.WholeColumns;
                for (int at = columns ? r.Left : r.Top; at <= (columns ? r.Right : r.Bottom); at++)
                {
                    Dictionary<int, Cell> looks = columns ? columnLooks : rowLooks;
                    set(Look(looks, at) ?? (looks[at] = new Cell()));
                }
                foreach (Cell cell in In(r))
                    set(cell);
                return;
            }
            for (int row = r.Top; row <= r.Bottom; row++)
                for (int column = r.Left; column <= r.Right; column++)
                {
                    Cell cell = Make(row, column);
                    set(cell);
                    Tidy(cell);
                }
        }

        /// <summary>Checks that the sheet may be changed, and marks its workbook changed.</summary>
        internal void Edit()
        {
            // This stub treats every cell as locked. Any change to a sheet protected without
            // UserInterfaceOnly throws, whereas Excel still allows changes to cells whose Locked
            // property is false.
            if (locked && !interfaceOnly)
                throw Refs.Fail("The cell or chart you're trying to change is on a protected sheet.");
            Book.Touch();
        }

        // ----------------------------------------------------------- rows and columns

        /// <summary>Rows hidden by hand or by a filter.</summary>
        internal HashSet<int> HiddenRows()
        {
            HashSet<int> all = new HashSet<int>(hiddenRows);
            foreach (AutoFilter f in Filters())
                all.UnionWith(f.Hidden);
            return all;
        }

        internal IEnumerable<AutoFilter> Filters()
        {
            if (filter != null) yield return filter;
            foreach (ListObject table in tables)
                if (table.Filter != null) yield return table.Filter;
        }

        /// <summary>
        /// The default column width of 8.43 characters and row height of 15 points are fixed values
        /// in this stub, whereas Excel derives both from the workbook's default font.
        /// </summary>
        internal double Width(int column) => widths.TryGetValue(column, out double w) ? w : 8.43;

        internal double WidthInPoints(int column) => hiddenColumns.Contains(column) ? 0 : Math.Round(Width(column) * 7 + 5) * 0.75;

        internal double Height(int row) => hiddenRows.Contains(row) || Filters().Any(f => f.Hidden.Contains(row)) ? 0
            : heights.TryGetValue(row, out double h) ? h : 15;

        /// <summary>Row heights from the lines of text: a line break starts a line, and wrapped text wraps at the column's width.</summary>
        internal void FitRows(int top, int bottom)
        {
            Edit();
            foreach (int row in heights.Keys.Where(r => r >= top && r <= bottom).ToList())
                heights.Remove(row);
            foreach (Cell cell in cells.Values)
                if (cell.HasContent && cell.Row >= top && cell.Row <= bottom)
                {
                    // Each line counts as 15 points, and wrapping is estimated from the character
                    // count against the column width; Excel's AutoFit measures the rendered text
                    // in the cell's font instead.
                    int lines = 0;
                    foreach (string line in Values.Shown(cell.Value, cell.Format).Split('\n'))
                        lines += cell.Wrap == true ? Math.Max(1, (int)Math.Ceiling(line.Length / Width(cell.Column))) : 1;
                    if (lines > 1 && 15.0 * lines > (heights.TryGetValue(cell.Row, out double h) ? h : 15))
                        heights[cell.Row] = 15.0 * lines;
                }
        }

        /// <summary>Column widths from the longest line shown in each column that holds anything.</summary>
        internal void FitColumns(int left, int right)
        {
            Edit();
            Dictionary<int, int> longest = new Dictionary<int, int>();
            foreach (Cell cell in cells.Values)
                if (cell.HasContent && cell.Column >= left && cell.Column <= right)
                {
                    // The width is the character count of the longest shown line plus 0.71,
                    // whereas Excel's AutoFit measures the text in its font, so widths differ for
                    // wide or narrow characters.
                    int length = Values.Shown(cell.Value, cell.Format).Split('\n').Max(line => line.Length);
                    longest[cell.Column] = Math.Max(length, longest.TryGetValue(cell.Column, out int l) ? l : 0);
                }
            foreach (KeyValuePair<int, int> column in longest)
                widths[column.Key] = column.Value + 0.71;
        }

        /// <summary>Deletes rows top to bottom of the columns left to right; what is below moves up.</summary>
        internal void DeleteRows(int top, int bottom, int left, int right)
        {
            Edit();
            int count = bottom - top + 1;
            List<Cell> moved = new List<Cell>();
            foreach (Cell cell in cells.Values.ToList())
                if (cell.Row >= top && cell.Column >= left && cell.Column <= right)
                {
                    cells.Remove(Key(cell.Row, cell.Column));
                    if (cell.Row > bottom)
                    {
                        cell.Row -= count;
                        moved.Add(cell);
                    }
                }
            foreach (Cell cell in moved)
                cells[Key(cell.Row, cell.Column)] = cell;
            if (left != 1 || right != Refs.MaxColumns)
                return;
            rowLooks = Shift(rowLooks, top, bottom);
            heights = Shift(heights, top, bottom);
            hiddenRows = new HashSet<int>(Shift(hiddenRows.ToDictionary(r => r), top, bottom).Keys);
            foreach (AutoFilter f in Filters())
                f.Cut(top, bottom);
            merged = merged.Select(m => Cut(m, top, bottom)).Where(m => m != null).Select(m => m.Value).ToList();
            foreach (FormatCondition rule in rules.ToList())
            {
                rule.appliesTo = rule.appliesTo.Select(m => Cut(m, top, bottom)).Where(m => m != null).Select(m => m.Value).ToList();
                if (rule.appliesTo.Count == 0)
                    rules.Remove(rule);
            }
            tables.RemoveAll(table => Cut(table.Rect, top, bottom) == null);
            foreach (ListObject table in tables)
                table.Rect = Cut(table.Rect, top, bottom).Value;
        }

        static Dictionary<int, T> Shift<T>(Dictionary<int, T> byRow, int top, int bottom)
        {
            Dictionary<int, T> shifted = new Dictionary<int, T>();
            foreach (KeyValuePair<int, T> entry in byRow)
                if (entry.Key < top || entry.Key > bottom)
                    shifted[entry.Key > bottom ? entry.Key - (bottom - top + 1) : entry.Key] = entry.Value;
            return shifted;
        }

        /// <summary>A block once rows top to bottom are deleted; null when nothing of it is left.</summary>
        internal static Rect? Cut(Rect r, int top, int bottom)
        {
            int count = bottom - top + 1;
            if (r.Bottom < top) return r;
            if (r.Top > bottom) return new Rect(r.Top - count, r.Left, r.Bottom - count, r.Right);
            int first = Math.Min(r.Top, top), last = r.Bottom > bottom ? r.Bottom - count : top - 1;
            return last < first ? (Rect?)null : new Rect(first, r.Left, last, r.Right);
        }

        // ------------------------------------------------------------ selection

        internal Range SelectionRange => new Range(this, selection);

        // The sheet's own window state, beyond Excel, for a host to show; the window shows the active sheet's.
        public XlWindowView View => view;
        public double Zoom => zoom;
        public int ScrollRow => scrollRow;
        public int ScrollColumn => scrollColumn;
        public Range Selection => SelectionRange;
        public Range ActiveCell => new Range(this, new Rect(activeRow, activeColumn, activeRow, activeColumn));

        /// <summary>Selects the blocks, activating the sheet; the first cell becomes the active cell.</summary>
        internal void Select(List<Rect> rects)
        {
            Activate();
            selection = new List<Rect>(rects);
            activeRow = rects[0].Top;
            activeColumn = rects[0].Left;
            Application.RaiseSelectionChange(this, new Range(this, rects));
        }

        internal Worksheet Clone(Workbook into)
        {
            Worksheet copy = (Worksheet)MemberwiseClone();
            copy.Book = into;
            copy.cells = cells.Values.Select(c => c.Clone()).ToDictionary(c => Key(c.Row, c.Column));
            copy.rowLooks = rowLooks.ToDictionary(e => e.Key, e => e.Value.Clone());
            copy.columnLooks = columnLooks.ToDictionary(e => e.Key, e => e.Value.Clone());
            copy.hiddenRows = new HashSet<int>(hiddenRows);
            copy.hiddenColumns = new HashSet<int>(hiddenColumns);
            copy.heights = new Dictionary<int, double>(heights);
            copy.widths = new Dictionary<int, double>(widths);
            copy.merged = new List<Rect>(merged);
            copy.rules = rules.Select(r => r.Clone(copy)).ToList();
            copy.filter = filter?.Clone(copy);
            copy.tables = tables.Select(t => t.Clone(copy)).ToList();
            copy.selection = new List<Rect>(selection);
            foreach (Cell cell in copy.cells.Values)
                if (cell.Note != null) cell.Note.Sheet = copy;
            return copy;
        }
    }

    /// <summary>The filter of a sheet or of a table: the rows it hides.</summary>
    public sealed class AutoFilter
    {
        internal readonly Worksheet Sheet;
        internal HashSet<int> Hidden = new HashSet<int>();

        internal AutoFilter(Worksheet sheet)
        {
            Sheet = sheet;
        }

        /// <summary>True while the filter hides rows.</summary>
        public bool FilterMode => Hidden.Count > 0;

        /// <summary>Shows the rows the filter hides.</summary>
        public void ShowAllData()
        {
            Sheet.Edit();
            Hidden.Clear();
        }

        internal void Cut(int top, int bottom) =>
            Hidden = new HashSet<int>(Hidden.Where(r => r < top || r > bottom).Select(r => r > bottom ? r - (bottom - top + 1) : r));

        internal AutoFilter Clone(Worksheet sheet) => new AutoFilter(sheet) { Hidden = new HashSet<int>(Hidden) };
    }

    /// <summary>A table of a sheet, as read from a file.</summary>
    public sealed class ListObject
    {
        internal readonly Worksheet Sheet;
        internal Rect Rect;
        internal bool Header = true, Totals;
        internal AutoFilter Filter;

        internal ListObject(Worksheet sheet, string name, Rect rect)
        {
            Sheet = sheet;
            Name = name;
            Rect = rect;
        }

        public string Name { get; }
        public Range Range => new Range(Sheet, Rect);

        /// <summary>The rows between the header and the totals; null when there are none.</summary>
        public Range DataBodyRange
        {
            get
            {
                Rect body = new Rect { Top = Rect.Top + (Header ? 1 : 0), Bottom = Rect.Bottom - (Totals ? 1 : 0), Left = Rect.Left, Right = Rect.Right };
                return body.Top > body.Bottom ? null : new Range(Sheet, body);
            }
        }

        /// <summary>The table's filter; null where it shows no filter buttons.</summary>
        public AutoFilter AutoFilter => Filter;

        internal ListObject Clone(Worksheet sheet) =>
            new ListObject(sheet, Name, Rect) { Header = Header, Totals = Totals, Filter = Filter?.Clone(sheet) };
    }

    /// <summary>The tables of a sheet.</summary>
    public sealed class ListObjects : IEnumerable
    {
        readonly Worksheet sheet;

        internal ListObjects(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>
        /// Only enumeration is offered in this stub; Excel's ListObjects also has Count, Item and
        /// Add.
        /// </summary>
        public IEnumerator GetEnumerator() => sheet.tables.ToList().GetEnumerator();
    }
}
