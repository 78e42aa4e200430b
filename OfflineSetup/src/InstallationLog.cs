/*
 * Appends JSON-lines diagnostic records to a per-day file in a year/month/day folder tree under a
 * common application data path, with one lock serializing all writes from an instance. Write
 * builds the record and rejects a non-rooted base or any reparse-point ancestor. It then opens
 * each folder level in order, creating missing ones with a fixed security descriptor, and holds
 * every handle open while it goes deeper. Once per UTC date it prunes old day files, and then
 * Append writes the line. OpenDirectory, CheckFile and CheckAcl throw on failed attribute,
 * link-count, owner or ACL checks, and Write swallows every exception so logging errors do not
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

internal sealed class InstallationLog
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes per day file; a record that would cross it is dropped
    /// whole, not truncated.
    /// </summary>
    private const long DailyLimit = 4 * 1024 * 1024;
    /// <summary>
    /// Well-known SIDs for LocalSystem and the built-in Administrators group; both are always
    /// trusted besides the configured owner.
    /// </summary>
    private const string SystemSid = "S-1-5-18";
    private const string AdminSid = "S-1-5-32-544";
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, shared by every record this instance writes.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    private readonly object gate = new object();
    private readonly string commonData;
    private readonly string owner;
    /// <summary>
    /// Starts as default(DateTime), so the first Write of each instance always runs a prune.
    /// </summary>
    private DateTime lastCleanup;

    internal InstallationLog() : this(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AdminSid) { }
    internal InstallationLog(string commonData, string owner)
    {
        this.commonData = commonData;
        this.owner = owner;
    }

    /// <summary>
    /// The owner passed in is trusted too, so the parameterless constructor trusts only the two
    /// fixed SIDs.
    /// </summary>
    private bool Trusted(string sid)
    {
        return sid == SystemSid || sid == AdminSid || sid == owner;
    }

    /// <summary>
    /// Rebuilds the raw descriptor so every ACE can be inspected. Owner and DACL must exist and the
    /// owner must be trusted, and each ACE must be a plain allow or deny CommonAce. Allow ACEs for
    /// untrusted SIDs may hold none of the masked rights. Deny ACEs pass whatever their target.
    /// </summary>
    private void CheckAcl(FileSystemSecurity security)
    {
        var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        if (descriptor.Owner == null || !Trusted(descriptor.Owner.Value) || descriptor.DiscretionaryAcl == null)
            throw new UnauthorizedAccessException();
        foreach (GenericAce raw in descriptor.DiscretionaryAcl)
        {
            var ace = raw as CommonAce;
            if (ace == null || ace.IsCallback ||
                (ace.AceQualifier != AceQualifier.AccessAllowed &&
                 ace.AceQualifier != AceQualifier.AccessDenied))
                throw new UnauthorizedAccessException();
            if (ace.AceQualifier == AceQualifier.AccessAllowed &&
                !Trusted(ace.SecurityIdentifier.Value) &&
                (ace.AccessMask & 0x500D0156) != 0) throw new UnauthorizedAccessException();
        }
    }

    /// <summary>
    /// With owner AdminSid and directory true this yields
    /// "O:S-1-5-32-544G:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;FRFX;;;BU)". The P flag blocks
    /// inherited ACEs, and another owner gets its own full-access entry.
    /// </summary>
    private string Descriptor(bool directory)
    {
        string inherit = directory ? "OICI" : "";
        return "O:" + owner + "G:BAD:P(A;" + inherit + ";FA;;;SY)(A;" + inherit + ";FA;;;BA)" +
            (owner == AdminSid ? "" : "(A;" + inherit + ";FA;;;" + owner + ")") +
            "(A;" + inherit + ";FRFX;;;BU)";
    }

    /// <summary>
    /// Only a folder that is missing gets the fixed descriptor; an existing one keeps its ACL and
    /// must pass CheckAcl. The caller owns the returned handle and keeps it open while working
    /// inside; on any failure it is disposed and the exception rethrown.
    /// </summary>
    private SafeFileHandle OpenDirectory(string path, bool create)
    {
        if (create && !Directory.Exists(path))
        {
            var security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(Descriptor(true));
            Directory.CreateDirectory(path, security);
        }
        SafeFileHandle handle = CreateFile(path, 0x80, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
        try
        {
            FileInfo info;
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info) ||
                (info.attributes & 0x410) != 0x10)
                throw new IOException("Unsicheres Diagnoseverzeichnis.");
            // The ACL is read by path only after the handle and its attributes have passed.
            CheckAcl(Directory.GetAccessControl(path));
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Requires exactly one hard link and a zero result from the attribute mask, then a trusted
    /// ACL.
    /// </summary>
    private void CheckFile(FileStream file)
    {
        FileInfo info;
        if (!GetFileInformationByHandle(file.SafeFileHandle, out info) || info.links != 1 ||
            (info.attributes & 0x410) != 0)
            throw new IOException("Unsichere Diagnosedatei.");
        CheckAcl(file.GetAccessControl());
    }

    private void Append(string day, byte[] record)
    {
        string path = Path.Combine(day, "installation.jsonl");
        FileStream stream;
        if (File.Exists(path))
        {
            // An existing reparse-point file is skipped silently rather than written through.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
            stream = new FileStream(path, FileMode.Open, FileSystemRights.WriteData | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions,
                FileShare.Read, 4096, FileOptions.None);
        }
        else
        {
            var security = new FileSecurity();
            security.SetSecurityDescriptorSddlForm(Descriptor(false));
            // CreateNew throws if the file appeared after the Exists check; Write catches that.
            stream = new FileStream(path, FileMode.CreateNew, FileSystemRights.WriteData | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions,
                FileShare.Read, 4096, FileOptions.None, security);
        }
        using (stream)
        {
            CheckFile(stream);
            // Example: 4,194,100 bytes on disk plus a 300-byte record gives 4,194,400, over the
            // limit, so nothing is written. The seek is needed because FileMode.Open starts at
            // offset 0.
            if (stream.Length + record.Length > DailyLimit) return;
            stream.Seek(0, SeekOrigin.End);
            stream.Write(record, 0, record.Length);
        }
    }

    /// <summary>
    /// For today D, files dated D and D-1 are kept and older ones deleted. Names that form no real
    /// date fail the parse and are skipped. Only the file is removed; folders stay.
    /// </summary>
    private void Prune(string root, DateTime today)
    {
        foreach (string yearPath in NumericDirectories(root, 4))
        using (OpenDirectory(yearPath, false))
        foreach (string monthPath in NumericDirectories(yearPath, 2))
        using (OpenDirectory(monthPath, false))
        foreach (string dayPath in NumericDirectories(monthPath, 2))
        {
            DateTime date;
            if (!DateTime.TryParseExact(Path.GetFileName(yearPath) + Path.GetFileName(monthPath) + Path.GetFileName(dayPath),
                "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ||
                date >= today.AddDays(-1)) continue;
            using (OpenDirectory(dayPath, false))
            {
                string path = Path.Combine(dayPath, "installation.jsonl");
                if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                // A failed check throws out of the whole prune, which Write ignores for IO and
                // access errors.
                using (FileStream file = File.OpenRead(path)) CheckFile(file);
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Lazily yields child folders whose names are exactly length ASCII digits, so "2024" passes
    /// for length 4 but "24" or "20a4" do not.
    /// </summary>
    private static IEnumerable<string> NumericDirectories(string parent, int length)
    {
        foreach (string path in Directory.EnumerateDirectories(parent))
        {
            string name = Path.GetFileName(path);
            if (name.Length != length) continue;
            if (Array.TrueForAll(name.ToCharArray(), c => c >= '0' && c <= '9')) yield return path;
        }
    }

    internal void Write(string kind, string message, long? durationMs = null, int? count = null)
    {
        lock (gate)
        {
            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                if (!Path.IsPathRooted(commonData)) return;
                // GetDirectoryName returns null at the root, ending the walk; a missing ancestor
                // makes GetAttributes throw, which is swallowed below.
                for (string ancestor = commonData; ancestor != null; ancestor = Path.GetDirectoryName(ancestor))
                    if ((File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0) return;
                var values = new Dictionary<string, object> {
                    { "time", now.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) },
                    { "session", session }, { "role", OfflineTrust.Role }, { "release", OfflineTrust.Release },
                    { "event", kind }, { "message", message.Length > 2000 ? message.Substring(0, 2000) : message }
                };
                // Optional fields appear only when supplied, so records differ in key set.
                if (durationMs.HasValue) values.Add("duration_ms", durationMs.Value);
                if (count.HasValue) values.Add("files", count.Value);
                byte[] record = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(values) + "\n");
                string root = Path.Combine(commonData, "KBSupportDiagnostics"),
                    logs = Path.Combine(root, "Logs"), year = Path.Combine(logs, now.ToString("yyyy", CultureInfo.InvariantCulture)),
                    month = Path.Combine(year, now.ToString("MM", CultureInfo.InvariantCulture)),
                    day = Path.Combine(month, now.ToString("dd", CultureInfo.InvariantCulture));
                using (OpenDirectory(root, true)) using (OpenDirectory(logs, true)) {
                if (lastCleanup != now.Date) {
                    // Set before pruning, so a failed prune is not retried until the UTC date
                    // changes.
                    lastCleanup = now.Date;
                    try { Prune(logs, now.Date); }
                    catch (IOException) {} catch (UnauthorizedAccessException) {}
                }
                using (OpenDirectory(year, true)) using (OpenDirectory(month, true)) using (OpenDirectory(day, true))
                    Append(day, record);
                }
            }
            catch (Exception) {}
        }
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInfo info);

    /// <summary>
    /// Field order must match the Win32 BY_HANDLE_FILE_INFORMATION layout that
    /// GetFileInformationByHandle fills.
    /// </summary>
    private struct FileInfo
    {
        public uint attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME created, accessed, modified;
        public uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
    }
}
