// A stand-in of Excel, so that the add-in runs off Windows: workbooks, their sheets and names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>What worksheets and chart sheets share as sheets of a workbook.</summary>
    internal interface ISheet
    {
        Workbook Book { get; set; }
        string SheetName { get; set; }
        XlSheetVisibility Shown { get; set; }
        ISheet CloneFor(Workbook into);
    }

    /// <summary>A workbook: its sheets in order, its names, and whether it changed since it was saved.</summary>
    public sealed class Workbook
    {
        internal readonly List<ISheet> sheets = new List<ISheet>();
        internal readonly List<Name> names = new List<Name>();
        internal ISheet active;

        internal Workbook(Application application, string name, string path)
        {
            Application = application;
            Name = name;
            FullName = path ?? name;
            Window = new Window(this);
        }

        public Application Application { get; }
        public string Name { get; }
        /// <summary>The path of the file it was read from, or its name when it has none.</summary>
        public string FullName { get; }
        /// <summary>False once a cell, rule, sheet or name changed; true after Save.</summary>
        public bool Saved { get; set; } = true;
        public Sheets Sheets => new Sheets(this, false);
        public Sheets Worksheets => new Sheets(this, true);
        public dynamic ActiveSheet => active;
        public Names Names => new Names(this);
        internal Window Window { get; }

        public void Activate() => Application.ActivateBook(this);

        /// <summary>Raises WorkbookBeforeSave, marks the workbook saved, raises WorkbookAfterSave. No file is written.</summary>
        public void Save()
        {
            bool cancel = false;
            Application.RaiseBeforeSave(this, ref cancel);
            if (cancel)
                return;
            Saved = true;
            Application.RaiseAfterSave(this);
        }

        /// <summary>Raises WorkbookBeforeClose and, unless cancelled, closes the workbook.</summary>
        public void Close(object SaveChanges = null)
        {
            if (Refs.Given(SaveChanges) && Convert.ToBoolean(SaveChanges))
                Save();
            Application.CloseBook(this);
        }

        internal void Touch() => Saved = false;

        internal int IndexOf(ISheet sheet) => sheets.IndexOf(sheet) + 1;

        internal void Rename(ISheet sheet, string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 31 || name.IndexOfAny(@"[]:*?/\".ToCharArray()) >= 0
                || name[0] == '\'' || name[name.Length - 1] == '\''
                || sheets.Any(other => other != sheet && string.Equals(other.SheetName, name, StringComparison.OrdinalIgnoreCase)))
                throw Refs.Fail("That name is already taken, or is not a valid sheet name.");
            sheet.SheetName = name;
            Touch();
        }

        bool LastVisible(ISheet sheet) => sheet.Shown == XlSheetVisibility.xlSheetVisible
            && sheets.Count(s => s.Shown == XlSheetVisibility.xlSheetVisible) == 1;

        internal void Show(ISheet sheet, XlSheetVisibility how)
        {
            if (how != XlSheetVisibility.xlSheetVisible && LastVisible(sheet))
                throw Refs.Fail("A workbook must contain at least one visible worksheet.");
            sheet.Shown = how;
            Touch();
            if (active == sheet && how != XlSheetVisibility.xlSheetVisible)
                Activate(Neighbour(sheet));
        }

        /// <summary>The visible sheet after this one, or else before it.</summary>
        ISheet Neighbour(ISheet sheet)
        {
            int at = sheets.IndexOf(sheet);
            return sheets.Skip(at + 1).Concat(sheets.Take(at).Reverse())
                .FirstOrDefault(s => s != sheet && s.Shown == XlSheetVisibility.xlSheetVisible);
        }

        /// <summary>Makes the sheet (and this workbook) active; raises SheetActivate when the sheet changes.</summary>
        internal void Activate(ISheet sheet)
        {
            if (sheet.Shown != XlSheetVisibility.xlSheetVisible)
                throw Refs.Fail("Activate method of Worksheet class failed");
            Application.ActivateBook(this);
            if (active == sheet)
                return;
            active = sheet;
            Application.RaiseSheetActivate(sheet);
        }

        internal void Delete(ISheet sheet)
        {
            if (sheets.Count == 1 || LastVisible(sheet))
                throw Refs.Fail("A workbook must contain at least one visible worksheet.");
            ISheet next = active == sheet ? Neighbour(sheet) : null;
            sheets.Remove(sheet);
            Touch();
            if (next != null)
                Activate(next);
        }

        /// <summary>
        /// Copies or moves a sheet before or after a sheet of any open workbook, or with neither into a
        /// new workbook that becomes active. The sheet placed becomes the active one there.
        /// </summary>
        internal void Place(ISheet sheet, object before, object after, bool move)
        {
            if (Refs.Given(before) && Refs.Given(after))
                throw Refs.Fail("Give either Before or After.");
            object anchor = Refs.Given(before) ? before : after;
            if (move && sheet.Book.sheets.Count == 1 && !Refs.Given(anchor))
                throw Refs.Fail("Move method of Worksheet class failed");
            Workbook into;
            int at;
            if (!Refs.Given(anchor))
            {
                if (sheet.Shown != XlSheetVisibility.xlSheetVisible)
                    throw Refs.Fail("A workbook must contain at least one visible worksheet.");
                into = Application.NewBook(false);
                at = 0;
            }
            else
            {
                ISheet mark = anchor as ISheet;
                if (mark?.Book == null || !mark.Book.sheets.Contains(mark))
                    throw Refs.Fail("Copy method of Worksheet class failed");
                into = mark.Book;
                at = into.sheets.IndexOf(mark) + (Refs.Given(before) ? 0 : 1);
            }
            ISheet placed = sheet;
            if (move)
            {
                if (into != this && LastVisible(sheet))
                    throw Refs.Fail("A workbook must contain at least one visible worksheet.");
                ISheet next = active == sheet && into != this ? Neighbour(sheet) : active;
                int was = sheets.IndexOf(sheet);
                sheets.Remove(sheet);
                if (into == this && was < at)
                    at--;
                active = next;
                Touch();
            }
            else
                placed = sheet.CloneFor(into);
            if (into != this || !move)
                placed.SheetName = into.FreeName(placed.SheetName);
            placed.Book = into;
            into.sheets.Insert(at, placed);
            into.Touch();
            if (placed.Shown == XlSheetVisibility.xlSheetVisible)
                into.Activate(placed);
        }

        /// <summary>The name, or else "Name (2)", "Name (3)" ..., that no sheet of this workbook has.</summary>
        internal string FreeName(string wanted)
        {
            string name = wanted;
            for (int n = 2; sheets.Any(s => string.Equals(s.SheetName, name, StringComparison.OrdinalIgnoreCase)); n++)
            {
                string tag = " (" + n + ")";
                name = (wanted.Length > 31 - tag.Length ? wanted.Substring(0, 31 - tag.Length) : wanted) + tag;
            }
            return name;
        }
    }

    /// <summary>The open workbooks.</summary>
    public sealed class Workbooks : IEnumerable
    {
        readonly Application application;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        public int Count => application.books.Count;

        /// <summary>A new workbook, "Book1", "Book2" ..., with one empty sheet "Sheet1"; it becomes active.</summary>
        public Workbook Add(object Template = null) => application.NewBook(true);

        /// <summary>Reads a workbook file (.xlsx, .xlsm) and makes it active; a file it cannot read throws COMException.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Password = null, object AddToMru = null)
        {
            string path = System.IO.Path.GetFullPath(Filename);
            Workbook open = application.books.FirstOrDefault(b => string.Equals(b.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open == null)
            {
                if (application.books.Any(b => string.Equals(b.Name, System.IO.Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)))
                    throw Refs.Fail("A document with the name '" + System.IO.Path.GetFileName(path) + "' is already open.");
                open = Reading.Read(application, path);
                application.books.Add(open);
            }
            open.Activate();
            return open;
        }

        public IEnumerator GetEnumerator() => application.books.ToList().GetEnumerator();
    }

    /// <summary>The sheets of a workbook (Sheets), or its worksheets only (Worksheets); counted from 1.</summary>
    public sealed class Sheets : IEnumerable
    {
        readonly Workbook book;
        readonly bool worksheetsOnly;

        internal Sheets(Workbook book, bool worksheetsOnly)
        {
            this.book = book;
            this.worksheetsOnly = worksheetsOnly;
        }

        List<ISheet> Items => book.sheets.Where(s => !worksheetsOnly || s is Worksheet).ToList();

        public int Count => Items.Count;

        /// <summary>The sheet at a place, from 1, or by name without case.</summary>
        public dynamic this[object Index]
        {
            get
            {
                List<ISheet> items = Items;
                ISheet found = Index is string name
                    ? items.FirstOrDefault(s => string.Equals(s.SheetName, name, StringComparison.OrdinalIgnoreCase))
                    : Convert.ToInt32(Index) is int at && at >= 1 && at <= items.Count ? items[at - 1] : null;
                return found ?? throw Refs.Fail("Subscript out of range");
            }
        }

        /// <summary>Adds empty worksheets before the active sheet, or before or after the sheet given; the last is active and returned.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            Worksheet added = null;
            for (int n = 0; n < (Refs.Given(Count) ? Convert.ToInt32(Count) : 1); n++)
            {
                int number = book.sheets.Count + 1;
                while (book.sheets.Any(s => string.Equals(s.SheetName, "Sheet" + number, StringComparison.OrdinalIgnoreCase)))
                    number++;
                ISheet mark = (ISheet)(Refs.Given(Before) ? Before : Refs.Given(After) ? After : (object)book.active);
                int at = mark == null ? book.sheets.Count : book.sheets.IndexOf(mark) + (Refs.Given(After) ? 1 : 0);
                added = new Worksheet(book, "Sheet" + number);
                book.sheets.Insert(Math.Max(0, at), added);
                book.Touch();
                added.Activate();
            }
            return added;
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A chart sheet, as far as the add-in uses one: it is only read from files.</summary>
    public sealed class Chart : ISheet
    {
        Workbook book;
        string name;
        XlSheetVisibility visible = XlSheetVisibility.xlSheetVisible;

        internal Chart(Workbook book, string name, XlSheetVisibility visible)
        {
            this.book = book;
            this.name = name;
            this.visible = visible;
        }

        Workbook ISheet.Book { get => book; set => book = value; }
        string ISheet.SheetName { get => name; set => name = value; }
        XlSheetVisibility ISheet.Shown { get => visible; set => visible = value; }
        ISheet ISheet.CloneFor(Workbook into) => new Chart(into, name, visible);

        public string Name { get => name; set => book.Rename(this, value); }
        public int Index => book.IndexOf(this);
        public XlSheetVisibility Visible { get => visible; set => book.Show(this, value); }
        public dynamic Parent => book;
        public void Activate() => book.Activate(this);
        public void Delete() => book.Delete(this);
        public void Copy(object Before = null, object After = null) => book.Place(this, Before, After, false);
        public void Move(object Before = null, object After = null) => book.Place(this, Before, After, true);
    }

    /// <summary>A defined name: "Total", or "Sheet1!Print_Area" for one of a sheet's own.</summary>
    public interface Name
    {
        string Name { get; }
        bool Visible { get; set; }
        string RefersTo { get; }
        void Delete();
    }

    internal sealed class DefinedName : Name
    {
        readonly Workbook book;
        bool visible;

        internal DefinedName(Workbook book, string name, string refersTo, bool visible)
        {
            this.book = book;
            Name = name;
            RefersTo = refersTo;
            this.visible = visible;
        }

        public string Name { get; }
        public string RefersTo { get; }
        public bool Visible
        {
            get => visible;
            set
            {
                visible = value;
                book.Touch();
            }
        }

        public void Delete()
        {
            if (!book.names.Remove(this))
                throw Refs.Fail("The name has been deleted.");
            book.Touch();
        }
    }

    /// <summary>The defined names of a workbook.</summary>
    public sealed class Names : IEnumerable
    {
        readonly Workbook book;

        internal Names(Workbook book)
        {
            this.book = book;
        }

        public int Count => book.names.Count;
        public IEnumerator GetEnumerator() => book.names.ToList().GetEnumerator();
    }

    /// <summary>The window of a workbook; it shows the view, zoom, scroll and selection of the active sheet.</summary>
    public sealed class Window
    {
        readonly Workbook book;

        internal Window(Workbook book)
        {
            this.book = book;
        }

        /// <summary>The window's width in points, which Zoom = true fits the selected columns into.</summary>
        internal const double Width = 1000;

        Worksheet Sheet => book.active as Worksheet ?? throw Refs.Fail("The active sheet is not a worksheet.");

        public XlWindowView View { get => Sheet.view; set => Sheet.view = value; }

        /// <summary>A number 10 to 400, or true to fit the selected columns into the window.</summary>
        public dynamic Zoom
        {
            get => (double)Sheet.zoom;
            set
            {
                Worksheet sheet = Sheet;
                int zoom;
                if (value is bool fit)
                {
                    Rect first = sheet.selection[0];
                    double width = Enumerable.Range(first.Left, first.Columns).Sum(c => sheet.WidthInPoints(c));
                    zoom = fit ? (int)Math.Max(10, Math.Min(400, Math.Floor(Width / Math.Max(width, 0.75) * 100))) : sheet.zoom;
                }
                else
                {
                    zoom = Convert.ToInt32((object)value);
                    if (zoom < 10 || zoom > 400)
                        throw Refs.Fail("Unable to set the Zoom property of the Window class");
                }
                sheet.zoom = zoom;
            }
        }

        public int ScrollRow { get => Sheet.scrollRow; set => Sheet.scrollRow = Within(value, Refs.MaxRows); }
        public int ScrollColumn { get => Sheet.scrollColumn; set => Sheet.scrollColumn = Within(value, Refs.MaxColumns); }
        public Range RangeSelection => Sheet.SelectionRange;

        static int Within(int value, int most) => value >= 1 && value <= most ? value : throw Refs.Fail("The value is off the sheet.");
    }
}
