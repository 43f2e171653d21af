// Excel's part, played here because Excel cannot run off Windows: creates the stand-in Excel,
// loads the add-in the way Excel does, and carries out the commands a person gives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ZenraRo.Example
{
    /// <summary>
    /// The stand-in Excel with the add-in loaded in it, and the commands of the example.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// The 2009/07 customUI namespace: the lookups of tab and toggleButton elements use it, so
        /// ribbon XML in another namespace would match neither Tabs, TabIdOf nor the toggle test in
        /// Press.
        /// </summary>
        private static readonly XNamespace Ui = "http://schemas.microsoft.com/office/2009/07/customui";
        /// <summary>
        /// Execute clears this at the start of each command and returns what was appended during
        /// it, including the line the WorkbookBeforeSave handler adds when that command saves.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Parsed once in the constructor; Tabs, TabIdOf and Press all read this copy, so the
        /// ribbon shown and pressed is the XML the add-in gave at load.
        /// </summary>
        private readonly XDocument ribbonXml;
        /// <summary>
        /// Kept as a plain object because Callback finds the ribbon's callbacks on its runtime type
        /// by name, through reflection.
        /// </summary>
        private readonly object ribbon;

        /// <summary>Loads the add-in into a new Excel whose window is <paramref name="window"/>.</summary>
        public Host(IWin32Window window)
        {
            // The application's window handle is taken from the form's handle, narrowed to an int.
            Excel = new Excel.Application { Hwnd = window.Handle.ToInt32() };
            AddIn = new ThisAddIn(Excel);
            // The ribbon object is asked for before Startup runs, and its XML is read only after
            // Startup.
            Office.IRibbonExtensibility extensibility = AddIn.CreateRibbonExtensibilityObject();
            ribbon = extensibility;
            AddIn.Startup();
            // The ribbon id passed in selects the workbook ribbon; invalid XML makes Parse throw,
            // and the constructor fails with it.
            ribbonXml = XDocument.Parse(extensibility.GetCustomUI("Microsoft.Excel.Workbook"));
            RibbonUi = new RibbonUI();
            // The root's onLoad attribute names the callback that receives RibbonUi, whose
            // ActivateTab is what moves the tab shown in front; without an onLoad attribute the
            // name is null and GetMethod throws.
            Callback((string)ribbonXml.Root.Attribute("onLoad"), RibbonUi);
            // Asked for last, after Startup and onLoad; Call reads and invokes members of this
            // object through ISelnorenTools.
            Automation = AddIn.RequestComAddInAutomationService();
            // The macros of the shortcuts are Excel's part: each calls RunShortcut with its number.
            Excel.MacroRunner = name => name.StartsWith(ThisAddIn.ShortcutMacro, StringComparison.Ordinal)
                && int.TryParse(name.Substring(ThisAddIn.ShortcutMacro.Length), out int number)
                && Call("RunShortcut " + number) != null;
            // On every save, appends the workbook's name and the total of format-condition rules
            // over its worksheets; cancel is left as given, so the save goes ahead.
            Excel.WorkbookBeforeSave += (Excel.Workbook workbook, bool saveAsUI, ref bool cancel) =>
                output.AppendLine("saving " + workbook.Name + ": " + Rules(workbook) + " format-condition rules");
        }

        public Excel.Application Excel { get; }

        public ThisAddIn AddIn { get; }

        /// <summary>What the add-in handed Excel for other programs.</summary>
        public object Automation { get; }

        /// <summary>The ribbon as Office shows it: the tab in front.</summary>
        public RibbonUI RibbonUi { get; }

        /// <summary>The tabs of the ribbon, each with its controls' ids and labels.</summary>
        public IEnumerable<KeyValuePair<string, List<KeyValuePair<string, string>>>> Tabs =>
            ribbonXml.Descendants(Ui + "tab").Select(tab => new KeyValuePair<string, List<KeyValuePair<string, string>>>(
                (string)tab.Attribute("label"),
                tab.Descendants().Where(control => control.Attribute("onAction") != null)
                    .Select(control => new KeyValuePair<string, string>((string)control.Attribute("id"), (string)control.Attribute("label")))
                    .ToList()));

        /// <summary>The id of the tab with this label.</summary>
        public string TabIdOf(string label) =>
            (string)ribbonXml.Descendants(Ui + "tab").First(tab => (string)tab.Attribute("label") == label).Attribute("id");

        /// <summary>Carries out one command line and gives what it printed.</summary>
        public string Execute(string line)
        {
            // Cleared first so the returned text holds only this command's output.
            output.Clear();
            // Trimmed, then split at the first space only: "set A1 =B1 -> 3" gives the command
            // "set" and the rest "A1 =B1 -> 3", spaces and all.
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            // Only the command is case-insensitive; the rest keeps its case.
            string command = parts[0].ToLowerInvariant();
            string rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            try
            {
                switch (command)
                {
                    // A blank line does nothing and returns empty text.
                    case "": break;
                    case "open": Excel.Workbooks.Open(rest); break;
                    case "new": Excel.Workbooks.Add(); break;
                    case "sheet": ActivateSheet(rest); break;
                    // The commands that use Sheet throw when no worksheet is active; the catch
                    // below turns that into an "error:" line.
                    case "select": Sheet.Range[rest].Select(); break;
                    case "set": Set(rest); break;
                    case "hide": Sheet.Range[rest].EntireRow.Hidden = true; break;
                    case "protect": Sheet.Protect(); break;
                    case "unprotect": Sheet.Unprotect(); break;
                    case "press": Press(rest); break;
                    // An unbound key sequence is reported as a line rather than thrown.
                    case "keys": if (!Excel.RunKeys(rest)) output.AppendLine(rest + " is not bound"); break;
                    case "save": Excel.ActiveWorkbook.Save(); break;
                    case "dump": Dump(rest); break;
                    case "call": output.AppendLine(Call(rest)); break;
                    default: output.AppendLine("unknown command: " + command); break;
                }
            }
            catch (Exception error)
            {
                // Exceptions raised inside a ribbon callback or an automation member arrive
                // wrapped by reflection; unwrapping to the innermost one prints the message of the
                // real failure instead of the wrapper's.
                while (error is TargetInvocationException && error.InnerException != null)
                    error = error.InnerException;
                output.AppendLine("error: " + error.Message);
            }
            return output.ToString();
        }

        /// <summary>
        /// Null both when no workbook is open and when the active sheet is a chart; either way the
        /// command fails with "no workbook is open".
        /// </summary>
        private Excel.Worksheet Sheet
        {
            get
            {
                Excel.Worksheet sheet = Excel.ActiveSheet as Excel.Worksheet;
                if (sheet == null)
                    throw new InvalidOperationException("no workbook is open");
                return sheet;
            }
        }

        /// <summary>
        /// Matches names ignoring case and activates the first match; when none matches, a
        /// worksheet is added and given the name exactly as typed.
        /// </summary>
        private void ActivateSheet(string name)
        {
            Excel.Workbook workbook = Excel.ActiveWorkbook ?? throw new InvalidOperationException("no workbook is open");
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
                if (string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    sheet.Activate();
                    return;
                }
            Excel.Worksheet added = workbook.Worksheets.Add();
            added.Name = name;
        }

        /// <summary>Types into cells as Excel does; "=FORMULA -> VALUE" gives a formula showing VALUE.</summary>
        private void Set(string text)
        {
            // The first word is the address, which may cover many cells; the rest, spaces
            // included, is the value for all of them.
            string[] parts = text.Split(new[] { ' ' }, 2);
            Excel.Range cells = Sheet.Range[parts[0]];
            string value = parts.Length > 1 ? parts[1] : string.Empty;
            // The line comes trimmed, so a formula showing "" ends in " ->".
            int arrow = (value + " ").IndexOf(" -> ", StringComparison.Ordinal);
            // A formula needs an arrow after its first character: "=A1*2 -> 14" gives arrow 5,
            // formula "=A1*2" and shown value 14; "=A1*2" alone has no arrow and is typed as plain
            // text.
            if (value.StartsWith("=", StringComparison.Ordinal) && arrow > 0)
                cells.SetFormulaShowing(value.Substring(0, arrow), Shown(value.Substring(Math.Min(arrow + 4, value.Length))));
            else
                cells.Value2 = value.Length == 0 ? null : value;
        }

        /// <summary>The value a formula shows: a number, TRUE or FALSE, or text (an error such as #N/A by its name).</summary>
        private static object Shown(string text)
        {
            // Invariant culture, so "1.5" is a number whatever the machine's locale; Float also
            // accepts a sign, an exponent and surrounding spaces.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return number;
            // bool.TryParse ignores case, so "TRUE" and "false" both become booleans.
            if (bool.TryParse(text, out bool truth))
                return truth;
            // An error such as #N/A stays text: the stand-in takes an error by its name.
            return text;
        }

        /// <summary>Calls the control's onAction as Office does; a toggle button is pressed or released.</summary>
        public void Press(string id)
        {
            // Any element with this id is found, but only one with an onAction can be pressed, so
            // a tab or group id is refused.
            XElement control = ribbonXml.Descendants().FirstOrDefault(element => (string)element.Attribute("id") == id);
            if (control == null || control.Attribute("onAction") == null)
                throw new InvalidOperationException("the ribbon has no control " + id);
            // The tag is null when the control has none.
            RibbonControl pressed = new RibbonControl(id, (string)control.Attribute("tag"));
            // For a toggle the current state is read through its getPressed callback and the
            // opposite is passed to onAction, so each press flips it; a toggle without getPressed
            // fails because the callback name is null.
            if (control.Name == Ui + "toggleButton")
                Callback((string)control.Attribute("onAction"), pressed,
                    !(bool)Callback((string)control.Attribute("getPressed"), pressed));
            else
                Callback((string)control.Attribute("onAction"), pressed);
        }

        private object Callback(string name, params object[] arguments)
        {
            // Only public methods are found; a missing name gives null and the call fails, and an
            // exception thrown by the callback comes back wrapped, which Execute unwraps.
            return ribbon.GetType().GetMethod(name).Invoke(ribbon, arguments);
        }

        /// <summary>
        /// Calls a member of the automation object as another program does: a property is read, a
        /// method is called with the arguments converted to its parameters' types.
        /// </summary>
        public string Call(string text)
        {
            // Runs of spaces are dropped, so no argument can contain a space; empty text leaves no
            // first word and parts[0] throws.
            string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Members are looked up on the interface, so only ISelnorenTools members can be
            // reached, whatever else the object has.
            Type type = typeof(ISelnorenTools);
            PropertyInfo property = type.GetProperty(parts[0]);
            if (property != null)
                return Convert.ToString(property.GetValue(Automation), CultureInfo.InvariantCulture);
            MethodInfo method = type.GetMethod(parts[0]) ?? throw new InvalidOperationException("the automation object has no member " + parts[0]);
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            // Word i+1 becomes parameter i; words beyond the parameters are ignored, and a missing
            // one becomes null, which is fine for a string but fails for an int. "RunShortcut 3"
            // passes 3 and prints "done".
            for (int i = 0; i < parameters.Length; i++)
                arguments[i] = Convert.ChangeType(i + 1 < parts.Length ? parts[i + 1] : null,
                    parameters[i].ParameterType, CultureInfo.InvariantCulture);
            object result = method.Invoke(Automation, arguments);
            // Void methods print "done"; a null result prints as empty text.
            return method.ReturnType == typeof(void) ? "done" : Convert.ToString(result, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sums the rule counts of every worksheet's whole cell range; charts are not counted.
        /// </summary>
        private static int Rules(Excel.Workbook workbook)
        {
            int rules = 0;
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
                rules += sheet.Cells.FormatConditions.Count;
            return rules;
        }

        /// <summary>The workbooks, their names and sheets, and each filled cell.</summary>
        private void Dump(string address)
        {
            // With an address only those cells of the active sheet are listed, without workbooks,
            // sheets or the copied range.
            if (address.Length > 0)
            {
                DumpCells(Sheet, Sheet.Range[address]);
                return;
            }
            foreach (Excel.Workbook workbook in Excel.Workbooks)
            {
                output.AppendLine("workbook " + workbook.Name + (workbook == Excel.ActiveWorkbook ? " (active)" : string.Empty)
                    + (workbook.Saved ? ", saved" : string.Empty));
                foreach (Excel.Name name in workbook.Names)
                    output.AppendLine("  name " + name.Name + (name.Visible ? string.Empty : " (hidden)"));
                // Sheets rather than Worksheets, so charts appear too; an item that is not a
                // worksheet is cast to a chart and printed by name only.
                foreach (object item in workbook.Sheets)
                {
                    Excel.Worksheet sheet = item as Excel.Worksheet;
                    if (sheet == null)
                    {
                        output.AppendLine("  chart " + ((Excel.Chart)item).Name);
                        continue;
                    }
                    output.AppendLine("  sheet " + sheet.Name + (sheet == workbook.ActiveSheet ? " (active)" : string.Empty)
                        + ", " + sheet.Visible + ", view " + sheet.View + ", zoom " + sheet.Zoom
                        + (sheet.ProtectContents ? ", protected" : string.Empty)
                        + ", selection " + sheet.Selection.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]
                        + HiddenRows(sheet));
                    Excel.FormatConditions rules = sheet.Cells.FormatConditions;
                    // The collection counts from 1; a rule is "marked" when its formula contains
                    // RowHighlightEngine.Marker.
                    for (int i = 1; i <= rules.Count; i++)
                    {
                        Excel.FormatCondition rule = (Excel.FormatCondition)rules.Item(i);
                        output.AppendLine("    rule " + i + ": " + rule.Formula1 + " on "
                            + rule.AppliesTo.Address[true, true, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]
                            + ", fill " + rule.Interior.Color
                            + (rule.Formula1.Contains(RowHighlightEngine.Marker) ? ", marked" : string.Empty));
                    }
                    DumpCells(sheet, sheet.UsedRange);
                }
            }
            // A nonzero cut-copy mode means a range is waiting to be pasted, and its address is
            // printed.
            if (Excel.CutCopyMode != 0)
                output.AppendLine("copied " + Excel.CopiedRange.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]);
        }

        private static string HiddenRows(Excel.Worksheet sheet)
        {
            List<string> rows = new List<string>();
            Excel.Range used = sheet.UsedRange;
            // Only rows within the used range are checked: for a used range B3:D5 that is rows 3
            // to 5, so a hidden row outside it is not listed.
            for (int row = used.Row; row < used.Row + used.Rows.Count; row++)
                if (Convert.ToBoolean(((Excel.Range)sheet.Rows[row]).Hidden))
                    rows.Add(row.ToString(CultureInfo.InvariantCulture));
            // Empty when no row is hidden, otherwise such as ", hidden rows 4 7".
            return rows.Count == 0 ? string.Empty : ", hidden rows " + string.Join(" ", rows);
        }

        private void DumpCells(Excel.Worksheet sheet, Excel.Range range)
        {
            // Comments are keyed by their cell's relative address, the same form as at below, so
            // each cell finds its own; the sheet's comments are gathered even when only a few
            // cells are listed.
            Dictionary<string, string> comments = new Dictionary<string, string>();
            foreach (Excel.Comment comment in sheet.Comments)
                comments[((Excel.Range)comment.Parent).Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]]
                    = comment.Text() + " (size " + comment.Shape.TextFrame.Characters().Font.Size + ")";
            // Walking the areas lets an address such as "A1,C3:C4" list every block.
            foreach (Excel.Range area in range.Areas)
                foreach (Excel.Range cell in area.Cells)
                {
                    string at = cell.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1];
                    object value = cell.Value2;
                    bool filled = Convert.ToInt32(cell.Interior.ColorIndex) != (int)Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexNone;
                    // A cell is listed only if it has a value, a formula, a fill or a comment.
                    if (value == null && !cell.HasFormula && !filled && !comments.ContainsKey(at))
                        continue;
                    StringBuilder text = new StringBuilder("    " + at + " ");
                    // The type name tells a number from text, such as "3 (Double)" against "3
                    // (String)".
                    text.Append(value == null ? "(empty)" : Convert.ToString(value, CultureInfo.InvariantCulture) + " (" + value.GetType().Name + ")");
                    if (cell.HasFormula)
                        text.Append(", formula " + cell.Formula);
                    // Compared as objects, so a format that is not the string "General" is
                    // printed.
                    if (!Equals(cell.NumberFormat, "General"))
                        text.Append(", format " + cell.NumberFormat);
                    text.Append(", shows \"" + cell.Text + "\"");
                    if (filled)
                        text.Append(", fill " + cell.Interior.Color);
                    // Font runs are looked for only in text values; numbers and empty cells add
                    // nothing.
                    text.Append(FontRuns(cell, value as string));
                    if (comments.TryGetValue(at, out string comment))
                        text.Append(", comment \"" + comment + "\"");
                    output.AppendLine(text.ToString());
                }
        }

        /// <summary>The runs of the text that have a font colour of their own.</summary>
        private static string FontRuns(Excel.Range cell, string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            StringBuilder runs = new StringBuilder();
            int start = 0;
            // Runs one past the end so the last run closes. For "abc" with only b coloured 255: at
            // 3 the colour changes from 255, giving " 2-2:255"; runs of colour 0 are left out.
            for (int i = 1; i <= text.Length + 1; i++)
            {
                object was = i > 1 ? cell.Characters[i - 1, 1].Font.Color : null;
                object now = i <= text.Length ? cell.Characters[i, 1].Font.Color : null;
                if (Equals(was, now))
                    continue;
                if (was != null && Convert.ToInt32(was) != 0)
                    runs.Append(" " + start + "-" + (i - 1) + ":" + was);
                start = i;
            }
            return runs.Length == 0 ? string.Empty : ", font colours" + runs;
        }

        /// <summary>A ribbon control as Office hands it to a callback.</summary>
        private sealed class RibbonControl : Office.IRibbonControl
        {
            public RibbonControl(string id, string tag)
            {
                Id = id;
                Tag = tag;
            }

            public string Id { get; }

            /// <summary>
            /// Always null.
            /// </summary>
            public object Context => null;

            public string Tag { get; }
        }

        /// <summary>The ribbon as Office keeps it for the add-in.</summary>
        public sealed class RibbonUI : Office.IRibbonUI
        {
            /// <summary>Raised when a tab is brought forward.</summary>
            public event Action<string> TabActivated;

            /// <summary>
            /// The id last passed to ActivateTab; null until the first call.
            /// </summary>
            public string ActiveTab { get; private set; }

            /// <summary>
            /// Does nothing: the ribbon XML is read once, and no get callbacks are called again.
            /// </summary>
            public void Invalidate()
            {
            }

            public void InvalidateControl(string controlId)
            {
            }

            /// <summary>
            /// Records the tab and raises TabActivated so the window can bring the matching page
            /// forward.
            /// </summary>
            public void ActivateTab(string controlId)
            {
                ActiveTab = controlId;
                TabActivated?.Invoke(controlId);
            }
        }
    }
}
