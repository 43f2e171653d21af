/*
 * Edits a working copy of the tools' keyboard shortcuts in a dialog. The constructor copies the
 * shortcuts of known tools from the given list into Shortcuts, and the form changes only that
 * copy, so the caller's list is never written. Shortcut keys are caught in ProcessCmdKey and sent
 * to Press. Press checks them with ShortcutKey.FromKeys, Refusal for the Excel version and the
 * list of who holds each key, and keeps an acceptable key in offered. Apply, also run by OK,
 * writes that key into Shortcuts. Every change of the chosen tool or its shortcut passes through
 * ShowKeys, which drops the pending offer, so an offer never carries over to another tool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZenraRo.Shortcuts
{
    /// <summary>
    /// The window where the user gives each tool a keyboard shortcut.  A
    /// tool's shortcut is given by pressing the keys: there is no line of
    /// text for it to be typed into, so a shortcut is only ever something
    /// the user pressed.
    /// </summary>
    public sealed class ShortcutsForm : Form
    {
        private readonly IList<ShortcutCommand> commands;
        /// <summary>
        /// The Excel version is handed to ShortcutKey.Refusal and Remark, which decide which keys
        /// are refused and what is remarked on.
        /// </summary>
        private readonly int version;
        /// <summary>
        /// May be null, in which case no Help button is added.
        /// </summary>
        private readonly Action<IWin32Window> help;

        private readonly ListView list;
        private readonly Label chosenLabel;
        private readonly TextBox keysBox;
        private readonly Button apply;
        private readonly Button clear;
        private readonly Button ok;
        private readonly Label message;

        /// <summary>What Apply would give the tool that is chosen.</summary>
        private ShortcutKey offered;

        public ShortcutsForm(IList<ShortcutCommand> commands, ShortcutList current, int excelVersion,
            Icon icon, string notice, Action<IWin32Window> help)
        {
            this.commands = commands;
            version = excelVersion;
            this.help = help;

            // Only ids found in commands are copied. A shortcut in current for a tool not in the
            // list is dropped, and OK does not carry it over.
            Shortcuts = new ShortcutList();
            foreach (KeyValuePair<string, ShortcutKey> shortcut in current.All)
            {
                if (Find(shortcut.Key) != null)
                {
                    Shortcuts.Set(shortcut.Key, shortcut.Value);
                }
            }

            Text = "Keyboard Shortcuts";
            Font = new Font("Segoe UI", 9f);
            if (icon != null)
            {
                Icon = icon;
            }
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 560);
            MinimumSize = new Size(560, 420);
            Padding = new Padding(12);

            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(body);

            body.Controls.Add(new Label
            {
                Text = "Click a tool, press the keys you want for it, then Apply. The "
                    + "keys are Ctrl with a letter or a digit, with Shift or Alt added if "
                    + "you like, or a function key together with Ctrl, Shift or Alt. Keys "
                    + "that Excel has for itself are not taken. Clear takes a tool's "
                    + "shortcut away again.",
                AutoSize = true,
                MaximumSize = new Size(610, 0),
                Margin = new Padding(3, 0, 3, 10),
            });
            if (!string.IsNullOrEmpty(notice))
            {
                // The notice is shown in the refusal colour. RefusedColor is a static field, so it
                // is already set before any form is built, even though it is declared last.
                body.Controls.Add(new Label
                {
                    Text = notice,
                    AutoSize = true,
                    MaximumSize = new Size(610, 0),
                    ForeColor = RefusedColor,
                    Margin = new Padding(3, 0, 3, 10),
                });
            }

            list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Dock = DockStyle.Fill,
            };
            list.Columns.Add("Tool", 200);
            list.Columns.Add("On the ribbon", 200);
            list.Columns.Add("Shortcut", 180);
            foreach (ShortcutCommand command in commands)
            {
                // The Tag holds the command. Chosen and KeysShownFor read it back, and
                // ShowShortcut matches it by reference.
                ListViewItem item = new ListViewItem(command.Label) { Tag = command };
                item.SubItems.Add(command.Place);
                // KeysShown reads Shortcuts, so it relies on the copy made above.
                item.SubItems.Add(KeysShown(command));
                list.Items.Add(item);
            }
            // Changing the selection runs ShowChosen, which also drops any offer pending for the
            // tool chosen before.
            list.SelectedIndexChanged += delegate { ShowChosen(); };
            body.Controls.Add(list);

            FlowLayoutPanel picked = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0),
            };
            chosenLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 6, 8, 6),
            };
            // The box cannot be typed into. Its text is set only by Press and ShowKeys.
            keysBox = new TextBox
            {
                ReadOnly = true,
                TabStop = false,
                Width = 190,
                Anchor = AnchorStyles.Left,
            };
            apply = new Button
            {
                Text = "Apply",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(8, 2, 3, 3),
            };
            apply.Click += delegate { Apply(); };
            clear = new Button
            {
                Text = "Clear",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 2, 3, 3),
            };
            clear.Click += delegate { ClearChosen(); };
            picked.Controls.Add(chosenLabel);
            picked.Controls.Add(keysBox);
            picked.Controls.Add(apply);
            picked.Controls.Add(clear);
            body.Controls.Add(picked);

            message = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Height = 52,
                Margin = new Padding(3, 6, 3, 0),
            };
            body.Controls.Add(message);

            TableLayoutPanel footer = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 0),
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            FlowLayoutPanel left = new FlowLayoutPanel
            {
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0),
            };
            Button clearAll = new Button { Text = "Clear All", AutoSize = true };
            clearAll.Click += delegate { ClearAll(); };
            left.Controls.Add(clearAll);
            if (help != null)
            {
                Button helpButton = new Button { Text = "Help", AutoSize = true };
                helpButton.Click += delegate { ShowHelp(); };
                left.Controls.Add(helpButton);
            }

            FlowLayoutPanel right = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0),
            };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            // The Click handler runs before the dialog closes with OK, so a key offered but not
            // yet applied is still given.
            ok.Click += delegate { Accept(); };
            right.Controls.Add(cancel);
            right.Controls.Add(ok);

            footer.Controls.Add(left);
            footer.Controls.Add(right);
            body.Controls.Add(footer);

            // Row styles are matched to the controls actually added, because the notice row is
            // there only when a notice is given. Only the list's row stretches.
            for (int i = 0; i < body.Controls.Count; i++)
            {
                body.RowStyles.Add(ReferenceEquals(body.Controls[i], list)
                    ? new RowStyle(SizeType.Percent, 100f)
                    : new RowStyle(SizeType.AutoSize));
            }

            // Enter starts on OK. Press moves it to Apply while an offer is pending, and ShowKeys
            // moves it back.
            AcceptButton = ok;
            CancelButton = cancel;
            ActiveControl = list;
            if (list.Items.Count > 0)
            {
                // Selecting the first row raises SelectedIndexChanged. The call to ShowChosen
                // below covers an empty list, where no event fires.
                list.Items[0].Selected = true;
            }
            ShowChosen();
        }

        /// <summary>Every tool's shortcut as it stands in the window.</summary>
        public ShortcutList Shortcuts {
            get; private set;
        }

        /// <summary>The line of notes at the foot of the window.</summary>
        public string Message
        {
            get { return message.Text; }
        }

        /// <summary>True when the notes are about a shortcut refused.</summary>
        public bool Refused {
            get; private set;
        }

        /// <summary>What Apply would give the tool that is chosen, as text.</summary>
        public string Offered
        {
            get { return offered == null ? string.Empty : offered.ToString(); }
        }

        /// <summary>
        /// What the Shortcut column shows for the tool, or null when there is
        /// no tool with this id.
        /// </summary>
        public string KeysShownFor(string id)
        {
            foreach (ListViewItem item in list.Items)
            {
                // Matches by Id, where ShowShortcut matches the command by reference.
                if (((ShortcutCommand)item.Tag).Id == id)
                {
                    return item.SubItems[2].Text;
                }
            }
            return null;
        }

        /// <summary>Makes the tool with this id the one that is chosen.</summary>
        public bool Choose(string id)
        {
            foreach (ListViewItem item in list.Items)
            {
                if (((ShortcutCommand)item.Tag).Id == id)
                {
                    foreach (ListViewItem other in list.Items)
                    {
                        if (!ReferenceEquals(other, item) && other.Selected)
                        {
                            other.Selected = false;
                        }
                    }
                    item.Selected = true;
                    item.EnsureVisible();
                    ShowChosen();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads Delete and Backspace, and the keys a shortcut can be made of,
        /// before the control that has the focus gets them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The key without Ctrl, Shift or Alt.
            Keys key = keyData & Keys.KeyCode;
            // Compares the whole keyData, so this catches Delete or Backspace only when no
            // modifier is held. If the box shows keys other than the stored shortcut, the first
            // press restores the stored ones; otherwise it clears the shortcut. With Ctrl+K stored
            // and Ctrl+J pressed, one Delete brings back Ctrl+K and a second clears it.
            if (keyData == Keys.Delete || keyData == Keys.Back)
            {
                ShortcutCommand command = Chosen;
                ShortcutKey shown = command == null ? null : Shortcuts.KeyOf(command.Id);
                if (command != null && keysBox.Text != (shown == null ? string.Empty : shown.ToString()))
                {
                    ShowKeys(command);
                    ShowTip(command);
                }
                else
                {
                    ClearChosen();
                }
                return true;
            }

            bool letter = key >= Keys.A && key <= Keys.Z;
            bool digit = key >= Keys.D0 && key <= Keys.D9;
            bool functionKey = key >= Keys.F1 && key <= Keys.F12;
            // F1 to F12 go to Press with or without modifiers, and FromKeys decides whether they
            // make a shortcut. Letters and digits go there only with Ctrl or Alt, so plain and
            // Shift-only typing reaches the focused control.
            if (functionKey || ((letter || digit) && (keyData & (Keys.Control | Keys.Alt)) != 0))
            {
                Press(keyData);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Offers the keys pressed to the tool that is chosen.</summary>
        public void Press(Keys pressed)
        {
            ShortcutCommand command = Chosen;
            if (command == null)
            {
                Say("Click a tool in the list first.", true);
                return;
            }

            // This local shadows the field, which is set only once every check below has passed.
            ShortcutKey offered = ShortcutKey.FromKeys(pressed);
            if (offered == null)
            {
                ShowKeys(command);
                Say("A shortcut is Ctrl with a letter or a digit, with Shift or Alt "
                    + "added if you like, or a function key together with Ctrl, Shift "
                    + "or Alt.", true);
                return;
            }

            // ShowKeys drops any earlier offer and disables Apply first, so a refused press leaves
            // nothing to apply. The pressed keys are shown in the box even when refused.
            ShowKeys(command);
            keysBox.Text = offered.ToString();
            clear.Enabled = true;

            string holder = Shortcuts.CommandOf(offered);
            // Excel's own claim is checked before the holder check. Holder ids come from
            // Shortcuts, whose ids are all drawn from commands, so Find returns a command here.
            string refusal = offered.Refusal(version)
                ?? (holder != null && holder != command.Id
                    ? offered + " is the shortcut of " + Find(holder).Label + " already. Clear it there first."
                    : null);
            if (refusal != null)
            {
                Say(refusal, true);
                return;
            }

            // Pressing the tool's own shortcut stores no offer, and Apply stays disabled.
            if (holder == command.Id)
            {
                Say(command.Label + " has " + offered + " already.", false);
                return;
            }

            this.offered = offered;
            apply.Enabled = true;
            // Enter now applies the offer instead of closing the window.
            AcceptButton = apply;
            Say(offered + " can be used. Apply gives it to " + command.Label + "."
                + Remark(offered), false);
        }

        /// <summary>Gives the chosen tool the keys that were offered.</summary>
        public bool Apply()
        {
            ShortcutCommand command = Chosen;
            ShortcutKey offered = this.offered;
            // With no offer pending this returns false and changes nothing, which makes Accept do
            // nothing when OK is pressed without an offer.
            if (command == null || offered == null)
            {
                return false;
            }

            Shortcuts.Set(command.Id, offered);
            // The command is the chosen one, so ShowShortcut reaches ShowKeys. That clears
            // offered, and a second Apply returns false.
            ShowShortcut(command);
            Say(offered + " now starts " + command.Label + "." + Remark(offered), false);
            return true;
        }

        /// <summary>Applies what is offered when OK is pressed.</summary>
        public void Accept()
        {
            Apply();
        }

        /// <summary>Gives the chosen tool no shortcut at all.</summary>
        public void ClearChosen()
        {
            ShortcutCommand command = Chosen;
            if (command == null)
            {
                return;
            }

            // Clear reports whether the tool had a shortcut. If it had none, the tool's tip is
            // shown instead of a note.
            bool held = Shortcuts.Clear(command.Id);
            ShowShortcut(command);
            if (held)
            {
                Say(command.Label + " has no shortcut now.", false);
            }
            else
            {
                ShowTip(command);
            }
        }

        /// <summary>Gives every tool no shortcut at all, at once.</summary>
        public void ClearAll()
        {
            // Only the working copy is emptied, so Cancel still leaves the caller's list as it
            // was.
            Shortcuts.ClearAll();
            foreach (ShortcutCommand command in commands)
            {
                ShowShortcut(command);
            }
            Say("No tool has a shortcut now. Cancel brings them back.", false);
        }

        public void ShowHelp()
        {
            if (help != null)
            {
                help(this);
            }
        }

        /// <summary>
        /// The first selected row's command, or null when no row is selected.
        /// </summary>
        private ShortcutCommand Chosen
        {
            get
            {
                foreach (ListViewItem item in list.Items)
                {
                    if (item.Selected)
                    {
                        return (ShortcutCommand)item.Tag;
                    }
                }
                return null;
            }
        }

        private ShortcutCommand Find(string id)
        {
            foreach (ShortcutCommand command in commands)
            {
                if (command.Id == id)
                {
                    return command;
                }
            }
            return null;
        }

        private string Remark(ShortcutKey key)
        {
            string remark = key.Remark(version);
            // The leading space lets the remark follow a finished sentence.
            return remark == null ? string.Empty : " " + remark;
        }

        private string KeysShown(ShortcutCommand command)
        {
            ShortcutKey key = Shortcuts.KeyOf(command.Id);
            if (key == null)
            {
                return string.Empty;
            }
            // A stored key that this Excel version refuses is kept and shown with a marker, not
            // dropped.
            return key.Refusal(version) == null ? key.ToString() : key + "  (Excel's own here)";
        }

        private void ShowShortcut(ShortcutCommand command)
        {
            foreach (ListViewItem item in list.Items)
            {
                if (ReferenceEquals(item.Tag, command))
                {
                    item.SubItems[2].Text = KeysShown(command);
                }
            }
            if (ReferenceEquals(Chosen, command))
            {
                ShowKeys(command);
            }
        }

        /// <summary>
        /// Used whenever the shown tool or its shortcut changes. It shows the stored keys, enables
        /// Clear only when there are some, and resets the pending offer, the Apply button and the
        /// Enter key.
        /// </summary>
        private void ShowKeys(ShortcutCommand command)
        {
            ShortcutKey key = command == null ? null : Shortcuts.KeyOf(command.Id);
            keysBox.Text = key == null ? string.Empty : key.ToString();
            clear.Enabled = key != null;
            offered = null;
            apply.Enabled = false;
            AcceptButton = ok;
        }

        private void ShowChosen()
        {
            ShortcutCommand chosen = Chosen;
            chosenLabel.Text = chosen == null ? "Keys:" : "Keys for " + chosen.Label + ":";
            ShowKeys(chosen);
            ShowTip(chosen);
        }

        private void ShowTip(ShortcutCommand command)
        {
            message.ForeColor = SystemColors.GrayText;
            // A tool with an empty tip leaves the notes blank.
            message.Text = command == null || command.Tip.Length == 0
                ? string.Empty
                : command.Label + ": " + command.Tip + ".";
            Refused = false;
        }

        private void Say(string text, bool refused)
        {
            // Refused tells a refusal from a plain note. ShowTip sets it back to false.
            Refused = refused;
            message.ForeColor = refused ? RefusedColor : SystemColors.ControlText;
            message.Text = text;
        }

        /// <summary>The colour the notes take against a shortcut that is refused.</summary>
        private static readonly Color RefusedColor = Color.Firebrick;
    }
}
