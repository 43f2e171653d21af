using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Interop.Excel;
using ZenraRo.Example;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace ZenraRo.Tests
{
    /// <summary>Real workbook files for the tests, made with ClosedXML in folders of their own under the temp folder.</summary>
    internal static class Books
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "ZenraRo.Tests");

        static Books()
        {
            // What an earlier run left goes first.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        /// <summary>A new empty folder.</summary>
        public static string Folder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>Saves the workbook that <paramref name="fill"/> makes as folder/name, and gives its path.</summary>
        public static string Make(string folder, string name, Action<XLWorkbook> fill)
        {
            string path = Path.Combine(folder, name);
            using (XLWorkbook book = new XLWorkbook())
            {
                fill(book);
                book.SaveAs(path);
            }
            return path;
        }

        /// <summary>The open workbooks, each with its worksheets in order, the hidden ones marked: "Book1: One, Two (hidden)".</summary>
        public static string Open(Host host)
        {
            return Desk.Do(() => string.Join("; ", host.Excel.Workbooks.Cast<Workbook>().Select(book => book.Name + ": "
                + string.Join(", ", book.Worksheets.Cast<Worksheet>().Select(sheet => sheet.Name
                    + (sheet.Visible == XlSheetVisibility.xlSheetVisible ? string.Empty : " (hidden)"))))));
        }

        /// <summary>
        /// Writes into the file the value that a formula cell shows, as Excel saves it: a number,
        /// a text (<see cref="X.CellValues.String"/>) or an error (<see cref="X.CellValues.Error"/>).
        /// </summary>
        public static void Shows(string path, string sheet, string cell, string value, X.CellValues? type = null)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(path, true))
            {
                X.Sheet entry = document.WorkbookPart.Workbook.Sheets.Elements<X.Sheet>().First(s => s.Name == sheet);
                WorksheetPart part = (WorksheetPart)document.WorkbookPart.GetPartById(entry.Id);
                X.Cell found = part.Worksheet.Descendants<X.Cell>().First(c => c.CellReference == cell);
                found.CellValue = new X.CellValue(value);
                found.DataType = type.HasValue ? new DocumentFormat.OpenXml.EnumValue<X.CellValues>(type.Value) : null;
                part.Worksheet.Save();
            }
        }
    }
}
