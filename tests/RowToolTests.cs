/*
 * Runs the Rows tools on cells, hidden rows and a merged workbook built for each test, then reads
 * heights, fills, values and merge state back through interop and dump. The tools that delete or
 * unmerge are pressed first with Desk.Cancel and then again. The cancelled run must leave the
 * sheet unchanged, and Desk.Said ends up holding the same question twice. MergedBook writes its
 * file with ClosedXML into a fresh temporary folder, and the test deletes that folder whether or
 * not its asserts pass.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;
using ZenraRo.Example;

namespace ZenraRo.Tests
{
    /// <summary>The Rows group of the Selnoren Edit tab, pressed in the host and answered as a person would.</summary>
    public class RowToolTests
    {
        [Fact]
        public void FitRowsMakesRowsAsHighAsTheirLines()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 one two three four five six\nset A3 short");
            // Writing through Value2 puts a real line break in A2 and A4. A4 lies outside the
            // selection and serves to show that unselected rows are left alone.
            Desk.Do(() => host.Excel.ActiveSheet.Range["A2,A4"].Value2 = "first\nsecond");
            Desk.Run(host, "select A1:A3\npress toolFitRows");
            Assert.Empty(Desk.Said);
            Assert.Empty(Desk.Unanswered);
            double[] heights = Desk.Do(() => new[] { "A1", "A2", "A3", "A4" }
                .Select(at => (double)host.Excel.ActiveSheet.Range[at].RowHeight).ToArray());
            // At 15 points a line, A1's wrapped text takes four lines (60), A2 takes two (30) and
            // A3 one. A4 stays at 15 despite its two lines because it was not selected.
            Assert.Equal(new[] { 60.0, 30.0, 15.0, 15.0 }, heights);
            Assert.True(Desk.Do(() => (bool)host.Excel.ActiveSheet.Range["A1:A3"].WrapText));
        }

        [Fact]
        public void BandRowsGreysEverySecondVisibleRowAndMayKeepFilledCells()
        {
            const int Grey = 14277081, Red = 255, None = 16777215;
            Host host = Desk.Start();
            // With row 3 hidden, the visible rows are 1, 2, 4 and 5. Every second visible row,
            // rows 2 and 5, is greyed, and row 4 is not, because the hidden row is not counted.
            Desk.Run(host, "new\nset A1 1\nset A2 2\nset A3 3\nset A4 4\nset A5 5\nset B5 x\nhide A3\nselect A1:B5");
            Desk.Do(() => host.Excel.ActiveSheet.Range["A1,B2"].Interior.Color = Red);
            Func<int[]> fills = () => Desk.Do(() => new[] { "A1", "B1", "A2", "B2", "A4", "A5", "B5" }
                .Select(at => (int)host.Excel.ActiveSheet.Range[at].Interior.Color).ToArray());
            // Keeping filled cells leaves A1 and B2 red: B2 keeps its red although row 2 is
            // banded. The second run, without keeping, clears A1 and greys B2.
            Desk.Run(host, "press toolBandRows", Desk.Fill(true));
            Assert.Equal(new[] { Red, None, Grey, Red, None, Grey, Grey }, fills());
            Desk.Run(host, "press toolBandRows", Desk.Fill(false));
            Assert.Equal(new[] { None, None, Grey, Grey, None, Grey, Grey }, fills());
            Assert.Empty(Desk.Said);
        }

        [Fact]
        public void DeleteVisibleRowsAsksThenLeavesTheHiddenRows()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 1\nset A2 2\nset A3 3\nset A4 4\nset A5 5\nhide A3\nselect A1:A4");
            // Cancel deletes nothing, so A4 still holds 4.
            Desk.Run(host, "press toolDeleteVisibleRows", Desk.Cancel);
            Assert.Contains("A4 4 (Double)", Desk.Run(host, "dump A1:A5"));
            // Rows 1, 2 and 4 are visible in A1:A4, so three rows go. Hidden row 3 moves up to row
            // 1 and stays hidden, and the old row 5 becomes row 2, which is why A3 no longer
            // appears.
            Desk.Run(host, "press toolDeleteVisibleRows");
            string question = "Delete 3 whole rows of sheet \"Sheet1\"?\n\nThese are the visible rows the selection touches. "
                + "Rows hidden by a filter stay. This cannot be undone.";
            Assert.Equal(new[] { question, question }, Desk.Said);
            string sheet = Desk.Run(host, "dump");
            Assert.Contains("hidden rows 1\n", sheet);
            Assert.Contains("A1 3 (Double), shows \"3\"\n    A2 5 (Double), shows \"5\"\n", sheet);
            Assert.DoesNotContain("A3", sheet);
        }

        [Fact]
        public void CopyVisibleCopiesOnlyTheVisibleCells()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 1\nset A2 2\nset A3 3\nset B4 x\nhide A2\nselect A1:B4\npress toolCopyVisible");
            Assert.Empty(Desk.Said);
            // xlCopy shows a copy is pending, and the copied areas A1:B1 and A3:B4 step around
            // hidden row 2.
            Assert.Equal(Microsoft.Office.Interop.Excel.XlCutCopyMode.xlCopy, Desk.Do(() => host.Excel.CutCopyMode));
            Assert.EndsWith("copied A1:B1,A3:B4\n", Desk.Run(host, "dump"));
        }

        [Fact]
        public void UnmergeSplitsEveryMergedBlockOnTheSheetAfterAsking()
        {
            // A random folder name under the temp path keeps the file apart from other runs. The
            // recursive delete in finally removes it even when an assert fails.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                Host host = Desk.Start();
                Desk.Run(host, "open " + MergedBook(folder) + "\npress toolUnmerge", Desk.Cancel);
                // After Cancel the block B3:B5 is still merged.
                Assert.True(Desk.Do(() => (bool)host.Excel.ActiveSheet.Range["B3:B5"].MergeCells));
                Desk.Run(host, "press toolUnmerge");
                // MergeCells is false over all of A1:C5, so neither block is left. The title stays
                // in A1, the top-left cell of its former block.
                Assert.False(Desk.Do(() => (bool)host.Excel.ActiveSheet.Range["A1:C5"].MergeCells));
                Assert.Equal("title", Desk.Do(() => (string)host.Excel.ActiveSheet.Range["A1"].Value2));
                string question = "Split every merged block of cells on sheet \"Blocks\" back into single cells?\n\nThis cannot be undone.";
                Assert.Equal(new[] { question, question }, Desk.Said);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>A workbook file in a new folder whose sheet Blocks has the merged blocks A1:C1 (with a title) and B3:B5.</summary>
        private static string MergedBook(string folder)
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "Merged.xlsx");
            // The using block saves and disposes the ClosedXML workbook before the path is handed
            // to the host to open.
            using (XLWorkbook book = new XLWorkbook())
            {
                IXLWorksheet blocks = book.AddWorksheet("Blocks");
                blocks.Cell("A1").Value = "title";
                blocks.Range("A1:C1").Merge();
                blocks.Range("B3:B5").Merge();
                book.SaveAs(file);
            }
            return file;
        }
    }
}
