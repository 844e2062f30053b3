using System;

namespace Garvavel.SetupUi
{
    /// <summary>
    /// The setup program starts this window as
    /// Garvavel.SetupUi.exe "setup.exe" version years [preview], e.g. "C:\…\setup.exe" 1.4.0 2024,2025;
    /// the years are the Revit versions it offers, comma-separated. The window's ExitCode is the
    /// process exit code.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var win = new SetupWindow(args[0], args[1], args[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Preview = args.Length > 3 ? args[3] : null
            };
            win.Run();
            return win.ExitCode;
        }
    }
}
