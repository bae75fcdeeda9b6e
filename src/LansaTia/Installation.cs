/*
 * Resolves the installation folder from app settings into an absolute path with a trailing
 * separator. It also reads the installed build from www\build.txt and hands back raw release and
 * PHP settings, with an empty string for any that are missing.
 */
namespace LansaTia
{
    public static class Installation
    {
        /// <summary>
        /// This is a public mutable field, set once from configuration when the type is first used;
        /// the tests overwrite it.
        /// </summary>
        public static string InstallationPath = fullPath(setting("InstallationPath"));

        private static string fullPath(string path)
        {
            // GetFullPath throws on an empty string, so a missing setting becomes "." and resolves
            // to the current directory.
            path = System.IO.Path.GetFullPath(path == "" ? "." : path);
            // The trailing separator lets callers build paths by plain concatenation, such as
            // InstallationPath + "www\\build.txt".
            if (path.EndsWith("\\") || path.EndsWith("/"))
            {
                return path;
            }
            return path + System.IO.Path.DirectorySeparatorChar;
        }

        private static string setting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name] ?? "";
        }

        public static string getNPBuild()
        {
            // Trim drops the trailing newline, so a file holding "1040\n" gives "1040".
            return System.IO.File.ReadAllText(InstallationPath + "www\\build.txt").Trim();
        }

        public static string getReleasechannel()
        {
            return setting("ReleaseChannel");
        }

        public static string getPHPVersion()
        {
            return setting("PHPVersion");
        }

        public static string getUserSelectedPHPVersion()
        {
            return setting("UserSelectedPHPVersion");
        }
    }
}
