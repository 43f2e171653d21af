using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using ZenraRo.Petroleum;
using ZenraRo.Tools;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ZenraRo
{
    /// <summary>
    /// The add-in as Excel starts it: it registers the functions add-in, wires the row
    /// highlighter to Excel's events, binds the saved keyboard shortcuts, and hands Excel the
    /// ribbon and the automation object.
    /// </summary>
    public partial class ThisAddIn
    {
        /// <summary>Where the add-in keeps its settings for the user.</summary>
        internal const string SettingsKey = @"Software\Selnoren\ZenraRo";

        /// <summary>The worksheet functions, an Excel-DNA add-in beside this one.</summary>
        private static readonly string FunctionsFile = Environment.Is64BitProcess
            ? "ZenraRo.Functions-AddIn64.xll" : "ZenraRo.Functions-AddIn.xll";

        /// <summary>One fixed look: a light fill, placed above the sheet's own rules.</summary>
        private static readonly HighlightStyle Style = new HighlightStyle { FillColor = 0xCCFFFF, PlaceOnTop = true };

        private readonly RowHighlightEngine highlighter;
        private PetroleumForm petroleum;

        public ThisAddIn(Excel.Application application)
        {
            Application = application;
            highlighter = new RowHighlightEngine(application);
            Globals.ThisAddIn = this;
        }

        /// <summary>The Excel this add-in runs in.</summary>
        public Excel.Application Application { get; private set; }

        internal Ribbon1 RibbonInstance { get; private set; }

        public string FunctionsLoadedAt { get; private set; } = string.Empty;

        public string FunctionsLoadedFrom { get; private set; } = string.Empty;

        /// <summary>True while the row highlighter is on.</summary>
        public bool Highlighting { get; private set; }

        public void Startup()
        {
            string functions = Path.Combine(Path.GetDirectoryName(typeof(ThisAddIn).Assembly.Location), FunctionsFile);
            if (File.Exists(functions) && Application.RegisterXLL(functions))
            {
                FunctionsLoadedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                FunctionsLoadedFrom = functions;
            }

            Application.SheetSelectionChange += (sheet, target) =>
                Highlight(sheet as Excel.Worksheet, target, false);
            Application.SheetActivate += sheet =>
                Highlight(sheet as Excel.Worksheet, Application.Selection as Excel.Range, true);
            // The highlight is never saved into a workbook: it comes off before and goes back after.
            Application.WorkbookBeforeSave += (Excel.Workbook workbook, bool saveAsUI, ref bool cancel) =>
            {
                foreach (Excel.Worksheet sheet in workbook.Worksheets)
                    highlighter.Remove(sheet, false);
            };
            Application.WorkbookAfterSave += (workbook, success) => HighlightSelection();
            Application.WorkbookBeforeClose += (Excel.Workbook workbook, ref bool cancel) =>
                highlighter.ForgetWorkbook(workbook);

            BindShortcuts();
        }

        public Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return RibbonInstance ?? (RibbonInstance = new Ribbon1());
        }

        public object RequestComAddInAutomationService()
        {
            return new SelnorenToolsAutomation();
        }

        /// <summary>
        /// Runs a tool with the highlight taken off the active sheet, or off every open sheet
        /// when the tool moves or copies sheets, and puts it back on the selection afterwards.
        /// </summary>
        public void RunTool(Action run, bool movesSheets)
        {
            if (Highlighting)
            {
                if (movesSheets)
                    RemoveHighlight(false);
                else
                    highlighter.Remove(Application.ActiveSheet as Excel.Worksheet, false);
            }
            try
            {
                run();
            }
            finally
            {
                HighlightSelection();
            }
        }

        /// <summary>Turns the row highlighter on or off; off takes it off every open sheet.</summary>
        public void SetHighlighting(bool on)
        {
            Highlighting = on;
            if (on)
                HighlightSelection();
            else
                RemoveHighlight(true);
        }

        private void Highlight(Excel.Worksheet sheet, Excel.Range selection, bool verify)
        {
            if (!Highlighting || sheet == null || selection == null)
                return;
            highlighter.Apply(sheet, selection, Application.ActiveCell, Style, verify,
                Application.CutCopyMode != 0);
        }

        private void HighlightSelection()
        {
            if (Application.ActiveWorkbook != null)
                Highlight(Application.ActiveSheet as Excel.Worksheet, Application.Selection as Excel.Range, true);
        }

        private void RemoveHighlight(bool deep)
        {
            foreach (Excel.Workbook workbook in Application.Workbooks)
                foreach (Excel.Worksheet sheet in workbook.Worksheets)
                    highlighter.Remove(sheet, deep);
        }

        /// <summary>
        /// Opens the Selnoren Petroleum window on a calculator, or brings the open one forward
        /// on it.
        /// </summary>
        public void OpenPetroleum(string id)
        {
            if (petroleum == null || petroleum.IsDisposed)
            {
                petroleum = new PetroleumForm(Application, Properties.Resources.Selnoren_Icon,
                    ReadSetting("PetroleumMetric") == "1", work => RunTool(work, false));
                petroleum.MetricChanged += (sender, e) =>
                    SaveSetting("PetroleumMetric", petroleum.Metric ? "1" : "0");
                petroleum.Show(new ExcelWindow(Application.Hwnd));
            }
            petroleum.Open(id);
            petroleum.Activate();
        }

        internal static string ReadSetting(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                return key == null ? null : key.GetValue(name) as string;
        }

        internal static void SaveSetting(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                key.SetValue(name, value);
        }
    }

    /// <summary>The running add-in, for the parts that are not handed it.</summary>
    internal static class Globals
    {
        public static ThisAddIn ThisAddIn { get; internal set; }
    }
}
