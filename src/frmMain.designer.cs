namespace PelraNix
{
    public partial class frmMain : System.Windows.Forms.Form
    {
        private System.Collections.Generic.Dictionary<string, string> CheckDependencies_DownloadRequirements()
        {
            System.Collections.Generic.Dictionary<string, string> requirements = new System.Collections.Generic.Dictionary<string, string>();

            System.Net.HttpWebResponse response;
            string geturls = LansaTia.Core.API_URL + "?cmd=GetDepRequirements&nplic=" + System.Uri.EscapeUriString(getNPLic()) + "&os=" + System.Uri.EscapeUriString(System.Environment.OSVersion.Version.ToString()) + (this.isLauncherTask ? "&checkonly=1" : "");
            geturls += "&npbuild=" + System.Uri.EscapeUriString(LansaTia.Installation.getNPBuild());
            geturls += "&channel=" + System.Uri.EscapeUriString(LansaTia.Installation.getReleasechannel());
            geturls += "&phpversion=" + System.Uri.EscapeUriString(LansaTia.Installation.getPHPVersion());

            string desirePHPVersionByUser = LansaTia.Installation.getUserSelectedPHPVersion();
            if (desirePHPVersionByUser != "") {
                geturls += "&phpversion=" + System.Uri.EscapeUriString(desirePHPVersionByUser);
            } else {
                geturls += "&phpversion=" + System.Uri.EscapeUriString(LansaTia.Installation.getPHPVersion());
            }

            geturls += "&caller=windowsinstaller-" + VersionNumber.ToString();
            geturls += "&subinstaller=" + this.subinstaller.ToString().ToLower();

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(geturls);
            request.Method = "GET";
            request.Timeout = 10 * 1000; // 10 seconds

            response = (System.Net.HttpWebResponse)request.GetResponse();
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                System.IO.Stream receiveStream = response.GetResponseStream();
                string rtn = "";

                while (true)
                {
                    byte[] data = new byte[0x2800];
                    int read = receiveStream.Read(data, 0, data.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    rtn = rtn + System.Text.Encoding.ASCII.GetString(data, 0, read);
                }
                receiveStream.Close();

                if (rtn.Length < 4)
                {
                    return requirements;
                }

                string ini_section = "VC";
                foreach (string rawLine in rtn.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
                {
                    string line = rawLine.Trim();

                    if ((line.Length == 0) || line.StartsWith("#") || line.StartsWith("//"))
                    {
                        continue;
                    }

                    if (line.StartsWith("["))
                    {
                        ini_section = line.Trim('[', ']');
                        continue;
                    }
                    else if (line.Contains("="))
                    {
                        string[] lineSplit = line.Split(new char[] { '=' }, 2);

                        requirements[(ini_section + "." + lineSplit[0]).ToUpper().Trim()] = lineSplit[1].Trim();
                    }
                    else
                    {
                        requirements[(ini_section + "." + line).ToUpper().Trim()] = "";
                    }
                }

                return requirements;
            }
            return requirements;
        }

        public event System.EventHandler onInstallLicenseCheckSucceed;
        public event System.EventHandler onInstallLicenseCheckFailed;
        private void thrInstallLicenseCheck_DoWork(object strLicense)
        {
            string strLicenseString = (string)strLicense;
            System.Net.HttpWebResponse response;

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(LansaTia.Core.INSTALLER_CHECK_LICENSE_URL
                + "&nplic=" + System.Uri.EscapeUriString(strLicenseString)
                + "&os=" + System.Uri.EscapeUriString(System.Environment.OSVersion.Version.ToString())
                + "&caller=windowsinstaller-" + VersionNumber.ToString()
                + "&subinstaller=" + this.subinstaller.ToString().ToLower());
            request.Method = "GET";
            request.Timeout = 480 * 1000; // 480 seconds

            ConsoleWriteLine("Waiting on server response...");

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                response = (System.Net.HttpWebResponse)request.GetResponse();
            }
            catch (System.Net.WebException we)
            {
                if (we.Response == null || we.Status != System.Net.WebExceptionStatus.ProtocolError)
                {
                    throw;
                }
                response = (System.Net.HttpWebResponse)we.Response;
            }
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                ConsoleWriteLine("License check failed!");
                installAsLicense = "";
                if (onInstallLicenseCheckFailed != null)
                {
                    onInstallLicenseCheckFailed(response, null);
                }
                return;
            }

            ConsoleWriteLine("License confirmed.");
            installAsLicense = strLicenseString;
            if (onInstallLicenseCheckSucceed != null)
                onInstallLicenseCheckSucceed(response, null);
        }

        private void SaveExport(object _saveas)
        {
            string saveas = (string)_saveas;
            try
            {
                this.SaveExport_Main(saveas);
            }
            catch (System.Exception e)
            {
                this.showErrorDialog(e);
                setExportViewAsDone();
                return;
            }
        }
        private void SaveExport_Main(string saveas)
        {
            ConsoleWriteLine("Exporting...");
            LansaTia.MariaDB.startMySQL();
            System.IO.FileStream fs = System.IO.File.Open(saveas, System.IO.FileMode.Create, System.IO.FileAccess.Write);

            LansaTia.MariaDB.removeUpdateTables();

            System.Diagnostics.Process mysqldump = LansaTia.MariaDB.startMySQLDump();
            System.Threading.Tasks.Task<string> stErrorReading = mysqldump.StandardError.ReadToEndAsync();

            string lastStdoutText = "";

            setPBExportingValue(0);
            setPBExportingMax(1000);

            string lastFoundTableName = "";

            while (true)
            {
                if (this.killExportThread == true)
                {
                    setPBExportingValue(0);
                    setLblExporting("Canceling...");
                    fs.Close();
                    mysqldump.Close();
                    System.IO.File.Delete(saveas);
                    setLblExporting("Canceled");
                    setExportViewAsDone();
                    return;
                }

                byte[] data = new byte[0x400];
                int read = mysqldump.StandardOutput.BaseStream.Read(data, 0, data.Length);
                if (read == 0)
                {
                    break;
                }
                fs.Write(data, 0, read);

                string stData = System.Text.Encoding.ASCII.GetString(data);
                string subject = stData + lastStdoutText;
                lastStdoutText = stData;

                int searchDropTable = subject.IndexOf("DROP TABLE IF EXISTS `");
                if (searchDropTable != -1)
                {
                    int startOff = searchDropTable + "DROP TABLE IF EXISTS `".Length;

                    if (subject.Length > startOff)
                    {
                        double percentage = (subject[startOff].ToString().ToLower()[0] - 97) / 24d * 1000d;
                        if (percentage > 1000)
                        {
                            percentage = 1000;
                        }
                        else if (percentage < 0)
                        {
                            percentage = 0;
                        }
                        setPBExportingValue((int)percentage);

                        string tableName = subject.Substring(startOff);
                        int tableLen = tableName.IndexOf('`');
                        if (tableLen > 0)
                        {
                            tableName = tableName.Substring(0, tableLen).Trim();
                            if (lastFoundTableName != tableName)
                            {
                                lastFoundTableName = tableName;

                                ConsoleWriteLine("Exporting: " + tableName + "...");
                                setLblExporting("Exporting: " + tableName + "...");
                            }
                        }
                    }
                }
            }

            fs.Close();

            setPBExportingValue(1000);
            setLblExporting("Export Complete!");

            
            string stError = stErrorReading.Result;
            string knownError = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\nmysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\n";
            stError = stError.Replace(knownError, "");

            knownError = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'localhost') does not exist\" when using LOCK TABLES\r\nmysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'localhost') does not exist\" when using LOCK TABLES\r\n";
            stError = stError.Replace(knownError, "");

            knownError = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'127.0.0.1') does not exist\" when using LOCK TABLES\r\nmysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'127.0.0.1') does not exist\" when using LOCK TABLES\r\n";
            stError = stError.Replace(knownError, "");

            knownError = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\n";
            stError = stError.Replace(knownError, "");

            knownError = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'localhost') does not exist\" when using LOCK TABLES\r\n";
            stError = stError.Replace(knownError, "");

            knownError = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'127.0.0.1') does not exist\" when using LOCK TABLES\r\n";
            stError = stError.Replace(knownError, "");

            
            mysqldump.WaitForExit();

            if (stError != "")
            {
                throw new System.Exception(stError);
            }

            setExportViewAsDone();
        }

        private void ImportFromSQL(object _importFile)
        {
            string importFile = (string)_importFile;
            try
            {
                this.ImportFromSQL_Main(importFile);
            }
            catch (System.Exception e)
            {
                ConsoleWriteLine("Import Error! "+e.Message+"\n\n--- CALL STACK ---\n"+e.StackTrace);
                this.showErrorDialog(e);
                setImportViewAsDone();
                return;
            }
        }
        private void ImportFromSQL_Main(string importFile)
        {
            try
            {
                if (System.IO.File.Exists(importFile) == false)
                {
                    ConsoleWriteLine("ERROR: File '" + importFile + "' does not exist, or cannot be read!");
                    setLblImport("FILE READ ERROR");
                    setImportViewAsDone();
                    return;
                }

                ConsoleWriteLine("Starting Services...");
                setLblImport("Starting Services...");
                LansaTia.MariaDB.startMySQL();
                System.Threading.Thread.Sleep(5 * 1000);
                string installationPath = LansaTia.Installation.InstallationPath;
                if (System.IO.File.Exists(installationPath + "www\\dbupdate.sql.last") && (System.IO.File.Exists(installationPath + "www\\dbupdate.sql") == false))
                {
                    ConsoleWriteLine("Preparing DB Update...");
                    setLblImport("Preparing DB Update...");
                    while (true)
                    {
                        try
                        {
                            System.IO.File.Copy(installationPath + "www\\dbupdate.sql.last", installationPath + "www\\dbupdate.sql");
                            break;
                        }
                        catch (System.Exception ex)
                        {
                            if (silent)
                                throw;
                            System.Windows.Forms.DialogResult choice = System.Windows.Forms.MessageBox.Show("Failed to copy www\\dbupdate.sql to www\\dbupdate.sql.last!\n\nException: " + ex.Message, "Error!", System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore, System.Windows.Forms.MessageBoxIcon.Warning);
                            if (choice == System.Windows.Forms.DialogResult.Retry)
                            {
                                continue;
                            }
                            if (choice == System.Windows.Forms.DialogResult.Abort)
                            {
                                throw;
                            }
                            break;
                        }
                    }
                }


                ConsoleWrite("Opening MySQL Pipe...");
                setLblImport("Opening MySQL Pipe...");
                System.Diagnostics.Process mysqlInput = LansaTia.MariaDB.startMySQLInput();
                System.Threading.Thread.Sleep(500);
                if (mysqlInput == null)
                {
                    throw new System.Exception("Failed to start mysql input [E69214587345]");
                }
                System.Threading.Tasks.Task<string> stErrorReading = mysqlInput.StandardError.ReadToEndAsync();
                ConsoleWriteLine(" Opened.");

                try
                {
                    ConsoleWriteLine("Creating Schema...");
                    setLblImport("Creating Schema...");
                    ConsoleWrite("CREATE DATABASE IF NOT EXISTS `lansatia`"); mysqlInput.StandardInput.Write("CREATE DATABASE IF NOT EXISTS `lansatia`;\r\n"); ConsoleWriteLine(";");
                    System.Threading.Thread.Sleep(500);
                    ConsoleWrite("USE `lansatia`"); mysqlInput.StandardInput.Write("USE `lansatia`;\r\n"); ConsoleWriteLine(";");
                    System.Threading.Thread.Sleep(500);



                    ConsoleWrite("Opening Import File... ");
                    setLblImport("Opening Import File...");
                    System.IO.FileStream fs = System.IO.File.Open(importFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    ConsoleWriteLine(" " + fs.Length.ToString() + " bytes");
                    System.Threading.Thread.Sleep(500);

                    string lastParsedStringData = "";
                    string unsentStringData = "";

                    setPBImportValue(0);
                    setPBImportMax(1000);

                    System.Text.RegularExpressions.Regex rxAlterDefiner = new System.Text.RegularExpressions.Regex("\\/\\*!50013 DEFINER=(`[^`]+?`|[^\\s`@#\\*]+?)@(`[^`]+`|%|[^\\s`\\#\\*]+?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                    string rxAlterDefinerReplacement = "/*!50013 DEFINER=`lansatia`@`127.0.0.1`";

                    System.Text.RegularExpressions.Regex rxAlterSchemas = new System.Text.RegularExpressions.Regex(@"\b(CREATE DATABASE (IF NOT EXISTS )?|USE )\s*(`[^`]+`|[a-z0-9_]+)\s*;");

                    string rmAlterSandboxMode = "/*!999999\\- enable the sandbox mode */ \n";

                    string lastFoundTableName = "";

                    bool firstRead = true;
                    int writeSize = 1024 * 4;
                    bool hasPrintedText = false;

                    int lastpercent5 = -1;
                    while (fs.Position < fs.Length)
                    {
                        try
                        {
                            byte[] data = new byte[0x400000];
                            if (firstRead == true)
                            {
                                ConsoleWrite("Reading Import File... ");
                            }
                            int read = fs.Read(data, 0, data.Length);
                            if (read == 0)
                            {
                                break;
                            }
                            string stData = unsentStringData + System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(data, 0, read);
                            if (fs.Position < fs.Length)
                            {
                                int lineEnd = stData.LastIndexOf('\n') + 1;
                                unsentStringData = stData.Substring(lineEnd);
                                stData = stData.Substring(0, lineEnd);
                            }

                            stData = rxAlterDefiner.Replace(rxAlterSchemas.Replace(stData, ""), rxAlterDefinerReplacement);
                            stData = stData.Replace(rmAlterSandboxMode, "");
                            byte[] toSend = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(stData);

                            if (firstRead == true)
                            {
                                ConsoleWriteLine("Passthru to write stream... ");
                            }
                            
                            int written = 0;
                            while (written < toSend.Length)
                            {
                                mysqlInput.StandardInput.BaseStream.Write(toSend, written, ((toSend.Length - written) > writeSize) ? writeSize : (toSend.Length - written));
                                written += writeSize;
                            }

                            if (firstRead == true)
                            {
                                ConsoleWrite("Reading response stream... ");
                                hasPrintedText = true;
                            }
                            
                            string asciiData = System.Text.Encoding.ASCII.GetString(data);
                            string subject = asciiData + lastParsedStringData;
                            lastParsedStringData = asciiData;

                            int searchDropTable = subject.IndexOf("DROP TABLE IF EXISTS `");
                            if (searchDropTable != -1)
                            {
                                int startOff = searchDropTable + "DROP TABLE IF EXISTS `".Length;

                                if (subject.Length > startOff)
                                {
                                    double percentage = (subject[startOff].ToString().ToLower()[0] - 97) / 24d * 1000d;
                                    if (percentage > 1000)
                                    {
                                        percentage = 1000;
                                    }
                                    else if (percentage < 0)
                                    {
                                        percentage = 0;
                                    }
                                    setPBImportValue((int)percentage);

                                    string tableName = subject.Substring(startOff);
                                    int tableLen = tableName.IndexOf('`');
                                    if (tableLen > 0)
                                    {
                                        tableName = tableName.Substring(0, tableLen).Trim();
                                        if (lastFoundTableName != tableName)
                                        {
                                            lastFoundTableName = tableName;

                                            if (hasPrintedText == true)
                                            {
                                                ConsoleWriteLine("");
                                                hasPrintedText = true;
                                            }

                                            ConsoleWrite("Importing: " + tableName + "...");

                                            setLblImport("Importing: " + tableName + "...");
                                        }
                                    }
                                }
                            }

                            int cpercent5 = (int)System.Math.Floor((double)fs.Position / fs.Length * 100 / 5);
                            if (cpercent5 != lastpercent5)
                            {
                                lastpercent5 = cpercent5;
                                ConsoleWrite(" " + (cpercent5 * 5).ToString() + "%");
                                hasPrintedText = true;
                            }

                            firstRead = false;
                        }
                        catch (System.Exception e)
                        {
                            fs.Close();
                            mysqlInput.StandardInput.Close();
                            string errorText = stErrorReading.Result;

                            if (hasPrintedText == true)
                            {
                                ConsoleWriteLine("");
                            }

                            if (errorText != "")
                            {
                                throw new System.Exception(errorText + "\n\n---ORG--\n\n" + e.Message + "\n\n--- CALL STACK ---\n" + e.StackTrace);
                            }
                            throw e;
                        }
                    }
                    if (hasPrintedText == true)
                    {
                        ConsoleWriteLine("");
                    }

                    fs.Close();
                    mysqlInput.StandardInput.Close();

                    string stError = stErrorReading.Result;

                    System.Text.RegularExpressions.Regex rmSQLLog = new System.Text.RegularExpressions.Regex(@" at line \d+:");
                    stError = rmSQLLog.Replace(stError, "");

                    string knownError = "ERROR 1231 (42000) Variable 'time_zone' can't be set to the value of 'NULL'\r\n";
                    stError = stError.Replace(knownError, "");

                    knownError = "ERROR 1298 (HY000) Unknown or incorrect time zone: 'NULL'\r\n";
                    stError = stError.Replace(knownError, "");

                    knownError = "ERROR ASCII '\\0' appeared in the statement, but this is not allowed unless option --binary-mode is enabled and mysql is run in non-interactive mode. Set --binary-mode to 1 if ASCII '\\0' is expected. Query: ''.\r\n";
                    stError = stError.Replace(knownError, "");

                    if (stError != "")
                    {
                        throw new System.Exception(stError);
                    }
                }
                catch (System.Exception)
                {
                    try
                    {
                        mysqlInput.Kill();
                    }
                    catch { }

                    throw;
                }

                setPBImportValue(1000);

                ConsoleWriteLine("Import Complete!");
                setLblImport("Import Complete!");
                mysqlInput.WaitForExit();
            }
            catch (System.Exception e)
            {
                setPBImportValue(0);
                setPBImportMax(1000);
                ConsoleWriteLine("Import Error! "+e.Message + "\n\n--- CALL STACK ---\n" + e.StackTrace);
                setLblImport("Import Error! "+e.Message);
                setImportViewAsDone();
                throw;
            }

            try
            {
                this.SystemCheck_DeleteNPInstallPHPFile();
            }
            catch (System.Exception e)
            {
                ConsoleWriteLine("Import Error! " + e.Message + "\n\n--- CALL STACK ---\n" + e.StackTrace);
                setLblImport("Import Error! " + e.Message);
                setImportViewAsDone();
                throw;
            }

            setImportViewAsDone();
        }

        
        public void UpdateFileSystem()
        {
            UpdateFileSystem(false);
        }
        public void UpdateFileSystem(object checkForMessages)
        {
            try
            {
                this.UpdateFileSystem_Main((bool)checkForMessages);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            catch (System.Exception e)
            {
                lastUpdateFileSystemException = e;
                this.showErrorDialog(e);
                setUpdateViewAsDone();
                return;
            }
        }
    }
}
