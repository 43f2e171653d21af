using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZenraRo.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenraRo.Tests
{
    /// <summary>
    /// Runs the example host on one window thread, as Excel runs the add-in, and answers the
    /// dialogs the add-in opens, one queued answer for each dialog, in order.
    /// </summary>
    internal static class Desk
    {
        private static readonly Form window;
        private static readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        private static readonly HashSet<Form> answered = new HashSet<Form>();

        /// <summary>The messages shown since the last Start, in order.</summary>
        public static readonly List<string> Said = new List<string>();

        /// <summary>The dialogs that came up with no answer queued, which were cancelled.</summary>
        public static readonly List<string> Unanswered = new List<string>();

        static Desk()
        {
            using (ManualResetEventSlim ready = new ManualResetEventSlim())
            {
                Form made = null;
                Thread thread = new Thread(() =>
                {
                    made = new Form { ShowInTaskbar = false };
                    IntPtr handle = made.Handle;
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
                    timer.Tick += delegate { AnswerDialogs(); };
                    timer.Start();
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
                window = made;
            }
        }

        /// <summary>A new Excel with the add-in loaded, as the example host starts it.</summary>
        public static Host Start(params Action<Form>[] replies)
        {
            return Do(() =>
            {
                answers.Clear();
                Said.Clear();
                Unanswered.Clear();
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(form => form != window).ToList())
                    open.Dispose();
                Host host = new Host(window);
                foreach (Action<Form> reply in replies)
                    answers.Enqueue(reply);
                return host;
            });
        }

        /// <summary>Runs the work on the window thread and hands back what it gave.</summary>
        public static T Do<T>(Func<T> work)
        {
            T result = default(T);
            Exception failure = null;
            window.Invoke(new Action(() =>
            {
                try { result = work(); }
                catch (Exception error) { failure = error; }
            }));
            if (failure != null)
                throw new TargetInvocationException(failure);
            return result;
        }

        public static void Do(Action work) => Do(() => { work(); return 0; });

        /// <summary>Carries out host commands on the window thread, answering the dialogs with the replies.</summary>
        public static string Run(Host host, string commands, params Action<Form>[] replies)
        {
            return Do(() =>
            {
                foreach (Action<Form> reply in replies)
                    answers.Enqueue(reply);
                string printed = string.Empty;
                foreach (string line in commands.Split('\n'))
                    printed += host.Execute(line);
                return printed;
            });
        }

        private static void AnswerDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form == window || !form.Modal || !form.Visible || answered.Contains(form))
                    continue;
                answered.Add(form);
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                    Said.Add((string)text.GetValue(form));
                if (answers.Count > 0)
                    answers.Dequeue()(form);
                else if (text != null)
                    form.DialogResult = DialogResult.OK;
                else
                {
                    Unanswered.Add(form.Text);
                    form.DialogResult = DialogResult.Cancel;
                }
                return;
            }
        }

        // ------------------------------------------------------------ replies

        /// <summary>OK, on a message or a dialog.</summary>
        public static readonly Action<Form> Ok = form => form.DialogResult = DialogResult.OK;

        public static readonly Action<Form> Cancel = form => form.DialogResult = DialogResult.Cancel;

        /// <summary>
        /// Fills a dialog's answers in order, then OK: text for a text box, a number for a number
        /// box, an index for a choice, true or false for a check box; null leaves one as it is.
        /// </summary>
        public static Action<Form> Fill(params object[] values)
        {
            return form =>
            {
                int i = 0;
                foreach (System.Windows.Forms.Control control in Controls(form))
                {
                    if (!(control is TextBox || control is NumericUpDown || control is ComboBox || control is CheckBox))
                        continue;
                    if (i >= values.Length)
                        break;
                    object value = values[i++];
                    if (value == null)
                        continue;
                    if (control is TextBox box) box.Text = (string)value;
                    else if (control is NumericUpDown number) number.Value = Convert.ToDecimal(value);
                    else if (control is ComboBox choice) choice.SelectedIndex = (int)value;
                    else ((CheckBox)control).Checked = (bool)value;
                }
                form.DialogResult = DialogResult.OK;
            };
        }

        /// <summary>Every control of a form, in the order they were added.</summary>
        public static IEnumerable<System.Windows.Forms.Control> Controls(System.Windows.Forms.Control parent)
        {
            foreach (System.Windows.Forms.Control control in parent.Controls)
            {
                yield return control;
                // The inside of a number box or a choice is not an answer of its own.
                if (control is NumericUpDown || control is ComboBox)
                    continue;
                foreach (System.Windows.Forms.Control inner in Controls(control))
                    yield return inner;
            }
        }
    }
}
