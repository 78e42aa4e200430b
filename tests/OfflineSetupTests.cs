/*
 * Exercises the offline setup's package handling: extraction, signature checking and the install
 * start. Zips are built in temp folders, either from stub files or from entry names that may carry
 * attribute bits. Console output is captured by swapping Console.Out around each call, which is
 * why parallel test runs are turned off. The refusal tests check both the exception message and
 * that nothing was written beside the package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The tests capture Console.Out, which is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class OfflineSetupTests
{
    private static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");

    private static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// A name may end in "|hex"; the hex value is shifted into the upper 16 bits of
    /// ExternalAttributes, where zip tools keep Unix mode bits, so "link|A1FF" marks a symbolic
    /// link. Each entry's content is its full spec string.
    /// </summary>
    private static string Zip(string folder, params string[] names)
    {
        string path = Path.Combine(folder, "offline-package.zip");
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string name in names)
            {
                string[] parts = name.Split('|');
                ZipArchiveEntry entry = archive.CreateEntry(parts[0]);
                if (parts.Length > 1) entry.ExternalAttributes = Convert.ToInt32(parts[1], 16) << 16;
                using (StreamWriter writer = new StreamWriter(entry.Open())) writer.Write(name);
            }
        return path;
    }

    private static string Shown(Func<int> job, out int code)
    {
        TextWriter original = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // Console.Out is restored in finally, so a throwing job does not leave later tests writing
        // into this buffer.
        try { code = job(); }
        finally { Console.SetOut(original); }
        return output.ToString();
    }

    [Fact]
    public void ExtractedPackageGoesToTheInstallHelper()
    {
        string folder = NewFolder(), payload = Path.Combine(folder, "payload");
        string package = Path.Combine(folder, "offline-package.zip");
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (string name in new[] { "runtime/python.exe", "installer/install_prepare.py" })
                archive.CreateEntryFromFile(Path.Combine(Stubs, name), name);
        List<string> files;
        // Extract returns the relative names it wrote, and StartInstall checks that list against
        // the payload folder.
        using (FileStream stream = File.OpenRead(package)) files = OfflinePackage.Extract(stream, payload);
        LauncherTests.Run("chmod", "+x \"" + Path.Combine(payload, "runtime", "python.exe") + "\"");
        var manifest = new Dictionary<string, object> { { "role", OfflineTrust.Role }, { "release", OfflineTrust.Release } };
        // S-1-5-32-544 is the well-known Administrators group SID.
        InstallationLog log = new InstallationLog(folder, "S-1-5-32-544");
        int code;

        string shown = Shown(() => OfflinePackage.StartInstall(payload, manifest, files, log), out code);
        Assert.Equal(0, code);
        Assert.Equal("2 Dateien fuer Rolle customer geprueft", shown.Trim());

        // Adding a name that was never extracted must turn the result into exit code 1, with the
        // missing name reported.
        shown = Shown(() => OfflinePackage.StartInstall(payload, manifest, files.Concat(new[] { "lib/x.dll" }).ToList(), log), out code);
        Assert.Equal(1, code);
        Assert.Equal("Datei fehlt im Paket: lib/x.dll", shown.Trim());
    }

    [Fact]
    public void MainTakesNoArguments()
    {
        // Main sets the console encoding, which under Mono drops a redirected Console.Out: the
        // program runs as a user starts it.
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OfflineSetup.exe"), "--role=relay")
            { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = System.Diagnostics.Process.Start(start))
        {
            Assert.Contains("Keine frei waehlbaren Installationsparameter", process.StandardOutput.ReadToEnd());
            process.WaitForExit();
            Assert.Equal(1, process.ExitCode);
        }
    }

    [Fact]
    public void VerifyRefusesSignaturesNotMadeWithTheVendorKey()
    {
        string folder = NewFolder();
        byte[] manifest = Encoding.UTF8.GetBytes("{\"schema\":1,\"role\":\"customer\"}");
        // The test signs a NUL-terminated ASCII label followed by the manifest bytes, not the
        // manifest alone.
        byte[] signed = Encoding.ASCII.GetBytes("KBSupport/offline-package/v1\0").Concat(manifest).ToArray();
        using (FileStream package = File.OpenRead(Zip(folder, "a.txt")))
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(3072))
        {
            // A 3072-bit key gives 384-byte signatures. Cutting one byte off must fail as a
            // wrongly sized signature, while a full-size signature from this fresh key must fail
            // verification.
            byte[] signature = key.SignData(signed, "SHA256");
            Assert.Equal("Unzulaessige Signatur",
                Assert.Throws<InvalidDataException>(() => OfflinePackage.Verify(package, manifest, signature.Take(383).ToArray())).Message);
            Assert.Equal("Offline-Paketsignatur ungueltig",
                Assert.Throws<InvalidDataException>(() => OfflinePackage.Verify(package, manifest, signature)).Message);
        }
    }

    /// <summary>
    /// Backslash and rooted paths are refused with a bare message, while the other path cases name
    /// the entry. A.txt and a.txt count as duplicates, and lib as a file collides with lib/x.dll.
    /// </summary>
    [Theory]
    [InlineData("Unsicherer Archivpfad: a/../b", "a/../b")]
    [InlineData("Unsicherer Archivpfad: ./a", "./a")]
    [InlineData("Unsicherer Archivpfad", "a\\b")]
    [InlineData("Unsicherer Archivpfad", "/etc/a")]
    [InlineData("Unsicherer Archivpfad: a./b", "a./b")]
    [InlineData("Unsicherer Archivpfad: a /b", "a /b")]
    [InlineData("Unsicherer Archivpfad: NUL.txt", "NUL.txt")]
    [InlineData("Unsicherer Archivpfad: com1", "com1")]
    [InlineData("Verweis/Spezialdatei/doppelter Archivpfad", "link|A1FF")]
    [InlineData("Verweis/Spezialdatei/doppelter Archivpfad", "A.txt", "a.txt")]
    [InlineData("Datei-/Verzeichniskollision", "lib", "lib/x.dll")]
    public void ExtractRefusesUnsafeEntriesBeforeWriting(string message, params string[] names)
    {
        string folder = NewFolder(), payload = Path.Combine(folder, "payload");
        using (FileStream package = File.OpenRead(Zip(folder, names)))
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => OfflinePackage.Extract(package, payload)).Message);
        // Only the zip may remain in the folder, so refusal must come before the payload folder or
        // any entry is created.
        Assert.Equal(new[] { "offline-package.zip" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
    }

    [Fact]
    public void ExtractRefusesAnExistingDestination()
    {
        string folder = NewFolder(), payload = Directory.CreateDirectory(Path.Combine(folder, "payload")).FullName;
        using (FileStream package = File.OpenRead(Zip(folder, "a.txt")))
            Assert.Equal("Entpackziel existiert bereits", Assert.Throws<IOException>(() => OfflinePackage.Extract(package, payload)).Message);
        // The existing folder must stay empty, so Extract refuses before writing into it.
        Assert.Empty(Directory.GetFileSystemEntries(payload));
    }

    /// <summary>
    /// Status and error lines are printed without their prefix, and only error lines return true;
    /// unprefixed lines print nothing.
    /// </summary>
    [Theory]
    [InlineData("LANVORO-STATUS: Dateien kopiert", "Dateien kopiert", false)]
    [InlineData("LANVORO-FEHLER: Datei fehlt", "Datei fehlt", true)]
    [InlineData("nur fuer das Protokoll", "", false)]
    public void ForwardLineShowsOnlyPrefixedLines(string line, string shown, bool error)
    {
        InstallationLog log = new InstallationLog(NewFolder(), "S-1-5-32-544");
        bool returned = false;
        // The lambda turns ForwardLine's bool into an exit code so Shown can capture the printed
        // text; the bool is kept in returned for the second check.
        Assert.Equal(shown, Shown(() => (returned = OfflinePackage.ForwardLine(log, line, false)) ? 1 : 0, out _).Trim());
        Assert.Equal(error, returned);
    }
}
