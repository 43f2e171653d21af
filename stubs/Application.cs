// A stand-in of Excel, so that the add-in runs off Windows: the application, its events,
// macros, keys and worksheet functions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>An Excel with its open workbooks; new Application() has none.</summary>
    public class Application
    {
        internal readonly List<Workbook> books = new List<Workbook>();
        Workbook active;
        int booksMade;
        readonly Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> addIns = new List<string>();

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook => active;
        public dynamic ActiveSheet => active?.active;
        public Range ActiveCell => (active?.active as Worksheet)?.ActiveCell;
        /// <summary>The active sheet's selected cells; null without a workbook or on a chart sheet.</summary>
        public dynamic Selection => (active?.active as Worksheet)?.SelectionRange;
        public Window ActiveWindow => active?.Window;

        /// <summary>The window that Excel's dialogs are owned by; a host sets its own window's handle.</summary>
        public int Hwnd { get; set; }
        public string Version => "16.0";
        public bool ScreenUpdating { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public MsoAutomationSecurity AutomationSecurity { get; set; } = MsoAutomationSecurity.msoAutomationSecurityByUI;
        public WorksheetFunction WorksheetFunction => new WorksheetFunction();
        public Dialogs Dialogs => new Dialogs(this);

        /// <summary>xlCopy after Range.Copy; setting 0 ends it.</summary>
        public XlCutCopyMode CutCopyMode
        {
            get => CopiedRange == null ? 0 : XlCutCopyMode.xlCopy;
            set => CopiedRange = value == 0 ? null : CopiedRange;
        }

        /// <summary>What Range.Copy copied last, while CutCopyMode is on (for a host to show).</summary>
        public Range CopiedRange { get; private set; }

        internal void Copied(Range range) => CopiedRange = range;

        // ------------------------------------------------------------- workbooks

        internal Workbook NewBook(bool withSheet)
        {
            Workbook book = new Workbook(this, "Book" + ++booksMade, null);
            if (withSheet)
            {
                Worksheet sheet = new Worksheet(book, "Sheet1");
                book.sheets.Add(sheet);
                book.active = sheet;
            }
            books.Add(book);
            active = book;
            return book;
        }

        internal void ActivateBook(Workbook book) => active = book;

        internal void CloseBook(Workbook book)
        {
            bool cancel = false;
            (EnableEvents ? WorkbookBeforeClose : null)?.Invoke(book, ref cancel);
            if (cancel)
                return;
            int at = books.IndexOf(book);
            books.Remove(book);
            if (active == book)
                active = books.Count == 0 ? null : books[Math.Min(at, books.Count - 1)];
        }

        // The events, raised only while EnableEvents is true.
        internal void RaiseSelectionChange(Worksheet sheet, Range target) => (EnableEvents ? SheetSelectionChange : null)?.Invoke(sheet, target);
        internal void RaiseSheetActivate(object sheet) => (EnableEvents ? SheetActivate : null)?.Invoke(sheet);
        internal void RaiseBeforeSave(Workbook book, ref bool cancel) => (EnableEvents ? WorkbookBeforeSave : null)?.Invoke(book, false, ref cancel);
        internal void RaiseAfterSave(Workbook book) => (EnableEvents ? WorkbookAfterSave : null)?.Invoke(book, true);

        // ---------------------------------------------------------------- ranges

        /// <summary>The cells both ranges share, or null where they share none.</summary>
        public Range Intersect(Range Arg1, Range Arg2)
        {
            if (Arg1 == null || Arg2 == null || Arg1.Sheet != Arg2.Sheet)
                throw Refs.Fail("Method 'Intersect' of object '_Application' failed");
            List<Rect> shared = new List<Rect>();
            foreach (Rect a in Arg1.Rects)
                foreach (Rect b in Arg2.Rects)
                    if (a.Meet(b) is Rect both)
                        shared.Add(both);
            return shared.Count == 0 ? null : new Range(Arg1.Sheet, shared);
        }

        /// <summary>The areas of all the ranges given (Type.Missing and null are passed over); blocks that join edge to edge become one.</summary>
        public Range Union(Range Arg1, Range Arg2, params object[] Args)
        {
            List<Range> ranges = new object[] { Arg1, Arg2 }.Concat(Args ?? new object[0]).OfType<Range>().ToList();
            if (ranges.Count == 0)
                return null;
            if (ranges.Any(r => r.Sheet != ranges[0].Sheet))
                throw Refs.Fail("Method 'Union' of object '_Application' failed");
            List<Rect> rects = ranges.SelectMany(r => r.Rects).ToList();
            for (int i = rects.Count - 1; i > 0; i--)
            {
                Rect a = rects[i - 1], b = rects[i];
                if (a.Left == b.Left && a.Right == b.Right && a.Bottom + 1 == b.Top
                    || a.Top == b.Top && a.Bottom == b.Bottom && a.Right + 1 == b.Left)
                {
                    rects[i - 1] = Rect.Bound(a, b);
                    rects.RemoveAt(i);
                }
            }
            return new Range(ranges[0].Sheet, rects);
        }

        /// <summary>
        /// Asks in a small window; with Type 8 for a range ("B3" on the active sheet, or "Sheet2!B3"),
        /// which it returns, asking again after an address it cannot read. Cancel gives false.
        /// </summary>
        public dynamic InputBox(string Prompt, object Title = null, object Type = null)
        {
            bool range = Refs.Given(Type) && Convert.ToInt32(Type) == 8;
            string answer = "";
            while (true)
            {
                answer = Prompts.Ask(Refs.Given(Title) ? Convert.ToString(Title) : "Input", Prompt, answer, Hwnd, "InputBox");
                if (answer == null)
                    return false;
                if (!range)
                    return answer;
                Range found = Find(answer);
                if (found != null)
                    return found;
            }
        }

        /// <summary>A range named by an address in the active workbook, or null.</summary>
        Range Find(string address)
        {
            string name = Refs.SplitSheet(address.Trim(), out string rest);
            Worksheet sheet = name == null ? ActiveSheet as Worksheet
                : active?.sheets.OfType<Worksheet>().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            List<Rect> rects = sheet == null ? null : Refs.Parse(rest);
            return rects == null ? null : new Range(sheet, rects);
        }

        // ------------------------------------------------- keys, macros and add-ins

        /// <summary>Binds keys ("^+k") to a macro; without a procedure the keys get Excel's own meaning back.</summary>
        public void OnKey(string Key, object Procedure = null)
        {
            if (Procedure is string macro)
                keys[Key] = macro;
            else
                keys.Remove(Key);
        }

        /// <summary>The host's hook: presses keys; runs the macro they are bound to. False when they are not bound.</summary>
        public bool RunKeys(string key)
        {
            if (!keys.TryGetValue(key, out string macro))
                return false;
            if (macro.Length > 0)
                Run(macro);
            return true;
        }

        /// <summary>The host's hook: runs the macro of a name (what workbooks and add-ins would provide); false when there is none.</summary>
        public Func<string, bool> MacroRunner { get; set; }

        public dynamic Run(string Macro)
        {
            if (MacroRunner?.Invoke(Macro) != true)
                throw Refs.Fail("Cannot run the macro '" + Macro + "'. The macro may not be available in this workbook or all macros may be disabled.");
            return null;
        }

        /// <summary>Records an XLL add-in when the file exists; a stand-in cannot load it, but its functions then count as known.</summary>
        public bool RegisterXLL(string Filename)
        {
            if (!File.Exists(Filename))
                return false;
            addIns.Add(Path.GetFullPath(Filename));
            return true;
        }

        /// <summary>True once an XLL was registered: formulas may then call functions that are not Excel's own.</summary>
        internal bool AddInFunctions => addIns.Count > 0;
    }

    /// <summary>The worksheet functions that the add-in calls.</summary>
    public sealed class WorksheetFunction
    {
        internal WorksheetFunction()
        {
        }

        /// <summary>Excel's ROUND: halves away from zero; negative digits round to tens, hundreds ...</summary>
        public double Round(double Arg1, double Arg2)
        {
            int digits = (int)Math.Truncate(Arg2);
            if (Math.Abs(Arg1) < 1e15 && digits <= 15 && digits >= -15)
            {
                decimal scale = digits >= 0 ? 1m : (decimal)Math.Pow(10, -digits);
                return (double)(Math.Round((decimal)Arg1 / scale, Math.Max(digits, 0), MidpointRounding.AwayFromZero) * scale);
            }
            double factor = Math.Pow(10, digits);
            return Math.Round(Arg1 * factor, MidpointRounding.AwayFromZero) / factor;
        }

        /// <summary>The cells of a range that are not empty (a formula showing "" counts); 1 for any other value.</summary>
        public double CountA(object Arg1)
        {
            if (Arg1 is Range range)
                return range.Rects.Sum(r => range.Sheet.In(r).Count(cell => cell.HasContent));
            return Refs.Given(Arg1) ? 1 : 0;
        }
    }

    /// <summary>Excel's built-in dialogs.</summary>
    public sealed class Dialogs
    {
        readonly Application application;

        internal Dialogs(Application application)
        {
            this.application = application;
        }

        public Dialog this[XlBuiltInDialog Index] => new Dialog(application, Index);
    }

    /// <summary>One built-in dialog; the stand-in knows the Function Arguments window.</summary>
    public sealed class Dialog
    {
        readonly Application application;
        readonly XlBuiltInDialog which;

        internal Dialog(Application application, XlBuiltInDialog which)
        {
            this.application = application;
            this.which = which;
        }

        /// <summary>Shows the dialog modally; true on OK.</summary>
        public bool Show()
        {
            if (which != XlBuiltInDialog.xlDialogFunctionWizard)
                throw new NotSupportedException("The stand-in shows only the Function Arguments window.");
            Range cell = application.ActiveCell;
            string formula = cell == null ? "" : Convert.ToString(cell.Formula);
            return Prompts.Ask("Function Arguments", "Cell " + cell?.get_Address(false, false) + ": " + formula,
                null, application.Hwnd, "FunctionArguments") != null;
        }
    }
}
