/*
 * Drives a setup window that detects a SQL Server instance and then downloads, extracts and
 * installs three pieces: the server, a zipped data package with its database, and a management
 * tool. When the form is shown, RefreshChecks rebuilds the helpers and web clients and runs a
 * background registry check for the configured instance; when that check completes, it sets the
 * server and data buttons. Each piece has a Stage field that moves between Inactive, Download,
 * Cancel and Install. That field is shared by the piece's button click, its WebClient progress and
 * completion handlers, and its install method. Installers run as child processes that the UI
 * thread waits on, and a finished server install triggers a fresh check.
 */
namespace Nordato.Installer {
    public class MAIN : System.Windows.Forms.Form {
        /// <summary>
        /// Progress dialog built in Initialise, fed by Checks_ProgressChanged and disposed in
        /// Checks_RunWorkerCompleted, so each refresh gets a new one.
        /// </summary>
        private Nordato.Installer.Dialogs.DlgWait wait;

        /// <summary>
        /// Runs the registry lookup off the UI thread; its Result is a bool saying whether the
        /// configured instance was found.
        /// </summary>
        private System.ComponentModel.BackgroundWorker checker;
        /// <summary>
        /// One web client per piece, so each download has its own progress and completion handlers
        /// and can be cancelled on its own; Initialise recreates all three.
        /// </summary>
        private System.Net.WebClient wcServer;
        private System.Net.WebClient wcData;
        private System.Net.WebClient wcManager;

        /// <summary>
        /// Per-piece state: in Inactive a click starts a download or install, in Download a click
        /// asks to cancel, Cancel is acted on by the next progress event, and in Install a click
        /// reruns the install step.
        /// </summary>
        private Nordato.Installer.Enum.Stage serverStage;
        private Nordato.Installer.Enum.Stage dataStage;

        private Nordato.Installer.Enum.Stage managerStage;

        #region " Form Events "

        /// <summary>
        /// Builds the controls only; detection starts from MAIN_Shown.
        /// </summary>
        public MAIN() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shown fires once, after the first display, and this is where the first check starts.
        /// </summary>
        private void MAIN_Shown(object sender, System.EventArgs e) {
            this.RefreshChecks();
        }

        #endregion

        #region " Methods "

        /// <summary>
        /// Must run before the checker is started, because it creates the worker and the web
        /// clients that the handlers below use. The server helper is rebuilt from the current
        /// server-name text, so editing that box and pressing Refresh checks a different instance.
        /// The refresh, server and data buttons are disabled here and set again by the check's
        /// completion; the management button is left as it is.
        /// </summary>
        private void Initialise() {
            this.wait = new Nordato.Installer.Dialogs.DlgWait(this);

            this.btnRefresh.Enabled = false;
            this.btnServer.Enabled = false;
            this.btnData.Enabled = false;

            Nordato.Installer.Helpers.Paths.Initialise();
            Nordato.Installer.Helpers.Manager.Initialise(Nordato.Installer.Enum.ManagerVersion.MSSMSLatest);
            Nordato.Installer.Helpers.Server.Initialise(this.txtServerName.Text, Nordato.Installer.Enum.ServerVersion.SQLEXPRESS2019);
            Nordato.Installer.Helpers.Database.Initialise("CORE");

            // Process-wide settings that apply to every later WebClient request, so the downloads
            // negotiate TLS 1.2.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Handlers are attached to freshly created clients, so each client carries one
            // subscription per event.
            this.wcServer = new System.Net.WebClient();
            this.wcServer.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.Server_Completed);
            this.wcServer.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(this.Server_ProgressChanged);

            this.wcData = new System.Net.WebClient();
            this.wcData.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.Data_DownloadFileCompleted);
            this.wcData.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(this.Data_DownloadProgressChanged);

