/*
 * Builds a throwaway app folder holding the launcher, a stub runtime and a role file, then runs
 * the launcher as a child process. It then polls the folder's launches.log until a full line
 * appears and compares it with the runtime command line that the role or argument should produce.
 * The tool launcher test reuses the same folder and checks that the action comes from the tool's
 * own file name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class LauncherTests
{
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    // An app folder as an installation leaves it: KBSupport.exe, the runtime and the role file.
    private static string LayOut(string role)
    {
        // A fresh GUID-named folder per call keeps test cases from reading each other's
        // launches.log.
        string app = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(app, "runtime"));
        Directory.CreateDirectory(Path.Combine(app, "installer"));
        File.Copy(Path.Combine(Bin, "KBSupport.exe"), Path.Combine(app, "KBSupport.exe"));
        string runtime = Path.Combine(app, "runtime", "pythonw.exe");
        File.Copy(Path.Combine(Bin, "stubs", "runtime", "pythonw.exe"), runtime);
        // The stub runtime must be executable for the launcher to start it on a Unix host.
        Run("chmod", "+x \"" + runtime + "\"");
        File.WriteAllText(Path.Combine(app, "installer", "role.txt"), role + "\r\n");
        return app;
    }

    /// <summary>
    /// Fails the test if the process is still running after 60 s, so a hanging launcher cannot
    /// block the run.
    /// </summary>
    internal static void Run(string file, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            Assert.True(process.WaitForExit(60000), file + " did not end");
    }

    private static string Launches(string app)
    {
        string log = Path.Combine(app, "launches.log");
        // Waits at most 300 × 100 ms, about 30 s, and returns only once the log ends in a newline,
        // so a half-written line is not read; if the file never appears, ReadAllText throws.
        for (int i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).EndsWith("\n")); i++) Thread.Sleep(100);
        return File.ReadAllText(log).TrimEnd('\n');
    }

    [Theory]
    [InlineData("customer", "", "open")]
    [InlineData("relay", "", "admin")]
    [InlineData("relay", "jump", "jump")]
    public void LauncherStartsTheRuntimeWithTheAction(string role, string argument, string action)
    {
        string app = LayOut(role);
        Run(Path.Combine(app, "KBSupport.exe"), argument);
        Assert.Equal("-I " + Path.Combine(app, "common", "app_entry.pyc") + " " + action, Launches(app));
    }

    [Fact]
    public void ToolLauncherStartsTheLauncherWithItsNamesAction()
    {
        string app = LayOut("customer");
        string tool = Path.Combine(app, "tools", "LANVORO Modus On-Demand setzen.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(tool));
        File.Copy(Path.Combine(Bin, "ToolLauncher.exe"), tool);
        Run(tool, "");
        Assert.Equal("-I " + Path.Combine(app, "common", "app_entry.pyc") + " ondemand", Launches(app));
    }
}
