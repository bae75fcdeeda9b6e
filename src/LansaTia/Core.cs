/*
 * Builds the address for the licence-check command from the API base URL, which is read from the
 * ApiUrl app setting.
 */
namespace LansaTia
{
    public static class Core
    {
        public static string API_URL = System.Configuration.ConfigurationManager.AppSettings["ApiUrl"];

        public static string INSTALLER_CHECK_LICENSE_URL
        {
            // This is built on every read, so reassigning API_URL at run time, as the tests do,
            // changes the licence-check URL too.
            get { return API_URL + "?cmd=CheckInstallLicense"; }
        }
    }
}
