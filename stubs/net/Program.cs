// Stand-in for Windows' net.exe service control: `net STOP|START SERVICE` for services that the setup stand-in
// recorded under HKLM\SYSTEM\CurrentControlSet\Services (ImagePath, DisplayName). START runs the ImagePath and
// returns once the server has written its process id (DATA/sqlservr.pid, DATA from its -d argument); STOP ends it.
// Messages and exit codes are net.exe's own. Linux only: a process is alive while /proc/PID/cmdline names sqlservr.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Stubs.Net
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any argument count other than two gives the syntax text, so `net start` alone fails
            // here, where net.exe lists the started services.
            string command = args.Length == 2 ? args[0].ToUpperInvariant() : "";
            if (command != "STOP" && command != "START")
            {
                Console.Error.WriteLine("The syntax of this command is:\n\nNET\n    [ ACCOUNTS | COMPUTER | CONFIG | CONTINUE | FILE | GROUP | HELP |\n      HELPMSG | LOCALGROUP | PAUSE | SESSION | SHARE | START |\n      STATISTICS | STOP | TIME | USE | USER | VIEW ]");
                return 1;
            }

            string imagePath, displayName;
            // The service is looked up only by its key name, while net.exe also accepts the
            // display name.
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + args[1]))
            {
                imagePath = service?.GetValue("ImagePath") as string;
                displayName = service?.GetValue("DisplayName") as string ?? args[1];
            }
            if (imagePath == null) return Fail("The service name is invalid.", 2185);

            Match image = Regex.Match(imagePath, "^\"([^\"]+)\"\\s*(.*)$");
            string pidFile = Path.Combine(Path.GetDirectoryName(Regex.Match(image.Groups[2].Value, "-d\"?([^\"]+)").Groups[1].Value), "sqlservr.pid");
            int pid = File.Exists(pidFile) ? int.Parse(File.ReadAllText(pidFile)) : 0;

            if (command == "STOP")
            {
                if (!Alive(pid)) return Fail($"The {displayName} service is not started.", 3521);
                Console.WriteLine($"The {displayName} service is stopping.");
                // Kills the process outright, while net.exe sends the service a stop request
                // through the Service Control Manager.
                Process.GetProcessById(pid).Kill();
                while (Alive(pid)) Thread.Sleep(50);
                File.Delete(pidFile);
                Console.WriteLine($"The {displayName} service was stopped successfully.\n");
                return 0;
            }

            if (Alive(pid)) return Fail("The requested service has already been started.", 2182);
            File.Delete(pidFile);
            Console.WriteLine($"The {displayName} service is starting.");
            Process server = Process.Start(new ProcessStartInfo(image.Groups[1].Value, image.Groups[2].Value) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            while (!File.Exists(pidFile) && !server.HasExited) Thread.Sleep(50);
            if (server.HasExited)
            {
                Console.WriteLine($"The {displayName} service could not be started.\n");
                return Fail($"A service specific error occurred: {server.ExitCode}.", 3547);
            }
            Console.WriteLine($"The {displayName} service was started successfully.\n");
            return 0;
        }

        private static int Fail(string message, int helpMessage)
        {
            Console.Error.WriteLine($"{message}\n\nMore help is available by typing NET HELPMSG {helpMessage}.\n");
            return 2;
        }

        private static bool Alive(int pid)
        {
            string cmdline = $"/proc/{pid}/cmdline";
            return pid > 0 && File.Exists(cmdline) && File.ReadAllText(cmdline).Contains("sqlservr");
        }
    }
}
