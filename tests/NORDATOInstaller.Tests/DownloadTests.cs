/*
 * Drives the main form's download, install, cancel, cleanup and folder buttons against the local
 * download server and, where needed, an Instance. It then checks button texts, messages and files
 * under the Nordato folder in the test's directory. WaitForText requires two things: the button
 * shows the given text, and btnRefresh is enabled again, which is taken as the end of the
 * program's follow-up check.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Nordato.Installer.Tests
{
    public class DownloadTests
    {
        private static void WaitForText(Desktop desktop, MAIN main, string button, string text)
        {
            desktop.WaitFor(() => desktop.Find<Button>(main, button).Text == text && desktop.Find<Button>(main, "btnRefresh").Enabled);
        }

        [Fact]
        public void ServerDownloadAndInstallInstallsInstance()
        {
            using (Desktop desktop = new Desktop())
            using (new DownloadServer())
            using (new Instance("DOWNLOADED", install: false))
            {
                // Installs another instance and stops it at once, so a stopped instance is already
                // registered when the program runs its own install.
                new Instance("REGISTEREDBEFORE").Dispose();
                MAIN main = desktop.StartMain("DOWNLOADED");

                desktop.Press(main, "btnServer");
                WaitForText(desktop, main, "btnServer", "Installed");

                Assert.Single(desktop.Messages);
                // The setup is expected in an EXTRACT folder named after the downloaded file.
                Assert.True(File.Exists(Path.Combine("Nordato", "DOWNLOADS", "EXTRACT", "SQLEXPR_x64_ENU.exe", "SETUP.EXE")));
                Button data = desktop.Find<Button>(main, "btnData");
                Assert.True(data.Enabled);
                Assert.Equal("Download && Install", data.Text);
            }
        }

        [Fact]
        public void DataPackageDownloadAndInstallAttachesCore()
        {
            using (Desktop desktop = new Desktop())
            using (new DownloadServer())
            using (Instance instance = new Instance("DATAPACKAGE"))
            {
                MAIN main = desktop.StartMain(instance.Name);
                // What an earlier install left in the data folder: extracting again replaces it.
                Directory.CreateDirectory(Path.Combine("Nordato", "DATA", "Database"));
                // Zero bytes is not a valid zip, so the attach below can succeed only if the
                // package's copy has replaced this file.
                File.WriteAllText(Path.Combine("Nordato", "DATA", "Database", "CORE.zip"), "");

                desktop.Press(main, "btnData");
                WaitForText(desktop, main, "btnData", "Installed");

                Assert.Contains("Start Exit Code: 0", Assert.Single(desktop.Messages));
                // Together these trace the package install: CORE.mdf is copied into the instance's
                // data folder and attached, CLR is enabled, the current Windows user is inserted
                // into _user, and grants are given to PUBLIC.
                Assert.True(File.Exists(Path.Combine(instance.Data, "CORE.mdf")));
                Assert.Contains($"master: CREATE DATABASE [CORE] ON (FILENAME='{Path.Combine(instance.Data, "CORE.mdf")}') FOR ATTACH", instance.Log);
                Assert.Contains("option\tclr enabled\t1\t1", instance.Catalog);
                Assert.Contains($"CORE: INSERT INTO [_user] ([WIN_ID],[Name],[Email],[Active]) VALUES (@WIN_ID,@Name,@Email,@Active) @WIN_ID={System.Environment.UserName}", instance.Log);
                Assert.Contains("CORE: GRANT EXECUTE TO PUBLIC", instance.Log);
                Assert.False(desktop.Find<Button>(main, "btnData").Enabled);
            }
        }

        [Fact]
        public void ManagerDownloadThenInstall()
        {
            using (Desktop desktop = new Desktop())
            using (new DownloadServer())
            {
                MAIN main = desktop.StartMain("NOINSTANCE");

                // The first press downloads, after which the button reads Install. The assertion
                // right after the second press relies on that install having finished before Press
                // returns.
                desktop.Press(main, "btnManager");
                WaitForText(desktop, main, "btnManager", "Install");
                desktop.Press(main, "btnManager");

                Assert.Equal("Installed", desktop.Find<Button>(main, "btnManager").Text);
                Assert.Single(desktop.Messages);
            }
        }

        [Fact]
        public void DownloadThatAnswers404ShowsError()
        {
            using (Desktop desktop = new Desktop())
            using (DownloadServer server = new DownloadServer())
            {
                // Deleting the file makes the server answer 404 for the management tools download.
                File.Delete(Path.Combine(server.Folder, "ssmsfullsetup"));
                MAIN main = desktop.StartMain("NOINSTANCE");

                Assert.Contains("404", desktop.Click(main, "btnManager"));
                // The failed download must leave no file under the name it saves to.
                Assert.False(File.Exists(Path.Combine("Nordato", "DOWNLOADS", "SSMS-Setup-ENU.exe")));
            }
        }

        [Fact]
        public void ClickDuringDownloadCancelsIt()
        {
            using (Desktop desktop = new Desktop())
            using (DownloadServer server = new DownloadServer())
            {
                foreach (string file in new[] { "SQLEXPR_x64_ENU.exe", "ssmsfullsetup" })
                {
                    // 256 << 20 is 256 × 1,048,576 = 268,435,456 bytes. SetLength pads the copied
                    // setup with zeros, so the second press lands while the download is still
                    // running.
                    using (FileStream large = File.OpenWrite(Path.Combine(server.Folder, file))) large.SetLength(256 << 20);
                }
                MAIN main = desktop.StartMain("NOINSTANCE");

                foreach (string button in new[] { "btnServer", "btnManager" })
                {
                    // The first press starts the download and the second, straight after, cancels
                    // it; waiting for Cancelled keeps the two buttons from overlapping.
                    desktop.Press(main, button);
                    desktop.Press(main, button);
                    WaitForText(desktop, main, button, "Cancelled");
                }

                // A cancelled download must not leave its partial file behind.
                Assert.False(File.Exists(Path.Combine("Nordato", "DOWNLOADS", "SQLEXPR_x64_ENU.exe")));
                Assert.False(File.Exists(Path.Combine("Nordato", "DOWNLOADS", "SSMS-Setup-ENU.exe")));
            }
        }

        [Fact]
        public void CleanupRemovesExtractedInstallers()
        {
            using (Desktop desktop = new Desktop())
            {
                MAIN main = desktop.StartMain("NOINSTANCE");
                // A folder is made by hand so cleanup has an extraction to remove, while DOWNLOADS
                // itself must remain.
                Directory.CreateDirectory(Path.Combine("Nordato", "DOWNLOADS", "EXTRACT", "SSMS-Setup-ENU.exe"));

                desktop.Press(main, "btnCleanup");

                Assert.False(Directory.Exists(Path.Combine("Nordato", "DOWNLOADS", "EXTRACT")));
                Assert.True(Directory.Exists(Path.Combine("Nordato", "DOWNLOADS")));
            }
        }

        [Fact]
        public void DownloadsWithoutFolderSaysSo()
        {
            using (Desktop desktop = new Desktop())
            {
                MAIN main = desktop.StartMain("NOINSTANCE");

                // The fresh test folder has no Nordato\DOWNLOADS, so the button answers with a
                // message.
                Assert.Equal("The downloads folder does not exist.", desktop.Click(main, "btnShowDownloads"));
            }
        }
    }
}
