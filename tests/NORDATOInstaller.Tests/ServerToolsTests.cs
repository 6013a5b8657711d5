/*
 * Checks the server tools buttons. Restarting shows net.exe's stop and start output, and the
 * instance then answers a refresh with no new message. Enabling CLR sets three options in the
 * catalog and restarts the server. With the server stopped, the CLR button shows only an error.
 */
using Xunit;

namespace Nordato.Installer.Tests
{
    public class ServerToolsTests
    {
        [Fact]
        public void RestartServerShowsNetOutputAndServerAnswersAgain()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("RESTART"))
            {
                MAIN main = desktop.StartMain(instance.Name);

                string message = desktop.Click(main, "btnRestartServer");

                Assert.Contains("Stop Output: The SQL Server (RESTART) service is stopping.\nThe SQL Server (RESTART) service was stopped successfully.\nStop Error: (none)\nStop Exit Code: 0", message);
                Assert.Contains("Start Output: The SQL Server (RESTART) service is starting.\nThe SQL Server (RESTART) service was started successfully.\nStart Error: (none)\nStart Exit Code: 0", message);
                // The refresh must end without adding a message, which shows that the restarted
                // instance answers again.
                desktop.Find<System.Windows.Forms.Button>(main, "btnRefresh").PerformClick();
                desktop.WaitFor(() => desktop.Find<System.Windows.Forms.Button>(main, "btnRefresh").Enabled);
                Assert.Single(desktop.Messages);
            }
        }

        [Fact]
        public void ConfigureClrEnablesClrAndRestarts()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("CLR"))
            {
                MAIN main = desktop.StartMain(instance.Name);

                string message = desktop.Click(main, "btnEnableCLR");

                Assert.Contains("Start Exit Code: 0", message);
                Assert.Contains("option\tshow advanced options\t1\t1", instance.Catalog);
                Assert.Contains("option\tclr enabled\t1\t1", instance.Catalog);
                Assert.Contains("option\tclr strict security\t0\t0", instance.Catalog);
            }
        }

        [Fact]
        public void ConfigureClrWithServerStoppedShowsErrorWithoutRestart()
        {
            using (Desktop desktop = new Desktop())
            using (Instance instance = new Instance("CLRSTOPPED"))
            {
                MAIN main = desktop.StartMain(instance.Name);
                // Stopped behind the program's back, after its start-up check has already found
                // the instance running.
                instance.Net("STOP");

                string message = desktop.Click(main, "btnEnableCLR");

                Assert.DoesNotContain("Exit Code", message);
                Assert.Single(desktop.Messages);
                // A second STOP exits with 2, which shows the button did not start the service
                // again.
                Assert.Equal(2, instance.Net("STOP"));
            }
        }
    }
}
