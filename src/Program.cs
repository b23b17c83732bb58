/*
 * Starts the app: the single argument --smoke returns LocalSmoke.Run's exit code; otherwise a
 * Workbench window runs the message loop and 0 is returned.
 */
using System.Windows.Forms;

namespace LinkShell.Windows
{
    internal static class Program
    {
        [System.STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--smoke") return LocalSmoke.Run();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Workbench());
            return 0;
        }
    }
}
