// The example host: Excel's window with the add-in's ribbon, and commands from standard input.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZenraRo.Example
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            // At the screen's centre, so that the windows centred on it open inside the screen.
            Form window = new Form { Text = "Excel (stand-in)", ClientSize = new Size(900, 260), StartPosition = FormStartPosition.CenterScreen };
            // Docked to the top, 150 pixels high.
            TabControl tabs = new TabControl { Dock = DockStyle.Top, Height = 150 };
            TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            // The log is added before the tabs; docking works in reverse order of the collection,
            // so the tabs take the top and the log fills what is left.
            window.Controls.Add(log);
            window.Controls.Add(tabs);
            // Built once the form exists, since Host reads the window's handle.
            Host host = new Host(window);

            Action<string> run = line =>
            {
                string printed = host.Execute(line);
                Console.Write(printed);
                // The log's text box wants Windows line breaks, so each "\n" is replaced.
                log.AppendText(printed.Replace("\n", Environment.NewLine));
            };
            // The ribbon: a page per tab, a button per control; pressing one presses the control.
            foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> tab in host.Tabs)
            {
                TabPage page = new TabPage(tab.Key);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
                foreach (KeyValuePair<string, string> control in tab.Value)
                {
                    Button button = new Button { Text = control.Value, AutoSize = true };
                    // Copied into a local so that each button's handler keeps its own control id.
                    string id = control.Key;
                    button.Click += delegate { run("press " + id); };
                    buttons.Controls.Add(button);
                }
                page.Controls.Add(buttons);
                tabs.TabPages.Add(page);
            }
            // When the add-in brings a tab forward, the page whose label maps to that id is
            // selected.
            host.RibbonUi.TabActivated += id =>
            {
                foreach (TabPage page in tabs.TabPages)
                    if (host.TabIdOf(page.Text) == id)
                        tabs.SelectedTab = page;
            };

            // Console input blocks, so it is read on its own thread; Invoke runs each line on the
            // window's thread and waits, so commands run one at a time in order. End of input or
            // "quit" closes the window.
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // Copied per line so each queued action runs its own command.
                    string command = line;
                    window.Invoke(new Action(() => run(command)));
                }
                window.BeginInvoke(new Action(window.Close));
            }) { IsBackground = true };
            // Started only once the window is shown, so Invoke has a window handle to post to.
            window.Shown += delegate { reader.Start(); };
            Application.Run(window);
        }
    }
}
