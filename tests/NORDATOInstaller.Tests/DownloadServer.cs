using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;

namespace Nordato.Installer.Tests
{
    /// <summary>
    /// The download server of the tests' App.config: Python's http.server on 127.0.0.1:18081, serving the setup
    /// stand-in as both installers (Management Studio under the name of its public address) and a CORE Data Package whose Database/CORE.zip holds placeholder files.
    /// </summary>
    internal sealed class DownloadServer : IDisposable
    {
        private readonly Process server;

        /// <summary>
        /// Resolved against the current directory, so a Desktop must exist first for this to land
        /// in its Folder.
        /// </summary>
        public string Folder { get; } = Path.GetFullPath("www");

        public DownloadServer()
        {
            Directory.CreateDirectory(this.Folder);
            string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe");
            // File.Copy does not overwrite, so only one server can be built per folder.
            File.Copy(setup, Path.Combine(this.Folder, "SQLEXPR_x64_ENU.exe"));
            File.Copy(setup, Path.Combine(this.Folder, "ssmsfullsetup"));
            using (ZipArchive package = ZipFile.Open(Path.Combine(this.Folder, "CORE Data Package.zip"), ZipArchiveMode.Create))
            using (ZipArchive database = new ZipArchive(package.CreateEntry("Database/CORE.zip").Open(), ZipArchiveMode.Create))
            {
                database.CreateEntry("CORE.mdf");
                database.CreateEntry("CORE_log.ldf");
            }

            // Needs python3 on PATH. The port is fixed, so only one server can run at a time.
            this.server = Process.Start(new ProcessStartInfo("python3", $"-m http.server 18081 --bind 127.0.0.1 --directory \"{this.Folder}\"") { UseShellExecute = false, RedirectStandardError = true });
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // Tries 0 to 99 are retried every 100 ms, about 10 s in all. The 101st failure
                    // leaves the constructor as a SocketException.
                    new TcpClient("127.0.0.1", 18081).Close();
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Waits for the exit so the port is free for the next test.
            this.server.Kill();
            this.server.WaitForExit();
        }
    }
}
