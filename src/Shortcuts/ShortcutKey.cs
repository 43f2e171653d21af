using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace ZenraRo.Shortcuts
{
    /// <summary>
    /// A key combination that can be a tool's shortcut: Ctrl with a letter
    /// or a digit, Shift or Alt added if wanted, or a function key with
    /// Ctrl, Shift or Alt. It never changes once made.
    /// </summary>
    public sealed class ShortcutKey : IEquatable<ShortcutKey>
    {
        /// <summary>The key code with its modifiers, as FromKeys allowed it.</summary>
        private readonly Keys keys;

        private ShortcutKey(Keys keys)
        {
            this.keys = keys;
        }

        /// <summary>The key with its modifiers, as a key press gives them.</summary>
        public Keys Keys
        {
            get { return keys; }
        }

        /// <summary>
        /// The shortcut for the keys pressed, or null when they cannot be one.
        /// </summary>
        public static ShortcutKey FromKeys(Keys keys)
        {
            Keys key = keys & Keys.KeyCode;
            Keys modifiers = keys & (Keys.Control | Keys.Shift | Keys.Alt);
            bool letterOrDigit = (key >= Keys.A && key <= Keys.Z) || (key >= Keys.D0 && key <= Keys.D9);
            bool functionKey = key >= Keys.F1 && key <= Keys.F12;
            // A letter or a digit needs Ctrl, so plain typing and Alt with a letter (the ribbon's
            // key tips) stay Excel's; a function key needs any one modifier at least.
            if ((letterOrDigit && (modifiers & Keys.Control) != 0) || (functionKey && modifiers != Keys.None))
            {
                return new ShortcutKey(key | modifiers);
            }
            return null;
        }

        /// <summary>
        /// The shortcut written as ToString writes it, or null when the text
        /// is not a shortcut. Case and spaces do not matter, nor the order of
        /// Ctrl, Shift and Alt.
        /// </summary>
        public static ShortcutKey Parse(string text)
        {
            if (text == null)
            {
                return null;
            }
            StringBuilder bare = new StringBuilder();
            foreach (char c in text)
            {
                if (!char.IsWhiteSpace(c))
                {
                    bare.Append(char.ToUpperInvariant(c));
                }
            }

            string[] parts = bare.ToString().Split('+');
            Keys modifiers = Keys.None;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                Keys modifier;
                switch (parts[i])
                {
                    case "CTRL":
                    case "CONTROL":
                        modifier = Keys.Control;
                        break;
                    case "SHIFT":
                        modifier = Keys.Shift;
                        break;
                    case "ALT":
                        modifier = Keys.Alt;
                        break;
                    default:
                        return null;
                }
                // A modifier named twice is a slip, not a shortcut.
                if ((modifiers & modifier) != 0)
                {
                    return null;
                }
                modifiers |= modifier;
            }

            Keys key = KeyNamed(parts[parts.Length - 1]);
            return key == Keys.None ? null : FromKeys(key | modifiers);
        }

        /// <summary>
        /// The keys as "Ctrl+Shift+R": Ctrl, Shift and Alt in that order,
        /// then the letter, the digit or the function key.
        /// </summary>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            if ((keys & Keys.Control) != 0)
            {
                text.Append("Ctrl+");
            }
            if ((keys & Keys.Shift) != 0)
            {
                text.Append("Shift+");
            }
            if ((keys & Keys.Alt) != 0)
            {
                text.Append("Alt+");
            }
            text.Append(KeyName);
            return text.ToString();
        }

        /// <summary>
        /// The keys as Excel's Application.OnKey takes them: "^" Ctrl, "+"
        /// Shift, "%" Alt, then the letter in lower case, the digit, or "{F7}".
        /// </summary>
        public string OnKey
        {
            get
            {
                StringBuilder code = new StringBuilder();
                if ((keys & Keys.Control) != 0)
                {
                    code.Append('^');
                }
                if ((keys & Keys.Shift) != 0)
                {
                    code.Append('+');
                }
                if ((keys & Keys.Alt) != 0)
                {
                    code.Append('%');
                }
                string name = KeyName;
                code.Append(IsFunctionKey ? "{" + name + "}" : name.ToLowerInvariant());
                return code.ToString();
            }
        }

        /// <summary>
        /// What Excel of this version does with these keys, as a sentence, or
        /// null when they are free there.
        /// </summary>
        public string Refusal(int excelVersion)
        {
            ExcelKey own;
            if (ExcelKeys.TryGetValue(this, out own) && excelVersion >= own.Since)
            {
                return this + " is Excel's own: it " + own.Does + ".";
            }
            return null;
        }

        /// <summary>
        /// Something to know about these keys, or null. Ctrl+Alt with a letter
        /// is also what AltGr with that letter gives on some keyboards.
        /// </summary>
        public string Remark(int excelVersion)
        {
            Keys key = keys & Keys.KeyCode;
            bool ctrlAlt = (keys & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt);
            if (ctrlAlt && key >= Keys.A && key <= Keys.Z)
            {
                string typed = (keys & Keys.Shift) != 0 ? "Shift+" + KeyName : KeyName;
                return "On a keyboard with an AltGr key, AltGr counts as Ctrl+Alt, so typing a "
                    + "character with AltGr+" + typed + " may also start the tool.";
            }
            return null;
        }

        public bool Equals(ShortcutKey other)
        {
            return other != null && other.keys == keys;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ShortcutKey);
        }

        public override int GetHashCode()
        {
            return (int)keys;
        }

        private bool IsFunctionKey
        {
            get
            {
                Keys key = keys & Keys.KeyCode;
                return key >= Keys.F1 && key <= Keys.F12;
            }
        }

        /// <summary>The key without its modifiers: "R", "1" or "F7".</summary>
        private string KeyName
        {
            get
            {
                Keys key = keys & Keys.KeyCode;
                if (key >= Keys.D0 && key <= Keys.D9)
                {
                    return (key - Keys.D0).ToString(CultureInfo.InvariantCulture);
                }
                if (IsFunctionKey)
                {
                    return "F" + (key - Keys.F1 + 1).ToString(CultureInfo.InvariantCulture);
                }
                return ((char)('A' + (key - Keys.A))).ToString();
            }
        }

        /// <summary>
        /// The key an upper-case name stands for ("R", "1", "F7"), or None.
        /// </summary>
        private static Keys KeyNamed(string name)
        {
            if (name.Length == 1 && name[0] >= 'A' && name[0] <= 'Z')
            {
                return Keys.A + (name[0] - 'A');
            }
            if (name.Length == 1 && name[0] >= '0' && name[0] <= '9')
            {
                return Keys.D0 + (name[0] - '0');
            }
            // Only F1 to F12 exactly, so "F01" and "F13" are not keys.
            for (int n = 1; n <= 12; n++)
            {
                if (name == "F" + n.ToString(CultureInfo.InvariantCulture))
                {
                    return Keys.F1 + (n - 1);
                }
            }
            return Keys.None;
        }

        /// <summary>One of Excel's own shortcuts, and the version it came in.</summary>
        private sealed class ExcelKey
        {
            public string Text;
            public int Since;
            public string Does;

            public ExcelKey(string text, int since, string does)
            {
                Text = text;
                Since = since;
                Does = does;
            }
        }

        /// <summary>
        /// Excel's own shortcuts among the keys a tool can have, from Microsoft's
        /// list of Excel's keyboard shortcuts. Since is the Excel version the
        /// keys came in (12 = 2007, 14 = 2010, 15 = 2013, 16 = 2016); 0 means
        /// every version. Does finishes "it ...".
        /// </summary>
        private static readonly ExcelKey[] ExcelTable =
        {
            new ExcelKey("Ctrl+A", 0, "selects the current region or the whole sheet"),
            new ExcelKey("Ctrl+B", 0, "makes the text bold"),
            new ExcelKey("Ctrl+C", 0, "copies the selection"),
            new ExcelKey("Ctrl+D", 0, "fills down from the cell above"),
            new ExcelKey("Ctrl+E", 15, "fills the column by Flash Fill"),
            new ExcelKey("Ctrl+F", 0, "opens Find"),
            new ExcelKey("Ctrl+G", 0, "opens Go To"),
            new ExcelKey("Ctrl+H", 0, "opens Replace"),
            new ExcelKey("Ctrl+I", 0, "makes the text italic"),
            new ExcelKey("Ctrl+K", 0, "inserts a hyperlink"),
            new ExcelKey("Ctrl+L", 0, "opens Create Table"),
            new ExcelKey("Ctrl+N", 0, "opens a new workbook"),
            new ExcelKey("Ctrl+O", 0, "opens a workbook"),
            new ExcelKey("Ctrl+P", 0, "prints"),
            new ExcelKey("Ctrl+Q", 15, "shows Quick Analysis for the selection"),
            new ExcelKey("Ctrl+R", 0, "fills right from the cell on the left"),
            new ExcelKey("Ctrl+S", 0, "saves the workbook"),
            new ExcelKey("Ctrl+T", 12, "opens Create Table"),
            new ExcelKey("Ctrl+U", 0, "underlines the text"),
            new ExcelKey("Ctrl+V", 0, "pastes"),
            new ExcelKey("Ctrl+W", 0, "closes the workbook window"),
            new ExcelKey("Ctrl+X", 0, "cuts the selection"),
            new ExcelKey("Ctrl+Y", 0, "repeats the last action"),
            new ExcelKey("Ctrl+Z", 0, "undoes the last action"),
            new ExcelKey("Ctrl+1", 0, "opens Format Cells"),
            new ExcelKey("Ctrl+2", 0, "makes the text bold"),
            new ExcelKey("Ctrl+3", 0, "makes the text italic"),
            new ExcelKey("Ctrl+4", 0, "underlines the text"),
            new ExcelKey("Ctrl+5", 0, "strikes the text through"),
            new ExcelKey("Ctrl+6", 0, "hides or shows the objects on the sheet"),
            new ExcelKey("Ctrl+8", 0, "shows or hides the outline symbols"),
            new ExcelKey("Ctrl+9", 0, "hides the selected rows"),
            new ExcelKey("Ctrl+0", 0, "hides the selected columns"),
            new ExcelKey("Ctrl+Shift+A", 0, "puts in the argument names of the function being typed"),
            new ExcelKey("Ctrl+Shift+F", 0, "opens Format Cells at the Font tab"),
            new ExcelKey("Ctrl+Shift+L", 0, "turns the filter on or off"),
            new ExcelKey("Ctrl+Shift+O", 0, "selects the cells that have comments"),
            new ExcelKey("Ctrl+Shift+P", 0, "opens Format Cells at the Font tab"),
            new ExcelKey("Ctrl+Shift+T", 12, "turns the total row of a table on or off"),
            new ExcelKey("Ctrl+Shift+U", 12, "expands or collapses the formula bar"),
            new ExcelKey("Ctrl+Shift+V", 16, "pastes values only (in Microsoft 365)"),
            new ExcelKey("Ctrl+Shift+1", 0, "formats numbers with two decimals and thousands separators"),
            new ExcelKey("Ctrl+Shift+2", 0, "formats the cells as times"),
            new ExcelKey("Ctrl+Shift+3", 0, "formats the cells as dates"),
            new ExcelKey("Ctrl+Shift+4", 0, "formats the cells as currency"),
            new ExcelKey("Ctrl+Shift+5", 0, "formats the cells as percentages"),
            new ExcelKey("Ctrl+Shift+6", 0, "formats the cells as scientific numbers"),
            new ExcelKey("Ctrl+Shift+7", 0, "puts an outline border round the selection"),
            new ExcelKey("Ctrl+Shift+8", 0, "selects the current region"),
            new ExcelKey("Ctrl+Shift+9", 0, "unhides the selected rows"),
            new ExcelKey("Ctrl+Shift+0", 0, "unhides the selected columns"),
            new ExcelKey("Ctrl+Alt+L", 0, "applies the filter and sort again"),
            new ExcelKey("Ctrl+Alt+V", 0, "opens Paste Special"),
            new ExcelKey("Ctrl+F1", 12, "shows or hides the ribbon"),
            new ExcelKey("Alt+F1", 0, "makes a chart of the data"),
            new ExcelKey("Shift+Alt+F1", 0, "inserts a new worksheet"),
            new ExcelKey("Ctrl+F2", 0, "shows the print preview"),
            new ExcelKey("Shift+F2", 0, "adds or edits the cell's comment"),
            new ExcelKey("Alt+F2", 0, "opens Save As"),
            new ExcelKey("Shift+Alt+F2", 0, "saves the workbook"),
            new ExcelKey("Ctrl+F3", 0, "opens the Name Manager"),
            new ExcelKey("Shift+F3", 0, "opens Insert Function"),
            new ExcelKey("Ctrl+Shift+F3", 0, "makes names from the selection"),
            new ExcelKey("Ctrl+F4", 0, "closes the workbook window"),
            new ExcelKey("Shift+F4", 0, "finds the next match of the last Find"),
            new ExcelKey("Alt+F4", 0, "closes Excel"),
            new ExcelKey("Ctrl+F5", 0, "restores the size of the workbook window"),
            new ExcelKey("Shift+F5", 0, "opens Find"),
            new ExcelKey("Ctrl+Alt+F5", 0, "refreshes all the data in the workbook"),
            new ExcelKey("Ctrl+F6", 0, "goes to the next workbook window"),
            new ExcelKey("Shift+F6", 0, "moves between the sheet, the panes and the ribbon"),
            new ExcelKey("Ctrl+Shift+F6", 0, "goes to the previous workbook window"),
            new ExcelKey("Ctrl+F7", 0, "moves the workbook window"),
            new ExcelKey("Shift+F7", 0, "opens the Thesaurus"),
            new ExcelKey("Ctrl+F8", 0, "sizes the workbook window"),
            new ExcelKey("Shift+F8", 0, "adds cells to the selection"),
            new ExcelKey("Alt+F8", 0, "opens the Macro window"),
            new ExcelKey("Ctrl+F9", 0, "minimizes the workbook window"),
            new ExcelKey("Shift+F9", 0, "calculates the active sheet"),
            new ExcelKey("Ctrl+Alt+F9", 0, "calculates every open workbook"),
            new ExcelKey("Ctrl+Shift+Alt+F9", 0, "checks dependent formulas and calculates everything"),
            new ExcelKey("Ctrl+F10", 0, "maximizes or restores the workbook window"),
            new ExcelKey("Shift+F10", 0, "opens the shortcut menu"),
            new ExcelKey("Alt+F10", 0, "opens the Selection pane"),
            new ExcelKey("Shift+Alt+F10", 0, "opens the menu of the error check or smart tag"),
            new ExcelKey("Ctrl+F11", 0, "inserts an Excel 4.0 macro sheet"),
            new ExcelKey("Shift+F11", 0, "inserts a new worksheet"),
            new ExcelKey("Alt+F11", 0, "opens the Visual Basic Editor"),
            new ExcelKey("Ctrl+F12", 0, "opens a workbook"),
            new ExcelKey("Shift+F12", 0, "saves the workbook"),
            new ExcelKey("Ctrl+Shift+F12", 0, "prints"),
        };

        /// <summary>The table above by key; it comes after the table, so it is built from it.</summary>
        private static readonly Dictionary<ShortcutKey, ExcelKey> ExcelKeys = Index(ExcelTable);

        private static Dictionary<ShortcutKey, ExcelKey> Index(ExcelKey[] table)
        {
            Dictionary<ShortcutKey, ExcelKey> index = new Dictionary<ShortcutKey, ExcelKey>();
            foreach (ExcelKey own in table)
            {
                // A line whose keys do not parse, or that repeats keys, is a typo in the table, so
                // it fails at once rather than leaving keys free by mistake.
                ShortcutKey key = Parse(own.Text);
                if (key == null)
                {
                    throw new InvalidOperationException("Not a shortcut in Excel's table: " + own.Text);
                }
                index.Add(key, own);
            }
            return index;
        }
    }
}
