/*
 * Runs the user's side of the tests in one process. A static constructor points the registry, the
 * NTLM user file and PATH at a fresh temporary root once per process. Each Desktop then moves the
 * current directory into its own new folder until Dispose restores it. Two WinForms timers act on
 * modal windows from within the message loop that WaitFor pumps. One records and dismisses each
 * visible message box, and the other waits for a single dialog and hands it to the test. The
 * directory, environment and open-form list are process-wide, which is why the assembly attribute
 * turns off parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Nordato.Installer.Tests
{
    /// <summary>
    /// Plays the user at the desktop: runs the forms' messages on the test's thread, reads and closes each
    /// message box as it opens, works the dialogs that the program shows, and keeps every test in a folder of its own.
    /// </summary>
    internal sealed class Desktop : IDisposable
    {
        /// <summary>
        /// The private message box form type and its text field are found by reflection; if either
        /// name were absent, the null would make this static initializer throw and fail every test.
        /// </summary>
        private static readonly FieldInfo MessageText = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic).GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Both timers tick through the message loop, so they fire only while something pumps
        /// messages, such as WaitFor, a modal dialog or a message box.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// Saved so that Dispose can restore the directory that the constructor changes.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public List<string> Messages { get; } = new List<string>();
        public string Folder { get; }

        static Desktop()
        {
            // This runs once per test process, so every Desktop shares this root, while each one
            // gets its own working folder.
            string root = Path.Combine(Path.GetTempPath(), "nordato-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "ntlm.txt"), "NORDATO:tester:secret\n");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(root, "ntlm.txt"));
            // The test binaries' folder goes first, so a program started by name is found there
            // before any program of the same name elsewhere on PATH.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public Desktop()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "nordato-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Folder);
            // Relative paths in the tests and in the program, such as the Nordato folder, resolve
            // inside this folder.
            Environment.CurrentDirectory = this.Folder;
            this.timer.Tick += (sender, e) => this.CloseMessageBoxes();
            this.timer.Start();
        }

        // Works the next dialog of type T that the program shows (modal, so on a timer of its own), then closes it.
        public void OnDialog<T>(Action<T> work) where T : Form
        {
            // Declared before it is assigned so that the lambda can refer to itself when it
            // unsubscribes.
            EventHandler tick = null;
            tick = (sender, e) =>
            {
                // Only a visible form counts, so a dialog that has been created but not yet shown
                // is picked up on a later tick.
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (dialog == null) return;
                // The handler unhooks and stops before running the work, so a tick raised while
                // the work pumps messages cannot start it a second time.
                this.dialogTimer.Tick -= tick;
                this.dialogTimer.Stop();
                work(dialog);
                // Closing the modal dialog ends its ShowDialog, so control returns to the code
                // that opened it.
                dialog.Close();
            };
            this.dialogTimer.Tick += tick;
            this.dialogTimer.Start();
        }

        public MAIN StartMain(string instance)
        {
            MAIN main = new MAIN();
            this.Find<TextBox>(main, "txtServerName").Text = instance;
            main.Show();
            // An enabled btnRefresh is taken as the end of the start-up check, and the wait pumps
            // messages so that check can finish.
            this.WaitFor(() => this.Find<Button>(main, "btnRefresh").Enabled);
            return main;
        }

        public T Find<T>(Control form, string name) where T : Control
        {
            // Searches nested controls as well, and Single throws when the name is missing or
            // appears more than once.
            return (T)form.Controls.Find(name, true).Single();
        }

        public string Click(Control form, string button)
        {
            // The count before the press marks where the new message lands: with one start-up
            // message, before is 1 and Messages[1] is returned.
            int before = this.Messages.Count;
            this.Press(form, button);
            this.WaitFor(() => this.Messages.Count > before);
            return this.Messages[before];
        }

        // As the user does: brings the button's tab to the front, then clicks it.
        public void Press(Control form, string button)
        {
            Button target = this.Find<Button>(form, button);
            for (Control parent = target.Parent; parent != null; parent = parent.Parent)
            {
                // Each tab page on the way up is selected in its own tab control, so nested tabs
                // are all brought forward.
                if (parent is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
            }
            target.PerformClick();
        }

        public void WaitFor(Func<bool> condition, int seconds = 60)
        {
            // Wall-clock time: after 60 seconds by default the wait throws, listing every message
            // so far to show where the program stopped.
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("Messages so far: " + string.Join(" | ", this.Messages));
                // DoEvents runs pending messages and timer ticks on this thread, which is what
                // lets both timers act while the test waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private void CloseMessageBoxes()
        {
            // ToList takes a snapshot first, because closing a box changes OpenForms while it is
            // being enumerated.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && MessageText.DeclaringType.IsInstanceOfType(f)).ToList())
            {
                this.Messages.Add((string)MessageText.GetValue(box));
                // Setting DialogResult on a modal form closes it, so the program's MessageBox.Show
                // returns OK.
                box.DialogResult = DialogResult.OK;
            }
        }

        public void Dispose()
        {
            // Forms left open, such as the main form, are disposed so that the next test starts
            // with none in OpenForms.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            this.timer.Dispose();
            this.dialogTimer.Dispose();
            Environment.CurrentDirectory = this.previousDirectory;
        }
    }
}
