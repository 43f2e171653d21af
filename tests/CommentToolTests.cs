/*
 * Presses each Comments tool through Desk.Run, answers its dialog with Desk.Fill, and checks the
 * result in the text that the host's dump command prints, where each comment appears with its text
 * and font size. Comments the tests need up front are added straight through Excel interop inside
 * Desk.Do, on the window thread.
 */
using System.Linq;
using Xunit;
using ZenraRo.Example;
using ZenraRo.Tools;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tests
{
    /// <summary>The Comments group of the Selnoren Edit tab, pressed in the host and answered as a person would.</summary>
    public class CommentToolTests
    {
        [Fact]
        public void CellToCommentMovesWhatCellsShowIntoComments()
        {
            Host host = Desk.Start();
            // The ticked box is the only answer; hidden A3 keeps its value and gets no comment, so
            // two comments are counted.
            Desk.Run(host, "new\nset A1 hello\nset A2 =1+1 -> 2\nset A3 7\nhide A3\nselect A1:A3\npress toolCellToComment",
                Desk.Fill(true));
            Assert.Equal("2 comments written.", Desk.Said.Single());
            string cells = Desk.Run(host, "dump A1:A3");
            // A1's text moves into its comment and the cell is emptied, while A2 keeps its formula
            // and copies what it shows.
            Assert.Contains("A1 (empty), shows \"\", comment \"hello (size 9)\"", cells);
            Assert.Contains("A2 2 (Double), formula =1+1, shows \"2\", comment \"2 (size 9)\"", cells);
            // The line ends right after "shows", so A3 has no comment.
            Assert.Contains("A3 7 (Double), shows \"7\"\n", cells);
        }

        [Fact]
        public void CommentToCellWritesCommentsIntoTheirCells()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 old\nset A2 =1+1 -> 2\nselect A1:A3");
            Desk.Do(() =>
            {
                host.Excel.ActiveSheet.Range["A1"].AddComment("new");
                host.Excel.ActiveSheet.Range["A2"].AddComment("on a formula");
                host.Excel.ActiveSheet.Range["A3"].AddComment("=not a formula");
            });
            // A2 holds a formula, so it keeps both its value and its comment.
            Desk.Run(host, "press toolCommentToCell", Desk.Fill(true));
            Assert.Equal("2 cells written.\n1 cell with a formula left alone.", Desk.Said.Single());
            string cells = Desk.Run(host, "dump A1:A3");
            Assert.Contains("A1 new (String), shows \"new\"\n", cells);
            Assert.Contains("A2 2 (Double), formula =1+1, shows \"2\", comment \"on a formula (size 9)\"", cells);
            // The comment text "=not a formula" is written as a String, not entered as a formula,
            // and A1's and A3's comments are gone, leaving only A2's.
            Assert.Contains("A3 =not a formula (String)", cells);
            Assert.Equal(1, Desk.Do(() => (int)host.Excel.ActiveSheet.Comments.Count));
        }

        [Fact]
        public void CommentFromColumnTakesTheTextBeside()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 a\nset A2 b\nset A3 c\nset C1 first\nset C3 third\nselect A1:A3\n"
                + "press toolCommentFromColumn", Desk.Fill(2));
            Assert.Equal("2 comments written.", Desk.Said.Single());
            string cells = Desk.Run(host, "dump A1:A3");
            Assert.Contains("A1 a (String), shows \"a\", comment \"first (size 9)\"", cells);
            Assert.Contains("A3 c (String), shows \"c\", comment \"third (size 9)\"", cells);
            Assert.DoesNotContain("A2 b (String), shows \"b\", comment", cells);
        }

        [Fact]
        public void CommentFontSizesTheWorkbookTheSheetOrTheSelection()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nsheet Other\nsheet Sheet1\nselect C3");
            Desk.Do(() =>
            {
                host.Excel.ActiveWorkbook.Worksheets["Other"].Range["A1"].AddComment("other A1");
                host.Excel.ActiveSheet.Range["A1"].AddComment("A1");
                host.Excel.ActiveSheet.Range["C3"].AddComment("C3");
            });
            // Choice indexes 2, 1 and 0 reach three, two and one comments, so they cover the
            // workbook, the active sheet and the selection C3; each later run overwrites a smaller
            // set.
            Desk.Run(host, "press toolCommentFont", Desk.Fill(2, 16, true));
            Desk.Run(host, "press toolCommentFont", Desk.Fill(1, 14, true));
            Desk.Run(host, "press toolCommentFont", Desk.Fill(0, 12, false));
            Assert.Equal(new[] { "3 comments changed.", "2 comments changed.", "1 comment changed." }, Desk.Said);
            string cells = Desk.Run(host, "dump");
            Assert.Contains("comment \"other A1 (size 16)\"", cells);
            Assert.Contains("comment \"A1 (size 14)\"", cells);
            Assert.Contains("comment \"C3 (size 12)\"", cells);
            // A range on one of several sheets holds none of the other sheets' comments.
            Assert.Equal(1, Desk.Do(() => CommentTools.SetFont(new Excel.Worksheet[] { host.Excel.ActiveWorkbook.Worksheets["Other"],
                host.Excel.ActiveSheet }, host.Excel.ActiveSheet.Range["C3"], 10, false).Changed));
            // Other's comment keeps size 16 after the direct SetFont call, which changed only C3.
            Assert.Contains("comment \"other A1 (size 16)\"", Desk.Run(host, "dump"));
        }

        [Fact]
        public void DeleteCommentsAsksFirstAndSaysWhenThereAreNone()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new");
            Desk.Do(() =>
            {
                host.Excel.ActiveSheet.Range["A1"].AddComment("one");
                host.Excel.ActiveSheet.Range["B5"].AddComment("two");
            });
            // Cancel on the confirmation leaves both comments in place.
            Desk.Run(host, "press toolDeleteComments", Desk.Cancel);
            Assert.Equal(2, Desk.Do(() => (int)host.Excel.ActiveSheet.Comments.Count));
            // With no reply queued, the confirmation is accepted with OK, so both comments go;
            // sheet Other has none, so the press only says so.
            Desk.Run(host, "press toolDeleteComments\nsheet Other\npress toolDeleteComments");
            Assert.Equal(0, Desk.Do(() => (int)host.Excel.ActiveWorkbook.Worksheets["Sheet1"].Comments.Count));
            Assert.Equal(new[]
            {
                "Delete all 2 comments on sheet \"Sheet1\"?\n\nThis cannot be undone.",
                "Delete all 2 comments on sheet \"Sheet1\"?\n\nThis cannot be undone.",
                "This sheet has no comments."
            }, Desk.Said);
        }
    }
}
