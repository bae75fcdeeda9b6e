/*
 * Drives the main window. Its buttons start background threads for the licence check, the
 * dependency listing, export, import and update. Worker threads report back only through
 * onUIThread-based helpers that write to the console box, the progress bars and the labels. The
 * silent flag turns every message box into a console line only. killExportThread is the one flag
 * shared between the Cancel button and a running export.
 */
namespace PelraNix
{
    public partial class frmMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// When this is set by /silent, showErrorDialog, the licence-failure warning and the update
        /// message write to the console only.
        /// </summary>
        private bool silent = false;
        private bool isLauncherTask = false;
        private bool subinstaller = false;
        /// <summary>
        /// It starts empty and is sent as the nplic parameter of the update request; after a
        /// refused licence check the tests expect it to still be empty.
        /// </summary>
        private string installAsLicense = "";
        /// <summary>
        /// The Cancel button writes it on the UI thread. btnExport_Click clears it before each
        /// export starts.
        /// </summary>
        private bool killExportThread = false;
        private System.Exception lastUpdateFileSystemException = null;
        /// <summary>
        /// The assembly version, sent to the update service as
        /// caller=windowsinstaller-&lt;version&gt;.
        /// </summary>
        private System.Version VersionNumber = typeof(frmMain).Assembly.GetName().Version;

        private System.Windows.Forms.TextBox txtConsole;
        private System.Windows.Forms.TextBox txtLicense;
        private System.Windows.Forms.Button btnCheckLicense;
        private System.Windows.Forms.Button btnCheckDependencies;
        private System.Windows.Forms.Button btnUpdate;
        private System.Windows.Forms.Button btnExport;
        private System.Windows.Forms.Button btnCancelExport;
        private System.Windows.Forms.ProgressBar pbExporting;
        private System.Windows.Forms.Label lblExporting;
        private System.Windows.Forms.Button btnImport;
        private System.Windows.Forms.ProgressBar pbImport;
        private System.Windows.Forms.Label lblImport;

        public frmMain(string[] args)
        {
            // This must come first so the controls exist before anything else touches the form.
            InitializeComponent();

            foreach (string arg in args)
            {
                // Switches are matched case-insensitively, so "/SILENT" also counts; unknown
                // arguments are ignored.
                switch (arg.ToLower())
                {
                    case "/silent":
                        silent = true;
                        break;
                    case "/launcher":
                        isLauncherTask = true;
                        break;
                    case "/subinstaller":
                        subinstaller = true;
                        break;
                }
            }

            // Both outcomes re-enable the licence button through
            // frmMain_onInstallLicenseCheckDone; a failure also warns unless silent.
            this.onInstallLicenseCheckSucceed += new System.EventHandler(frmMain_onInstallLicenseCheckDone);
            this.onInstallLicenseCheckFailed += new System.EventHandler(frmMain_onInstallLicenseCheckFailed);
        }

        /// <summary>
        /// addButton places each button on the form itself, so only the other controls go into the
        /// AddRange at the end; Cancel starts disabled until an export runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtLicense = new System.Windows.Forms.TextBox();
            this.txtLicense.SetBounds(12, 12, 250, 23);
            this.btnCheckLicense = addButton("Check licence", 270, 12, btnCheckLicense_Click);
            this.btnCheckDependencies = addButton("Check dependencies", 380, 12, btnCheckDependencies_Click);
            this.btnUpdate = addButton("Update", 520, 12, btnUpdate_Click);

            this.btnExport = addButton("Export...", 12, 44, btnExport_Click);
            this.btnCancelExport = addButton("Cancel", 120, 44, btnCancelExport_Click);
            this.btnCancelExport.Enabled = false;
            this.pbExporting = new System.Windows.Forms.ProgressBar();
            this.pbExporting.SetBounds(230, 44, 200, 23);
            this.lblExporting = new System.Windows.Forms.Label();
            this.lblExporting.SetBounds(440, 48, 180, 23);

            this.btnImport = addButton("Import...", 12, 76, btnImport_Click);
            this.pbImport = new System.Windows.Forms.ProgressBar();
            this.pbImport.SetBounds(230, 76, 200, 23);
            this.lblImport = new System.Windows.Forms.Label();
            this.lblImport.SetBounds(440, 80, 180, 23);

