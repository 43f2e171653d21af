/*
 * Drives each Cells tool as a user would: Desk.Start opens a fresh host, Desk.Run sends
 * newline-separated host commands that build a sheet, select cells and press a tool, and queued
 * Desk.Fill replies answer its dialog control by control. Each test then reads the cells back
 * through Value and checks the messages collected in Desk.Said, in order.
 */
using System.Linq;
using Xunit;
using ZenraRo.Example;

namespace ZenraRo.Tests
{
    /// <summary>The Cells group of the Selnoren Edit tab, each tool pressed in the host and its dialog answered.</summary>
    public class CellToolTests
    {
        /// <summary>
        /// Reads Value2 on the window thread, so a date comes back as a serial number and an empty
        /// cell as null.
        /// </summary>
        private static object Value(Host host, string address) =>
            Desk.Do(() => (object)host.Excel.ActiveSheet.Range[address].Value2);

        [Fact]
        public void AddTextPutsTextAfterAndBefore()
        {
            Host host = Desk.Start();
            // Text "-z" with choice index 0 appends; empty A4 is left alone and not counted, and
            // A3 gets the date as shown, not its serial number.
            Desk.Run(host, "new\nset A1 ab\nset A2 5\nset A3 3/1/2026\nselect A1:A4\npress toolAddText", Desk.Fill("-z", 0));
            Assert.Equal(new object[] { "ab-z", "5-z", "3/1/2026-z", null }, new[] { "A1", "A2", "A3", "A4" }.Select(a => Value(host, a)));
            // Choice index 1 puts the text in front instead, on top of the first run's result.
            Desk.Run(host, "press toolAddText", Desk.Fill("<", 1));
            Assert.Equal("<ab-z", Value(host, "A1"));
            Assert.Equal("<5-z", Value(host, "A2"));
            Assert.Equal(new[] { "3 cells changed.", "3 cells changed." }, Desk.Said);
        }

        [Fact]
        public void FillVisibleLeavesHiddenRows()
        {
            Host host = Desk.Start();
            // Hiding A2 hides its row, so only A1 and A3 are filled.
            Desk.Run(host, "new\nset A2 old\nhide A2\nselect A1:A3\npress toolFillVisible", Desk.Fill("v"));
            Assert.Equal(new object[] { "v", "old", "v" }, new[] { "A1", "A2", "A3" }.Select(a => Value(host, a)));
            Assert.Equal("2 cells filled.", Desk.Said.Single());
        }

        [Fact]
        public void MarkOkAsksNothingAndLeavesHiddenRows()
        {
            Host host = Desk.Start();
            // No replies are queued: an empty Said and Unanswered show the tool opens neither a
            // dialog nor a message.
            Desk.Run(host, "new\nhide A2\nselect A1:A3\npress toolMarkOk");
            Assert.Equal(new object[] { "OK", null, "OK" }, new[] { "A1", "A2", "A3" }.Select(a => Value(host, a)));
            Assert.Empty(Desk.Said);
            Assert.Empty(Desk.Unanswered);
        }

        [Fact]
        public void FlagTextMarksMatchingRowsAndSkipsAColumnOffTheSheet()
        {
            Host host = Desk.Start();
            // Answers are the text, an unticked box, a column offset of 2 and the mark, so marks
            // land in column C and "Apple pie" matches despite its case.
            Desk.Run(host, "new\nset A1 Apple pie\nset A2 pear\nset A3 apple\nselect A1:A3\npress toolFlagText",
                Desk.Fill("apple", false, 2, "yes"));
            Assert.Equal(new object[] { "yes", null, "yes" }, new[] { "C1", "C2", "C3" }.Select(a => Value(host, a)));
            // XFD is the last column, so an offset of 1 from it is off the sheet and the row is
            // reported as skipped.
            Desk.Run(host, "set XFD1 apple\nselect XFD1\npress toolFlagText", Desk.Fill("apple", false, 1, "x"));
            Assert.Equal(new[] { "2 rows marked.",
                "Nothing to do: no row was marked.\n1 row skipped: that column is off the sheet." }, Desk.Said);
        }

