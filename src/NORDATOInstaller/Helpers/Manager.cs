/*
 * Holds the silent extract and install command lines for SQL Server Management Studio and its
 * download address, and detects an existing installation by probing registry keys. Initialise sets
 * the command lines. It sets UriX64 only for MSSMSLatest, taking it from the ManagerUri app
 * setting or a default. ManagerExists does not depend on Initialise.
 */
using Microsoft.Win32;
using System.Configuration;
using System.Windows.Forms;
using Nordato.Installer.Enum;

namespace Nordato.Installer.Helpers
{
    internal static class Manager
    {
        public static string CommandLineExtract { get; private set; }
        public static string CommandLineInstall { get; private set; }
        public static string UriX64 { get; set; }

        public static void Initialise(ManagerVersion version)
        {
            // This is a composite format string; {1} sits inside quotes after /X: so a folder path
            // with spaces stays one argument.
            CommandLineExtract = "{0} /X:\"{1}\" /QS";
            CommandLineInstall = "/ACTION=\"Install\" /IACCEPTSQLSERVERLICENSETERMS /QS /FEATURES=\"ADV_SSMS\"";
            // For MSSMS12, the publicly settable UriX64 keeps whatever value it already had.
            if (version == ManagerVersion.MSSMSLatest) UriX64 = ConfigurationManager.AppSettings["ManagerUri"] ?? "https://aka.ms/ssmsfullsetup";
        }

        private static RegistryKey managerRegistry;
        /// <summary>
        /// Opens nine HKLM keys read-only and returns true if any one of them exists. Every key is
        /// probed, and managerRegistry is left holding the last key opened, or null.
        /// </summary>
        public static bool ManagerExists()
        {
            bool result = false;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"Software\Classes\Applications\sqlwb.exe", false);
            if (managerRegistry != null) result = true;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SSMSEE", false);
            if (managerRegistry != null) result = true;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\90\Tools\ClientSetup", false);
            if (managerRegistry != null) result = true;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\100\Tools\ClientSetup", false);
            if (managerRegistry != null) result = true;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\110\Tools\ClientSetup", false);
            if (managerRegistry != null) result = true;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\120\Tools\ClientSetup", false);
            if (managerRegistry != null) result = true;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\130\Tools\ClientSetup", false);
            if (managerRegistry != null) result = true;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\140\Tools\ClientSetup", false);
            if (managerRegistry != null) result = true;
            managerRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\150\Tools\ClientSetup", false);
            if (managerRegistry != null) result = true;
            return result;
        }
    }
}
