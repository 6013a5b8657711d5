/*
 * Builds the installer's folders under the all-users Documents folder and the address of the data
 * package. All four properties stay null until Initialise runs.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace Nordato.Installer.Helpers
{
    internal static class Paths
    {
        public static string Download { get; private set; }
        public static string Extract { get; private set; }
        public static string Data { get; private set; }
        public static string DataUri { get; private set; }

        public static void Initialise()
        {
            Download = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Nordato", "DOWNLOADS");
            // Extraction happens in a subfolder of the downloads folder, for example
            // ...\Nordato\DOWNLOADS\EXTRACT.
            Extract = Path.Combine(Download, "EXTRACT");
            Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Nordato", "DATA");
            // The DataUri app setting overrides the default address.
            DataUri = ConfigurationManager.AppSettings["DataUri"] ?? "https://www.files.example/!Downloads/Data/CORE Data Package.zip";
        }
    }
}
