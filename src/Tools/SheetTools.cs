using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tools
{
    /// <summary>
    /// Tidy-ups over the sheets and names of a workbook: deleting or moving the
    /// sheets after the first few, clearing filters, resetting views and
    /// selections, and deleting defined names.
    /// </summary>
    internal static class SheetTools
    {
        private static string NameOf(dynamic sheet)
        {
            // Sheets holds both worksheets and chart sheets; anything else gives an empty name.
            return sheet is Excel.Worksheet worksheet ? worksheet.Name
                 : sheet is Excel.Chart chart ? chart.Name
                 : string.Empty;
        }

        private static Excel.XlSheetVisibility VisibilityOf(dynamic sheet)
        {
            // A sheet of another type is treated as visible.
            return sheet is Excel.Worksheet worksheet ? worksheet.Visible
                 : sheet is Excel.Chart chart ? chart.Visible
                 : Excel.XlSheetVisibility.xlSheetVisible;
        }

        private static void SetVisibility(dynamic sheet, Excel.XlSheetVisibility how)
        {
            if (sheet is Excel.Worksheet worksheet) worksheet.Visible = how;
            else if (sheet is Excel.Chart chart) chart.Visible = how;
        }

        /// <summary>
        /// The worksheets of the workbook that are visible.
        /// </summary>
        private static List<Excel.Worksheet> VisibleWorksheets(Excel.Workbook wb)
        {
            List<Excel.Worksheet> sheets = new List<Excel.Worksheet>();
            // Very hidden sheets are left out along with hidden ones, as only xlSheetVisible
            // passes.
            foreach (Excel.Worksheet sheet in wb.Worksheets)
                if (sheet.Visible == Excel.XlSheetVisibility.xlSheetVisible) sheets.Add(sheet);
            return sheets;
        }

        private static void Activate(dynamic sheet)
        {
            if (sheet is Excel.Worksheet worksheet) worksheet.Activate();
            else if (sheet is Excel.Chart chart) chart.Activate();
        }

        /// <summary>
        /// The names of the sheets after the first <paramref name="keep"/>.
        /// </summary>
        public static List<string> NamesAfter(Excel.Workbook wb, int keep)
        {
            List<string> names = new List<string>();
            Excel.Sheets sheets = wb.Sheets;
            // A negative keep is treated as zero, so every sheet is listed; Sheets is 1-based, so
            // the first name listed is at keep + 1.
            for (int i = Math.Max(keep, 0) + 1; i <= sheets.Count; i++) names.Add(NameOf(sheets[i]));
            return names;
        }

        /// <summary>
        /// Throws unless at least one sheet is kept and at least one of the kept
        /// sheets is visible.
        /// </summary>
        private static void CheckSomethingStaysVisible(Excel.Workbook wb, int keep)
        {
            // A keep of zero or less would remove every sheet, and a workbook cannot be left
            // without sheets.
            if (keep < 1) throw new InvalidOperationException("At least one sheet has to stay.");
            Excel.Sheets sheets = wb.Sheets;
            // With keep above the sheet count nothing is removed, so only the existing sheets are
            // checked.
            for (int i = 1; i <= Math.Min(keep, sheets.Count); i++)
                if (VisibilityOf(sheets[i]) == Excel.XlSheetVisibility.xlSheetVisible) return;
            throw new InvalidOperationException(
                "None of the sheets that would stay is visible. Unhide one of them first.");
        }

        /// <summary>
        /// Deletes every sheet after the first <paramref name="keep"/>, with Excel's
        /// alerts switched off; <c>DisplayAlerts</c> is put back even where the
        /// deletion throws.
        /// </summary>
        public static Outcome DeleteAfter(Excel.Workbook wb, int keep)
        {
            Outcome outcome = default;
            // This check runs before DisplayAlerts is touched, so an empty or all-hidden remainder
            // throws with the application state unchanged.
            CheckSomethingStaysVisible(wb, keep);
            Excel.Application app = wb.Application;
            Excel.Sheets sheets = wb.Sheets;
            bool alerts = app.DisplayAlerts;
            // Without this Excel asks the user to confirm each deletion.
            app.DisplayAlerts = false;
            try
            {
                // Deleting from the last sheet backwards keeps the indexes of the sheets not yet
                // visited valid; going forwards would shift them and skip every other sheet.
                for (int i = sheets.Count; i > keep; i--)
                {
                    dynamic sheet = sheets[i];
                    if (sheet is Excel.Worksheet worksheet) worksheet.Delete();
                    else ((Excel.Chart)sheet).Delete();
                    outcome.Changed++;
                }
            }
            finally
            {
                app.DisplayAlerts = alerts;
            }
            return outcome;
        }

        /// <summary>
        /// Moves the sheets after the first <paramref name="keep"/> into a new
        /// workbook. Hidden sheets are shown for the move and hidden again in the
        /// new workbook, unless all of them were hidden, in which case they stay
        /// visible. The <c>moved</c> out parameter says how many sheets were moved.
        /// </summary>
        public static Excel.Workbook MoveAfter(Excel.Workbook wb, int keep, out int moved)
        {
            moved = 0;
            CheckSomethingStaysVisible(wb, keep);
            Excel.Application app = wb.Application;
            Excel.Sheets sheets = wb.Sheets;
            Excel.Workbook created = null;
            List<KeyValuePair<string, Excel.XlSheetVisibility>> was = new List<KeyValuePair<string, Excel.XlSheetVisibility>>();
            while (sheets.Count > keep)
            {
                // The sheet at keep + 1 is always the next one to move, because each move takes it
                // out of this workbook and the following sheets shift down by one.
                object sheet = sheets[keep + 1];
                Excel.XlSheetVisibility how = VisibilityOf(sheet);
                if (how != Excel.XlSheetVisibility.xlSheetVisible)
                {
                    was.Add(new KeyValuePair<string, Excel.XlSheetVisibility>(NameOf(sheet), how));
                    SetVisibility(sheet, Excel.XlSheetVisibility.xlSheetVisible);
                }
                // Moving with no Before or After makes Excel create a new workbook for the sheet;
                // every later sheet is placed after the last sheet of that workbook so the order
                // is kept.
                object after = created == null ? Type.Missing : created.Sheets[created.Sheets.Count];
                if (sheet is Excel.Worksheet worksheet) worksheet.Move(Type.Missing, after);
                else ((Excel.Chart)sheet).Move(Type.Missing, after);
                // A move without a destination leaves the new workbook active, which is the only
                // handle on it.
                if (created == null) created = app.ActiveWorkbook;
                moved++;
            }
            // Hidden sheets are hidden again only when at least one moved sheet was visible, since
            // a workbook needs one visible sheet; with was.Count equal to moved they all stay
            // visible.
            if (created != null && was.Count < moved)
                foreach (KeyValuePair<string, Excel.XlSheetVisibility> hidden in was)
                    SetVisibility(created.Sheets[hidden.Key], hidden.Value);
            return created;
        }

        /// <summary>
        /// Clears the active filters of each worksheet and of its tables. A sheet
        /// counts as changed when any filter was cleared, and as skipped when
        /// Excel refuses.
        /// </summary>
        public static Outcome ShowAllRows(IEnumerable<Excel.Worksheet> sheets)
        {
            Outcome outcome = default;
            foreach (Excel.Worksheet sheet in sheets)
            {
                bool any = false;
                try
                {
                    if (sheet.FilterMode) { sheet.ShowAllData(); any = true; }
                    foreach (Excel.ListObject table in sheet.ListObjects)
                    {
                        Excel.AutoFilter filter = table.AutoFilter;
                        // A table with no AutoFilter gives null here.
                        if (filter != null && filter.FilterMode) { filter.ShowAllData(); any = true; }
                    }
                }
                catch (System.Runtime.InteropServices.COMException) { outcome.Skipped++; continue; }
                if (any) outcome.Changed++;
            }
            return outcome;
        }

        /// <summary>
        /// Activates each visible worksheet in turn and runs <paramref name="work"/>
        /// on it and the active window; afterwards <paramref name="finish"/>, or
        /// else the sheet that was active before, is activated again.
        /// </summary>
        private static Outcome OnEachSheet(Excel.Workbook wb, Action<Excel.Worksheet, Excel.Window> work,
            object finish = null)
        {
            Outcome outcome = default;
            Excel.Application app = wb.Application;
            // The sheet that was active is read before the loop, which activates each sheet in
            // turn.
            object where = wb.ActiveSheet;
            foreach (Excel.Worksheet worksheet in VisibleWorksheets(wb))
            {
                try
                {
                    // The sheet has to be active because the window passed to work is the
                    // application's active window, which shows only the active sheet.
                    worksheet.Activate();
                    work(worksheet, app.ActiveWindow);
                    outcome.Changed++;
                }
                catch (System.Runtime.InteropServices.COMException) { outcome.Skipped++; }
            }
            // A chart sheet that was active is brought back too, because Activate handles both
            // kinds.
            Activate(finish ?? where);
            return outcome;
        }

        /// <summary>
        /// Puts every visible worksheet back in Normal view.
        /// </summary>
        public static Outcome NormalView(Excel.Workbook wb)
            => OnEachSheet(wb, (ws, window) => window.View = Excel.XlWindowView.xlNormalView);

        /// <summary>
        /// Zooms every visible worksheet so that the first <paramref name="columns"/>
        /// columns fill the window: they are selected, the window is zoomed to the
        /// selection, and the selection that was there before is put back.
        /// </summary>
        public static Outcome ZoomToColumns(Excel.Workbook wb, int columns)
        {
            if (columns < 1) throw new InvalidOperationException("At least one column has to fit.");
            return OnEachSheet(wb, (ws, window) =>
            {
                // The selection is saved so zooming, which works on the selection, leaves the
                // user's selection unchanged.
                Excel.Range selection = window.RangeSelection;
                // Limited to the sheet's column count so a large value still names a valid range;
                // for columns = 5 the range is A1:E1.
                ws.Range[ws.Cells[1, 1], ws.Cells[1, Math.Min(columns, ws.Columns.Count)]].Select();
                // Setting Zoom to true fits the selected range into the window.
                window.Zoom = true;
                selection.Select();
            });
        }

        /// <summary>
        /// Scrolls every visible worksheet to the top-left and selects A1; the first
        /// visible worksheet is active afterwards.
        /// </summary>
        public static Outcome AllToA1(Excel.Workbook wb)
        {
            List<Excel.Worksheet> visible = VisibleWorksheets(wb);
            return OnEachSheet
            (
                wb,
                (ws, window) =>
                {
                    window.ScrollRow = 1;
                    window.ScrollColumn = 1;
                    ws.Range["A1"].Select();
                },
                visible.Count > 0 ? visible[0] : null
            );
        }

        /// <remarks>
        /// Names Excel keeps for itself: the part after any sheet prefix starts
        /// with <c>_xl</c> or is <c>_FilterDatabase</c>.
        /// </remarks>
        private static bool IsExcelsOwn(string name)
        {
            // LastIndexOf gives -1 when there is no '!', so the whole name is used; for
            // "Sheet1!_FilterDatabase" only "_FilterDatabase" is compared.
            string bare = name.Substring(name.LastIndexOf('!') + 1);
            return bare.StartsWith("_xl", StringComparison.OrdinalIgnoreCase)
                || bare.Equals("_FilterDatabase", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the name, after any sheet prefix, is <c>Print_Area</c> or
        /// <c>Print_Titles</c>.
        /// </summary>
        private static bool IsPrintSetting(string name)
        {
            string bare = name.Substring(name.LastIndexOf('!') + 1);
            return bare.Equals("Print_Area", StringComparison.OrdinalIgnoreCase)
                || bare.Equals("Print_Titles", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The names that would be deleted: never Excel's own, print settings only
        /// when <paramref name="keepPrintSettings"/> is false, and hidden names only
        /// when <paramref name="hiddenToo"/> is true.
        /// </summary>
        public static List<Excel.Name> NamesToDelete(Excel.Workbook wb, bool keepPrintSettings, bool hiddenToo)
        {
            List<Excel.Name> names = new List<Excel.Name>();
            foreach (Excel.Name name in wb.Names)
            {
                string text = name.Name;
                if (IsExcelsOwn(text)) continue;
                if (keepPrintSettings && IsPrintSetting(text)) continue;
                // Excel's own names are skipped even when hiddenToo is true, because that test
                // comes first.
                if (!hiddenToo && !name.Visible) continue;
                names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Deletes the names <see cref="NamesToDelete"/> picks; a name Excel refuses
        /// to delete counts as skipped.
        /// </summary>
        public static Outcome DeleteNames(Excel.Workbook wb, bool keepPrintSettings, bool hiddenToo)
        {
            Outcome outcome = default;
            // The list is built in full before any deletion, so deleting does not change the
            // collection being walked.
            foreach (Excel.Name name in NamesToDelete(wb, keepPrintSettings, hiddenToo))
            {
                try
                {
                    name.Delete();
                    outcome.Changed++;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    outcome.Skipped++;
                }
            }
            return outcome;
        }
    }
}
