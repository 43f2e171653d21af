/*
 * Exercises the Sheets tools on workbooks built in the host with Desk.Run commands or written to
 * .xlsx files through Books.Make with ClosedXML. Each test presses a tool, answers its input form
 * with Desk.Fill, and reads the outcome back through dump, Books.Open, the interop object model or
 * the messages collected in Desk.Said. Several tests press the same tool twice with different
 * answers: one run that is refused or narrower, then a fuller one. That way a single workbook
 * shows both how the tool limits itself and what it does when allowed.
 */
using System.Collections;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Xunit;
using ZenraRo.Example;

namespace ZenraRo.Tests
{
    /// <summary>The Sheets group of the Selnoren Tools tab, on workbooks made in the host or read from files.</summary>
    public class SheetToolTests
    {
        /// <summary>A workbook file with the sheets One (hidden), Two, Three (hidden) and Four.</summary>
        private static string FourSheets()
        {
            // One and Three are hidden so that keeping or leaving only the first sheet leaves no
            // visible sheet behind.
            return Books.Make(Books.Folder(), "Four.xlsx", book =>
            {
                foreach (string name in new[] { "One", "Two", "Three", "Four" })
                    book.AddWorksheet(name);
                book.Worksheet("One").Hide();
                book.Worksheet("Three").Hide();
            });
        }

        [Fact]
        public void KeepsTheFirstSheets()
        {
            Host host = Desk.Start();
            // Keeping only the hidden first sheet is refused; keeping two deletes the others.
            Desk.Run(host, "open " + FourSheets() + "\npress toolKeepSheets", Desk.Fill(1));
            // Keeping two sheets keeps One (hidden) and Two (visible), so the deletion goes ahead
            // for Three and Four once confirmed.
            Desk.Run(host, "press toolKeepSheets", Desk.Fill(2));
            Assert.Equal("None of the sheets that would stay is visible. Unhide one of them first.", Desk.Said[1]);
            Assert.Equal("Delete these 2 sheets of \"Four.xlsx\"?\n   Three\n   Four\n\nThis cannot be undone.", Desk.Said[2]);
            Assert.Equal("Four.xlsx: One (hidden), Two", Books.Open(host));
        }

        [Fact]
        public void MovesTheSheetsAfterTheFirstIntoANewWorkbook()
        {
            Host host = Desk.Start();
            Desk.Run(host, "open " + FourSheets() + "\npress toolMoveSheets", Desk.Fill(1));
            // Moving the sheets after the second sends Three and Four into a new workbook, Book1.
            // Three stays hidden there, and Book1 becomes the active workbook.
            Desk.Run(host, "press toolMoveSheets", Desk.Fill(2));
            Assert.Equal("None of the sheets that would stay is visible. Unhide one of them first.", Desk.Said.Single());
            Assert.Equal("Four.xlsx: One (hidden), Two; Book1: Three (hidden), Four", Books.Open(host));
            Assert.Equal("Book1", Desk.Do(() => host.Excel.ActiveWorkbook.Name));
        }

        [Fact]
        public void ShowsTheRowsThatFiltersHide()
        {
            // InsertData writes the four values down A1:A4. The Data filter shows "keep" and so
            // hides row 3. The table filter shows "drop" and so hides rows 2 and 4.
            string path = Books.Make(Books.Folder(), "Filters.xlsx", book =>
            {
                foreach (string name in new[] { "Data", "Table" })
                    book.AddWorksheet(name).Cell("A1").InsertData(new[] { "Kind", "keep", "drop", "keep" });
                book.Worksheet("Data").Range("A1:A4").SetAutoFilter().Column(1).AddFilter("keep");
                book.Worksheet("Table").Range("A1:A4").CreateTable().AutoFilter.Column(1).AddFilter("drop");
            });
            Host host = Desk.Start();
            // First on the active sheet only (its filter), then on every sheet (the table's filter).
            Desk.Run(host, "open " + path + "\npress toolShowAllRows", Desk.Fill(0));
            Assert.Contains("sheet Table, xlSheetVisible, view xlNormalView, zoom 100, selection A1, hidden rows 2 4", Desk.Run(host, "dump"));
            Desk.Run(host, "press toolShowAllRows", Desk.Fill(1));
            Assert.Equal(new[] { "1 sheet changed.", "1 sheet changed." }, Desk.Said);
            Assert.DoesNotContain("hidden rows", Desk.Run(host, "dump"));
        }

