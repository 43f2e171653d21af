// A stand-in of Excel, so that the add-in runs off Windows: the small modal windows Excel asks in.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Excel's prompts (InputBox, Function Arguments) as small Windows Forms dialogs.</summary>
    internal static class Prompts
    {
        /// <summary>A window handle as a dialog's owner.</summary>
        sealed class Owner : IWin32Window
        {
            public IntPtr Handle { get; set; }
        }

        /// <summary>
        /// Shows a modal prompt owned by the window hwnd, with a text box holding answer (none when answer
        /// is null) and OK and Cancel; gives the text on OK (or "" without a box) and null on Cancel.
        /// </summary>
        public static string Ask(string title, string prompt, string answer, int hwnd, string name)
        {
            using (Form form = new Form
            {
                Name = name,
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                StartPosition = hwnd == 0 ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                ClientSize = new Size(380, 150)
            })
            {
                Label label = new Label { Text = prompt, Location = new Point(12, 12), Size = new Size(356, 56) };
                TextBox box = new TextBox { Name = "Answer", Text = answer, Location = new Point(12, 76), Width = 356 };
                Button ok = new Button { Name = "OK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(212, 112) };
                Button cancel = new Button { Name = "Cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(293, 112) };
                form.Controls.AddRange(answer == null ? new Control[] { label, ok, cancel } : new Control[] { label, box, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                DialogResult result = hwnd == 0 ? form.ShowDialog() : form.ShowDialog(new Owner { Handle = new IntPtr(hwnd) });
                return result != DialogResult.OK ? null : answer == null ? "" : box.Text;
            }
        }
    }
}
