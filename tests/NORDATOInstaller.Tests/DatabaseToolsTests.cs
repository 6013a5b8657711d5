/*
 * Drives the attach and detach dialog and the grant reset from the main form against a running
 * instance. It then checks the dialog's output text, the server's statements.log and its
 * catalog.txt. AttachAndDetach registers the dialog work before pressing the button that opens the
 * dialog. Inside that work, Pick fills the path and derives the name, then each Execute selects
 * attach or detach, presses execute and reads the output.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Nordato.Installer.Tests
{
    public class DatabaseToolsTests
    {
        // What the dialog does once its file dialog returns a file: fills the path, then derives the name.
        private static void Pick(Desktop desktop, DlgAttachDb dialog, string file)
        {
            desktop.Find<TextBox>(dialog, "bePath").Text = file;
            // The handler is non-public, so it is reached by reflection, and the null argument
            // list fits a method with no parameters; if the name did not exist, GetMethod would
            // return null and the call would throw.
            typeof(DlgAttachDb).GetMethod("NameChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, null);
        }

        private static string Execute(Desktop desktop, DlgAttachDb dialog, bool attach)
        {
            desktop.Find<RadioButton>(dialog, attach ? "radAttach" : "radDetach").Checked = true;
            desktop.Press(dialog, "btnAttachExecute");
            // The exact match on the first test's detach output shows that the box holds only the
            // latest execution's text, not that of earlier ones.
            return desktop.Find<RichTextBox>(dialog, "rtb").Text;
        }

        private static string[] AttachAndDetach(Desktop desktop, MAIN main, string file, params bool[] actions)
        {
            // The dialog callback fills these entries, so they hold values only if the dialog
            // opened and was worked before the caller reads them.
            string[] outputs = new string[actions.Length];
            desktop.OnDialog<DlgAttachDb>(dialog =>
            {
                Pick(desktop, dialog, file);
                for (int i = 0; i < actions.Length; i++) outputs[i] = Execute(desktop, dialog, actions[i]);
            });
            // The press must come after OnDialog, because the dialog timer is what finds the
            // dialog once it shows, works it and closes it.
            desktop.Press(main, "btnAttachDatabase");
            return outputs;
        }

        [Fact]
        public void AttachThenDetachThroughDialog()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("ATTACH"))
            {
                MAIN main = desktop.StartMain(instance.Name);
                string file = Path.GetFullPath("SALES.mdf");
                // An empty file is enough, since the test checks only the statement text, the
                // catalog entry and that the file survives the detach.
                File.WriteAllBytes(file, new byte[0]);

                string[] outputs = AttachAndDetach(desktop, main, file, true, false);

                Assert.Equal("Database Attach: Attempt 1\n\nCREATE DATABASE [SALES] - OK\n\nALTER DATABASE [SALES] - OK\n\n", outputs[0]);
                Assert.Equal("Database Detach\n\nALTER DATABASE [SALES] - OK\n\nDROP DATABASE [SALES] - OK\n\n", outputs[1]);
                Assert.Contains($"master: CREATE DATABASE [SALES] ON (FILENAME = '{file}') FOR ATTACH", instance.Log);
                // The tabs around the name match a whole field in catalog.txt, so this fails only
                // while a SALES entry is listed, not on any text containing SALES.
                Assert.DoesNotContain("\tSALES\t", instance.Catalog);
                Assert.True(File.Exists(file));
                Assert.Empty(desktop.Messages);
            }
        }

        [Fact]
        public void AttachingAttachedFileTakesSecondAttempt()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("REATTACH"))
            {
                MAIN main = desktop.StartMain(instance.Name);
                string file = Path.GetFullPath("SALES.mdf");
                File.WriteAllBytes(file, new byte[0]);

                // The second attach finds SALES still attached from the first, so its output shows
                // attempt 1 failing with "already exists" and attempt 2 detaching and then
                // attaching again.
                string output = AttachAndDetach(desktop, main, file, true, true)[1];

                Assert.StartsWith("Database Attach: Attempt 1\n\nCREATE DATABASE [SALES] - FAILED \nDatabase 'SALES' already exists.", output);
                Assert.EndsWith("Database Attach: Attempt 2\n\nALTER DATABASE [SALES] - OK\n\nDROP DATABASE [SALES] - OK\n\nCREATE DATABASE [SALES] - OK\n\nALTER DATABASE [SALES] - OK\n\n", output);
                Assert.Contains("\tSALES\t", instance.Catalog);
            }
        }

        [Fact]
        public void ExecuteWithoutNameAsksForOne()
        {
            using (Desktop desktop = new Desktop())
            {
                MAIN main = desktop.StartMain("NONAME");

                // An empty path derives no name, so execute answers with a message; it sits at
                // index 1 because start-up already added the no-instance message at index 0.
                AttachAndDetach(desktop, main, "", true);

                Assert.Equal("A database name is required.", desktop.Messages[1]);
            }
        }

        [Fact]
        public void ResetGrantsGrantsToPublicInCore()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("GRANTS"))
            {
                MAIN main = desktop.StartMain(instance.Name);
                // The test folder is the current directory, so the relative name written here is
                // the same file that GetFullPath hands to the dialog.
                File.WriteAllBytes("CORE.mdf", new byte[0]);
                AttachAndDetach(desktop, main, Path.GetFullPath("CORE.mdf"), true);

                // Each grant is logged prefixed with the database it ran in, so every permission
                // is checked against CORE.
                Assert.Equal("Process complete.", desktop.Click(main, "btnResetGrants"));
                foreach (string permission in new[] { "CONNECT", "SELECT", "INSERT", "UPDATE", "DELETE", "EXECUTE" })
                {
                    Assert.Contains($"CORE: GRANT {permission} TO PUBLIC\n", instance.Log);
                }
            }
        }

        [Fact]
        public void ResetGrantsWithoutCoreShowsLoginError()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("NOCORE"))
            {
                MAIN main = desktop.StartMain(instance.Name);

                // With no CORE attached, opening it fails, and the message right after the press
                // carries the server's error text.
                Assert.StartsWith("Cannot open database \"CORE\" requested by the login.", desktop.Click(main, "btnResetGrants"));
            }
        }
    }
}
