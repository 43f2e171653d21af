using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ZenraRo.Shortcuts;
using ZenraRo.Tools;

namespace ZenraRo
{
    /// <summary>
    /// The keyboard shortcuts: kept per user, each bound with OnKey to a macro numbered for it,
    /// and started through ToolCommands.Run as the tool's button starts it.
    /// </summary>
    public partial class ThisAddIn
    {
        /// <summary>The macro a shortcut's keys run is this name with the shortcut's number.</summary>
        public const string ShortcutMacro = "SelnorenShortcut";

        /// <summary>The shortcuts bound now: the number of each is its place here, from 1.</summary>
        private readonly List<KeyValuePair<string, ShortcutKey>> bound = new List<KeyValuePair<string, ShortcutKey>>();

        private int ExcelVersion =>
            (int)double.Parse(Application.Version, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Starts the tool of the shortcut with this number, as its button does.</summary>
        public void RunShortcut(int number)
        {
            if (number >= 1 && number <= bound.Count)
                ToolCommands.Run(bound[number - 1].Key);
        }

        /// <summary>The shortcuts bound now, one "keys = tool id" a line.</summary>
        public string ShortcutsInForce()
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, ShortcutKey> shortcut in bound)
                text.Append(shortcut.Value + " = " + shortcut.Key + "\n");
            return text.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Gives the tool these keys when the Keyboard Shortcuts window would, and saves and
        /// binds them; says why not otherwise, in the window's words.
        /// </summary>
        public string TryShortcut(string id, string keys)
        {
            using (ShortcutsForm form = NewShortcutsForm(ShortcutsOwnerTab))
            {
                if (!form.Choose(id))
                    return "There is no tool " + id + ".";
                ShortcutKey key = ShortcutKey.Parse(keys);
                form.Press(key == null ? Keys.None : key.Keys);
                if (form.Refused || !form.Apply())
                    return form.Message;
                SaveShortcuts(form.Shortcuts);
                return form.Message;
            }
        }

        /// <summary>Opens the Keyboard Shortcuts window; OK saves and binds what it holds.</summary>
        public void ShowShortcuts(string tabId)
        {
            using (ShortcutsForm form = NewShortcutsForm(tabId))
            {
                if (form.ShowDialog(new ExcelWindow(Application.Hwnd)) == DialogResult.OK)
                    SaveShortcuts(form.Shortcuts);
            }
        }

        /// <summary>The tab whose help the window opens when it is not opened from a tab.</summary>
        private const string ShortcutsOwnerTab = "tabSelnorenTools";

        private ShortcutsForm NewShortcutsForm(string tabId)
        {
            return new ShortcutsForm(ShortcutCommand.FromRibbon(Ribbon1.Definition, ToolCommands.Ids),
                SavedShortcuts(), ExcelVersion, Properties.Resources.Selnoren_Icon, null,
                owner => TabHelpForm.ShowShortcutsHelp(tabId, Ribbon1.Definition, owner));
        }

        private static ShortcutList SavedShortcuts()
        {
            ShortcutList list = new ShortcutList();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey + @"\Shortcuts"))
            {
                if (key == null)
                    return list;
                foreach (string id in key.GetValueNames())
                {
                    ShortcutKey shortcut = ShortcutKey.Parse(key.GetValue(id) as string);
                    if (shortcut != null && ToolCommands.Has(id))
                        list.Set(id, shortcut);
                }
            }
            return list;
        }

        private void SaveShortcuts(ShortcutList list)
        {
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey + @"\Shortcuts", false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey + @"\Shortcuts"))
                foreach (KeyValuePair<string, ShortcutKey> shortcut in list.All)
                    key.SetValue(shortcut.Key, shortcut.Value.ToString());
            BindShortcuts();
        }

        /// <summary>
        /// Binds the saved shortcuts, after unbinding those bound before. Keys that this Excel
        /// keeps for itself are kept but not bound.
        /// </summary>
        private void BindShortcuts()
        {
            foreach (KeyValuePair<string, ShortcutKey> shortcut in bound)
                Application.OnKey(shortcut.Value.OnKey);
            bound.Clear();
            int version = ExcelVersion;
            foreach (KeyValuePair<string, ShortcutKey> shortcut in SavedShortcuts().All)
            {
                if (shortcut.Value.Refusal(version) != null)
                    continue;
                bound.Add(shortcut);
                Application.OnKey(shortcut.Value.OnKey, ShortcutMacro + bound.Count.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
