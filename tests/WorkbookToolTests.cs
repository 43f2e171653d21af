using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZenraRo.Example;

namespace ZenraRo.Tests
{
    /// <summary>The Folders of Workbooks group of the Selnoren Tools tab, on real workbook files in a folder.</summary>
    public class WorkbookToolTests
    {
        /// <summary>
        /// A folder with A.xlsx (sheets Data and Notes), B.xlsx (sheet Data) and Bad.xlsx, which
        /// holds no workbook.
        /// </summary>
        private static string Folder()
        {
            string folder = Books.Folder();
            Books.Make(folder, "A.xlsx", book =>
            {
                book.AddWorksheet("Data").Cell("A1").InsertTable(new[] { new { Well = "W1", Depth = 100 } }, false);
                book.AddWorksheet("Notes").Cell("A1").Value = "note";
            });
            Books.Make(folder, "B.xlsx", book => book.AddWorksheet("Data").Cell("A1").InsertData(new[] { new object[] { "W2", 200 } }));
            File.WriteAllText(Path.Combine(folder, "Bad.xlsx"), "not a workbook");
            return folder;
        }

        /// <summary>
        /// Picks the folder in the folder browser, then OK. Mono's FolderBrowserDialog shows a form
        /// (CommonDialog.DialogForm) whose field "owner" is the dialog itself.
        /// </summary>
        private static Action<Form> Pick(string folder)
        {
            return form =>
            {
                FieldInfo owner = form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                ((FolderBrowserDialog)owner.GetValue(form)).SelectedPath = folder;
                form.DialogResult = DialogResult.OK;
            };
        }

        [Fact]
        public void CombinesTheSheetsOfAFolder()
        {
            string folder = Folder();
            Host host = Desk.Start();
            // Into this workbook, under the sheets' own names, with B.xlsx already open: it stays open.
            Desk.Run(host, "open " + Path.Combine(folder, "B.xlsx") + "\nnew\npress toolCombineWorkbooks",
                Desk.Fill(1, "", false), Pick(folder));
            Assert.Equal("B.xlsx: Data; Book1: Sheet1, Data, Notes, Data (2)", Books.Open(host));
            // Into a new workbook, named after the files, without the sheets called Notes.
            Desk.Run(host, "press toolCombineWorkbooks", Desk.Fill(0, " notes ", true), Pick(folder));
            Assert.Equal("B.xlsx: Data; Book1: Sheet1, Data, Notes, Data (2); Book2: A Data, B Data", Books.Open(host));
            Assert.StartsWith("3 sheets copied from 2 workbooks.\n\nLeft out:\n   Bad.xlsx: Excel cannot open the file 'Bad.xlsx'", Desk.Said[0]);
            Assert.StartsWith("2 sheets copied from 2 workbooks.\n\nLeft out:\n   Bad.xlsx: ", Desk.Said[1]);
        }

        [Fact]
        public void MergesTheFirstSheetsIntoOne()
        {
            string folder = Folder();
            Host host = Desk.Start();
            Desk.Run(host, "open " + Path.Combine(folder, "B.xlsx") + "\npress toolMergeIntoOneSheet", Desk.Fill(0, "", 0, ""), Pick(folder));
            Assert.Equal("B.xlsx: Data; Book1: Merged", Books.Open(host));
            Assert.StartsWith("3 rows from 2 sheets of 2 workbooks.\n\nLeft out:\n   Bad.xlsx: Excel cannot open the file 'Bad.xlsx'", Desk.Said[0]);
            // Each row: the file, the sheet, when the file was saved, then the sheet's cells.
            string printed = Desk.Run(host, "dump A1:E3");
            foreach (string cell in new[] { "A1 A.xlsx", "B1 Data", "D1 Well", "E1 Depth", "D2 W1", "E2 100", "A3 B.xlsx", "D3 W2", "E3 200" })
                Assert.Contains("    " + cell + " (", printed);
            double saved = File.GetLastWriteTime(Path.Combine(folder, "B.xlsx")).ToOADate();
            Assert.Contains("    C3 " + saved.ToString(CultureInfo.InvariantCulture) + " (Double), format m/d/yyyy h:mm", printed);
        }
    }
}
