/*
 * Builds a Help window from the ribbon's custom UI XML. Each public entry point parses the XML,
 * finds the tab with the given id and builds the form from that tab element; it does nothing when
 * no tab matches. The constructor fills one owner-drawn TabControl with read-only rich-text pages
 * in a fixed order: an overview taken from a built-in table keyed by tab id, a shortcuts page only
 * when the tab has the shortcuts button, one page per ribbon group except the help groups, and the
 * About page last. All page text is appended through Write, which sets the font of each line as it
 * goes in. ShowFor opens the window modeless, and ShowShortcutsHelp opens it modal on the
 * shortcuts page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ZenraRo
{
    // The ribbon's Help windows: an overview, the shortcuts page, one page per ribbon group and an About page.
    internal sealed class TabHelpForm : Form
    {
        /// <summary>
        /// The prefix that marks a line as a bullet for WriteLines; the lines in overviews and
        /// shortcutsHelp must start with exactly this string, space included.
        /// </summary>
        private const string Bullet = "• ";
        /// <summary>
        /// The title of the shortcuts tab, which ShowShortcutsHelp also uses to find that tab by
        /// comparing tab text.
        /// </summary>
        public const string ShortcutsPage = "Keyboard Shortcuts";
        /// <summary>
        /// The onAction callback name that identifies the shortcuts button in the ribbon XML;
        /// whether a tab has such a button decides if the shortcuts page is built.
        /// </summary>
        private const string ShortcutsAction = "OnShortcuts_Click";

        private readonly TabControl pages;

        /// <summary>
        /// Shows the window modeless, owned by owner, and returns at once without disposing the
        /// form, so it stays open while the user works; nothing is shown when no tab has this id.
        /// </summary>
        public static void ShowFor(string tabId, string ribbonXml, IWin32Window owner)
        {
            TabHelpForm form = For(tabId, ribbonXml);
            if (form != null)
            {
                form.Show(owner);
            }
        }

        public static void ShowShortcutsHelp(string tabId, string ribbonXml, IWin32Window owner)
        {
            // Shown modally inside using, so the form and its controls are disposed once the
            // dialog closes; a null form is allowed by using and simply returns.
            using (TabHelpForm form = For(tabId, ribbonXml))
            {
                if (form == null)
                {
                    return;
                }
                // Every page is checked with no break, so the last match wins; when the tab has no
                // shortcuts button nothing matches and the dialog opens on the Overview tab.
                foreach (TabPage page in form.pages.TabPages)
                {
                    if (page.Text == ShortcutsPage)
                    {
                        form.pages.SelectedTab = page;
                    }
                }
                form.ShowDialog(owner);
            }
        }

        private static TabHelpForm For(string tabId, string ribbonXml)
        {
            // Ribbon elements are matched in the 2009/07 customUI namespace, so tab, group, button
            // and menu elements in any other namespace are not found.
            XNamespace ui = "http://schemas.microsoft.com/office/2009/07/customui";
            XElement found = null;
            // Tabs at any depth are scanned and the last one whose id equals tabId is kept; a
            // missing id attribute casts to null. XML that does not parse makes Parse throw out
            // through both Show methods.
            foreach (XElement tab in XDocument.Parse(ribbonXml).Descendants(ui + "tab"))
            {
                if ((string)tab.Attribute("id") == tabId)
                {
                    found = tab;
                }
            }
            return found != null ? new TabHelpForm(found, ui) : null;
        }

        private TabHelpForm(XElement tab, XNamespace ui)
        {
            // A tab without a label attribute casts to null, and the concatenation turns that into
            // just " Help".
            Text = (string)tab.Attribute("label") + " Help";
            Icon = Properties.Resources.Selnoren_Icon;
            Size = new Size(720, 560);
            MinimumSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            // OwnerDrawFixed hands the painting of the tab headers to DrawTab, which marks the
            // selected tab with its own color.
            pages = new TabControl { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed };
            pages.DrawItem += DrawTab;
            Controls.Add(pages);

            // The Overview tab is added first so it is always the first tab; it stays empty when
            // the tab id has no entry in overviews.
            RichTextBox overview = AddPage("Overview");
            string[] lines;
            if (overviews.TryGetValue((string)tab.Attribute("id"), out lines))
            {
                WriteLines(overview, lines);
            }

            // Buttons at any depth are searched, including those inside menus; the break keeps the
            // shortcuts page to at most one, placed right after Overview, even if several buttons
            // use that action.
            foreach (XElement button in tab.Descendants(ui + "button"))
            {
                if ((string)button.Attribute("onAction") == ShortcutsAction)
                {
                    RichTextBox shortcuts = AddPage(ShortcutsPage);
                    WriteLines(shortcuts, shortcutsHelp);
                    // AppendText leaves the caret at the end; moving it back to the start makes
                    // the page open scrolled to the top.
                    shortcuts.Select(0, 0);
                    break;
                }
            }

            // Only direct child groups become pages; groups whose id starts with groupHelp are
            // left out, and a missing id is read as empty so StartsWith never sees null.
            foreach (XElement group in tab.Elements(ui + "group"))
            {
                if (((string)group.Attribute("id") ?? string.Empty).StartsWith("groupHelp", StringComparison.Ordinal))
                {
                    continue;
                }
                RichTextBox page = AddPage((string)group.Attribute("label"));
                // Every direct child of the group is passed to Describe, which skips children
                // without a label, so elements without one add nothing to the page.
                foreach (XElement control in group.Elements())
                {
                    Describe(page, control, ui);
                }
                page.Select(0, 0);
            }

            // The overview is filled before the other pages, so its caret is reset here, after all
            // the writing is done.
            overview.Select(0, 0);
            // The About tab is added after all the other pages, so it is always the last tab.
            pages.TabPages.Add(About());
        }

        /// <summary>
        /// Stacks the logo, name, version, description, contact line and credits from top to bottom
        /// in a single-column TableLayoutPanel, in the order they are added; AutoScroll lets the
        /// page scroll when the window is small.
        /// </summary>
        private TabPage About()
        {
            TabPage page = new TabPage("About") { Padding = new Padding(18, 14, 18, 14), BackColor = Color.White };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, BackColor = Color.White };

            layout.Controls.Add(new PictureBox
            {
                Image = Properties.Resources.Selnoren_Logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(225, 100),
                Margin = new Padding(0, 0, 0, 12)
            });
            layout.Controls.Add(AboutLine("ZenraRo", 15f, FontStyle.Bold, 0));
            layout.Controls.Add(AboutLine("Version " + Brand.Version, 10f, FontStyle.Regular, 10));
            layout.Controls.Add(AboutLine("Tools for everyday work in Excel: a row highlighter, a scientific calculator, a units converter, tools for cells, comments, rows, sheets and folders of workbooks, worksheet functions, and calculators for petroleum engineering.", 10f, FontStyle.Regular, 14));
            layout.Controls.Add(AboutLine("Developer: Morgan Hale", 10f, FontStyle.Regular, 2));

            // The link area starts after the label prefix and is as long as the address, so only
            // the address part of the text is clickable.
            const string mailLabel = "E-mail: ";
            const string mailAddress = "morgan.hale@mail.example";
            LinkLabel mail = new LinkLabel
            {
                Text = mailLabel + mailAddress,
                AutoSize = true,
                Font = new Font("Segoe UI", 10f),
                Margin = new Padding(0, 0, 0, 14),
                LinkArea = new LinkArea(mailLabel.Length, mailAddress.Length)
            };
            // The mailto URI is handed to whatever mail handler the system has; any exception,
            // such as when no handler is registered, is caught so the click just has no effect.
            mail.LinkClicked += (s, e) =>
            {
                try
                {
                    Process.Start("mailto:" + mailAddress);
                }
                catch (Exception)
                {
                }
            };
            layout.Controls.Add(mail);

            layout.Controls.Add(AboutLine(Brand.Copyright, 9f, FontStyle.Regular, 2));
            layout.Controls.Add(AboutLine("The worksheet functions are built with Excel-DNA and Excel-DNA IntelliSense by Govert van Drimmelen.", 9f, FontStyle.Regular, 0));

            page.Controls.Add(layout);
            return page;
        }

        /// <summary>
        /// AutoSize with a MaximumSize of 620 wide and 0 high makes the label wrap at 620 pixels
        /// and grow as tall as its text needs; spaceBelow is the bottom margin that spaces out the
        /// stack.
        /// </summary>
        private static Label AboutLine(string text, float size, FontStyle style, int spaceBelow)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                Font = new Font("Segoe UI", size, style),
                Margin = new Padding(0, 0, 0, spaceBelow)
            };
        }

        /// <summary>
        /// Appends a new tab at the end of pages holding a docked, read-only RichTextBox and
        /// returns the box for the caller to fill; DetectUrls is off so the help text never turns
        /// into links.
        /// </summary>
        private RichTextBox AddPage(string title)
        {
            RichTextBox box = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10f),
                DetectUrls = false
            };
            TabPage page = new TabPage(title) { Padding = new Padding(12), BackColor = Color.White };
            page.Controls.Add(box);
            pages.TabPages.Add(page);
            return box;
        }

        // Bulleted lines run together; other lines are headings (bold unless they end with a period)
        // and get a blank line after them, and before them when bullets came first.
        private static void WriteLines(RichTextBox page, string[] lines)
        {
            // Tracks whether the previous line was a bullet. For example, heading, bullet, bullet,
            // heading gives heading, blank, bullet, bullet, blank, heading, blank.
            bool afterBullet = false;
            foreach (string line in lines)
            {
                bool isBullet = line.StartsWith(Bullet, StringComparison.Ordinal);
                if (!isBullet && afterBullet)
                {
                    Write(page, string.Empty, false);
                }
                Write(page, line, !isBullet && !line.EndsWith(".", StringComparison.Ordinal));
                if (!isBullet)
                {
                    Write(page, string.Empty, false);
                }
                afterBullet = isBullet;
            }
        }

        /// <summary>
        /// Moving the selection to the end and setting SelectionFont before AppendText makes only
        /// the new line take that font; without this, the text would take whatever font is at the
        /// current selection.
        /// </summary>
        private static void Write(RichTextBox box, string line, bool bold)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionFont = new Font(box.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            box.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Menus write their label in bold and a blank line, then describe each child, so menus
        /// nested at any depth are followed. Every other control gets its bold label, then its
        /// description, screentip and supertip in that order (each only when present), then a blank
        /// line. A control with no label is skipped along with everything inside it, so a menu
        /// without a label hides its items.
        /// </summary>
        private static void Describe(RichTextBox page, XElement control, XNamespace ui)
        {
            string label = (string)control.Attribute("label");
            if (string.IsNullOrEmpty(label))
            {
                return;
            }

            // Only customUI menu elements are opened up. Any other element, even one with children
            // of its own, gets a single entry and its children are not read.
            if (control.Name == ui + "menu")
            {
                Write(page, label, true);
                Write(page, string.Empty, false);
                foreach (XElement item in control.Elements())
                {
                    Describe(page, item, ui);
                }
                return;
            }

            // This bold label is followed by the control's texts and then a blank line, which
            // separates one control's entry from the next.
            Write(page, label, true);
            foreach (string attribute in new[] { "description", "screentip", "supertip" })
            {
                string text = (string)control.Attribute(attribute);
                if (!string.IsNullOrEmpty(text))
                {
                    Write(page, text, false);
                }
            }
            Write(page, string.Empty, false);
        }

        /// <summary>
        /// Paints each tab header. The rectangle from GetTabRect is filled light sky blue for the
        /// selected index and the system control color otherwise, and then the title is centered in
        /// the TabControl's font; the brush is disposed by using.
        /// </summary>
        private void DrawTab(object sender, DrawItemEventArgs e)
        {
            Rectangle bounds = pages.GetTabRect(e.Index);
            using (SolidBrush brush = new SolidBrush(pages.SelectedIndex == e.Index ? Color.LightSkyBlue : SystemColors.Control))
            {
                e.Graphics.FillRectangle(brush, bounds);
            }
            TextRenderer.DrawText(e.Graphics, pages.TabPages[e.Index].Text, pages.Font, bounds,
                SystemColors.ControlText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Overview text for each ribbon tab, keyed by tab id; a tab missing from this table gets
        /// an empty Overview page. WriteLines formats the lines: those starting with Bullet are
        /// bullets, and the rest are headings or plain sentences depending on their final period.
        /// </summary>
        private static readonly Dictionary<string, string[]> overviews = new Dictionary<string, string[]>
        {
            { "tabSelnorenTools", new[] {
                "This tab has the row highlighter, the scientific calculator, the units converter, and the tools that work on whole sheets and on folders of workbooks.",
                "The row highlighter",
                "• It lights up the row of the cell you are in, across the whole sheet, and every row of a selection." ,
                "• Selecting everything (Ctrl+A, whole columns, a whole table or block of data) keeps the highlight on the row of the active cell.",
                "• The highlight is never saved into a workbook, and it leaves a Cut or Copy alone.",
                "• Protected sheets are not highlighted.",
                "The calculator and the converter have a Help of their own (F1 in the calculator).",
                "Tools for sheets and workbooks",
                "• What a tool has done cannot be taken back with Undo. A tool that deletes says how much it is going to delete and asks first.",
                "• The tools that read a folder of workbooks only read them: no macros of those workbooks run, and a workbook you already have open stays open and unchanged.",
                "Keyboard shortcuts",
                "• Shortcuts, next to this Help button, gives a tool keys of your own. The page Keyboard Shortcuts of this Help says how."}},
            { "tabSelnorenEdit", new[] {
                "The tools on this tab work on the cells you have selected. Select the cells, then click the tool; most tools ask a question or two first.",
                "What all of them have in common",
                "• One cell selected means that one cell. Several cells, whole columns or separate blocks work too.",
                "• Rows hidden by a filter are left alone, unless a tool says otherwise.",
                "• A cell with a formula is not overwritten unless you tick the option for it. The message at the end says how many cells were left alone.",
                "• Cancel, Esc or closing the question means that nothing happens.",
                "• What a tool has done cannot be taken back with Undo. Save the workbook first when you are not sure.",
                "• A tool that deletes says how much it is going to delete and asks first.",
                "• On a protected sheet the tools that change cells do nothing and say so.",
                "Keyboard shortcuts",
                "• Shortcuts, next to this Help button, gives a tool keys of your own. The page Keyboard Shortcuts of this Help says how."}},
            { "tabSelnorenFunctions", new[] {
                "Selnoren functions are used in formulas like Excel's own, for example =GetWell(A2).",
                "Using a function",
                "• Type = and the name in a cell, or pick the function on this tab: it is put into the active cell and Excel's Function Arguments window opens on it.",
                "• In Excel's Insert Function window they are in the category Selnoren.",
                "• Where a function takes cells, give it a reference such as A2:A50, not a typed value.",
                "Help while you type a formula",
                "• Excel's Function Arguments window describes the function and the argument you are on, with an example.",
                "• Help on this function, in that window, opens the page of the function: its arguments, remarks and worked examples.",
                "• Function Reference, next to this Help button, opens the same pages for all the functions.",
                "Sharing a workbook",
                "• The functions only work in an Excel that has Selnoren Tools. In any other, their cells show #NAME? as soon as they are worked out again.",
                "• Before sending a workbook to someone without Selnoren Tools, use Functions to Values: it replaces those formulas by what they show now.",
                "Good to know",
                "• CountFilteredString, CellColorIndex and GetHighlight depend on things Excel does not see as a change (a filter, a color). They are worked out again at every calculation; press F9 after changing a color."}},
            { "tabSelnorenPetroleum", new[] {
                "The calculators on this tab are for everyday petroleum engineering: volumes, pressures, pipe, pumps, cementing, stimulation and fluids. Every button opens the Selnoren Petroleum window on its calculator; the list on the left of that window has them all.",
                "Working with the sheet",
                "• The window stays open while you work in Excel. It starts with a worked example; type your own values over it.",
                "• From Cell, next to an input, takes the value of the active cell.",
                "• Inputs from Selection takes the numbers in the selected cells, in reading order, as the inputs from the top down. Cells without a number are passed over, so labels next to the values do no harm.",
                "• To Cell, next to a result, puts it into the active cell as a number, in the unit shown.",
                "• Results to Sheet writes the inputs and the results as a small table of name, value and unit, from the active cell on. It asks before it writes over cells that are not empty.",
                "Units",
                "• Oilfield units or Metric units, at the bottom of the window, sets all units at once and converts the values that are there. The choice is remembered.",
                "• Every value also has a unit of its own. Changing the unit of an input leaves the number as it is: it says what unit the number you typed is in.",
                "Pipe",
                "• Pick Pipe fills in the dimensions of a standard casing, tubing or drill pipe (sizes of API Specification 5CT and 5DP). Steel grades are in the list next to the yield strength.",
                "What the results rest on",
                "• Every calculator says, under What this rests on, which formula it uses, in a form that can be checked by hand, and where that is published: geometry, hydrostatics and mass balances, API Bulletin 5C3 for the strength of pipe, density tables from the chemistry handbooks.",
                "• The calculators are aids for estimates in the field and in the office. They do not replace an engineered design, the data sheet of a product or the procedures of your company. Check a result that matters."}}
        };

        /// <summary>
        /// The text of the Keyboard Shortcuts page, in the same line format as overviews; it is the
        /// same text for every tab that has the shortcuts button.
        /// </summary>
        private static readonly string[] shortcutsHelp = new[] {
            "The Shortcuts button, next to Selnoren Help on the Selnoren Tools and Selnoren Edit tabs, opens the Keyboard Shortcuts window. There you give tools keys of your own. Pressing the keys in Excel then starts the tool the way its button does, with the same questions.",
            "Giving a tool a shortcut",
            "• Click the tool in the list. The list has the tools of all the Selnoren tabs, with where each one is on the ribbon and the keys it has now.",
            "• Press the keys you want for it. They show next to Keys for, and the line below says whether they can be used.",
            "• Click Apply, or press Enter. The keys now stand next to the tool in the list.",
            "• Do the same for other tools, then click OK. The shortcuts are saved and work at once. Cancel leaves everything as it was before the window opened.",
            "• Keys that were pressed for a tool and can be used are also given when OK is clicked without Apply.",
            "Which keys can be a shortcut",
            "• Ctrl with a letter or a digit, with Shift or Alt added if you like: Ctrl+Shift+R, Ctrl+Alt+H.",
            "• A function key together with Ctrl, Shift or Alt: Ctrl+Shift+F7.",
            "• Not the keys Excel uses itself. The window says what Excel does with them. That goes by the Excel you are running: Ctrl+E is free in Excel 2010 and belongs to Excel from 2013 on.",
            "• Not the keys another tool has. Clear them there first.",
            "Taking a shortcut away",
            "• Clear, or the Delete key, takes away the shortcut of the tool that is picked. After keys were pressed and not applied, Delete first forgets those.",
            "• Clear All takes away every shortcut. Like everything else in the window it only counts once OK is clicked.",
            "Good to know",
            "• The shortcuts are yours on this computer and are kept when Selnoren Tools is updated.",
            "• Keys have one meaning at a time. If a macro or another add-in sets the same keys, whichever set them last has them.",
            "• A shortcut given in an older Excel that a newer Excel uses itself is kept but not set there. The list shows it as Excel's own.",
            "• On a keyboard with an AltGr key, AltGr counts as Ctrl+Alt. A shortcut with Ctrl+Alt and a letter may then also start when a character is typed with AltGr and that letter.",
            "• Help, in the Keyboard Shortcuts window, opens this page."
        };
    }
}
