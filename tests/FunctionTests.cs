using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;
using ZenraRo.Example;
using ZenraRo.Tools;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace ZenraRo.Tests
{
    /// <summary>The Selnoren Functions tab: a function put into a cell, and calls of the functions turned into values.</summary>
    public class FunctionTests
    {
        /// <summary>The functions add-in where the add-in registers it from: its own folder.</summary>
        private static readonly string FunctionsAddIn = Path.Combine(Path.GetDirectoryName(typeof(ThisAddIn).Assembly.Location),
            Environment.Is64BitProcess ? "ZenraRo.Functions-AddIn64.xll" : "ZenraRo.Functions-AddIn.xll");

        /// <summary>OK on the Function Arguments prompt, telling what it said.</summary>
        private static Action<Form> Arguments(Action<string> heard)
        {
            return form =>
            {
                heard(form.Text + ": " + form.Controls.OfType<Label>().Single().Text);
                form.DialogResult = DialogResult.OK;
            };
        }

        [Fact]
        public void PutsAFunctionIntoTheActiveCell()
        {
            File.WriteAllBytes(FunctionsAddIn, new byte[0]);
            Host host;
            try { host = Desk.Start(); }
            finally { File.Delete(FunctionsAddIn); }
            string asked = null;
            Desk.Run(host, "new\nselect B2\npress functionGetWell", Arguments(text => asked = text));
            Assert.Equal("Function Arguments: Cell B2: =GetWell()", asked);
            Assert.Equal("=GetWell()", Desk.Do(() => (string)host.Excel.ActiveSheet.Range["B2"].Formula));

            // With no functions add-in loaded, Excel does not know the function: the cell keeps what it had.
            host = Desk.Start();
            Desk.Run(host, "new\nset B2 5\nselect B2\npress functionGetWell");
            Assert.Equal(5.0, Desk.Do(() => (object)host.Excel.ActiveSheet.Range["B2"].Value2));
            Assert.Equal("Cell B2 is not empty. Replace what it holds by the function GetWell?", Desk.Said[0]);
            Assert.StartsWith("Excel does not know the Selnoren functions right now.", Desk.Said[1]);
        }

        [Fact]
        public void TurnsCallsOfTheFunctionsIntoTheirValues()
        {
            string path = Books.Make(Books.Folder(), "Calls.xlsx", book =>
            {
                IXLWorksheet data = book.AddWorksheet("Data");
                data.Cell("B1").Value = 2;
                data.Cell("D1").FormulaA1 = "GetWell(B1)";
                data.Cell("D2").FormulaA1 = "ZenraRo.Functions.CountUnique(B1:B2)";
                data.Cell("D3").FormulaA1 = "SUM(B1:B2)";
                data.Cell("D4").FormulaA1 = "GetWell(B9)";
                data.Range("D5").FormulaArrayA1 = "GetWell(B1:B2)";
                data.Cell("D6").FormulaA1 = "CONCATENATE(\"GetWell(\",B1)";
            });
            Books.Shows(path, "Data", "D1", "42");
            Books.Shows(path, "Data", "D2", "007", X.CellValues.String);
            Books.Shows(path, "Data", "D3", "2");
            Books.Shows(path, "Data", "D4", "#N/A", X.CellValues.Error);
            Books.Shows(path, "Data", "D5", "7");
            Books.Shows(path, "Data", "D6", "GetWell(2", X.CellValues.String);
            Host host = Desk.Start();
            string printed = Desk.Run(host, "open " + path + "\npress toolFunctionsToValues\ndump D1:D6", Desk.Fill(1));
            // The error and the array formula stay formulas; so do SUM and a name in quotes, which call no Selnoren function.
            Assert.Contains("    D1 42 (Double), shows \"42\"", printed);
            Assert.Contains("    D2 007 (String), shows \"007\"", printed);
            Assert.Contains("    D3 2 (Double), formula =SUM(B1:B2), shows \"2\"", printed);
            Assert.Contains("formula =GetWell(B9), shows \"#N/A\"", printed);
            Assert.Contains("    D5 7 (Double), formula =GetWell(B1:B2), shows \"7\"", printed);
            Assert.Contains("formula =CONCATENATE(\"GetWell(\",B1)", printed);
            Assert.Equal(new[] { "Replace 3 formulas by what they show now?\n\nThis cannot be undone.", "2 formulas turned into values.\n"
                + "2 formulas left as formulas: an error, an array formula or a protected sheet." }, Desk.Said);
        }

        [Fact]
        public void FindsCallsByTheFunctionsNames()
        {
            Regex calls = FormulaTools.Calls(ToolCommands.FunctionNames, "ZenraRo.Functions.");
            Assert.Matches(calls, "=getwell(A1)");
            Assert.Matches(calls, "=1+ZenraRo.Functions.CountUnique (A1:A3)");
            Assert.Matches(calls, "=zenraro.functions.GETHIGHLIGHT(A1)");
            // Not as the tail of a longer name, nor as a name that is not called.
            Assert.DoesNotMatch(calls, "=MyGetWell(A1)");
            Assert.DoesNotMatch(calls, "=Other.GetWell(A1)");
            Assert.DoesNotMatch(calls, "=GetWells(A1)");
            Assert.DoesNotMatch(calls, "=GetWell+1");
            // Nor inside quoted text, where a doubled quote stands for one.
            Assert.DoesNotMatch(calls, "=CONCATENATE(\"GetWell(\",B1)");
            Assert.Matches(calls, "=\"a\"\"\"&GetWell(A1)");
        }
    }
}
