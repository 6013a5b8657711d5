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
                Assert.Equal("Download && Install", server.Text);
                Assert.False(desktop.Find<Button>(main, "btnData").Enabled);
            }
        }
    }
}
