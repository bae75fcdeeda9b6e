/*
 * Integration tests that call frmMain's private job methods by reflection. They run against an
 * ApiServer on a free local port, a temporary installation folder whose build.txt holds 1040, and
 * a running MariaDB reached as root through the mysql client. Parallel runs are disabled because
 * the tests share static state: API_URL, InstallationPath, MYSQL_HOME and the lansatia database.
 * The form is created with /silent so no message box blocks, and it is never shown, so onUIThread
 * runs its actions inline on the calling thread.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelraNix.Tests
{
    public class JobTests : System.IDisposable
    {
        private readonly ApiServer.ApiServer server;
        /// <summary>
        /// The trailing "/" lets the test paths below be built by concatenation; fullPath also
        /// accepts "/" as a final separator.
        /// </summary>
        private readonly string installation = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()) + "/";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own form, server and
        /// folder, and Dispose runs after it.
        /// </summary>
        private readonly frmMain form = new frmMain(new string[] { "/silent" });

        public JobTests()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
            // that HttpListener can bind the same port.
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The server root is the test output folder, so its requirements and updates folders
            // must be present there.
            server = new ApiServer.ApiServer("http://localhost:" + port + "/", System.AppDomain.CurrentDomain.BaseDirectory);
            // The server handles any path under its root prefix and only looks at the cmd query,
            // so the "/api" suffix makes no difference.
            LansaTia.Core.API_URL = "http://localhost:" + port + "/api";
            System.IO.Directory.CreateDirectory(installation + "www");
            System.IO.File.WriteAllText(installation + "www/build.txt", "1040\n");
            // This replaces the path that the static initializer already read from configuration.
            LansaTia.Installation.InstallationPath = installation;
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the server's background
            // thread.
            server.Stop();
            System.IO.Directory.Delete(installation, true);
        }

        private object call(string method, params object[] args)
        {
            // The method is found by the runtime types of the arguments, so an argument cannot be
            // null and a bool arrives as typeof(bool). Exceptions from the target come wrapped in
            // a TargetInvocationException.
            return typeof(frmMain).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, System.Array.ConvertAll(args, a => a.GetType()), null).Invoke(form, args);
        }

        private void finishes(string method, string file)
        {
            // The job runs on a background thread so that a hang fails the Join assertion after 60
            // seconds instead of blocking the test run; being a background thread, it also cannot
            // keep the process alive.
            System.Threading.Thread job = new System.Threading.Thread(() => call(method, file));
            job.IsBackground = true;
            job.Start();
            Xunit.Assert.True(job.Join(60 * 1000), method + " did not finish");
        }

        private T field<T>(string name)
        {
            return (T)typeof(frmMain).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
        }

        private static string sql(string statements)
        {
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("mysql", "--user=root --batch --skip-column-names");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            System.Diagnostics.Process mysql = System.Diagnostics.Process.Start(info);
            mysql.StandardInput.Write(statements);
            // Closing stdin gives mysql end of input, so it runs the statements and exits.
            mysql.StandardInput.Close();
            string output = mysql.StandardOutput.ReadToEnd().Trim();
            mysql.WaitForExit();
            // Any failing statement fails the test here, because mysql then exits nonzero.
            Xunit.Assert.Equal(0, mysql.ExitCode);
            return output;
        }

        private static void freshDatabase()
        {
            // items holds one row, 7; the empty dbupdate_applied table matches the 'dbupdate%'
            // pattern that the export should leave out.
            sql("DROP DATABASE IF EXISTS lansatia; CREATE DATABASE lansatia; USE lansatia; CREATE TABLE items (id INT); INSERT INTO items VALUES (7); CREATE TABLE dbupdate_applied (id INT);");
        }

        [Xunit.Fact]
        public void DependencyRequirementsOfTheConfiguredPHPVersion()
        {
            // The expected pairs come from the server's requirements file for the configured PHP
            // version, so that file must exist in the output folder.
            System.Collections.Generic.Dictionary<string, string> requirements = (System.Collections.Generic.Dictionary<string, string>)call("CheckDependencies_DownloadRequirements");

            Xunit.Assert.Equal(new System.Collections.Generic.Dictionary<string, string>
            {
                { "VC.VS16_X64", "" },
                { "PHP.VERSION", "8.2.12" },
                { "PHP.EXTENSIONS", "mysqli,zip" },
                { "MARIADB.VERSION", "10.11" },
            }, requirements);
        }

        [Xunit.Fact]
        public void LicenceCheckIsRefused()
        {
            bool failed = false, succeeded = false;
            // Handlers are added from outside the class, so these events must be reachable here.
            form.onInstallLicenseCheckFailed += delegate { failed = true; };
            form.onInstallLicenseCheckSucceed += delegate { succeeded = true; };

            // This runs synchronously on the test thread, and the server answers 403 to every
            // licence.
            call("thrInstallLicenseCheck_DoWork", "ABCD-1234");

            Xunit.Assert.True(failed);
            Xunit.Assert.False(succeeded);
            // A refused licence must not be stored for later update requests.
            Xunit.Assert.Equal("", field<string>("installAsLicense"));
        }

        [Xunit.Fact]
        public void ExportWritesTheDatabaseWithoutUpdateTables()
        {
            freshDatabase();
            string dump = installation + "export.sql";

            // The method is called directly rather than through btnExport_Click, so
            // killExportThread keeps its default of false.
            call("SaveExport_Main", dump);

            string written = System.IO.File.ReadAllText(dump);
            Xunit.Assert.Contains("INSERT INTO `items` VALUES", written);
            // The update table is checked only by name, which must not appear anywhere in the
            // dump.
            Xunit.Assert.DoesNotContain("dbupdate_applied", written);
            Xunit.Assert.Equal("Export Complete!", field<System.Windows.Forms.Label>("lblExporting").Text);
        }

        [Xunit.Fact]
        public void ImportLoadsADumpOfAnotherSchemaIntoLansatia()
        {
            // The database is dropped first, so the import has to create lansatia itself.
            sql("DROP DATABASE IF EXISTS lansatia;");
            string dump = installation + "import.sql";
            // The dump targets a schema named elsewhere and includes a view with a foreign
            // DEFINER, yet the asserts below read lansatia, so the import must redirect both the
            // schema and the view definer.
            System.IO.File.WriteAllText(dump, "/*!40101 SET NAMES utf8mb4 */;\nCREATE DATABASE IF NOT EXISTS `elsewhere`;\nUSE `elsewhere`;\nDROP TABLE IF EXISTS `items`;\nCREATE TABLE `items` (`id` int, `name` varchar(20)) CHARSET=utf8mb4;\nINSERT INTO `items` VALUES (42,'Gr\u00fc\u00dfe');\n"
                + "/*!50001 CREATE ALGORITHM=UNDEFINED */\n/*!50013 DEFINER=`someone`@`localhost` SQL SECURITY DEFINER */\n/*!50001 VIEW `items_view` AS select `id` from `items` */;\n");
            System.IO.File.WriteAllText(installation + "www/npinstall.php", "<?php");
            // dbupdate.sql.last must be copied to dbupdate.sql, as the assert on its content
            // checks.
            System.IO.File.WriteAllText(installation + "www/dbupdate.sql.last", "-- update");

            call("ImportFromSQL_Main", dump);

            // HEX compares the stored bytes of the non-ASCII name, so any charset conversion
            // during import would fail this.
            Xunit.Assert.Equal("42\t4772C3BCC39F65", sql("SELECT id, HEX(name) FROM lansatia.items;"));
            Xunit.Assert.Equal("lansatia@127.0.0.1", sql("SELECT DEFINER FROM information_schema.VIEWS WHERE TABLE_SCHEMA = 'lansatia';"));
            Xunit.Assert.False(System.IO.File.Exists(installation + "www/npinstall.php"));
            Xunit.Assert.Equal("-- update", System.IO.File.ReadAllText(installation + "www/dbupdate.sql"));
            Xunit.Assert.Equal("Import Complete!", field<System.Windows.Forms.Label>("lblImport").Text);
        }

        [Xunit.Fact]
        public void UpdateInstallsTheNewerBuildOnce()
        {
            // 1040 → the server finds updates/1041 in the output folder → its zip replaces
            // build.txt.
            call("UpdateFileSystem_Main", false);
            Xunit.Assert.Equal("1041", LansaTia.Installation.getNPBuild());

            // The second request sends npbuild=1041; with no newer folder the server replies with
            // text, which is only logged because checkForMessages is false.
            call("UpdateFileSystem_Main", false);
            Xunit.Assert.Equal("1041", LansaTia.Installation.getNPBuild());
            Xunit.Assert.Contains("No update available.", field<System.Windows.Forms.TextBox>("txtConsole").Text);
        }

        [Xunit.Fact]
        public void FailedAndCanceledJobsSayWhy()
        {
            // A missing file must end with this label text rather than an exception.
            call("ImportFromSQL_Main", installation + "missing.sql");
            Xunit.Assert.Equal("FILE READ ERROR", field<System.Windows.Forms.Label>("lblImport").Text);

            freshDatabase();
            System.Text.StringBuilder failing = new System.Text.StringBuilder();
            // 3000 failing inserts make mysql, running with --force, write one error per line to
            // stderr; the job has to drain that output and still finish within the time limit.
            for (int i = 0; i < 3000; i++)
            {
                failing.Append("INSERT INTO `missing` VALUES (" + i + ");\n");
            }
            System.IO.File.WriteAllText(installation + "failing.sql", failing.ToString());
            finishes("ImportFromSQL", installation + "failing.sql");
            Xunit.Assert.Contains("Table 'lansatia.missing' doesn't exist", field<System.Windows.Forms.TextBox>("txtConsole").Text);

            System.Text.StringBuilder tables = new System.Text.StringBuilder();
            for (int i = 0; i < 500; i++)
            {
                // 500 long table names give a lot of output, and with the verbose option that the
                // my.cnf below applies through MYSQL_HOME, mysqldump writes progress comments such
                // as "-- Retrieving rows..." to stderr for each table.
                tables.Append("CREATE TABLE lansatia.table_with_a_name_long_enough_to_fill_the_error_pipe_" + i + " (id INT);\n");
            }
            sql(tables.ToString());
            System.IO.File.WriteAllText(installation + "my.cnf", "[mysqldump]\nverbose\n");
            System.Environment.SetEnvironmentVariable("MYSQL_HOME", installation);
            try
            {
                finishes("SaveExport", installation + "verbose.sql");
            }
            finally
            {
                // The variable is reset even if the job fails, so later tests use the default
                // client configuration.
                System.Environment.SetEnvironmentVariable("MYSQL_HOME", null);
            }
            Xunit.Assert.Contains("-- Retrieving rows...", field<System.Windows.Forms.TextBox>("txtConsole").Text);

            // The flag is set directly because SaveExport_Main is called without btnExport_Click,
            // which would clear it.
            typeof(frmMain).GetField("killExportThread", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, true);
            call("SaveExport_Main", installation + "canceled.sql");
            // A canceled export must leave no file behind.
            Xunit.Assert.False(System.IO.File.Exists(installation + "canceled.sql"));
            Xunit.Assert.Equal("Canceled", field<System.Windows.Forms.Label>("lblExporting").Text);
        }
    }
}
