/*
 * Runs the MariaDB command-line tools as windowless child processes logged in as root. run waits
 * for a tool, returns its stdout and turns a nonzero exit code into an exception carrying the
 * stderr text; ping builds on run. startMySQL starts the server only if a ping fails, then polls
 * until it answers. The dump and input starters return still-running processes, and the caller
 * streams their redirected stdout or stdin.
 */
namespace LansaTia
{
    public static class MariaDB
    {
        private static System.Diagnostics.Process start(string program, string arguments, bool redirectInput, bool redirectOutput)
        {
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = redirectInput;
            info.RedirectStandardOutput = redirectOutput;
            // Stderr is redirected whenever either other stream is, so callers of startMySQLDump
            // and startMySQLInput also receive a redirected stderr.
            info.RedirectStandardError = redirectInput || redirectOutput;
            return System.Diagnostics.Process.Start(info);
        }

        private static string run(string program, string arguments)
        {
            System.Diagnostics.Process process = start(program, arguments, false, true);
            // Stdout is read to the end before stderr is read at all.
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit becomes an exception, which ping turns into false.
            if (process.ExitCode != 0)
            {
                throw new System.Exception(program + ": " + error);
            }
            return output;
        }

        private static bool ping()
        {
            try
            {
                run("mysqladmin", "--user=root ping");
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public static void startMySQL()
        {
            if (ping())
            {
                return;
            }
            start("mysqld", "", false, false);
            // There are at most 60 polls 500 ms apart, so the server gets about 30 seconds before
            // the throw. The mysqld process handle is not kept.
            for (int i = 0; i < 60; i++)
            {
                System.Threading.Thread.Sleep(500);
                if (ping())
                {
                    return;
                }
            }
            throw new System.Exception("MariaDB did not start.");
        }

        public static void removeUpdateTables()
        {
            // --batch and --skip-column-names give one bare table name per line with no header
            // row, so the output can be split directly.
            string tables = run("mysql", "--user=root --batch --skip-column-names -e \"SELECT table_name FROM information_schema.tables WHERE table_schema = 'lansatia' AND table_name LIKE 'dbupdate%'\"");
            // With RemoveEmptyEntries, empty output drops nothing and the trailing newline adds no
            // empty name; the Trim below removes any '\r'.
            foreach (string table in tables.Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                run("mysql", "--user=root -e \"DROP TABLE `lansatia`.`" + table.Trim() + "`\"");
            }
        }

        public static System.Diagnostics.Process startMySQLDump()
        {
            return start("mysqldump", "--user=root lansatia", false, true);
        }

        public static System.Diagnostics.Process startMySQLInput()
        {
            // --force makes mysql go on with later statements after one fails instead of stopping.
            return start("mysql", "--user=root --force", true, false);
        }
    }
}
