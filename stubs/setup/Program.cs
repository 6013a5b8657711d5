// Stand-in for the SQL Server Express and Management Studio setup programs (served as SQLEXPR_x64_ENU.exe and
// SSMS-Setup-ENU.exe). `/X:"FOLDER"` extracts it as FOLDER/SETUP.EXE. As SETUP.EXE, with the licence terms accepted:
// /FEATURES=SQLENGINE /INSTANCENAME=NAME installs the sqlservr stand-in (carried inside) under
// Program Files/Microsoft SQL Server/MSSQL15.NAME/MSSQL, registers the instance and its service, and starts it with
// net.exe (found on PATH); /FEATURES=ADV_SSMS records Management Studio's ClientSetup key.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Stubs.Setup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string extract = args.FirstOrDefault(a => a.StartsWith("/X:", StringComparison.OrdinalIgnoreCase));
            if (extract != null)
            {
                Directory.CreateDirectory(extract.Substring(3));
                File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(extract.Substring(3), "SETUP.EXE"), true);
                return 0;
            }

            Dictionary<string, string> options = args.Where(a => a.StartsWith("/")).Select(a => a.Substring(1).Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0].ToUpperInvariant(), p => p.Length > 1 ? p[1] : "TRUE");
            string value;
            if (!options.TryGetValue("IACCEPTSQLSERVERLICENSETERMS", out value) || !value.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
            {
                return Fail("The /IACCEPTSQLSERVERLICENSETERMS command line parameter is missing or has not been set to true. By specifying this parameter, you acknowledge that you accept the SQL Server license terms.");
            }
            if (!options.TryGetValue("ACTION", out value) || !value.Equals("INSTALL", StringComparison.OrdinalIgnoreCase))
            {
                return Fail("The setting 'ACTION' is missing or has a value that is not supported.");
            }

            options.TryGetValue("FEATURES", out value);
            if ("ADV_SSMS".Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                // Only the empty key is created and no files are installed, unlike Management
                // Studio's setup.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\150\Tools\ClientSetup").Close();
                return 0;
            }
            // Only one feature name is accepted, where SQL Server's setup takes a comma-separated
            // list such as SQLENGINE,REPLICATION.
            if (!"SQLENGINE".Equals(value, StringComparison.OrdinalIgnoreCase)) return Fail($"The specified feature '{value}' is not valid.");

            string instance;
            if (!options.TryGetValue("INSTANCENAME", out instance)) return Fail("The INSTANCENAME command line value was not specified.");
            using (RegistryKey names = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            {
                if (names.GetValue(instance) != null) return Fail($"The instance name '{instance}' is already in use. To continue, specify a unique instance name.");

                string root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft SQL Server", "MSSQL15." + instance, "MSSQL"));
                string binn = Directory.CreateDirectory(Path.Combine(root, "Binn")).FullName;
                string data = Directory.CreateDirectory(Path.Combine(root, "DATA")).FullName;
                // Only the server executable is written here. The server creates the system
                // database files itself on its first start, while SQL Server's setup installs
                // them.
                using (Stream server = Assembly.GetExecutingAssembly().GetManifestResourceStream("sqlservr.exe"))
                using (FileStream file = File.Create(Path.Combine(binn, "sqlservr.exe")))
                {
                    server.CopyTo(file);
                }

                using (RegistryKey service = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\MSSQL$" + instance))
                {
                    service.SetValue("ImagePath", $"\"{Path.Combine(binn, "sqlservr.exe")}\" -s{instance} -d\"{Path.Combine(data, "master.mdf")}\"");
                    service.SetValue("DisplayName", $"SQL Server ({instance})");
                }
                names.SetValue(instance, "MSSQL15." + instance);
            }

            Process net = Process.Start(new ProcessStartInfo("net.exe", $"START \"MSSQL${instance}\"") { UseShellExecute = false });
            net.WaitForExit();
            return net.ExitCode;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return -2068643839;
        }
    }
}
