/*
 * Checks what the main form shows once its start-up check ends. With no instance answering, it
 * shows one message, the server button offers an install and the data button is off. With a
 * running instance, it shows no message and offers the data package. With an instance whose server
 * reports version 14, it shows one refusal and withholds the data package. Each test works in its
 * own Desktop folder, and any Instance is stopped when its using block ends.
 */
using System.Windows.Forms;
using Xunit;

namespace Nordato.Installer.Tests
{
    public class CheckTests
    {
        [Fact]
        public void CheckWithoutInstanceOffersServerInstall()
        {
            using (Desktop desktop = new Desktop())
            {
                MAIN main = desktop.StartMain("NOINSTANCE");

                Assert.StartsWith("SQL Server could not be detected.", Assert.Single(desktop.Messages));
                Button server = desktop.Find<Button>(main, "btnServer");
                Assert.True(server.Enabled);
                // The ampersand is doubled because WinForms reads a single one in button text as a
                // mnemonic marker, so this is the text that displays as one ampersand.
                Assert.Equal("Download && Install", server.Text);
                Assert.False(desktop.Find<Button>(main, "btnData").Enabled);
            }
        }

        [Fact]
        public void CheckFindsInstanceAndOffersDataPackage()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("CHECK"))
            {
                MAIN main = desktop.StartMain(instance.Name);

                Assert.Empty(desktop.Messages);
                Assert.Equal("Installed", desktop.Find<Button>(main, "btnServer").Text);
                Button data = desktop.Find<Button>(main, "btnData");
                Assert.True(data.Enabled);
                Assert.Equal("Download && Install", data.Text);
            }
        }

        [Fact]
        public void CheckRefusesInstanceOlderThan2019()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("OLDVERSION", "14.0.1000.169"))
            {
                MAIN main = desktop.StartMain(instance.Name);

                Assert.Equal("The installed version of SQL Server is older than 2019 and must be manually upgraded.", Assert.Single(desktop.Messages));
                Assert.Equal("Installed", desktop.Find<Button>(main, "btnServer").Text);
                Assert.False(desktop.Find<Button>(main, "btnData").Enabled);
            }
        }
    }
}
