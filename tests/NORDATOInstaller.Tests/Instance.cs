/*
 * Installs a named instance by running setup.exe from the test binaries' folder. Given a version,
 * it adds that version to the service's start command, with a restart around the change. Dispose
 * stops the instance through net.exe. Log and Catalog read the files that the server keeps in
 * Data.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Nordato.Installer.Tests
{
    /// <summary>A SQL Server instance installed in the test's folder by the setup stand-in, and stopped at the end.</summary>
    internal sealed class Instance : IDisposable
    {
        public string Name { get; }
        public string Data { get; }

        // With install false, stands for an instance that the program itself installs.
        public Instance(string name, string version = null, bool install = true)
        {
            this.Name = name;
            // Set before the install check, so an instance made with install false still knows its
            // data folder.
            this.Data = Path.GetFullPath(Path.Combine("Microsoft SQL Server", "MSSQL15." + name, "MSSQL", "DATA"));
            if (!install) return;
            Assert.Equal(0, Run("setup.exe", "/QS /ACTION=INSTALL /IACCEPTSQLSERVERLICENSETERMS=TRUE /FEATURES=SQLENGINE /INSTANCENAME=" + name));
            if (version == null) return;
            this.Net("STOP");
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MSSQL$" + name, true))
            {
                // Appends -v to the start command; it takes effect only through the STOP and START
                // around it.
                service.SetValue("ImagePath", service.GetValue("ImagePath") + " -v" + version);
            }
            this.Net("START");
        }

        public string Log => File.ReadAllText(Path.Combine(this.Data, "statements.log"));
        public string Catalog => File.ReadAllText(Path.Combine(this.Data, "catalog.txt"));

        public int Net(string command)
        {
            return Run("net.exe", $"{command} MSSQL${this.Name}");
        }

        private static int Run(string program, string arguments)
        {
            // Starts the program by full path from the test binaries' folder, waits for it and
            // returns its exit code.
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            this.Net("STOP");
        }
    }
}
