/*
 * Runs an offline installation from the folder the executable sits in. Main checks that folder's
 * place, owner and ACL, then reads a small manifest and its signature. Verify checks the signature
 * and the package's size and SHA-256, Extract unpacks the zip into a new payload subfolder, and
 * StartInstall passes a JSON plan to a bundled Python helper. One FileStream is shared by Verify
 * and Extract, and Verify rewinds it so Extract reads from the start. Any exception ends with a
 * failure log entry and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class OfflinePackage
{
    /// <summary>
    /// The manifest's declared package size must lie between 1 and this bound (512 MiB).
    /// </summary>
    internal const long MaxPackage = 512L * 1024 * 1024;
    /// <summary>
    /// Caps both each entry's declared uncompressed length and the running total over all entries
    /// (2 GiB). Extract checks this before writing anything.
    /// </summary>
    internal const long MaxExpanded = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Parses the manifest and serializes the helper plan.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

    /// <summary>
    /// Loads a whole file into memory. It rejects empty files and files larger than maximum, and
    /// loops because Read may return fewer bytes than asked. A file that ends early raises
    /// EndOfStreamException.
    /// </summary>
    private static byte[] ReadBounded(string path, int maximum)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Unzulaessige Manifest-/Signaturgroesse");
            byte[] buffer = new byte[(int)stream.Length];
            int offset = 0; int read;
            while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) > 0) offset += read;
            if (offset != buffer.Length) throw new EndOfStreamException();
            return buffer;
        }
    }

    internal static Dictionary<string, object> Verify(FileStream package, byte[] raw, byte[] signature)
    {
        if (raw.Length > 4096 || signature.Length != 384) throw new InvalidDataException("Unzulaessige Signatur");
        // The signed bytes are this ASCII context, including its trailing NUL, followed by the raw
        // manifest. A signature made over the bare manifest, or with another context, fails.
        byte[] context = System.Text.Encoding.ASCII.GetBytes("KBSupport/offline-package/v1\0");
        byte[] signed = new byte[context.Length + raw.Length];
        Buffer.BlockCopy(context, 0, signed, 0, context.Length);
        Buffer.BlockCopy(raw, 0, signed, context.Length, raw.Length);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            // The imported public key is not kept in a key container after disposal.
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String(OfflineTrust.Modulus),
                Exponent = Convert.FromBase64String(OfflineTrust.Exponent)
            });
            // RSACryptoServiceProvider checks a PKCS#1 v1.5 signature over the SHA-256 of the
            // context-prefixed bytes.
            if (!rsa.VerifyData(signed, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException("Offline-Paketsignatur ungueltig");
        }
        // The JSON is parsed only after the signature has passed.
        Dictionary<string, object> document = Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(raw));
        HashSet<string> expected = new HashSet<string> { "schema", "role", "release", "size", "sha256" };
        // The keys must match the expected set exactly, with none missing and none extra. The
        // schema must be the integer 1, and role and release must equal the built-in trusted
        // values.
        if (document == null || !expected.SetEquals(document.Keys) || !(document["schema"] is int) ||
            (int)document["schema"] != 1 || !Equals(document["role"], OfflineTrust.Role) || Number(document["release"]) != OfflineTrust.Release)
            throw new InvalidDataException("Falsche Offline-Paketrolle/Version/Schema");
        long size = Number(document["size"]);
        string hash = document["sha256"] as string;
        // The declared size must equal the actual file length, and the hash must be exactly 64
        // lowercase hex digits.
        if (size < 1 || size > OfflinePackage.MaxPackage || package.Length != size || hash == null || !Regex.IsMatch(hash, @"\A[0-9a-f]{64}\z"))
            throw new InvalidDataException("Offline-Paketgroesse/Hashformat ungueltig");
        package.Position = 0;
        // Hashing reads from position 0 to the end. The stream is then rewound again so ZipArchive
        // in Extract starts at offset 0.
        using (SHA256 sha = SHA256.Create()) {
            // Formats the digest like the manifest, as lowercase hex without dashes. For example,
            // bytes AB 01 become "ab01".
            string actual = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            if (actual != hash) throw new InvalidDataException("Offline-Gesamtpaket beschaedigt oder veraendert");
        }
        package.Position = 0;
        return document;
    }

    /// <summary>
    /// JavaScriptSerializer yields int for small whole numbers and long for larger ones, so both
    /// are accepted. A value such as 1.5 or "42" throws.
    /// </summary>
    private static long Number(object value)
    {
        if (value is int) return (int)value;
        if (value is long) return (long)value;
        throw new InvalidDataException("Ganzzahl erwartet");
    }

    /// <summary>
    /// Accepts only relative forward-slash paths of up to 220 characters. Empty segments are
    /// rejected, so "a//b" and directory entries like "dir/" fail. Each segment must not be "." or
    /// "..", must not end in a dot or space, must avoid invalid file-name characters, and must not
    /// be a reserved device name even with an extension, such as "nul.txt" or "COM1".
    /// </summary>
    internal static void ValidateName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 220 || name.Contains("\\") || name.StartsWith("/"))
            throw new InvalidDataException("Unsicherer Archivpfad");
        foreach (string part in name.Split('/'))
        {
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(part, @"\A(CON|PRN|AUX|NUL|COM[0-9\u00b9\u00b2\u00b3]|LPT[0-9\u00b9\u00b2\u00b3])(?:\..*)?\z", RegexOptions.IgnoreCase))
                throw new InvalidDataException("Unsicherer Archivpfad: " + name);
        }
    }

    /// <summary>
    /// Works in two passes. The first validates every entry without touching the disk, and the
    /// second writes the files. The returned list holds the validated entry paths.
    /// </summary>
    internal static List<string> Extract(FileStream package, string destination)
    {
        // Requiring a fresh target means CreateNew below never meets leftover files.
        if (File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Entpackziel existiert bereits");
        // leaveOpen keeps the caller's stream alive, and the caller's using disposes it.
        using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read, true))
        {
            if (archive.Entries.Count < 1 || archive.Entries.Count > 20000) throw new InvalidDataException("Unzulaessige Dateianzahl");
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expanded = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                ValidateName(entry.FullName);
                // The upper 16 bits hold a Unix mode when one was recorded, where 0x8000 means a
                // regular file and 0 means none was recorded. Symlinks and other types are
                // rejected. The low DOS bits 0x10 (directory) and 0x400 (reparse point) are also
                // refused.
                int type = (entry.ExternalAttributes >> 16) & 0xF000;
                // paths.Add compares without case, so "A.txt" and "a.txt" count as duplicates.
                if ((entry.ExternalAttributes & 0x410) != 0 || (type != 0 && type != 0x8000) || !paths.Add(entry.FullName) || entry.Length < 0 || entry.Length > OfflinePackage.MaxExpanded)
                    throw new InvalidDataException("Verweis/Spezialdatei/doppelter Archivpfad");
                expanded += entry.Length;
                // Each entry is at most 2 GiB and the sum is checked after every addition, so the
                // total cannot overflow long.
                if (expanded > OfflinePackage.MaxExpanded) throw new InvalidDataException("Entpacktes Paket zu gross");
            }
            // Rejects a name used both as a file and as a parent folder. For example, "lib" plus
            // "lib/x.dll" fails when the prefix "lib" is found in paths.
            foreach (string path in paths)
            {
                int slash = path.IndexOf('/');
                while (slash >= 0)
                {
                    if (paths.Contains(path.Substring(0, slash))) throw new InvalidDataException("Datei-/Verzeichniskollision");
                    slash = path.IndexOf('/', slash + 1);
                }
            }
            Directory.CreateDirectory(destination);
            HashSet<string> createdDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            byte[] buffer = new byte[1024 * 1024];
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Names have already been validated, so the combined path stays under destination.
                string target = Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                string directory = Path.GetDirectoryName(target);
                // Caches directories already created so each one is created once.
                if (createdDirectories.Add(directory)) Directory.CreateDirectory(directory);
                using (Stream input = entry.Open())
                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length))
                {
                    long written = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        written += read;
                        // Counts the bytes actually decompressed and stops as soon as they exceed
                        // the declared length, so the size caps also bound the real data.
                        if (written > entry.Length) throw new InvalidDataException("Archivlaenge stimmt nicht");
                        output.Write(buffer, 0, read);
                    }
                    // Less data than declared is also an error.
                    if (written != entry.Length) throw new EndOfStreamException("Archivdatei unvollstaendig");
                }
            }
            return paths.ToList();
        }
    }

    /// <summary>
    /// The stage must sit directly in a fixed vendor folder under Program Files and be named with a
    /// fixed prefix followed by digits.
    /// </summary>
    internal static void CheckStage(string stage)
    {
        string parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Calrinex Elvotro");
        if (!string.Equals(Path.GetDirectoryName(stage), parent, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(stage), @"\AKB Support Setup-[0-9]+\z"))
            throw new IOException("Unerwarteter Offline-Setupordner");
        // Checks the stage and every ancestor for a reparse point. GetDirectoryName returns null
        // at the root, which ends the loop.
        for (string walk = stage; walk != null; walk = Path.GetDirectoryName(walk))
            if ((File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0) throw new IOException("Verweis im Setup-Pfad");
        DirectorySecurity security = Directory.GetAccessControl(stage);
        // The well-known SIDs for LocalSystem and the built-in Administrators group.
        HashSet<string> trusted = new HashSet<string> { "S-1-5-18", "S-1-5-32-544" };
        if (!trusted.Contains(security.GetOwner(typeof(SecurityIdentifier)).Value))
            throw new IOException("Unsicherer Setup-Besitzer");
        // The raw descriptor exposes every ACE so each one can be examined.
        RawSecurityDescriptor descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        if (descriptor.DiscretionaryAcl == null) throw new IOException("Fehlende Setup-ACL");
        foreach (GenericAce ace in descriptor.DiscretionaryAcl)
        {
            CommonAce common = ace as CommonAce;
            // Object, compound and callback ACEs are refused rather than interpreted.
            if (common == null || common.IsCallback) throw new IOException("Unbekannte Setup-ACL");
            // An allow entry for any other SID fails, while deny entries are tolerated.
            if (common.AceQualifier == AceQualifier.AccessAllowed && !trusted.Contains(common.SecurityIdentifier.Value))
                throw new IOException("Setupordner ist nicht privat");
        }
    }

    /// <summary>
    /// Returns true only for error-prefixed lines. A null line, which marks the end of an
    /// asynchronous stream, is ignored. Prefixed lines lose their prefix and are also printed,
    /// while other lines go only to the log, as error_detail when read from stderr.
    /// </summary>
    internal static bool ForwardLine(InstallationLog log, string line, bool errorStream)
    {
        if (line == null) return false;
        bool status = line.StartsWith("LANVORO-STATUS: ", StringComparison.Ordinal);
        bool error = line.StartsWith("LANVORO-FEHLER: ", StringComparison.Ordinal);
        string text = status ? line.Substring("LANVORO-STATUS: ".Length) : error ? line.Substring("LANVORO-FEHLER: ".Length) : line;
        log.Write(error || errorStream ? "error_detail" : status ? "phase" : "detail", text);
        if (status || error) Console.WriteLine(text);
        return error;
    }

    internal static int StartInstall(string payload, Dictionary<string, object> document, List<string> files, InstallationLog log)
    {
        // The plan carries the verified role and release, the payload path and the extracted file
        // list.
        string plan = Json.Serialize(new { schema = 1, role = document["role"], release = document["release"], payload = payload, files = files });
        // Python's -I runs isolated from user environment and site settings, -u disables
        // buffering, -B writes no bytecode, and -X utf8 enables UTF-8 mode.
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(payload, "runtime", "python.exe"),
            "-I -X utf8 -u -B \"" + Path.Combine(payload, "installer", "install_prepare.py") + "\" --verified-offline") {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = payload,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        start.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        using (Process process = new Process { StartInfo = start }) {
            int errorShown = 0;
            // stderr is handled on another thread, so the flag is set with Interlocked.
            process.ErrorDataReceived += (sender, e) => { if (ForwardLine(log, e.Data, true)) System.Threading.Interlocked.Exchange(ref errorShown, 1); };
            // Reading stderr begins before stdin is written, so a full stderr pipe cannot stall
            // the helper.
            process.Start(); process.BeginErrorReadLine();
            byte[] plainPlan = System.Text.Encoding.UTF8.GetBytes(plan);
            // Writes raw UTF-8 bytes to the base stream. Closing stdin then signals end of input,
            // so the helper can read the whole plan.
            process.StandardInput.BaseStream.Write(plainPlan, 0, plainPlan.Length);
            process.StandardInput.BaseStream.Flush(); process.StandardInput.Close();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
                if (ForwardLine(log, line, false)) System.Threading.Interlocked.Exchange(ref errorShown, 1);
            // Parameterless WaitForExit also waits for the asynchronous stderr reader to reach end
            // of stream.
            process.WaitForExit();
            // A generic message appears only when no error line was already shown.
            if (process.ExitCode != 0 && errorShown == 0) Console.WriteLine("Installationshelfer beendet (Fehlercode {0}). Bitte das Installationsprotokoll prüfen.", process.ExitCode);
            return process.ExitCode;
        }
    }

    public static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.Default;
        InstallationLog log = new InstallationLog();
        try
        {
            // No arguments are accepted, so every input comes from the verified stage folder.
            if (args.Length != 0) throw new ArgumentException("Keine frei waehlbaren Installationsparameter");
            // BaseDirectory ends with a separator, and trimming it lets CheckStage's
            // GetDirectoryName and GetFileName see the folder itself.
            string stage = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            CheckStage(stage);
            log.Write("started", "Offline-Installation vorbereitet.");
            string payloadTarget = Path.Combine(stage, "payload");
            byte[] raw = ReadBounded(Path.Combine(stage, "offline-manifest.json"), 4096);
            byte[] signature = ReadBounded(Path.Combine(stage, "offline-manifest.sig"), 384);
            // FileShare.Read denies other writers while the package is open, so the hashed bytes
            // are the ones extracted.
            using (FileStream package = new FileStream(Path.Combine(stage, "offline-package.zip"),
                       FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            {
                Console.WriteLine("Installationspaket prüfen ...");
                Stopwatch watch = Stopwatch.StartNew();
                Dictionary<string, object> manifest = Verify(package, raw, signature);
                log.Write("package_verified", "Signatur und SHA-256 geprüft.", watch.ElapsedMilliseconds);
                Console.WriteLine("Programmdateien entpacken ...");
                watch.Restart();
                List<string> files = Extract(package, payloadTarget);
                log.Write("package_extracted", "Geprüftes Paket entpackt.", watch.ElapsedMilliseconds, files.Count);
                int code = StartInstall(payloadTarget, manifest, files, log);
                log.Write(code == 0 ? "installation_ready" : "installation_failed", "Rückgabecode des Installationshelfers: " + code);
                return code;
            }
        }
        catch (Exception error)
        {
            // Any failure, including from validation or extraction, is logged with its exception
            // type and returns 1.
            log.Write("installation_failed", error.GetType().Name + ": " + error.Message);
            Console.WriteLine("Offline-Installation angehalten: " + error.Message);
            return 1;
        }
    }
}
