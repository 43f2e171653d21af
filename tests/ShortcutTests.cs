/*
 * Tests keyboard shortcuts given in the Keyboard Shortcuts window or by the TryShortcut call, then
 * checks the saved list, the refusals, and that key presses run their tools. Each test starts the
 * add-in with Desk.Start and drives it through Desk.Run scripts. Callbacks act on the forms those
 * scripts open. The constructor and Dispose both delete the Shortcuts registry subkey, so each
 * test starts with no saved shortcuts and leaves none for the next.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZenraRo.Example;
using ZenraRo.Shortcuts;

namespace ZenraRo.Tests
{
    /// <summary>Keyboard shortcuts: given in the window, kept for the user, refused when taken, run by their keys.</summary>
    public class ShortcutTests : IDisposable
    {
        public ShortcutTests()
        {
            Forget();
        }

        public void Dispose()
        {
            Forget();
        }

        [Fact]
        public void GivenInTheWindowAndKept()
        {
            Host host = Desk.Start();
            // The Give callback acts on the window that pressing shortcutsEdit opens.
            Desk.Run(host, "press shortcutsEdit", Give("toolMarkOk", Keys.Control | Keys.Shift | Keys.M));
            Assert.Equal("Ctrl+Shift+M = toolMarkOk", Desk.Run(host, "call KeyboardShortcuts").Trim());
            // A new start reads the shortcut back and binds it.
            host = Desk.Start();
            Assert.Equal("Ctrl+Shift+M = toolMarkOk", Desk.Run(host, "call KeyboardShortcuts").Trim());
            // The keys ^+m mean Ctrl+Shift+M, and B3 then holds OK, which shows the shortcut read
            // back on the second start is bound.
            Assert.Contains("B3 OK (String)", Desk.Run(host, "new\nselect B2:B3\nkeys ^+m\ndump B2:B3"));
        }

        [Fact]
        public void RefusesExcelsKeysAndTakenKeys()
        {
            Host host = Desk.Start();
            // Mark OK takes Ctrl+Shift+M first, so that the second press in the window collides
            // with it.
            Desk.Run(host, "call TryShortcut toolMarkOk Ctrl+Shift+M");
            string said = null;
            // The first Apply overwrites this and the second is or-ed in, so it ends false only if
            // neither refused key was applied.
            bool applied = true;
            Desk.Run(host, "press shortcutsEdit", form =>
            {
                ShortcutsForm shortcuts = (ShortcutsForm)form;
                shortcuts.Choose("toolAddText");
                shortcuts.Press(Keys.Control | Keys.C);
                said = shortcuts.Message;
                applied = shortcuts.Apply();
                shortcuts.Press(Keys.Control | Keys.Shift | Keys.M);
                said += "\n" + shortcuts.Message;
                applied |= shortcuts.Apply();
                Desk.Ok(form);
            });
            Assert.Equal("Ctrl+C is Excel's own: it copies the selection.\n"
                + "Ctrl+Shift+M is the shortcut of Mark OK already. Clear it there first.", said);
            Assert.False(applied);
            // The list is unchanged: neither refusal altered Mark OK's shortcut nor added one for
            // Add Text.
            Assert.Equal("Ctrl+Shift+M = toolMarkOk", Desk.Run(host, "call KeyboardShortcuts").Trim());
            Assert.Equal("Ctrl+C is Excel's own: it copies the selection.",
                Desk.Run(host, "call TryShortcut toolAddText Ctrl+C").Trim());
            Assert.StartsWith("Ctrl+Shift+M is the shortcut of Mark OK already.",
                Desk.Run(host, "call TryShortcut toolAddText Ctrl+Shift+M"));
            // Because Ctrl+C was refused, nothing is bound to ^c.
            Assert.Equal("^c is not bound", Desk.Run(host, "keys ^c").Trim());
        }

        [Fact]
        public void KeysStartTheirTool()
        {
            Host host = Desk.Start();
            Assert.Equal("Ctrl+Shift+R now starts Add Text.",
                Desk.Run(host, "call TryShortcut toolAddText Ctrl+Shift+R").Trim());
            // The tool asks as its button does, and does its work on the selection.
            string printed = Desk.Run(host, "new\nset A1 x\nselect A1\nkeys ^+r\ndump A1", Desk.Fill("!", 0));
            // The cell ending as x! shows the tool ran on the selected A1 after its prompt.
            Assert.Equal("    A1 x! (String), shows \"x!\"", printed.Trim('\n'));
            // Only Ctrl+Shift+R was bound, so a neighbouring key stays unbound.
            Assert.Equal("^+t is not bound", Desk.Run(host, "keys ^+t").Trim());
        }

        /// <summary>Chooses the tool in the Keyboard Shortcuts window, presses the keys, Apply, then OK.</summary>
        private static Action<Form> Give(string id, Keys keys)
        {
            // This returns a callback rather than acting now, because the window exists only once
            // the press opens it. Apply's result is ignored here.
            return form =>
            {
                ShortcutsForm shortcuts = (ShortcutsForm)form;
                shortcuts.Choose(id);
                shortcuts.Press(keys);
                shortcuts.Apply();
                Desk.Ok(form);
            };
        }

        private static void Forget()
        {
            // Passing false makes a missing subkey no error, so this works on a clean registry
            // too.
            Registry.CurrentUser.DeleteSubKeyTree(ThisAddIn.SettingsKey + @"\Shortcuts", false);
        }
    }
}
