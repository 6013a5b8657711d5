/*
 * Describes one local named SQL Server instance: its server-level connection string, the minimum
 * accepted version, the setup command lines and the x64 download address. Initialise must run
 * first. Version and UriX64 are set only for SQLEXPRESS2019, so for the other value VersionCheck
 * returns false and ServerUri returns null. VersionCheck compares the running engine's version
 * with that minimum. ConfigureCLR enables CLR integration and then calls Restart, which stops and
 * starts the instance's Windows service.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Nordato.Installer.Enum;

namespace Nordato.Installer.Helpers
{
    internal static class Server
    {
        public static string Connection { get; private set; }
        public static string Instance { get; private set; }
        public static string Version { get; private set; }
        public static string CommandLineExtract { get; private set; }
        public static string CommandLineInstall { get; private set; }
        private static string UriX64 { get; set; }

        public static void Initialise(string instance, ServerVersion version)
        {
            Instance = instance;
            // The string names no database, so it can connect before the target database exists.
            Connection = $"Data Source=(local)\\{instance};Trusted_Connection=True";
            CommandLineExtract = "{0} /X:\"{1}\" /QS";
            // Runs a silent, engine-only setup of the given instance and also sets the SQL Server
            // Browser service to start automatically.
            CommandLineInstall = $"/QS /ACTION=\"INSTALL\" /IACCEPTSQLSERVERLICENSETERMS=\"TRUE\" /FEATURES=SQLENGINE /INSTANCENAME=\"{instance}\" /BROWSERSVCSTARTUPTYPE=\"AUTOMATIC\"";

            if (version == ServerVersion.SQLEXPRESS2019)
            {
                // This is the minimum product version VersionCheck accepts; the ServerUri app
                // setting can override the default download address.
                Version = "15.0.2000.5";
                UriX64 = ConfigurationManager.AppSettings["ServerUri"] ?? "https://download.microsoft.com/download/7/c/1/7c14e92e-bdcb-4f89-b7cf-93543e7112d1/SQLEXPR_x64_ENU.exe";
            }
        }

        public static bool VersionCheck()
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(Connection))
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        connection.Open();
                        command.Connection = connection;
                        command.CommandText = "SELECT SERVERPROPERTY('productversion')";
                        object result = command.ExecuteScalar();
                        if (result != null)
                        {
                            Version ver1 = new Version(Version);
                            Version ver2 = new Version(result.ToString());
                            // Compares part by part: against 15.0.2000.5, an installed 15.0.4123.1
                            // gives true, 14.0.1000.169 gives false, and an equal version passes.
                            return ver2.CompareTo(ver1) >= 0;
                        }
                        return false;
                    }
                }
            }
            catch
            {
                // Any failure, including an unreachable instance or a version string that cannot
                // be parsed, counts as not meeting the minimum.
                return false;
            }
        }

        public static void ConfigureCLR(bool showMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(Connection))
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        connection.Open();
                        command.Connection = connection;
                        // Show advanced options goes first because clr strict security is an
                        // advanced option. Each RECONFIGURE applies the value just set.
                        command.CommandText = "sp_configure 'show advanced options', 1";
                        command.ExecuteNonQuery();
                        command.CommandText = "RECONFIGURE";
                        command.ExecuteNonQuery();
                        command.CommandText = "sp_configure 'clr enabled', 1";
                        command.ExecuteNonQuery();
                        command.CommandText = "RECONFIGURE";
                        command.ExecuteNonQuery();
                        // With strict security off, the engine treats CLR assemblies by their
                        // declared permission set.
                        command.CommandText = "sp_configure 'clr strict security', 0";
                        command.ExecuteNonQuery();
                        command.CommandText = "RECONFIGURE";
                        command.ExecuteNonQuery();
                    }
                }
                // The service restarts only after all six statements succeed. An exception here or
                // inside Restart shows one error box.
                Restart("Configure CLR");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Configure CLR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stops and then starts the Windows service MSSQL$&lt;instance&gt;, for example
        /// MSSQL$SQLEXPRESS, through hidden net.exe runs. Exit codes are not checked, so the start
        /// runs even if the stop failed. Both results appear in one box under the caller's title.
        /// </summary>
        public static void Restart(string title)
        {
            Process process = Process.Start(new ProcessStartInfo("net.exe", string.Format("STOP \"MSSQL${0}\"", Instance)) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            process.WaitForExit();
            string outputStop = process.StandardOutput.ReadToEnd();
            string errorStop = process.StandardError.ReadToEnd();
            int exitCodeStop = process.ExitCode;
            process.Close();
            process = Process.Start(new ProcessStartInfo("net.exe", string.Format("START \"MSSQL${0}\"", Instance)) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            process.WaitForExit();
            string outputStart = process.StandardOutput.ReadToEnd();
            string errorStart = process.StandardError.ReadToEnd();
            int exitCodeStart = process.ExitCode;
            // Empty output or error text is shown as (none).
            MessageBox.Show(string.Format("Stop Output: {0}\nStop Error: {1}\nStop Exit Code: {2}\n\n" + "Start Output: {3}\nStart Error: {4}\nStart Exit Code: {5}",
                string.IsNullOrEmpty(outputStop) ? "(none)" : outputStop.Trim(),
                string.IsNullOrEmpty(errorStop) ? "(none)" : errorStop.Trim(),
                exitCodeStop,
                string.IsNullOrEmpty(outputStart) ? "(none)" : outputStart.Trim(),
                string.IsNullOrEmpty(errorStart) ? "(none)" : errorStart.Trim(),
                exitCodeStart), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            process.Close();
        }

        public static string ServerFileName()
        {
            // Windows treats '/' as a path separator, so the file name comes from the URI:
            // .../SQLEXPR_x64_ENU.exe gives SQLEXPR_x64_ENU.exe. On 32-bit systems the method
            // returns null.
            if (Environment.Is64BitOperatingSystem) return Path.GetFileName(UriX64);
            return null;
        }

        public static string ServerFilePath(string downloadPath)
        {
            // Places that file name in the caller's download folder; on 32-bit systems the method
            // returns null.
            if (Environment.Is64BitOperatingSystem) return Path.Combine(downloadPath, Path.GetFileName(UriX64));
            return null;
        }
        public static string ServerUri()
        {
            if (Environment.Is64BitOperatingSystem) return UriX64;
            return null;
        }
    }
}