        [Fact]
        public void PutsTheVisibleSheetsInNormalView()
        {
            string path = Books.Make(Books.Folder(), "Views.xlsx", book =>
            {
                // Three is hidden and in page break preview. It keeps that view afterwards, while
                // One and Two, both visible, switch to normal view though only Two was active.
                book.AddWorksheet("One").SheetView.View = XLSheetViewOptions.PageBreakPreview;
                book.AddWorksheet("Two").SheetView.View = XLSheetViewOptions.PageLayout;
                book.AddWorksheet("Three").SheetView.View = XLSheetViewOptions.PageBreakPreview;
                book.Worksheet("Three").Hide();
            });
            Host host = Desk.Start();
            string printed = Desk.Run(host, "open " + path + "\nsheet Two\npress toolNormalView\ndump");
            Assert.Contains("sheet One, xlSheetVisible, view xlNormalView", printed);
            Assert.Contains("sheet Two (active), xlSheetVisible, view xlNormalView", printed);
            Assert.Contains("sheet Three, xlSheetHidden, view xlPageBreakPreview", printed);
        }

        [Fact]
        public void ZoomsEverySheetToItsFirstColumns()
        {
            Host host = Desk.Start();
            // Ten columns of 48 points fill the 1000-point window at 208 %.
            string printed = Desk.Run(host, "new\nselect B2\nsheet Two\nselect C3\npress toolZoomSheets\ndump", Desk.Fill(10));
            Assert.Contains("sheet Two (active), xlSheetVisible, view xlNormalView, zoom 208, selection C3", printed);
            Assert.Contains("sheet Sheet1, xlSheetVisible, view xlNormalView, zoom 208, selection B2", printed);
        }

        [Fact]
        public void TakesEverySheetBackToA1()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nselect B2\nsheet Two\nselect C3\nsheet Sheet1");
            // Sheet1 is scrolled down to row 40 so the final assert can show the tool scrolled it
            // back to row 1.
            Desk.Do(() => host.Excel.ActiveWindow.ScrollRow = 40);
            string printed = Desk.Run(host, "press toolAllToA1\ndump");
            // The first sheet is active afterwards, and every sheet is at A1.
            Assert.Contains("sheet Two (active), xlSheetVisible, view xlNormalView, zoom 100, selection A1", printed);
            Assert.Contains("sheet Sheet1, xlSheetVisible, view xlNormalView, zoom 100, selection A1", printed);
            Assert.Equal(1, Desk.Do(() => ((Worksheet)host.Excel.ActiveWorkbook.Sheets["Sheet1"]).ScrollRow));
        }

        [Fact]
        public void DeletesTheDefinedNames()
        {
            // The print area adds the name Data!Print_Area and the autofilter adds
            // Data!_FilterDatabase, next to the visible Total and the hidden Secret.
            string path = Books.Make(Books.Folder(), "Names.xlsx", book =>
            {
                IXLWorksheet data = book.AddWorksheet("Data");
                data.Cell("A1").InsertData(new[] { "Kind", "keep", "drop" });
                data.Range("A1:A3").SetAutoFilter();
                data.PageSetup.PrintAreas.Add("A1:A3");
                book.DefinedNames.Add("Total", "Data!$A$1:$A$3");
                book.DefinedNames.Add("Secret", "Data!$A$2").Visible = false;
            });
            Host host = Desk.Start();
            // Keeping the print settings and the hidden names, then deleting them too; Excel's own
            // _FilterDatabase always stays.
            Desk.Run(host, "open " + path + "\npress toolDeleteNames", Desk.Fill(true, false));
            Assert.Equal("Data!Print_Area, Data!_FilterDatabase, Secret", Names(host));
            Desk.Run(host, "press toolDeleteNames", Desk.Fill(false, true));
            Assert.Equal("Data!_FilterDatabase", Names(host));
            Assert.Equal("Delete these 2 names from \"Names.xlsx\"?\n   Data!Print_Area\n   Secret\n\nThis cannot be undone.", Desk.Said[2]);
            Assert.Equal(new[] { "1 name deleted.", "2 names deleted." }, new[] { Desk.Said[1], Desk.Said[3] });
        }

        /// <summary>The defined names of the active workbook, in order.</summary>
        private static string Names(Host host)
        {
            // The interop Names collection is enumerated without a type, so it is cast to
            // IEnumerable and then to Name to read each name in collection order.
            return Desk.Do(() => string.Join(", ", ((IEnumerable)host.Excel.ActiveWorkbook.Names).Cast<Name>().Select(name => name.Name)));
        }
    }
}
