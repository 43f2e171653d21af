/*
 * Drives the Inspect tools through scripted host sessions and checks the message text they show,
 * collected in Desk.Said, and the cells they write. Answer builds a handler for the address
 * prompt, and handlers are passed to Desk.Run after the script: in the ListUnique test the prompt
 * is answered first, then Desk.Ok answers the overwrite question.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZenraRo.Example;

namespace ZenraRo.Tests
{
    /// <summary>The Inspect group of the Selnoren Edit tab, pressed in the host and answered as a person would.</summary>
    public class InspectToolTests
    {
        /// <summary>Types the address into Excel's InputBox prompt, then OK.</summary>
        private static System.Action<Form> Answer(string address) => form =>
        {
            ((TextBox)form.Controls.Find("Answer", false).Single()).Text = address;
            // Setting DialogResult closes the modal prompt as if OK were clicked, so the tool
            // reads the typed address.
            form.DialogResult = DialogResult.OK;
        };

        [Fact]
        public void SelectionInfoCountsTwoBlocks()
        {
            Host host = Desk.Start();
            // Worked numbers: A1:B2 has 4 cells and D4:D5 has 2, so 6 cells in rows 1, 2, 4 and 5
            // and columns A, B and D; the values 4, x, 6 and 4 give 3 distinct values, and the
            // numbers 4+6+4 give sum 14 and average 4.67; Sheet1 and Other make 2 sheets.
            Desk.Run(host, "new\nsheet Other\nsheet Sheet1\nset A1 4\nset B2 x\nset D4 6\nset D5 4\nselect A1:B2,D4:D5\npress toolSelectionInfo");
            Assert.Equal("Selection A1:B2,D4:D5\n\n6 cells in 4 rows and 3 columns, in 2 separate blocks.\n"
                + "4 cells filled, with 3 different values.\n3 numbers: sum 14.00, average 4.67.\n\n"
                + "The workbook has 2 sheets.", Desk.Said.Single());
        }

        [Fact]
        public void CountTextCountsCellsHoldingTheText()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 Apple pie\nset A2 apple\nset A3 banana\nset A4 pineapple\nset A5 apple\nselect A1:A4");
            // A5 lies outside A1:A4. Unmatched case finds "apple" in A1, A2 and A4 (3 cells).
            // Matched case finds "Apple" only in A1.
            Desk.Run(host, "press toolCountText", Desk.Fill("apple", false));
            Desk.Run(host, "press toolCountText", Desk.Fill("Apple", true));
            Assert.Equal(new[] { "3 cells hold \"apple\".", "1 cell hold \"Apple\"." }, Desk.Said);
        }

        [Fact]
        public void ListUniqueWritesTheValuesWhereThePromptSays()
        {
            Host host = Desk.Start();
            // The expected column is x, y, 5: X counts as a repeat of x and the #N/A error is left
            // out. C2 holds "old", so C1:C3 is not empty and the overwrite question appears.
            Desk.Run(host, "new\nset A1 x\nset A2 y\nset A3 X\nset A4 5\nset A5 =NA() -> #N/A\nset C2 old\nselect A1:A5");
            Desk.Run(host, "press toolListUnique", Answer("C1"), Desk.Ok);
            Assert.Equal("The 3 cells from C1:C3 down are not all empty. Write over them?", Desk.Said.Single());
            Assert.Empty(Desk.Unanswered);
            string cells = Desk.Run(host, "dump C1:C4");
            Assert.Equal("    C1 x (String), shows \"x\"\n    C2 y (String), shows \"y\"\n    C3 5 (Double), shows \"5\"\n", cells);
        }
    }
}
