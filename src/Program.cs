using System;
using System.IO;
using System.Windows.Forms;

namespace MostWantedWindowsSetup {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Two arguments, the folder and the language, come from Setup.InstallFromWindow, which
            // starts this exe again with administrator rights. That copy installs with no window.
            if (args.Length == 2) {
                try {
                    Setup.Install(args[0], args[1], delegate { });
                    return 0;
                } catch (Exception problem) {
                    Console.Error.WriteLine(problem.Message);
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupWindow(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Most Wanted 2005")));
            return 0;
        }
    }
}
