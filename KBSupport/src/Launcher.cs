/*
 * Starts the bundled pythonw.exe on the compiled entry script in isolated mode (-I), passing one
 * action word. Restart, ondemand, permanent and admin run elevated; other errors appear in a
 * message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal class Launcher
{
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            string appRoot = AppDomain.CurrentDomain.BaseDirectory;

            string action = args.Length == 0 ? "open" : args[0];
            // With no argument the action is "open", but a role.txt reading "relay" turns it into
            // "admin"; a missing role.txt throws and is reported by the general catch.
            if (action == "open" && File.ReadAllText(Path.Combine(appRoot, "installer", "role.txt")).Trim() == "relay")
                action = "admin";

            string[] actions = new string[] { "open", "jump", "restart", "ondemand", "permanent", "admin" };
            if (args.Length > 1 || Array.IndexOf(actions, action) < 0)
                throw new ArgumentException("Unbekannter Programmaufruf.");

            bool elevated = action == "restart" || action == "ondemand" || action == "permanent" || action == "admin";

            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = Path.Combine(appRoot, "runtime", "pythonw.exe");
            processInfo.Arguments = "-I \"" + Path.Combine(appRoot, "common", "app_entry.pyc") + "\" " + action;
            processInfo.WorkingDirectory = appRoot;
            // The runas verb only takes effect through shell execution, so only elevated actions
            // use the shell.
            processInfo.UseShellExecute = elevated;
            if (elevated)
                processInfo.Verb = "runas";

            Process.Start(processInfo);
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // Win32 error 1223 (ERROR_CANCELLED) arises when the elevation prompt is declined and
            // is silently ignored.
            if (error.NativeErrorCode != 1223)
                MessageBox.Show(error.Message, "KB Support");
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "KB Support");
        }
    }
}
