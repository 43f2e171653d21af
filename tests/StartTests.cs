/*
 * Starts the add-in as Excel loads it. Checks the global instance, the ribbon's load callback, the
 * tab count and the functions source, and the selection-info message.
 */
using System.Linq;
using Xunit;
using ZenraRo.Example;

namespace ZenraRo.Tests
{
    /// <summary>The add-in as Excel starts it, its ribbon's callbacks and its automation object.</summary>
    public class StartTests
    {
        [Fact]
        public void StartsAsExcelLoadsIt()
        {
            Host host = Desk.Start();
            Assert.Same(host.AddIn, Globals.ThisAddIn);
            Assert.Equal("True", Desk.Run(host, "call RibbonLoaded").Trim());
            Assert.Equal(4, host.Tabs.Count());
            Assert.Equal(string.Empty, host.AddIn.FunctionsLoadedFrom);
            string printed = Desk.Run(host, "new\nset A1 4\nset A2 6\nset B1 x\nselect A1:B2\npress toolSelectionInfo");
            Assert.Equal("", printed);
            // Single() requires exactly one message. For A1:B2, the numbers 4 and 6 give sum 10
            // and average 5, while the text x is left out of that count.
            Assert.Contains("4 cells in 2 rows and 2 columns", Desk.Said.Single());
            Assert.Contains("2 numbers: sum 10.00, average 5.00", Desk.Said.Single());
        }
    }
}
