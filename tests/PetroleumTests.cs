using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZenraRo.Example;

namespace ZenraRo.Tests
{
    /// <summary>The Selnoren Petroleum window: its calculators, its commands on the sheet, its units.</summary>
    public class PetroleumTests : IDisposable
    {
        public PetroleumTests()
        {
            ForgetUnits();
        }

        public void Dispose()
        {
            ForgetUnits();
        }

        [Fact]
        public void EveryCalculatorWorksInBothUnits()
        {
            Host host = Desk.Start();
            Assert.Equal(string.Empty, Desk.Run(host, "call CheckPetroleum").Trim());
        }

        [Fact]
        public void FromCellTakesTheActiveCell()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset B2 5.5\nselect B2\npress petroCapacity");
            Click("From Cell");
            Assert.Equal("5.5 | 10,000 | 0.029386 | 293.86", Shown());
            // A cell without a number is refused, and the box keeps its value.
            Desk.Run(host, "set C3 abc\nselect C3");
            Click("From Cell", 1);
            Assert.Equal("Cell C3 holds no number.", Desk.Said.Single());
            Assert.Equal("5.5 | 10,000 | 0.029386 | 293.86", Shown());
            // Where the comma is the decimal sign, a point in a cell's text or in a box is still
            // the decimal point, while the window's grouped 10.000 reads back as ten thousand.
            CultureInfo was = Thread.CurrentThread.CurrentCulture;
            try
            {
                // The culture flows with each call onto the window thread.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                host = Desk.Start();
                Desk.Run(host, "new\nset B2 '6.5\nselect B2\npress petroCapacity");
                Click("From Cell");
                Assert.Equal("6,5 | 10.000 | 0,041043 | 410,43", Shown());
                Desk.Do(() => Control<TextBox>("6,5").Text = "5.5");
                Assert.Equal("5.5 | 10.000 | 0,029386 | 293,86", Shown());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = was;
            }
        }

        [Fact]
        public void InputsFromSelectionFillTheInputsInOrder()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nset A1 x\nset B1 6\nset A2 5000\nselect A1:B2\npress petroCapacity");
            Click("Inputs from Selection");
            Assert.Equal("6 | 5000 | 0.034971 | 174.86", Shown());
            Desk.Run(host, "select A1");
            Click("Inputs from Selection");
            Assert.Equal("The selected cells hold no numbers.", Desk.Said.Single());
        }

        [Fact]
        public void ToCellWritesTheResultInItsUnit()
        {
            Host host = Desk.Start();
            Desk.Run(host, "new\nselect D4\npress petroCapacity");
            Click("To Cell", 1);
            Assert.Equal(232.48, Desk.Do(() => (double)host.Excel.ActiveSheet.Range["D4"].Value2), 2);
            Desk.Run(host, "select D5\nprotect");
            Click("To Cell");
            Assert.Equal("This sheet is protected. Unprotect it first.", Desk.Said.Single());
            Assert.Null(Desk.Do(() => host.Excel.ActiveSheet.Range["D5"].Value2));
        }

        [Fact]
        public void ResultsToSheetAsksBeforeWritingOver()
        {
            Host host = Desk.Start(Desk.Cancel, Desk.Ok);
            Desk.Run(host, "new\nselect B2\npress petroCapacity");
            Click("Results to Sheet");
            string printed = Desk.Run(host, "dump A1:D6");
            Assert.Contains("B2 Pipe and Hole Capacity (String)", printed);
            Assert.Contains("B3 Inside diameter (String)", printed);
            Assert.Contains("C3 4.892 (Double)", printed);
            Assert.Contains("D6 bbl (String)", printed);
            Assert.Empty(Desk.Said);
            // Over cells that hold something it asks first: Cancel writes nothing, OK writes.
            Desk.Run(host, "set C3 keep\nselect B2");
            Click("Results to Sheet");
            Assert.Contains("keep", Desk.Run(host, "dump C3"));
            Click("Results to Sheet");
            Assert.Contains("C3 4.892 (Double)", Desk.Run(host, "dump C3"));
            Assert.Equal(2, Desk.Said.Count);
            Assert.StartsWith("The 5 rows and 3 columns from cell B2 on are not empty.", Desk.Said[0]);
        }

        [Fact]
        public void UnitsConvertAndAreRemembered()
        {
            Host host = Desk.Start();
            Desk.Run(host, "press petroCapacity");
            Desk.Do(() => Control<RadioButton>("Metric units").Checked = true);
            Assert.Equal("124.26 | 3,048 | 0.012127 | 36.963", Shown());
            // A unit box shows its result in the unit picked.
            Desk.Do(() => Pick(Control<ComboBox>("m3/m"), "L/m"));
            Assert.Equal("124.26 | 3,048 | 12.127 | 36.963", Shown());
            // The next window opens in metric units, on the calculator pressed.
            host = Desk.Start();
            Desk.Run(host, "press petroAnnulus\npress petroCapacity");
            Assert.True(Desk.Do(() => Control<RadioButton>("Metric units").Checked));
            Assert.Equal("124.26 | 3,048 | 0.012127 | 36.963", Shown());
            // One window, modeless and owned by Excel's window.
            Assert.Equal(host.Excel.Hwnd, Desk.Do(() => Window().Modal ? 0 : Window().Owner.Handle.ToInt32()));
        }

        [Fact]
        public void PickPipeFillsItsDimensions()
        {
            Host host = Desk.Start(PickRow(4));
            Desk.Run(host, "press petroPipe");
            Click("Pick Pipe...");
            Assert.StartsWith("5 | 0.362 | 80,000 | 4.276 |", Shown());
        }

        /// <summary>Selects a row of the Pick Pipe list, then OK.</summary>
        private static Action<Form> PickRow(int row)
        {
            return form =>
            {
                Desk.Controls(form).OfType<ListView>().Single().Items[row].Selected = true;
                form.DialogResult = DialogResult.OK;
            };
        }

        /// <summary>The one Selnoren Petroleum window open, on the window thread.</summary>
        private static Form Window()
        {
            return Application.OpenForms.Cast<Form>().Single(form => form.Text == "Selnoren Petroleum");
        }

        /// <summary>The window's control of this type and text, the nth of them.</summary>
        private static T Control<T>(string text, int nth = 0) where T : System.Windows.Forms.Control
        {
            return Desk.Controls(Window()).OfType<T>().Where(control => control.Text == text).ElementAt(nth);
        }

        private static void Click(string text, int nth = 0)
        {
            Desk.Do(() => Control<Button>(text, nth).PerformClick());
        }

        private static void Pick(ComboBox box, string text)
        {
            box.SelectedIndex = box.FindStringExact(text);
        }

        /// <summary>What the window's value boxes show: the inputs, then the results.</summary>
        private static string Shown()
        {
            return Desk.Do(() => string.Join(" | ", Desk.Controls(Window()).OfType<TextBox>().Select(box => box.Text)));
        }

        private static void ForgetUnits()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ThisAddIn.SettingsKey, true))
                key?.DeleteValue("PetroleumMetric", false);
        }
    }
}
