using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal class ToolLauncher
{
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // Any command-line argument is rejected, because the action comes only from the
            // executable's own file name.
            if (args.Length != 0)
            {
                throw new ArgumentException("Keine zusätzlichen Argumente erlaubt.");
            }

            // The file name without its extension picks the action: each of the four exact names
            // maps to one argument word, and any other name throws.
            string exeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            string action;
            switch (exeName)
            {
                case "LANVORO Jump Zugang starten":
                    action = "jump";
                    break;
                case "LANVORO Dienst neu starten":
                    action = "restart";
                    break;
                case "LANVORO Modus On-Demand setzen":
                    action = "ondemand";
                    break;
                case "LANVORO Modus Permanent setzen":
                    action = "permanent";
                    break;
                default:
                    throw new ArgumentException("Unbekanntes LANVORO Support Tool.");
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops the trailing separator so GetParent returns the folder above the base
            // directory. For example, C:\App\Tools\ becomes C:\App.
            string appRoot = Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar)).FullName;
            string launcherPath = Path.Combine(appRoot, "KBSupport.exe");

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = launcherPath;
            startInfo.Arguments = action;
            startInfo.WorkingDirectory = appRoot;
            // With UseShellExecute off, FileName must be a full path to an executable, which
            // launcherPath is.
            startInfo.UseShellExecute = false;

            // The launcher starts KBSupport.exe with the action word and returns without waiting
            // for it to exit.
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // Every exception, including the argument errors above and a failed start, is shown in
            // a message box.
            MessageBox.Show(ex.Message, "LANVORO Support");
        }
    }
}
