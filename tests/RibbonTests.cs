/*
 * Presses one ribbon control of each kind through Desk.Run and checks its visible effect: a cell
 * written, a message shown, the highlighter switched on, the Petroleum window opened on its
 * calculator, the shortcuts form opened, and the help windows. The second test talks to the
 * automation object with call commands and compares the text each call prints.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZenraRo.Example;
using ZenraRo.Petroleum;
using ZenraRo.Shortcuts;

namespace ZenraRo.Tests
{
    /// <summary>The ribbon's callbacks, as Office calls them, and the automation object's answers.</summary>
    public class RibbonTests
    {
        [Fact]
        public void EachKindOfControlReachesItsJob()
        {
            string shortcutsOpened = null;
            Host host = Desk.Start();
            Desk.Run(host, "new\nselect A1:A2\npress toolMarkOk\nselect A3\npress functionGetWell\npress toggleHighlighter\npress petroKill");
            // The handler records which form opened and cancels it, so the dialog does not hold up
            // the test.
            Desk.Run(host, "press shortcutsEdit", form => { shortcutsOpened = form.GetType().Name; form.DialogResult = DialogResult.Cancel; });
            // A1:A2 was selected when toolMarkOk was pressed, so OK in A2 shows the tool wrote
            // past the active cell.
            Assert.Equal("OK", Desk.Do(() => (string)host.Excel.ActiveSheet.Range["A2"].Value2));
            Assert.Contains("Excel does not know the Selnoren functions", Desk.Said.Single());
            Assert.Equal(nameof(ShortcutsForm), shortcutsOpened);
            Assert.True(host.AddIn.Highlighting);
            Assert.Equal("Kill Sheet", Desk.Do(() => Application.OpenForms.OfType<PetroleumForm>().Single()
                .Controls.OfType<TreeView>().Single().SelectedNode.Text));

            // Each tab's help button is "help" plus the tab name, and its window title is
            // "Selnoren <tab> Help". The tab is passed as the assert message, so a failure names
            // the tab.
            foreach (string tab in new[] { "Tools", "Edit", "Functions", "Petroleum" })
            {
                Desk.Run(host, "press help" + tab);
                Assert.True(Desk.Do(() => Application.OpenForms.Cast<Form>().Any(form => form.Text == "Selnoren " + tab + " Help")), tab);
            }
        }

        [Fact]
        public void AutomationObjectAnswersAsAnotherProgramCallsIt()
        {
            Host host = Desk.Start();
            Assert.Equal("True", Desk.Run(host, "call RibbonLoaded").Trim());
            foreach (string tab in new[] { "tabSelnorenTools", "tabSelnorenEdit", "tabSelnorenFunctions", "tabSelnorenPetroleum" })
            {
                Assert.Equal("True", Desk.Run(host, "call ShowTab " + tab).Trim());
                Assert.Equal(tab, host.RibbonUi.ActiveTab);
            }
            // A tab name the add-in does not own answers False.
            Assert.Equal("False", Desk.Run(host, "call ShowTab tabOther").Trim());
            // Tools and PetroleumCalculators print comma-separated lists, so the part count is the
            // number of entries.
            Assert.Equal(34, Desk.Run(host, "call Tools").Trim().Split(',').Length);
            Assert.Equal(25, Desk.Run(host, "call PetroleumCalculators").Trim().Split(',').Length);
            // A bare line break is printed when no functions were loaded from anywhere.
            Assert.Equal("\n", Desk.Run(host, "call FunctionsLoadedFrom").Replace("\r", ""));
            // Only the tools that ask nothing run from outside.
            Assert.Equal("False\nTrue\n", Desk.Run(host, "new\nselect B2\ncall RunTool toolAddText\ncall RunTool toolMarkOk").Replace("\r", ""));
            Assert.Equal("OK", Desk.Do(() => (string)host.Excel.ActiveSheet.Range["B2"].Value2));
            Assert.Empty(Desk.Unanswered);
        }
    }
}