        [Fact]
        public void ExtractSentencesWritesTheSentencesWithTheWord()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 The cat sat. A dog ran. My cat slept.\nset A2 No pets.\nset B2 old\n"
                + "select A1:A2\npress toolExtractSentences", Desk.Fill(".", "cat", 1));
            // Only the sentences holding "cat" are kept, joined by the separator and a space, with
            // none at the end.
            Assert.Equal("The cat sat. My cat slept", Value(host, "B1"));
            // B2's old value is cleared even though A2 has no match, and it is not counted as
            // written.
            Assert.Null(Value(host, "B2"));
            Assert.Equal("1 cell written.", Desk.Said.Single());
        }

        [Fact]
        public void ColorTextColoursEachOccurrence()
        {
            Host host = Desk.Start();
            string printed = Desk.Run(host, "new\nset A1 a cat and a Cat\nselect A1\npress toolColorText\ndump A1",
                Desk.Fill("cat", false), Desk.Ok);
            // In "a cat and a Cat", characters 3-5 and 13-15, counted from 1, are both
            // occurrences, whatever their case.
            Assert.Contains("font colours 3-5:255 13-15:255", printed);
            Assert.Equal("1 cell changed.", Desk.Said.Single());
            Assert.Empty(Desk.Unanswered);
        }

        [Fact]
        public void ClearEmptyTextEmptiesZeroLengthTextAndFormulasOnlyWhenTicked()
        {
            Host host = Desk.Start();
            // The lone apostrophe makes A1 zero-length text; B1's formula has an empty result and
            // is kept while the box is unticked.
            Desk.Run(host, "new\nset A1 '\nset B1 =IF(1,\"\") ->\nset C1 x\nselect A1:C1\npress toolClearEmptyText",
                Desk.Fill(false));
            Assert.Null(Value(host, "A1"));
            Assert.True(Desk.Do(() => (bool)host.Excel.ActiveSheet.Range["B1"].HasFormula));
            Desk.Run(host, "press toolClearEmptyText", Desk.Fill(true));
            Assert.False(Desk.Do(() => (bool)host.Excel.ActiveSheet.Range["B1"].HasFormula));
            Assert.Equal("x", Value(host, "C1"));
            Assert.Equal(new[] { "1 cell emptied.\n1 cell with a formula left alone.", "1 cell emptied." }, Desk.Said);
        }

        [Fact]
        public void DropSpacesKeepsDigitsAsText()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 '  007\nset A2 x  y \nselect A1:A2\npress toolDropSpaces", Desk.Fill(1));
            // The leading spaces go but "007" stays text instead of becoming the number 7.
            Assert.Equal("007", Value(host, "A1"));
            Assert.Equal("x y", Value(host, "A2"));
            Assert.Equal("2 cells changed.", Desk.Said.Single());
        }

        [Fact]
        public void RoundLeavesFormulasUnlessTicked()
        {
            Host host = Desk.Start();
            // Two places, unticked: A1 becomes 1.23, A2's formula stays, and the date in A3 is not
            // counted as a number.
            Desk.Run(host, "new\nset A1 1.2345\nset A2 =ROUND(A1*2,1) -> 2.5\nset A3 3/1/2026 13:45\nselect A1:A3\npress toolRound", Desk.Fill(2, false));
            Assert.Equal(1.23, Value(host, "A1"));
            Assert.True(Desk.Do(() => (bool)host.Excel.ActiveSheet.Range["A2"].HasFormula));
            // One place, ticked: A1 goes from 1.23 to 1.2 and A2's result 2.5 replaces its formula
            // as a constant.
            Desk.Run(host, "press toolRound", Desk.Fill(1, true));
            Assert.Equal(1.2, Value(host, "A1"));
            Assert.Equal(2.5, Value(host, "A2"));
            Assert.Equal(new System.DateTime(2026, 3, 1, 13, 45, 0).ToOADate(), Value(host, "A3"));
            Assert.False(Desk.Do(() => (bool)host.Excel.ActiveSheet.Range["A2"].HasFormula));
            Assert.Equal(new[] { "1 number rounded.\n1 cell with a formula left alone.", "2 numbers rounded." }, Desk.Said);
        }

        [Fact]
        public void ExtractNumbersBesideAsTextAndOverAsNumber()
        {
            Host host = Desk.Start();
            // This run writes the digits "007" beside the cell, in B1, as text.
            Desk.Run(host, "new\nset A1 N007-45\nselect A1\npress toolExtractNumbers", Desk.Fill(0, 0, 0, 0, true));
            Assert.Equal("007", Value(host, "B1"));
            // These answers write 45 over A1 itself as a number, without the minus before it.
            Desk.Run(host, "press toolExtractNumbers", Desk.Fill(0, 0, 2, 1, false));
            Assert.Equal(45.0, Value(host, "A1"));
            Assert.Equal(new[] { "1 number written.", "1 number written." }, Desk.Said);
        }

        [Fact]
        public void ShiftDatesOnOneSheetAndOnEverySheetButAProtectedOne()
        {
            Host host = Desk.Start();
            // Sheets Two and Three get the same date and Three is protected; unticked, the press
            // moves only Sheet1's selected A1 by 3 days.
            Desk.Run(host, "new\nsheet Two\nset A1 1/15/2024\nsheet Three\nset A1 1/15/2024\nprotect\n"
                + "sheet Sheet1\nset A1 1/15/2024\nselect A1\npress toolAddDays", Desk.Fill(3, false));
            Assert.Equal("1/18/2024", Desk.Do(() => (string)host.Excel.ActiveSheet.Range["A1"].Text));
            // Ticked, 10 days moves every sheet's dates: Sheet1 from 1/18 to 1/28 (45319), Two
            // from 1/15 to 1/25 (45316), while protected Three stays at 1/15 (45306).
            string printed = Desk.Run(host, "press toolAddDays\ndump", Desk.Fill(10, true));
            Assert.Contains("A1 45319 (Double), format m/d/yyyy, shows \"1/28/2024\"", printed);
            Assert.Contains("A1 45316 (Double), format m/d/yyyy, shows \"1/25/2024\"", printed);
            Assert.Contains("A1 45306 (Double), format m/d/yyyy, shows \"1/15/2024\"", printed);
            Assert.Equal(new[] { "1 date moved.", "2 dates moved.\n1 date skipped: a protected sheet." }, Desk.Said);
        }

        [Fact]
        public void ToolsThatChangeCellsRefuseAProtectedSheet()
        {
            string[] tools = { "toolAddText", "toolFillVisible", "toolMarkOk", "toolFlagText", "toolExtractSentences",
                "toolColorText", "toolClearEmptyText", "toolDropSpaces", "toolRound", "toolExtractNumbers", "toolAddDays" };
            Host host = Desk.Start();
            // No replies are queued, so an empty Unanswered shows each of the eleven tools refuses
            // before opening a dialog.
            Desk.Run(host, "new\nset A1 x\nselect A1\nprotect\n" + string.Join("\n", tools.Select(id => "press " + id)));
            Assert.Equal(tools.Select(id => "This sheet is protected. Unprotect it first."), Desk.Said);
            Assert.Empty(Desk.Unanswered);
            Assert.Equal("x", Value(host, "A1"));
        }

        [Fact]
        public void AToolWithNoWorkbookAsksForOne()
        {
            Host host = Desk.Start();
            // Without "new" no workbook is open, and the press prints nothing.
            Assert.Equal("", Desk.Run(host, "press toolAddText"));
            Assert.Equal("Open a workbook first.", Desk.Said.Single());
            Assert.Empty(Desk.Unanswered);
        }
    }
}
