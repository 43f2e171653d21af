// A stand-in of Excel, so that the add-in runs off Windows: reading a workbook file (.xlsx, .xlsm)
// through ClosedXML, and through the Open XML SDK under it for what ClosedXML does not show
// (the order of the sheets with chart sheets, defined names as Excel names them, rows and columns).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Reading
    {
        public static Workbook Read(Application application, string path)
        {
            if (!File.Exists(path))
                throw Refs.Fail("Sorry, we couldn't find " + path + ". Is it possible it was moved, renamed or deleted?");
            try
            {
                using (XLWorkbook file = new XLWorkbook(path))
                using (SpreadsheetDocument package = SpreadsheetDocument.Open(path, false))
                {
                    Workbook book = new Workbook(application, Path.GetFileName(path), path);
                    WorkbookPart part = package.WorkbookPart;
                    List<X.Sheet> order = part.Workbook.Sheets.Elements<X.Sheet>().ToList();
                    foreach (X.Sheet entry in order)
                    {
                        string name = entry.Name.Value;
                        XlSheetVisibility visible = entry.State == null || entry.State.Value == X.SheetStateValues.Visible ? XlSheetVisibility.xlSheetVisible
                            : entry.State.Value == X.SheetStateValues.Hidden ? XlSheetVisibility.xlSheetHidden : XlSheetVisibility.xlSheetVeryHidden;
                        OpenXmlPart sheetPart = part.GetPartById(entry.Id.Value);
                        // A chart sheet keeps only its name and visibility here, whereas Excel
                        // loads the chart itself with its series and formatting.
                        if (sheetPart is ChartsheetPart)
                            book.sheets.Add(new Chart(book, name, visible));
                        else if (sheetPart is WorksheetPart worksheetPart && file.TryGetWorksheet(name, out IXLWorksheet sheet))
                            book.sheets.Add(Sheet(book, sheet, worksheetPart, visible));
                    }
                    foreach (X.DefinedName defined in part.Workbook.DefinedNames?.Elements<X.DefinedName>() ?? new X.DefinedName[0])
                    {
                        string name = defined.Name.Value.Replace("_xlnm.", "");
                        if (defined.LocalSheetId != null && defined.LocalSheetId.Value < order.Count)
                        {
                            string sheet = order[(int)defined.LocalSheetId.Value].Name.Value;
                            name = (sheet.All(char.IsLetterOrDigit) ? sheet : "'" + sheet.Replace("'", "''") + "'") + "!" + name;
                        }
                        book.names.Add(new DefinedName(book, name, "=" + defined.Text, !(defined.Hidden?.Value ?? false)));
                    }
                    int tab = (int)(part.Workbook.BookViews?.Elements<X.WorkbookView>().FirstOrDefault()?.ActiveTab?.Value ?? 0);
                    ISheet active = tab < order.Count ? book.sheets.FirstOrDefault(s => s.SheetName == order[tab].Name.Value) : null;
                    book.active = active != null && active.Shown == XlSheetVisibility.xlSheetVisible ? active
                        : book.sheets.FirstOrDefault(s => s.Shown == XlSheetVisibility.xlSheetVisible);
                    if (book.active == null)
                        throw new InvalidDataException("The workbook has no visible sheet.");
                    return book;
                }
            }
            catch (Exception problem) when (!(problem is COMException))
            {
                throw Refs.Fail("Excel cannot open the file '" + Path.GetFileName(path) + "': " + problem.Message);
            }
        }

        static Worksheet Sheet(Workbook book, IXLWorksheet file, WorksheetPart part, XlSheetVisibility visible)
        {
            Worksheet sheet = new Worksheet(book, file.Name);
            ((ISheet)sheet).Shown = visible;
            // Formula cells take their cached result from the file and are not recalculated,
            // whereas Excel can recalculate them on open depending on its calculation settings.
            foreach (IXLCell found in file.CellsUsed(XLCellsUsedOptions.All))
            {
                Cell cell = new Cell { Row = found.Address.RowNumber, Column = found.Address.ColumnNumber };
                if (found.HasFormula)
                {
                    cell.Formula = "=" + found.FormulaA1;
                    cell.Value = Value(found.CachedValue);
                    cell.Array = found.HasArrayFormula;
                }
                else
                    cell.Value = Value(found.Value);
                IXLStyle style = found.Style;
                string format = string.IsNullOrEmpty(style.NumberFormat.Format) ? Values.BuiltIn(style.NumberFormat.NumberFormatId) : style.NumberFormat.Format;
                cell.Format = Values.IsGeneral(format) ? null : format;
                cell.Prefix = style.IncludeQuotePrefix;
                cell.Wrap = style.Alignment.WrapText ? true : (bool?)null;
                // Only a solid fill with an RGB colour is kept here, so pattern fills and theme
                // colours come back as no fill; Excel keeps both and reports them through
                // Interior.
                cell.Fill = style.Fill.PatternType == XLFillPatternValues.Solid ? Ole(style.Fill.BackgroundColor) : null;
                if (found.HasComment)
                    cell.Note = new Comment(sheet, cell, found.GetComment().Text);
                if (!cell.IsEmpty)
                    sheet.cells[Worksheet.Key(cell.Row, cell.Column)] = cell;
            }

            HashSet<int> hidden = new HashSet<int>();
            foreach (X.Row row in part.Worksheet.Descendants<X.Row>())
            {
                int index = (int)row.RowIndex.Value;
                if (row.Hidden?.Value == true) hidden.Add(index);
                if (row.CustomHeight?.Value == true && row.Height != null) sheet.heights[index] = row.Height.Value;
            }
            foreach (X.Column column in part.Worksheet.Descendants<X.Column>())
                for (int index = (int)column.Min.Value; index <= Math.Min((int)column.Max.Value, Refs.MaxColumns); index++)
                {
                    if (column.Hidden?.Value == true) sheet.hiddenColumns.Add(index);
                    if (column.CustomWidth?.Value == true && column.Width != null) sheet.widths[index] = column.Width.Value;
                }

            foreach (IXLTable table in file.Tables)
            {
                ListObject list = new ListObject(sheet, table.Name, Block(table.RangeAddress))
                    { Header = table.ShowHeaderRow, Totals = table.ShowTotalsRow };
                if (table.ShowAutoFilter)
                    list.Filter = Filtered(sheet, list.Rect, hidden);
                sheet.tables.Add(list);
            }
            if (file.AutoFilter.IsEnabled && file.AutoFilter.Range != null)
                sheet.filter = Filtered(sheet, Block(file.AutoFilter.Range.RangeAddress), hidden);
            sheet.hiddenRows.UnionWith(hidden);

            foreach (IXLRange merge in file.MergedRanges)
                sheet.merged.Add(Block(merge.RangeAddress));
            int[] types = { 2, 1, 3, 4, 6, 5, 8, 8, 9, 9, 9, 9, 10, 13, 16, 17, 11, 12 };
            foreach (IXLConditionalFormat format in file.ConditionalFormats)
            {
                // Only the first value of a rule becomes its formula here, so a between or
                // not-between rule loses the Formula2 bound that Excel keeps.
                string formula = format.Values.Count > 0 ? format.Values.First().Value.Value : "";
                FormatCondition rule = new FormatCondition(sheet, types[(int)format.ConditionalFormatType],
                    formula.StartsWith("=") ? formula : "=" + formula, format.Ranges.Select(r => Block(r.RangeAddress)))
                    { stopIfTrue = format.StopIfTrue, fill = Ole(format.Style.Fill.BackgroundColor) ?? Values.NoFill };
                // Bold is the only font setting a rule carries here, whereas Excel keeps a rule's
                // italic, colour, underline and other font settings too.
                if (format.Style.Font.Bold)
                    rule.font["Bold"] = true;
                sheet.rules.Add(rule);
            }

            sheet.locked = file.IsProtected;
            sheet.zoom = file.SheetView.ZoomScale > 0 ? file.SheetView.ZoomScale : 100;
            // ClosedXML does not read a sheet's view back from a file: it is read from the part.
            X.SheetViewValues? view = part.Worksheet.GetFirstChild<X.SheetViews>()?.GetFirstChild<X.SheetView>()?.View?.Value;
            sheet.view = view == X.SheetViewValues.PageBreakPreview ? XlWindowView.xlPageBreakPreview
                : view == X.SheetViewValues.PageLayout ? XlWindowView.xlPageLayoutView : XlWindowView.xlNormalView;
            if (file.SheetView.TopLeftCellAddress is IXLAddress corner && corner.RowNumber > 0)
            {
                sheet.scrollRow = corner.RowNumber;
                sheet.scrollColumn = corner.ColumnNumber;
            }
            List<Rect> selected = file.SelectedRanges.Select(r => Block(r.RangeAddress)).ToList();
            if (selected.Count > 0)
                sheet.selection = selected;
            IXLCell activeCell = file.ActiveCell ?? (selected.Count > 0 ? file.Cell(selected[0].Top, selected[0].Left) : null);
            if (activeCell != null)
            {
                sheet.activeRow = activeCell.Address.RowNumber;
                sheet.activeColumn = activeCell.Address.ColumnNumber;
            }
            return sheet;
        }

        /// <summary>A filter over a block: the hidden rows under its header row are the rows it hides.</summary>
        static AutoFilter Filtered(Worksheet sheet, Rect over, HashSet<int> hidden)
        {
            AutoFilter filter = new AutoFilter(sheet);
            foreach (int row in hidden.Where(r => r > over.Top && r <= over.Bottom).ToList())
            {
                filter.Hidden.Add(row);
                hidden.Remove(row);
            }
            return filter;
        }

        static Rect Block(IXLRangeAddress address) => new Rect(address.FirstAddress.RowNumber, address.FirstAddress.ColumnNumber,
            address.LastAddress.RowNumber, address.LastAddress.ColumnNumber);

        static object Value(XLCellValue value)
        {
            switch (value.Type)
            {
                case XLDataType.Boolean: return value.GetBoolean();
                case XLDataType.Number: return value.GetNumber();
                case XLDataType.Text: return value.GetText();
                case XLDataType.DateTime: return value.GetDateTime().ToOADate();
                case XLDataType.TimeSpan: return value.GetTimeSpan().TotalDays;
                case XLDataType.Error:
                    return Values.Error(new[] { "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A" }[(int)value.GetError()]);
                default: return null;
            }
        }

        /// <summary>A colour as OLE (BGR); null for a theme colour, which needs the theme to resolve.</summary>
        static int? Ole(XLColor color)
        {
            try
            {
                System.Drawing.Color c = color.Color;
                return c.R | c.G << 8 | c.B << 16;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
