/*
 * Starts the Windows Forms loop with the main form, passing on the command-line switches.
 */
namespace PelraNix
{
    static class Program
    {
        [System.STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new frmMain(args));
        }
    }
}