            this.wcManager = new System.Net.WebClient();
            this.wcManager.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.Manager_DownloadFileCompleted);
            this.wcManager.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(this.Manager_DownloadProgressChanged);

            // WorkerReportsProgress must be true, or the ReportProgress calls in Checks_DoWork
            // throw InvalidOperationException.
            this.checker = new System.ComponentModel.BackgroundWorker();
            this.checker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.Checks_DoWork);
            this.checker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Checks_ProgressChanged);
            this.checker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.Checks_RunWorkerCompleted);
            this.checker.WorkerReportsProgress = true;
        }

        /// <summary>
        /// Initialise must come first because it builds the worker that this starts.
        /// </summary>
        private void RefreshChecks() {
            this.Initialise();
            this.checker.RunWorkerAsync();
        }

        #endregion

        #region " Background Worker: Checks "

        /// <summary>
        /// Runs on a pool thread. It reports 50 and 100 to the wait dialog around a scan of the SQL
        /// Server instance-name key, where each value name is an installed instance. Example: with
        /// values MSSQLSERVER and SQLEXPRESS and Server.Instance equal to SQLEXPRESS, the loop sets
        /// Result to true; the comparison is exact and case-sensitive.
        /// </summary>
        private void Checks_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            try {
                // Preset to false so a missing key or no match still gives the completion
                // handler's bool cast a definite value.
                e.Result = false;

                this.checker.ReportProgress(50);

                // Choosing the view by OS bitness lets a 32-bit process read the 64-bit hive,
                // where a 64-bit server registers its instances; otherwise the lookup would be
                // redirected to the 32-bit view.
                Microsoft.Win32.RegistryView registryView = System.Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32;
                using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView)) {
                    // Opened read-only. A null key means no instance of any name is registered,
                    // and Result stays false.
                    using (Microsoft.Win32.RegistryKey instanceKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false))

                    if (instanceKey != null) {
                        foreach (string instanceName in instanceKey.GetValueNames()) {
                            if (instanceName == Nordato.Installer.Helpers.Server.Instance) {
                                e.Result = true;
                            }
                        }
                    }
                }
            } catch (System.Exception ex) {
                // Any failure counts as not installed once the error has been shown.
                System.Windows.Forms.MessageBox.Show(ex.Message, "Get Servers", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                e.Result = false;
            }

            // Reported even after an exception, so the dialog always reaches full.
            this.checker.ReportProgress(100);
        }

        /// <summary>
        /// Raised on the UI thread, so the dialog can be updated directly.
        /// </summary>
        private void Checks_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
            this.wait.Progress(e.ProgressPercentage);
        }

        /// <summary>
        /// Back on the UI thread, this turns the bool into button states. Data is first reset to
        /// not installed, with its button enabled. The database is checked only when the server
        /// exists and passes the version check. Otherwise the data button is disabled, since
        /// attaching the data needs a server. In every branch, Refresh is re-enabled and the wait
        /// dialog is closed at the end.
        /// </summary>
        private void Checks_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            this.ServerInstalled((bool) e.Result);
            this.DataInstalled(false);

            if ((bool) e.Result) {
                if (Nordato.Installer.Helpers.Server.VersionCheck()) {
                    this.DataInstalled(Nordato.Installer.Helpers.Database.Exists());
                } else {
                    this.btnData.Enabled = false;
                    System.Windows.Forms.MessageBox.Show("The installed version of SQL Server is older than 2019 and must be manually upgraded.");
                }
            } else {
                this.btnData.Enabled = false;
                System.Windows.Forms.MessageBox.Show("SQL Server could not be detected.\nClick the Download & Install button.", "SQL Server Install Check", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }

            this.btnRefresh.Enabled = true;

            this.wait.Dispose();
        }

        #endregion

        #region " Server "

        /// <summary>
        /// One button serves start, cancel and resume, and the action depends on serverStage; a
        /// click in the Cancel stage does nothing. The download folder is created first because the
        /// download writes into it.
        /// </summary>
        private void btnServer_Click(object sender, System.EventArgs e) {
            if (!System.IO.Directory.Exists(Nordato.Installer.Helpers.Paths.Download)) {
                System.IO.Directory.CreateDirectory(Nordato.Installer.Helpers.Paths.Download);
            }

            if (this.serverStage == Nordato.Installer.Enum.Stage.Inactive) {
                this.ServerDownload();
            } else if (this.serverStage == Nordato.Installer.Enum.Stage.Download) {
                // Cancel is only requested here; the web client is told to stop on its next
                // progress event.
                this.serverStage = Nordato.Installer.Enum.Stage.Cancel;
                this.btnServer.Text = "Cancelling...";
            } else if (this.serverStage == Nordato.Installer.Enum.Stage.Install) {
                this.ServerInstall();
            }
        }

        /// <summary>
        /// Completes a pending cancel request: CancelAsync makes the completion event fire with
        /// Cancelled set. ProgressPercentage runs from 0 to 100, matching the bar's default range.
        /// </summary>
        private void Server_ProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e) {
            if (this.serverStage == Nordato.Installer.Enum.Stage.Cancel) {
                this.wcServer.CancelAsync();
                this.btnServer.Text = "Cancelling...";
            }

            this.pbServer.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// There are three outcomes. A cancel deletes the partial file and returns to Inactive,
        /// success goes straight to ServerInstall, and an error deletes the file and shows the
        /// message. Removing a partial file matters because ServerDownload treats any existing file
        /// as a finished download.
        /// </summary>
        private void Server_Completed(object sender, System.ComponentModel.AsyncCompletedEventArgs e) {
            if (e.Cancelled) {
                this.serverStage = Nordato.Installer.Enum.Stage.Inactive;

                this.btnServer.Text = "Cancelled";

                string installerFilePath = Nordato.Installer.Helpers.Server.ServerFilePath(Nordato.Installer.Helpers.Paths.Download);
                if (string.IsNullOrEmpty(installerFilePath)) {
                    return;
                }

                if (System.IO.File.Exists(installerFilePath)) {
                    System.IO.File.Delete(installerFilePath);
                }
            } else if (!e.Cancelled && e.Error == null) {
                this.ServerInstall();
            } else {
                this.serverStage = Nordato.Installer.Enum.Stage.Inactive;
                System.IO.File.Delete(Nordato.Installer.Helpers.Server.ServerFilePath(Nordato.Installer.Helpers.Paths.Download));
                System.Windows.Forms.MessageBox.Show(e.Error.Message);
            }
        }

        /// <summary>
        /// An existing installer file skips the download and goes straight to install. The stage
        /// can be set after DownloadFileAsync because that call only starts the transfer; its
        /// events are raised later through the UI message loop.
        /// </summary>
        private void ServerDownload() {
            try {
                string installerFilePath = Nordato.Installer.Helpers.Server.ServerFilePath(Nordato.Installer.Helpers.Paths.Download);

                // An empty path from the helper ends the click with no change of stage.
                if (string.IsNullOrEmpty(installerFilePath)) {
                    return;
                }

                if (System.IO.File.Exists(installerFilePath)) {
                    this.ServerInstall();
                } else {
                    this.wcServer.DownloadFileAsync(new System.Uri(Nordato.Installer.Helpers.Server.ServerUri()), installerFilePath);
                    this.serverStage = Nordato.Installer.Enum.Stage.Download;
                    this.btnServer.Text = "Downloading...";
                }
            } catch (System.Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Server Download", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs two blocking child processes. First the downloaded package runs with the helper's
        /// extract arguments, then the extracted SETUP.EXE runs with the install arguments.
        /// Extraction is skipped when SETUP.EXE already exists, so a rerun reuses earlier output.
        /// The bar moves to 33, then 66, then to whatever the recheck finds. The finally block runs
        /// even on the early return or an error: it resets the stage and reruns detection, which
        /// also rebuilds the helpers and web clients.
        /// </summary>
        private void ServerInstall() {
            try {
                this.pbServer.Value = 33;
                this.serverStage = Nordato.Installer.Enum.Stage.Install;
                this.btnServer.Text = "Extracting...";

                string installerFileName = Nordato.Installer.Helpers.Server.ServerFileName();
                if (string.IsNullOrEmpty(installerFileName)) {
                    return;
                }

                string installerFilePath = Nordato.Installer.Helpers.Server.ServerFilePath(Nordato.Installer.Helpers.Paths.Download);

                // The folder is named after the installer file, extension included. Example: with
                // Extract at C:\ext and file name pkg.exe, setup is expected at
                // C:\ext\pkg.exe\SETUP.EXE.
                string extractFolder = System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Extract, installerFileName);
                string extractSetupPath = System.IO.Path.Combine(extractFolder, "SETUP.EXE");

                if (!System.IO.Directory.Exists(extractFolder)) {
                    System.IO.Directory.CreateDirectory(extractFolder);
                }

                if (System.IO.File.Exists(installerFilePath)) {
                    this.serverStage = Nordato.Installer.Enum.Stage.Install;
                    this.btnServer.Text = "Extracting...";

                    if (!System.IO.File.Exists(extractSetupPath)) {
                        // CommandLineExtract is a format string that takes the installer file name
                        // as {0} and the target folder as {1}.
                        System.Diagnostics.Process p = new System.Diagnostics.Process {
                            StartInfo = {
                                FileName = installerFilePath,
                                Arguments = System.String.Format(Nordato.Installer.Helpers.Server.CommandLineExtract, installerFileName, extractFolder)
                            }
                        };
                        p.Start();
                        // WaitForExit blocks the UI thread until extraction ends, so the window
                        // stops repainting meanwhile; the Refresh call below paints the new text
                        // before the next wait.
                        p.WaitForExit();
                    }

                    this.pbServer.Value = 66;
                    this.btnServer.Text = "Installing...";
                    this.Refresh();
                    // If extraction produced no SETUP.EXE, the install step is skipped without a
                    // message, and the recheck in finally reports the server as still missing.
                    if (System.IO.File.Exists(extractSetupPath)) {
                        System.Diagnostics.Process p = new System.Diagnostics.Process {
                            StartInfo = {
                                FileName = extractSetupPath,
                                Arguments = Nordato.Installer.Helpers.Server.CommandLineInstall
                            }
                        };
                        p.Start();
                        p.WaitForExit();
                    }
                }
            } catch (System.Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Server Install", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            } finally {
                this.serverStage = Nordato.Installer.Enum.Stage.Inactive;
                this.RefreshChecks();
            }
        }

        /// <summary>
        /// The '&amp;&amp;' shows as a single ampersand, because WinForms button text treats one
        /// '&amp;' as a mnemonic marker. Once the server is installed the button is disabled, so no
        /// further clicks reach btnServer_Click.
        /// </summary>
        private void ServerInstalled(bool installed) {
            this.btnServer.Enabled = !installed;
            this.btnServer.Text = installed ? "Installed" : "Download && Install";
            this.pbServer.Value = installed ? 100 : 0;
        }

        #endregion

        #region " Data "

        /// <summary>
        /// Same start, cancel and resume switch as the server button, driven by dataStage.
        /// </summary>
        private void btnData_Click(object sender, System.EventArgs e) {
            if (!System.IO.Directory.Exists(Nordato.Installer.Helpers.Paths.Download)) {
                System.IO.Directory.CreateDirectory(Nordato.Installer.Helpers.Paths.Download);
            }

            if (this.dataStage == Nordato.Installer.Enum.Stage.Inactive) {
                this.DataDownload();
            } else if (this.dataStage == Nordato.Installer.Enum.Stage.Download) {
                this.dataStage = Nordato.Installer.Enum.Stage.Cancel;
                this.btnData.Text = "Cancelling...";
            } else if (this.dataStage == Nordato.Installer.Enum.Stage.Install) {
                this.DataInstall();
            }
        }

        private void Data_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e) {
            if (this.dataStage == Nordato.Installer.Enum.Stage.Cancel) {
                this.wcData.CancelAsync();
                this.btnData.Text = "Cancelling...";
            }

            this.pbData.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Mirrors Server_Completed, except that success extracts and attaches at once through
        /// DataInstall. The cancel branch deletes the partial zip so that DataZipExists does not
        /// take it for a finished download.
        /// </summary>
        private void Data_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e) {
            if (e.Cancelled) {
                this.dataStage = Nordato.Installer.Enum.Stage.Inactive;
                this.btnData.Text = "Cancelled";
                string extractFilePath = this.DataFilePath();
                if (System.IO.File.Exists(extractFilePath)) {
                    System.IO.File.Delete(extractFilePath);
                }
            } else if (!e.Cancelled && e.Error == null) {
                this.DataInstall();
            } else {
                this.dataStage = Nordato.Installer.Enum.Stage.Inactive;
                System.IO.File.Delete(this.DataFilePath());
                System.Windows.Forms.MessageBox.Show(e.Error.Message);
            }
        }

        /// <summary>
        /// Calls Refresh so the new state is painted even when a blocking step follows.
        /// </summary>
        private void DataInstalled(bool installed) {
            this.btnData.Enabled = !installed;
            this.btnData.Text = installed ? "Installed" : "Download && Install";
            this.pbData.Value = installed ? 100 : 0;
            this.Refresh();
        }

        /// <summary>
        /// Looks for the zip under the download folder using the last segment of DataUri, the same
        /// path DataFilePath builds. Example: a DataUri ending in /pkg/data.zip is checked as
        /// Download\data.zip.
        /// </summary>
        private bool DataZipExists() {
            return System.IO.File.Exists(System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Download, System.IO.Path.GetFileName(Nordato.Installer.Helpers.Paths.DataUri)));
        }

        /// <summary>
        /// An existing zip is installed directly; otherwise the download goes to DataFilePath, so
        /// the two methods must keep building the same path.
        /// </summary>
        private void DataDownload() {
            if (this.DataZipExists()) {
                this.DataInstall();
            } else {
                this.wcData.DownloadFileAsync(new System.Uri(Nordato.Installer.Helpers.Paths.DataUri), this.DataFilePath());
                this.dataStage = Nordato.Installer.Enum.Stage.Download;
                this.btnData.Text = "Downloading...";
            }
        }

        /// <summary>
        /// Extracts the zip into Paths.Data, then attaches the database from that folder if it is
        /// not already present. Each entry resolves to a full path that must start with the data
        /// folder plus a trailing separator; the separator stops a sibling such as Data2 from
        /// matching Data. Example: with data folder C:\D\, the entry ..\x.dll resolves to C:\x.dll
        /// and throws, which stops the rest. Existing files are overwritten.
        /// </summary>
        private void DataInstall() {
            try {
                this.pbData.Value = 33;
                this.btnData.Text = "Extracting...";
                this.dataStage = Nordato.Installer.Enum.Stage.Install;

                this.Refresh();

                if (!this.DataDirectoryExists()) {
                    System.IO.Directory.CreateDirectory(Nordato.Installer.Helpers.Paths.Data);
                }
                string dataFolder = System.IO.Path.GetFullPath(Nordato.Installer.Helpers.Paths.Data) + System.IO.Path.DirectorySeparatorChar;
                using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(this.DataFilePath())) {
                    foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries) {
                        string entryPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(dataFolder, entry.FullName));
                        if (!entryPath.StartsWith(dataFolder, System.StringComparison.OrdinalIgnoreCase)) {
                            throw new System.IO.IOException("Extracting Zip entry would have resulted in a file outside the specified destination directory.");
                        }
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(entryPath));
                        // Directory entries have an empty Name, so for them only the folder is
                        // created.
                        if (entry.Name.Length > 0) {
                            System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, entryPath, true);
                        }
                    }
                }

                this.pbData.Value = 66;
                this.btnData.Text = "Installing...";
                this.Refresh();

                // Attach runs only when the database is missing, so a second run does not attach
                // it twice.
                if (!Nordato.Installer.Helpers.Database.Exists()) {
                    Nordato.Installer.Helpers.Database.Attach(Nordato.Installer.Helpers.Paths.Data);
                }
                Nordato.Installer.Helpers.Database.Exists();
            } catch (System.Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Data Install", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            } finally {
                // Whether or not this method threw, the bar is first set to 100 and then reset by
                // DataInstalled from a fresh database check.
                this.pbData.Value = 100;

                this.DataInstalled(Nordato.Installer.Helpers.Database.Exists());
            }
        }

        private bool DataDirectoryExists() {
            return System.IO.Directory.Exists(Nordato.Installer.Helpers.Paths.Data);
        }

        /// <summary>
        /// Shared by download, cancel cleanup and install, so all three act on the same file.
        /// </summary>
        private string DataFilePath() {
            return System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Download, System.IO.Path.GetFileName(Nordato.Installer.Helpers.Paths.DataUri));
        }

        #endregion

        #region " Manager "

        /// <summary>
        /// Same switch as the server button, driven by managerStage for the management tool.
        /// </summary>
        private void btnManager_Click(object sender, System.EventArgs e) {
            if (!System.IO.Directory.Exists(Nordato.Installer.Helpers.Paths.Download)) {
                System.IO.Directory.CreateDirectory(Nordato.Installer.Helpers.Paths.Download);
            }

            if (this.managerStage == Nordato.Installer.Enum.Stage.Inactive) {
                this.ManagerDownload();
            } else if (this.managerStage == Nordato.Installer.Enum.Stage.Download) {
                this.managerStage = Nordato.Installer.Enum.Stage.Cancel;
                this.btnManager.Text = "Cancelling...";
            } else if (this.managerStage == Nordato.Installer.Enum.Stage.Install) {
                this.ManagerInstall();
            }
        }

        private void Manager_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e) {
            if (this.managerStage == Nordato.Installer.Enum.Stage.Cancel) {
                this.wcManager.CancelAsync();
                this.btnManager.Text = "Cancelling...";
            }

            this.pbManager.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Unlike the other two pieces, a successful download does not install at once. It moves to
        /// Install and relabels the button, and the next click runs ManagerInstall. Both failure
        /// paths delete the fixed-name installer from the download folder.
        /// </summary>
        private void Manager_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e) {

            if (e.Cancelled) {
                this.managerStage = Nordato.Installer.Enum.Stage.Inactive;
                this.btnManager.Text = "Cancelled";
                System.IO.File.Delete(System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Download, "SSMS-Setup-ENU.exe"));
            } else if (!e.Cancelled && e.Error == null) {
                this.pbManager.Value = 33;
                this.managerStage = Nordato.Installer.Enum.Stage.Install;
                this.btnManager.Text = "Install";
                this.Refresh();
            } else {
                this.managerStage = Nordato.Installer.Enum.Stage.Inactive;
                System.IO.File.Delete(System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Download, "SSMS-Setup-ENU.exe"));
                System.Windows.Forms.MessageBox.Show(e.Error.Message);
            }
        }

        /// <summary>
        /// Unlike the other two pieces, this leaves the button enabled in both states.
        /// </summary>
        private void ManagerInstalled(bool installed) {
            this.btnManager.Text = installed ? "Installed" : "Download && Install";
            this.pbManager.Value = installed ? 100 : 0;
            this.Refresh();
        }

        /// <summary>
        /// Only 64-bit systems proceed; any other system gets a warning and the stage stays
        /// unchanged. An existing SSMS-Setup-ENU.exe is treated as complete and installed without
        /// downloading.
        /// </summary>
        private void ManagerDownload() {
            try {
                if (System.Environment.Is64BitOperatingSystem) {
                    if (System.IO.File.Exists(System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Download, "SSMS-Setup-ENU.exe"))) {
                        this.ManagerInstall();
                        return;
                    }
                    this.wcManager.DownloadFileAsync(new System.Uri(Nordato.Installer.Helpers.Manager.UriX64), System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Download, "SSMS-Setup-ENU.exe"));
                } else {
                    System.Windows.Forms.MessageBox.Show("SQL Server 2019 is only supported on 64-bit machines", "Manager Download", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                this.managerStage = Nordato.Installer.Enum.Stage.Download;
                this.btnManager.Text = "Downloading...";
            } catch (System.Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Manager Download", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Follows ServerInstall's extract-then-run pattern with the Manager command lines. After
        /// the setup run it sets the bar and text itself, and then ManagerInstalled overrides them
        /// from ManagerExists. The finally block returns the stage to Inactive, so the next click
        /// goes to ManagerDownload, which reuses the downloaded file. No recheck runs here.
        /// </summary>
        private void ManagerInstall() {
            try {
                this.pbManager.Value = 33;
                this.managerStage = Nordato.Installer.Enum.Stage.Install;
                this.btnManager.Text = "Extracting...";
                this.Refresh();

                if (System.Environment.Is64BitOperatingSystem) {
                    string fileName = "SSMS-Setup-ENU.exe";
                    string installerFilePath = System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Download, fileName);

                    string extractFolder = System.IO.Path.Combine(Nordato.Installer.Helpers.Paths.Extract, fileName);
                    string extractSetupPath = System.IO.Path.Combine(extractFolder, "SETUP.EXE");

                    if (!System.IO.Directory.Exists(extractFolder)) {
                        System.IO.Directory.CreateDirectory(extractFolder);
                    }

                    if (System.IO.File.Exists(installerFilePath)) {
                        this.managerStage = Nordato.Installer.Enum.Stage.Install;
                        this.btnManager.Text = "Extracting...";

                        if (!System.IO.File.Exists(extractSetupPath)) {
                            System.Diagnostics.Process p = new System.Diagnostics.Process {
                                StartInfo = {
                                    FileName = installerFilePath,
                                    Arguments = System.String.Format(Nordato.Installer.Helpers.Manager.CommandLineExtract, fileName, extractFolder)
                                }
                            };
                            p.Start();
                            p.WaitForExit();
                        }

                        this.pbManager.Value = 66;
                        this.btnManager.Text = "Installing...";
                        this.Refresh();
                        if (System.IO.File.Exists(extractSetupPath)) {
                            System.Diagnostics.Process p = new System.Diagnostics.Process {
                                StartInfo = {
                                    FileName = extractSetupPath,
                                    Arguments = Nordato.Installer.Helpers.Manager.CommandLineInstall
                                }
                            };
                            p.Start();
                            p.WaitForExit();

                            this.pbManager.Value = 100;
                            this.btnManager.Text = "Installed";
                            this.Refresh();
                        } else {
                            this.pbManager.Value = 0;
                            this.btnManager.Text = "Download && Install";
                            this.Refresh();
                        }
                    }

                    // The final state comes from ManagerExists and replaces the labels set just
                    // above.
                    this.ManagerInstalled(Nordato.Installer.Helpers.Manager.ManagerExists());
                } else {
                    System.Windows.Forms.MessageBox.Show("SQL Server 2019 is only supported on 64-bit machines", "Manager Download", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            } catch (System.Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Manager Install", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                this.pbManager.Value = 0;
                this.btnManager.Text = "Download && Install";
                this.Refresh();
            } finally {
                this.managerStage = Nordato.Installer.Enum.Stage.Inactive;
            }
        }

        #endregion

        #region " UI Events "

        private void btnClose_Click(object sender, System.EventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Deletes the extract folder with its contents; downloaded files stay, so the next install
        /// extracts again from them.
        /// </summary>
        private void btnCleanup_Click(object sender, System.EventArgs e) {
            if (System.IO.Directory.Exists(Nordato.Installer.Helpers.Paths.Extract)) {
                System.IO.Directory.Delete(Nordato.Installer.Helpers.Paths.Extract, true);
            }
        }

        private void btnShowDownloads_Click(object sender, System.EventArgs e) {
            if (System.IO.Directory.Exists(Nordato.Installer.Helpers.Paths.Download)) {
                // Starting a process on a folder path opens it through the shell's default
                // handler.
                System.Diagnostics.Process.Start(Nordato.Installer.Helpers.Paths.Download);
            } else {
                System.Windows.Forms.MessageBox.Show("The downloads folder does not exist.");
            }
        }

        private void btnRestartServer_Click(object sender, System.EventArgs e) {
            Nordato.Installer.Helpers.Server.Restart("Restart Server");
        }

        private void btnAttachDatabase_Click(object sender, System.EventArgs e) {
            DlgAttachDb dlg = new DlgAttachDb(Nordato.Installer.Helpers.Server.Instance);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Reads the server-name box again through Initialise, then rechecks.
        /// </summary>
        private void btnRefresh_Click(object sender, System.EventArgs e) {
            this.RefreshChecks();
        }

        private void btnEnableCLR_Click(object sender, System.EventArgs e) {
            Nordato.Installer.Helpers.Server.ConfigureCLR(true);
        }

        private void btnResetGrants_Click(object sender, System.EventArgs e) {
            Nordato.Installer.Helpers.Database.ResetGrants(true);
        }

        #endregion

        #region " Overrides "

        /// <summary>
        /// Disposes the designer container, which holds the tooltip; the controls themselves are
        /// disposed through the base form's control tree.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region " Designer "

        /// <summary>
        /// The components container holds only toolTip1, the one component constructed with it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnServer;
        private System.Windows.Forms.ProgressBar pbServer;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.ProgressBar pbData;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnManager;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnData;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnShowDownloads;
        private System.Windows.Forms.Button btnCleanup;
        private System.Windows.Forms.Button btnRestartServer;
        private System.Windows.Forms.Button btnAttachDatabase;
        private System.Windows.Forms.TextBox txtServerName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnEnableCLR;
        private System.Windows.Forms.ProgressBar pbManager;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.Button btnResetGrants;

        /// <summary>
        /// Builds the three tabs and the bottom panel, and wires each button's Click and the form's
        /// Shown event, which starts the first check. txtServerName starts as SQLEXPRESS, and
        /// Initialise passes that text to the server helper.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Nordato.Installer.MAIN));
            this.btnServer = new System.Windows.Forms.Button();
            this.pbServer = new System.Windows.Forms.ProgressBar();
            this.btnClose = new System.Windows.Forms.Button();
            this.pbData = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btnManager = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.btnData = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.txtServerName = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.btnRestartServer = new System.Windows.Forms.Button();
            this.btnEnableCLR = new System.Windows.Forms.Button();
            this.pbManager = new System.Windows.Forms.ProgressBar();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.btnResetGrants = new System.Windows.Forms.Button();
            this.btnAttachDatabase = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnShowDownloads = new System.Windows.Forms.Button();
            this.btnCleanup = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnServer
            // 
            this.btnServer.Location = new System.Drawing.Point(323, 32);
            this.btnServer.Name = "btnServer";
            this.btnServer.Size = new System.Drawing.Size(114, 23);
            this.btnServer.TabIndex = 0;
            this.btnServer.Text = "Download && Install";
            this.toolTip1.SetToolTip(this.btnServer, "Installs a new instance of SQL Server 2019 (~255mb download) \r\nnamed \'(local)\\SQL" +
        "EXPRESS\'.  This is required to host the database \r\ncontained in the Data Packa" +
        "ge.  ");
            this.btnServer.UseVisualStyleBackColor = true;
            this.btnServer.Click += new System.EventHandler(this.btnServer_Click);
            // 
            // pbServer
            // 
            this.pbServer.Location = new System.Drawing.Point(100, 32);
            this.pbServer.Name = "pbServer";
            this.pbServer.Size = new System.Drawing.Size(217, 23);
            this.pbServer.TabIndex = 1;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(354, 3);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(114, 23);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // pbData
            // 
            this.pbData.Location = new System.Drawing.Point(100, 61);
            this.pbData.Name = "pbData";
            this.pbData.Size = new System.Drawing.Size(217, 23);
            this.pbData.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(29, 37);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "SQL Server:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 66);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(79, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Data Package:";
            // 
            // btnManager
            // 
            this.btnManager.Location = new System.Drawing.Point(339, 6);
            this.btnManager.Name = "btnManager";
            this.btnManager.Size = new System.Drawing.Size(114, 23);
            this.btnManager.TabIndex = 0;
            this.btnManager.Text = "Download && Install";
            this.toolTip1.SetToolTip(this.btnManager, "Microsoft SQL Server Management Studio (~800mb download) ");
            this.btnManager.UseVisualStyleBackColor = true;
            this.btnManager.Click += new System.EventHandler(this.btnManager_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 11);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(105, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Management Studio:\r";
            // 
            // btnData
            // 
            this.btnData.Location = new System.Drawing.Point(323, 61);
            this.btnData.Name = "btnData";
            this.btnData.Size = new System.Drawing.Size(114, 23);
            this.btnData.TabIndex = 0;
            this.btnData.Text = "Download && Install";
            this.toolTip1.SetToolTip(this.btnData, "Contains the database, import / export and section templates.");
            this.btnData.UseVisualStyleBackColor = true;
            this.btnData.Click += new System.EventHandler(this.btnData_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(471, 119);
            this.tabControl1.TabIndex = 3;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.txtServerName);
            this.tabPage1.Controls.Add(this.label4);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Controls.Add(this.btnRefresh);
            this.tabPage1.Controls.Add(this.btnServer);
            this.tabPage1.Controls.Add(this.label2);
            this.tabPage1.Controls.Add(this.btnData);
            this.tabPage1.Controls.Add(this.pbData);
            this.tabPage1.Controls.Add(this.pbServer);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(463, 93);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Required";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // txtServerName
            // 
            this.txtServerName.Location = new System.Drawing.Point(100, 6);
            this.txtServerName.Name = "txtServerName";
            this.txtServerName.Size = new System.Drawing.Size(217, 20);
            this.txtServerName.TabIndex = 3;
            this.txtServerName.Text = "SQLEXPRESS";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(22, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(72, 13);
            this.label4.TabIndex = 2;
            this.label4.Text = "Server Name:";
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(323, 4);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(114, 23);
            this.btnRefresh.TabIndex = 0;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.btnRestartServer);
            this.tabPage2.Controls.Add(this.btnEnableCLR);
            this.tabPage2.Controls.Add(this.btnManager);
            this.tabPage2.Controls.Add(this.pbManager);
            this.tabPage2.Controls.Add(this.label3);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(463, 93);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Server Tools";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // btnRestartServer
            // 
            this.btnRestartServer.Location = new System.Drawing.Point(117, 35);
            this.btnRestartServer.Name = "btnRestartServer";
            this.btnRestartServer.Size = new System.Drawing.Size(216, 23);
            this.btnRestartServer.TabIndex = 0;
            this.btnRestartServer.Text = "Restart Server";
            this.btnRestartServer.UseVisualStyleBackColor = true;
            this.btnRestartServer.Click += new System.EventHandler(this.btnRestartServer_Click);
            // 
            // btnEnableCLR
            // 
            this.btnEnableCLR.Location = new System.Drawing.Point(117, 64);
            this.btnEnableCLR.Name = "btnEnableCLR";
            this.btnEnableCLR.Size = new System.Drawing.Size(216, 23);
            this.btnEnableCLR.TabIndex = 0;
            this.btnEnableCLR.Text = "Configure CLR";
            this.btnEnableCLR.UseVisualStyleBackColor = true;
            this.btnEnableCLR.Click += new System.EventHandler(this.btnEnableCLR_Click);
            // 
            // pbManager
            // 
            this.pbManager.Location = new System.Drawing.Point(117, 6);
            this.pbManager.Name = "pbManager";
            this.pbManager.Size = new System.Drawing.Size(216, 23);
            this.pbManager.TabIndex = 1;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.btnResetGrants);
            this.tabPage3.Controls.Add(this.btnAttachDatabase);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(463, 93);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Database Tools";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // btnResetGrants
            // 
            this.btnResetGrants.Location = new System.Drawing.Point(114, 49);
            this.btnResetGrants.Name = "btnResetGrants";
            this.btnResetGrants.Size = new System.Drawing.Size(216, 23);
            this.btnResetGrants.TabIndex = 0;
            this.btnResetGrants.Text = "Reset Grants";
            this.btnResetGrants.UseVisualStyleBackColor = true;
            this.btnResetGrants.Click += new System.EventHandler(this.btnResetGrants_Click);
            // 
            // btnAttachDatabase
            // 
            this.btnAttachDatabase.Location = new System.Drawing.Point(114, 20);
            this.btnAttachDatabase.Name = "btnAttachDatabase";
            this.btnAttachDatabase.Size = new System.Drawing.Size(216, 23);
            this.btnAttachDatabase.TabIndex = 0;
            this.btnAttachDatabase.Text = "Attach Database";
            this.btnAttachDatabase.UseVisualStyleBackColor = true;
            this.btnAttachDatabase.Click += new System.EventHandler(this.btnAttachDatabase_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnShowDownloads);
            this.panel1.Controls.Add(this.btnCleanup);
            this.panel1.Controls.Add(this.btnClose);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 119);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(471, 29);
            this.panel1.TabIndex = 4;
            // 
            // btnShowDownloads
            // 
            this.btnShowDownloads.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnShowDownloads.Location = new System.Drawing.Point(2, 3);
            this.btnShowDownloads.Name = "btnShowDownloads";
            this.btnShowDownloads.Size = new System.Drawing.Size(70, 23);
            this.btnShowDownloads.TabIndex = 0;
            this.btnShowDownloads.Text = "Downloads";
            this.btnShowDownloads.UseVisualStyleBackColor = true;
            this.btnShowDownloads.Click += new System.EventHandler(this.btnShowDownloads_Click);
            // 
            // btnCleanup
            // 
            this.btnCleanup.Location = new System.Drawing.Point(78, 3);
            this.btnCleanup.Name = "btnCleanup";
            this.btnCleanup.Size = new System.Drawing.Size(70, 23);
            this.btnCleanup.TabIndex = 0;
            this.btnCleanup.Text = "Cleanup";
            this.btnCleanup.UseVisualStyleBackColor = true;
            this.btnCleanup.Click += new System.EventHandler(this.btnCleanup_Click);
            // 
            // MAIN
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(471, 148);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MAIN";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "CORE-GS | Standalone Installation Tool (SQL Server 2019)";
            this.Shown += new System.EventHandler(this.MAIN_Shown);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