            this.txtConsole = new System.Windows.Forms.TextBox();
            this.txtConsole.Multiline = true;
            this.txtConsole.ReadOnly = true;
            this.txtConsole.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtConsole.SetBounds(12, 108, 608, 320);

            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.txtLicense, this.pbExporting, this.lblExporting, this.pbImport, this.lblImport, this.txtConsole });
            this.ClientSize = new System.Drawing.Size(632, 440);
            this.Text = "PelraNix";
        }

        private System.Windows.Forms.Button addButton(string text, int x, int y, System.EventHandler click)
        {
            System.Windows.Forms.Button button = new System.Windows.Forms.Button();
            button.Text = text;
            button.AutoSize = true;
            // The width of 100 is only a start, because AutoSize can widen the button to fit its
            // text.
            button.SetBounds(x, y, 100, 23);
            button.Click += click;
            this.Controls.Add(button);
            return button;
        }

        private void btnCheckLicense_Click(object sender, System.EventArgs e)
        {
            // The text is read here on the UI thread, because the worker thread must not touch
            // controls.
            string license = this.txtLicense.Text;
            // Disabling the button prevents a second overlapping check until the done handler
            // re-enables it.
            this.btnCheckLicense.Enabled = false;
            new System.Threading.Thread(delegate ()
            {
                try
                {
                    thrInstallLicenseCheck_DoWork(license);
                }
                catch (System.Exception ex)
                {
                    showErrorDialog(ex);
                    // When the check throws, no event is raised, so the done handler is called
                    // directly, with null arguments, to re-enable the button.
                    frmMain_onInstallLicenseCheckDone(null, null);
                }
            }).Start();
        }

        private void frmMain_onInstallLicenseCheckDone(object sender, System.EventArgs e)
        {
            // This handler can run on the worker thread, so the button change is marshalled to the
            // UI thread.
            onUIThread(delegate { this.btnCheckLicense.Enabled = true; });
        }

        private void frmMain_onInstallLicenseCheckFailed(object sender, System.EventArgs e)
        {
            // The button is re-enabled before the warning, because MessageBox.Show blocks until
            // the box is closed.
            frmMain_onInstallLicenseCheckDone(sender, e);
            if (!silent)
            {
                System.Windows.Forms.MessageBox.Show("The licence was not accepted.", "License check failed!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        private void btnCheckDependencies_Click(object sender, System.EventArgs e)
        {
            new System.Threading.Thread(delegate ()
            {
                try
                {
                    // Each requirement pair is logged as "key = value"; any failure goes to
                    // showErrorDialog, because the thread has no caller to catch it.
                    foreach (System.Collections.Generic.KeyValuePair<string, string> requirement in CheckDependencies_DownloadRequirements())
                    {
                        ConsoleWriteLine(requirement.Key + " = " + requirement.Value);
                    }
                }
                catch (System.Exception ex)
                {
                    showErrorDialog(ex);
                }
            }).Start();
        }

        private void btnExport_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.Filter = "SQL files (*.sql)|*.sql";
            if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            // Clearing the flag before the thread starts keeps a Cancel from an earlier export
            // from aborting this one.
            this.killExportThread = false;
            // The Export and Cancel states are swapped here and swapped back by
            // setExportViewAsDone.
            this.btnExport.Enabled = false;
            this.btnCancelExport.Enabled = true;
            // The chosen file name reaches the thread method as its object start argument.
            new System.Threading.Thread(SaveExport).Start(dialog.FileName);
        }

        private void btnCancelExport_Click(object sender, System.EventArgs e)
        {
            this.killExportThread = true;
        }

        private void btnImport_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = "SQL files (*.sql)|*.sql";
            if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            // The button stays disabled until setImportViewAsDone re-enables it.
            this.btnImport.Enabled = false;
            new System.Threading.Thread(ImportFromSQL).Start(dialog.FileName);
        }

        private void btnUpdate_Click(object sender, System.EventArgs e)
        {
            this.btnUpdate.Enabled = false;
            // The boxed true is the thread's start argument.
            new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(UpdateFileSystem)).Start(true);
        }

        private string getNPLic()
        {
            return installAsLicense;
        }

        private void onUIThread(System.Windows.Forms.MethodInvoker action)
        {
            // Invoke is synchronous, so a worker waits until the UI thread has run the action.
            // Before the window handle exists, InvokeRequired is false and the action runs inline
            // on the calling thread.
            if (this.InvokeRequired)
            {
                this.Invoke(action);
                return;
            }
            action();
        }

        private void ConsoleWrite(string text)
        {
            onUIThread(delegate { this.txtConsole.AppendText(text); });
        }

        private void ConsoleWriteLine(string text)
        {
            ConsoleWrite(text + System.Environment.NewLine);
        }

        private void showErrorDialog(System.Exception e)
        {
            // The error is always logged; the dialog appears only when not silent.
            ConsoleWriteLine("Error: " + e.Message);
            if (!silent)
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "Error!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void setPBExportingValue(int value)
        {
            // A ProgressBar throws if Value falls outside Minimum..Maximum, so callers set the
            // maximum before the values that rely on it.
            onUIThread(delegate { this.pbExporting.Value = value; });
        }

        private void setPBExportingMax(int value)
        {
            onUIThread(delegate { this.pbExporting.Maximum = value; });
        }

        private void setLblExporting(string text)
        {
            onUIThread(delegate { this.lblExporting.Text = text; });
        }

        private void setExportViewAsDone()
        {
            onUIThread(delegate
            {
                this.btnExport.Enabled = true;
                this.btnCancelExport.Enabled = false;
            });
        }

        private void setPBImportValue(int value)
        {
            onUIThread(delegate { this.pbImport.Value = value; });
        }

        private void setPBImportMax(int value)
        {
            onUIThread(delegate { this.pbImport.Maximum = value; });
        }

        private void setLblImport(string text)
        {
            onUIThread(delegate { this.lblImport.Text = text; });
        }

        private void setImportViewAsDone()
        {
            onUIThread(delegate { this.btnImport.Enabled = true; });
        }

        private void setUpdateViewAsDone()
        {
            onUIThread(delegate { this.btnUpdate.Enabled = true; });
        }

        private void SystemCheck_DeleteNPInstallPHPFile()
        {
            string npinstall = LansaTia.Installation.InstallationPath + "www\\npinstall.php";
            if (System.IO.File.Exists(npinstall))
            {
                // This removes www\npinstall.php when it is present; the import test expects it
                // gone afterwards.
                System.IO.File.Delete(npinstall);
            }
        }

        /// <summary>
        /// Asks the update service for the next build and installs it. The query sends the licence,
        /// the current build, the release channel, the PHP version (the user-selected one if set,
        /// otherwise the configured one) and the installer version. A zip reply is extracted over
        /// the installation folder; any other reply is treated as a text message. For example,
        /// build.txt "1040" sends npbuild=1040, and a zip that carries www/build.txt with 1041
        /// leaves getNPBuild returning "1041".
        /// </summary>
        private void UpdateFileSystem_Main(bool checkForMessages)
        {
            ConsoleWriteLine("Checking for updates...");
            string phpVersion = LansaTia.Installation.getUserSelectedPHPVersion();
            string geturls = LansaTia.Core.API_URL + "?cmd=GetUpdate&nplic=" + System.Uri.EscapeUriString(getNPLic());
            geturls += "&npbuild=" + System.Uri.EscapeUriString(LansaTia.Installation.getNPBuild());
            geturls += "&channel=" + System.Uri.EscapeUriString(LansaTia.Installation.getReleasechannel());
            geturls += "&phpversion=" + System.Uri.EscapeUriString(phpVersion != "" ? phpVersion : LansaTia.Installation.getPHPVersion());
            geturls += "&caller=windowsinstaller-" + VersionNumber.ToString();

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(geturls);
            request.Method = "GET";
            request.Timeout = 480 * 1000; // 480 seconds

            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
            using (System.IO.MemoryStream answer = new System.IO.MemoryStream())
            {
                // The whole body is buffered in memory and rewound, so ZipArchive reads it from
                // the start.
                response.GetResponseStream().CopyTo(answer);
                answer.Position = 0;
                // This is an exact string match, so a content type with extra parameters is
                // handled as a text message.
                if (response.ContentType == "application/zip")
                {
                    using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(answer))
                    {
                        foreach (System.IO.Compression.ZipArchiveEntry entry in zip.Entries)
                        {
                            string target = LansaTia.Installation.InstallationPath + entry.FullName;
                            // This creates the parent folder for every entry, including entries
                            // that are only folders.
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target)));
                            // Folder entries have an empty Name, since their FullName ends in '/',
                            // so they are only created, not extracted; files overwrite any
                            // existing copy.
                            if (entry.Name != "")
                            {
                                System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, true);
                            }
                        }
                    }
                    // The build is read back from the extracted build.txt, so it shows the new
                    // number only if the zip replaced that file.
                    ConsoleWriteLine("Update installed: build " + LansaTia.Installation.getNPBuild());
                }
                else
                {
                    string message = System.Text.Encoding.UTF8.GetString(answer.ToArray());
                    ConsoleWriteLine(message);
                    // With checkForMessages false, as the tests pass, the message is only logged.
                    if (checkForMessages && !silent)
                    {
                        System.Windows.Forms.MessageBox.Show(message, "Update", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    }
                }
            }

            // This is not reached when the request or the extraction throws.
            setUpdateViewAsDone();
        }
    }
}
