using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZenraRo.Example;

namespace ZenraRo.Tests
{
    /// <summary>The row highlighter: one marked rule on the selected rows, kept out of saves, gone when off.</summary>
    public class HighlighterTests
    {
        [Fact]
        public void LightsTheSelectedRows()
        {
            Host host = Desk.Start();
            // A protected sheet gets no rule; the other sheet gets one on the selected rows.
            string printed = Desk.Run(host, "new\nsheet Two\nprotect\npress toggleHighlighter\nselect B5\n"
                + "sheet Sheet1\nselect B3:C4\ndump");
            Assert.Equal(new[] { "Sheet1 $3:$4, fill 13434879, marked" }, Rules(printed));
            // Whole columns light only the active cell's row.
            printed = Desk.Run(host, "select A:B\ndump");
            Assert.Equal(new[] { "Sheet1 $1:$1, fill 13434879, marked" }, Rules(printed));
        }

        [Fact]
        public void FollowsTheSelection()
        {
            Host host = Desk.Start();
            string printed = Desk.Run(host, "new\npress toggleHighlighter\nselect B3:C4\nselect A10\ndump");
            Assert.Equal(new[] { "Sheet1 $10:$10, fill 13434879, marked" }, Rules(printed));
        }

        [Fact]
        public void StaysOutOfTheSavedWorkbook()
        {
            Host host = Desk.Start();
            string printed = Desk.Run(host, "new\npress toggleHighlighter\nselect B3:C4\nsave\ndump");
            Assert.StartsWith("saving Book1: 0 format-condition rules", printed);
            Assert.Contains("workbook Book1 (active), saved", printed);
            Assert.Equal(new[] { "Sheet1 $3:$4, fill 13434879, marked" }, Rules(printed));
            // A tool is run with the rule taken off and put back: one rule stays, not two.
            printed = Desk.Run(host, "call RunTool toolMarkOk\ndump");
            Assert.Contains("B4 OK (String)", printed);
            Assert.Single(Rules(printed));
        }

        [Fact]
        public void TurnedOffLeavesNoRule()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\npress toggleHighlighter\nselect B3\nsheet Two\nselect C7\nnew\nselect D2");
            Assert.Equal(3, Rules(Desk.Run(host, "dump")).Length);
            string printed = Desk.Run(host, "press toggleHighlighter\nselect A5\ndump");
            Assert.False(host.AddIn.Highlighting);
            Assert.Empty(Rules(printed));
        }

        /// <summary>Each rule that dump lists, as "sheet range, fill, marked".</summary>
        private static string[] Rules(string dump)
        {
            List<string> rules = new List<string>();
            string sheet = null;
            foreach (string line in dump.Split('\n').Select(line => line.Trim()))
            {
                if (line.StartsWith("sheet "))
                    sheet = line.Split(' ', ',')[1];
                else if (line.StartsWith("rule "))
                    rules.Add(sheet + " " + line.Substring(line.IndexOf(" on ") + 4));
            }
            return rules.ToArray();
        }
    }
}
