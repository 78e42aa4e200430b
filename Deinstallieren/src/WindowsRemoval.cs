/*
 * Removes one installed role of a Windows support product: the relay, customer or technician
 * edition, plus its updater helper folder. Callers drive it through the RemovalMachine overrides
 * and pass a RemovalPlan that says which services, firewall rule, driver, certificate stores and
 * registry value this installation owns. Preflight checks folder ownership and ACLs, takes the
 * updater lock files and builds the file inventory. It also fills the per-instance lists (data
 * targets, nickname files, driver packages, firewall COM object) that the later steps consume, so
 * it must run first. Before touching any path, the code refuses reparse points, hard links,
 * unknown files and foreign writers, and it leaves data behind rather than delete anything it
 * cannot account for.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public sealed class WindowsRemoval : RemovalMachine {
    /// <summary>
    /// Registry key under HKLM that holds SoftwareSASGeneration, which UndoGlobals restores.
    /// </summary>
    private const string SasPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
    /// <summary>
    /// Name of the machine-scoped CNG key that DeleteData removes for the technician role.
    /// </summary>
    private const string KeyName = "KBSupportTechnicianDeviceIdentityV1";
    private readonly string root, helper, data, service;
    private readonly Action<string> detail;
    /// <summary>
    /// Lock-file streams opened by Lock. They stay open and byte-locked until ReleaseLocks runs
    /// from DeleteData or Dispose.
    /// </summary>
    private readonly List<FileStream> locks = new List<FileStream>();
    private readonly List<string> productFiles = new List<string>();
    /// <summary>
    /// Filled only by a full-removal Preflight, so DeleteData deletes nothing in the common data
    /// folder otherwise.
    /// </summary>
    private readonly List<string> dataTargets = new List<string>();
    private readonly List<string> nicknameFiles = new List<string>();
    /// <summary>
    /// Empty unless Preflight finds driver packages for a plan with Driver set, so UndoGlobals then
    /// has nothing to uninstall.
    /// </summary>
    private string[] driverPackages = new string[0];
    private object firewall;

    /// <summary>
    /// Any role other than "relay" or "customer" maps to the technician edition folder. The service
    /// name is the relay service only for "relay". The helper folder is a sibling of the product
    /// folder under the same vendor directory.
    /// </summary>
    public WindowsRemoval(string role, Action<string> detail) {
        this.detail = detail;
        string edition = role == "relay" ? "Relay" : role == "customer" ? "Kunde" : "Techniker";
        this.root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Calrinex Elvotro", "LANVORO Support " + edition);
        this.helper = Path.Combine(Path.GetDirectoryName(root), "LANVORO Support Updater");
        this.data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        this.service = role == "relay" ? "KBSupportRelay" : "KBSupportService";
    }

    public string Journal { get { return Path.Combine(root, "installer", "installation-state.json"); } }

    /// <summary>
    /// Unlike Preflight, this may change ACLs: if a folder fails the trust check,
    /// UninstallAcl.Repair is tried once before the check is repeated.
    /// </summary>
    public void PrepareProductAccess() {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Administratorrechte erforderlich");
        EnsureTrustedAccess(root);
        EnsureTrustedAccess(helper);
    }

    /// <summary>
    /// The first failure of any kind that Trusted signals by IOException or
    /// UnauthorizedAccessException triggers a repair. The second Trusted call is not guarded, so a
    /// folder still failing after repair throws to the caller.
    /// </summary>
    private static void EnsureTrustedAccess(string folder) {
        try {
            Trusted(folder);
            return;
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
        UninstallAcl.Repair(folder);
        Trusted(folder);
    }

    /// <summary>
    /// Normalises a path and drops a trailing separator, so Same and the prefix checks compare
    /// "C:\A\" and "C:\A" as equal.
    /// </summary>
    private static string Full(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }

    private static bool Same(string a, string b) {
        return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a relative inventory path inside parent. Empty, rooted, drive-qualified or
    /// ".."-containing input throws. For example, Child("C:\P", "a/b.txt") gives "C:\P\a\b.txt",
    /// while "../x" throws. The final prefix test also catches anything that normalisation moves
    /// outside parent.
    /// </summary>
    public static string Child(string parent, string relative) {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(":") ||
            relative.Split('/', '\\').Contains("..")) throw new IOException("Ungültiger relativer Pfad");
        string result = Full(Path.Combine(parent, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!result.StartsWith(Full(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Pfad verlässt Produktordner");
        return result;
    }

    private static bool Exists(string p) { return File.Exists(p) || Directory.Exists(p); }

    /// <summary>
    /// Recursively applies GuardEntry to a path and everything below it. A missing path passes.
    /// </summary>
    public static void Guard(string p) {
        GuardEntry(p);
        if (Directory.Exists(p))
            foreach (string child in Directory.GetFileSystemEntries(p)) Guard(child);
    }

    /// <summary>
    /// Walks from the full path up through each ancestor and rejects any existing one marked as a
    /// reparse point. This stops a junction anywhere above the target from redirecting deletions.
    /// </summary>
    private static void GuardEntry(string p) {
        for (string current = Full(p); current != null; current = Path.GetDirectoryName(current))
            if (Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Verweis im Produktpfad: " + current);
        if (!Exists(p)) return;
        // Opens with zero access, read/write sharing and OPEN_EXISTING. The flags combine backup
        // semantics, so directories can be opened, with open-reparse-point, so a link is inspected
        // itself rather than followed.
        using (SafeFileHandle handle = CreateFile(p, 0, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
            Info info;
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info))
                throw new IOException("Pfadprüfung fehlgeschlagen: " + p);
            // Rejects a reparse-point attribute seen through the handle, and any non-directory
            // with a link count other than 1. A hard-linked file could otherwise let a deletion
            // here affect a file elsewhere.
            if ((info.Attributes & 0x400) != 0 || ((info.Attributes & 0x10) == 0 && info.Links != 1))
                throw new IOException("Verweis/Hardlink: " + p);
        }
    }

    /// <summary>
    /// Trust check for a single entry. The owner must be SYSTEM or Administrators, and no other SID
    /// may hold an effective allow rule that grants write, delete, attribute, permission or
    /// ownership rights. Deny rules and inherit-only rules are ignored because they cannot widen
    /// access to this entry.
    /// </summary>
    private static void TrustedEntry(string p) {
        GuardEntry(p);
        if (!Exists(p)) return;
        FileSystemSecurity security = Directory.Exists(p) ? Directory.GetAccessControl(p) : File.GetAccessControl(p);
        RawSecurityDescriptor descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        if (descriptor.DiscretionaryAcl == null) throw new IOException("Fehlende Zugriffsliste: " + p);
        // Only plain allow and deny ACEs are accepted. Object, callback or audit-style entries
        // make the descriptor too hard to reason about, so they are refused.
        foreach (GenericAce ace in descriptor.DiscretionaryAcl)
            if (ace.AceType != AceType.AccessAllowed && ace.AceType != AceType.AccessDenied)
                throw new IOException("Unbekannter ACL-Typ: " + p);
        string owner = security.GetOwner(typeof(SecurityIdentifier)).Value;
        if (owner != "S-1-5-18" && owner != "S-1-5-32-544") throw new IOException("Unsicherer Besitzer: " + p);
        foreach (AuthorizationRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
            FileSystemAccessRule access = rule as FileSystemAccessRule;
            if (access != null && access.AccessControlType == AccessControlType.Allow &&
                (access.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                (access.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData |
                    FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
                    FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions |
                    FileSystemRights.TakeOwnership)) != 0 && access.IdentityReference.Value != "S-1-5-18" &&
                access.IdentityReference.Value != "S-1-5-32-544")
                throw new IOException("Unsichere Schreibrechte: " + p);
        }
    }

    /// <summary>
    /// Recursive version of TrustedEntry. One untrusted descendant makes the whole tree fail.
    /// </summary>
    private static void Trusted(string p) {
        TrustedEntry(p);
        if (Directory.Exists(p))
            foreach (string child in Directory.GetFileSystemEntries(p)) Trusted(child);
    }

    /// <summary>
    /// Creates the directory with a protected DACL, owned by Administrators, that grants full
    /// control to SYSTEM and Administrators and is inherited by children. An existing directory
    /// keeps its ACL but must still pass Trusted.
    /// </summary>
    private static void SecureDirectory(string p) {
        Guard(p);
        DirectorySecurity acl = new DirectorySecurity();
        acl.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");
        if (!Directory.Exists(p)) Directory.CreateDirectory(p, acl);
        Trusted(p);
    }

    private static RegistryKey Machine() { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }

    /// <summary>
    /// Returns null when the service key does not exist and throws when the key lacks ImagePath.
    /// Otherwise it returns the expanded path with surrounding quotes removed.
    /// </summary>
    private static string ServicePath(string name) {
        using (RegistryKey machine = Machine())
        using (RegistryKey key = machine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name)) {
            if (key == null) return null;
            string image = key.GetValue("ImagePath") as string;
            if (image == null) throw new IOException("Dienstpfad fehlt: " + name);
            return Environment.ExpandEnvironmentVariables(image).Trim().Trim('"');
        }
    }

    /// <summary>
    /// A service that is absent always passes. A present service fails if the plan does not claim
    /// it, or if its image is not runtime\pythonservice.exe inside the given folder.
    /// </summary>
    private void ValidateService(string name, string folder, bool owned) {
        string path = ServicePath(name);
        if (path != null && (!owned || !Same(path, Path.Combine(folder, "runtime", "pythonservice.exe"))))
            throw new IOException("Dienst nicht dieser Installation zugeordnet: " + name);
    }

    /// <summary>
    /// Silently skips when the lock directory does not exist, but requires it to be trusted when it
    /// does. The first byte is locked with retries every 100 ms for up to 120 seconds. On timeout
    /// the stream is disposed and the IOException is rethrown, and on success the stream is kept in
    /// locks.
    /// </summary>
    private void Lock(string path) {
        if (!Directory.Exists(Path.GetDirectoryName(path))) return;
        Trusted(Path.GetDirectoryName(path));
        FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        DateTime deadline = DateTime.UtcNow.AddSeconds(120);
        while (true) {
            try { stream.Lock(0, 1); locks.Add(stream); break; }
            catch (IOException) {
                if (DateTime.UtcNow >= deadline) { stream.Dispose(); throw; }
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Read-only checks, apart from the lock files and the relay backup folders it may create. Any
    /// inconsistency throws before anything is removed.
    /// </summary>
    public override void Preflight(RemovalPlan p) {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Administratorrechte erforderlich");
        Trusted(root); Trusted(helper);
        ValidateService(service, root, p.Service);
        ValidateService("KBSupportUpdater", helper, p.Updater);
        string locksDir = Path.Combine(data, "KBSupportUpdater");
        Lock(Path.Combine(locksDir, p.Role, "download.lock"));
        Lock(Path.Combine(locksDir, "helper-maintenance.lock"));
        // Waits for the updater service to reach the stopped state without asking it to stop, so a
        // running update is allowed to finish.
        if (ServicePath("KBSupportUpdater") != null)
            WaitStopped("KBSupportUpdater", 120000, false);
        string marker = Path.Combine(locksDir, "helper-maintenance.json");
        if (File.Exists(marker)) {
            // A marker without an "active" key is treated as an open helper exchange, just like a
            // non-null value.
            Dictionary<string, object> state = RemovalPlan.Read(marker);
            if (!state.ContainsKey("active") || state["active"] != null)
                throw new IOException("Offenen Helferaustausch zuerst wiederherstellen.");
        }
        string update = Path.Combine(locksDir, p.Role, "update-state.json");
        if (File.Exists(update)) {
            Dictionary<string, object> state = RemovalPlan.Read(update);
            if (state.ContainsKey("transaction") && state["transaction"] != null)
                throw new IOException("Offenes Update zuerst wiederherstellen; Versionssicherungen bleiben erhalten.");
        }
        // Leftover sibling folders with these suffixes mean an update or helper swap was
        // interrupted. Removing now could delete the only intact copy.
        foreach (string suffix in new[] { ".update-old", ".update-new", ".update-failed" })
            if (Exists(root + suffix))
                throw new IOException("Update-Zwischenstand zuerst wiederherstellen: " + suffix);
        foreach (string suffix in new[] { ".helper-old", ".helper-new" })
            if (Exists(helper + suffix))
                throw new IOException("Helfer-Zwischenstand zuerst wiederherstellen.");
        LoadInventory();
        if (p.FirewallName != null) {
            if (!Same(p.FirewallExe, Path.Combine(root, "runtime", "python.exe")))
                throw new IOException("Firewallpfad im Journal ungültig");
            // Keeps the COM firewall policy object for UndoGlobals. Dispose releases it.
            firewall = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            CheckFirewall(p);
        }
        // Selects the OEM INF packages whose SHA-256 matches the product driver and which were not
        // in the DriverBefore list recorded by the plan. Packages that existed before installation
        // are never uninstalled.
        if (p.Driver)
            driverPackages = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"), "oem*.inf")
                .Where(f => Hash(f) == UninstallIdentity.InfHash &&
                    !p.DriverBefore.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)).ToArray();
        if (p.Role == "relay") {
            Guard(Path.Combine(data, "RemoteSupportRelay"));
            // For a partial relay removal, the TLS backup folder used by PreserveData is created
            // or checked now.
            if (!p.Full) {
                SecureDirectory(Path.Combine(data, "RemoteSupportRelay"));
                SecureDirectory(Path.Combine(data, "RemoteSupportRelay", "Tls"));
            }
        }
        if (p.Full) {
            dataTargets.AddRange(new[] { "KBSupportUpdater", "KBSupportDiagnostics", "KBSupportUpdateStatus" }
                .Select(n => Path.Combine(data, n)));
            dataTargets.AddRange((p.Role == "relay" ? new[] { "RemoteSupportRelay", "KBSupportUpdates" } : new[] { "RemoteSupport", "KBSupportCustomerIdentity" })
                .Select(n => Path.Combine(data, n)));
            // Every data folder must pass the trust check now, although DeleteData deletes them
            // later.
            foreach (string target in dataTargets) Trusted(target);
            string other = p.Role == "relay" ? "KBSupportService" : "KBSupportRelay";
            // Common data folders are shared with the other service role, so a full removal is
            // refused while that service exists.
            if (ServicePath(other) != null) throw new IOException("Weiterer LANVORO-Dienst installiert; gemeinsame Daten bleiben erhalten.");
            if (p.Role == "technician") FindNicknames();
        }
    }

    /// <summary>
    /// Returns the SHA-256 of a file as uppercase hex without separators.
    /// </summary>
    private static string Hash(string f) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(f)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// Rebuilds productFiles from the inventory JSON, whose keys are relative paths, plus a fixed
    /// set of installer-managed files. CollectInventory then throws on any unlisted file, and the
    /// result adds matching Python bytecode caches. For the helper folder the collected set is only
    /// used as a check. A helper folder without owned-files.json makes File.ReadAllText throw.
    /// </summary>
    private void LoadInventory() {
        productFiles.Clear();
        string inventory = Path.Combine(root, "installer", "program-files.json");
        if (!File.Exists(inventory))
            throw new IOException("Geprüfte Programmdateiliste fehlt; aktuellen Installer zur Reparatur verwenden.");
        Dictionary<string, object> all = RemovalPlan.Read(inventory);
        foreach (string relative in all.Keys) productFiles.Add(Child(root, relative));
        foreach (string relative in new[] { "installer/program-files.json", "installer/installation-state.json",
            "Deinstallieren.exe", "certificates/relay.crt", "certificates/relay.key" })
            productFiles.Add(Child(root, relative));
        HashSet<string> full = CollectInventory(root, productFiles);
        productFiles.Clear(); productFiles.AddRange(full);
        if (Directory.Exists(helper)) {
            string helperInventory = Path.Combine(helper, "owned-files.json");
            string[] owned = new JavaScriptSerializer().Deserialize<string[]>(File.ReadAllText(helperInventory));
            HashSet<string> helperFiles = new HashSet<string>(owned.Select(f => Child(helper, f)), StringComparer.OrdinalIgnoreCase);
            helperFiles.Add(helperInventory);
            CollectInventory(helper, helperFiles);
        }
    }

    /// <summary>
    /// Every rule with the recorded name must still have exactly the installed settings: TCP, local
    /// port 5608, inbound, allow, all profiles, enabled, any address, all interface types and no
    /// edge traversal. A single altered rule throws. Zero matches pass silently, so a rule the user
    /// already deleted is not an error.
    /// </summary>
    private void CheckFirewall(RemovalPlan p) {
        dynamic policy = firewall;
        int matching = 0;
        foreach (dynamic r in policy.Rules) {
            if ((string)r.Name != p.FirewallName) continue;
            matching++;
            if ((string)r.Grouping != "Calrinex Elvotro KBSupportRelay" ||
                !Same((string)r.ApplicationName, p.FirewallExe) || (int)r.Protocol != 6 ||
                (string)r.LocalPorts != "5608" || (int)r.Direction != 1 || (int)r.Action != 1 ||
                (int)r.Profiles != int.MaxValue || !(bool)r.Enabled || (string)r.RemoteAddresses != "*" ||
                (string)r.LocalAddresses != "*" || (string)r.InterfaceTypes != "All" || (bool)r.EdgeTraversal)
                throw new IOException("Eigene Firewallregel wurde verändert; keine Entfernung.");
        }
        if (matching > 1) throw new IOException("Mehrdeutige Firewallregel");
    }

    /// <summary>
    /// Runs a program from the System directory with a two-minute limit. Exit codes 3010 (reboot
    /// required) and 1060 (service does not exist) count as success. Both output streams are read
    /// asynchronously so that a full pipe cannot block the child before it exits.
    /// </summary>
    private static void Command(string exe, string args) {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe), args) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(info)) {
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(120000)) throw new IOException("Zeitüberschreitung: " + exe);
            if (process.ExitCode != 0 && process.ExitCode != 3010 && process.ExitCode != 1060) {
                string message = exe + " (Rückgabecode " + process.ExitCode + ")";
                // The captured output is only appended if both reads finish within two seconds.
                // Otherwise the error message carries just the exit code.
                if (Task.WaitAll(new Task[] { output, error }, 2000))
                    message += (Environment.NewLine + output.Result + Environment.NewLine + error.Result).TrimEnd();
                throw new IOException(message);
            }
        }
    }

    /// <summary>
    /// Finds every other process whose image path lies under folder, then asks it to exit. The
    /// custom exit message and WM_CLOSE go to each of its top-level windows. Processes still
    /// running after about three seconds are terminated, and each must then end within five seconds
    /// or this method throws.
    /// </summary>
    private static void CloseOwned(string folder) {
        Dictionary<uint, IntPtr> handles = new Dictionary<uint, IntPtr>();
        try {
            foreach (Process process in Process.GetProcesses()) using (process) {
                if (process.Id == Process.GetCurrentProcess().Id) continue;
                // The access mask combines synchronize, limited query and terminate rights.
                // Processes that cannot be opened with it are skipped.
                IntPtr handle = OpenProcess(0x00101001, false, (uint)process.Id);
                if (handle == IntPtr.Zero) continue;
                StringBuilder builder = new StringBuilder(32768); uint size = 32768;
                if (QueryFullProcessImageName(handle, 0, builder, ref size) && Full(builder.ToString()).StartsWith(Full(folder) + "\\", StringComparison.OrdinalIgnoreCase)) handles.Add((uint)process.Id, handle); else CloseHandle(handle);
            }
            uint exitMessage = RegisterWindowMessage("KBSupport.ProductExit.v1");
            EnumWindows(delegate(IntPtr hwnd, IntPtr handle) {
                uint pid; GetWindowThreadProcessId(hwnd, out pid);
                if (handles.ContainsKey(pid)) { PostMessage(hwnd, exitMessage, IntPtr.Zero, IntPtr.Zero);
                    PostMessage(hwnd, 0x0010, IntPtr.Zero, IntPtr.Zero); }
                return true;
            }, IntPtr.Zero);
            Stopwatch timer = Stopwatch.StartNew();
            // A wait result of 0x102 means the process is still alive. The loop ends early once
            // all have exited.
            while (timer.ElapsedMilliseconds < 3000 && handles.Values.Any(h => WaitForSingleObject(h, 0) == 0x102))
                Thread.Sleep(100);
            foreach (IntPtr handle in handles.Values.ToArray()) {
                if (WaitForSingleObject(handle, 0) == 0x102 && !TerminateProcess(handle, 0))
                    throw new IOException("Eigener Prozess nicht beendet");
                if (WaitForSingleObject(handle, 5000) != 0) throw new IOException("Prozess wartet noch");
            }
        } finally { foreach (IntPtr handle in handles.Values) CloseHandle(handle); }
    }

    /// <summary>
    /// Requests a stop and allows 30 seconds. If that wait raises TimeoutException, processes under
    /// the product folder are killed and the service gets 15 more seconds to report stopped,
    /// without a second stop request.
    /// </summary>
    private void Stop(string name, string folder) {
        if (ServicePath(name) == null) return;
        try { WaitStopped(name, 30000, true); }
        catch (System.TimeoutException) {
            detail("SCM-Stoppfrist abgelaufen; geprüfte eigene Prozesse beenden: " + name);
            CloseOwned(folder);
            WaitStopped(name, 15000, false);
        }
    }

    /// <summary>
    /// Passes NativeServiceStop.Wait a status poll, an optional stop action, the clock, a sleep and
    /// a progress logger. With request false the stop action is null, so the service is only
    /// observed.
    /// </summary>
    private void WaitStopped(string name, int timeout, bool request) {
        using (ServiceController controller = new ServiceController(name)) {
            Stopwatch clock = Stopwatch.StartNew();
            Func<bool> stop = delegate {
                try { controller.Stop(); return true; }
                catch (InvalidOperationException error) {
                    Win32Exception native = error.InnerException as Win32Exception;
                    // Error 1061 (cannot accept control) and error 1062 (not active) make the stop
                    // attempt report false instead of failing. Any other error is rethrown.
                    if (native != null && (native.NativeErrorCode == 1061 || native.NativeErrorCode == 1062))
                        return false;
                    throw;
                }
            };
            NativeServiceStop.Wait(
                delegate { controller.Refresh(); return (int)controller.Status; },
                request ? stop : null,
                timeout,
                () => clock.ElapsedMilliseconds,
                delegate(int ms) { Thread.Sleep(ms); },
                delegate(int state) { detail("Dienst " + name + ": SCM-Status " + state + ", nach " + clock.ElapsedMilliseconds + " ms"); });
        }
    }

    /// <summary>
    /// sc.exe may only mark a service for deletion. The service key is polled every 250 ms for up
    /// to 30 seconds, and a key still present after that throws.
    /// </summary>
    private static void DeleteService(string name) {
        if (ServicePath(name) == null) return;
        Command("sc.exe", "delete " + name);
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (ServicePath(name) != null) {
            if (DateTime.UtcNow > deadline) throw new IOException("Dienst noch zur Löschung vorgemerkt: " + name);
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Rechecks ownership in case services changed since Preflight, then quiesces the product and
    /// helper processes. The inventory is reloaded last, so files written by those processes before
    /// they stopped are also caught as unknown.
    /// </summary>
    public override void QuiesceAndValidate(RemovalPlan p) {
        ValidateService(service, root, p.Service); ValidateService("KBSupportUpdater", helper, p.Updater);
        if (p.Service) Stop(service, root);
        CloseOwned(root);
        if (p.Updater) {
            if (ServicePath("KBSupportUpdater") != null)
                WaitStopped("KBSupportUpdater", 120000, false);
            CloseOwned(helper);
        }
        LoadInventory();
    }

    public override void StopAndRemoveServices(RemovalPlan p) {
        if (p.Updater) DeleteService("KBSupportUpdater");
        if (p.Service) DeleteService(service);
    }

    /// <summary>
    /// Firewall, SAS value and driver changes are reverted only if they still match what the plan
    /// recorded.
    /// </summary>
    public override void UndoGlobals(RemovalPlan p) {
        if (p.FirewallName != null) { CheckFirewall(p); dynamic policy = firewall; policy.Rules.Remove(p.FirewallName); }
        // The value is restored or deleted only if the current DWORD still equals what
        // installation wrote. If it was changed since, it is left alone.
        if (p.SasSet.HasValue && p.SasSet != p.SasBefore) {
            using (RegistryKey machine = Machine())
            using (RegistryKey key = machine.OpenSubKey(SasPath, true)) {
                if (key != null && key.GetValue("SoftwareSASGeneration") is int &&
                    (int)key.GetValue("SoftwareSASGeneration") == p.SasSet.Value) {
                    if (p.SasBefore.HasValue) key.SetValue("SoftwareSASGeneration", p.SasBefore.Value, RegistryValueKind.DWord);
                    else key.DeleteValue("SoftwareSASGeneration", false);
                }
            }
        }
        if (p.Driver) {
            foreach (string inf in driverPackages)
                if (File.Exists(inf) && Hash(inf) == UninstallIdentity.InfHash)
                    Command("pnputil.exe", "/delete-driver " + Path.GetFileName(inf) + " /uninstall");
            // Each listed store name is "Root" or falls back to TrustedPublisher. Every
            // certificate with the product thumbprint in that machine store is removed.
            foreach (string name in p.Stores) {
                StoreName store = name == "Root" ? StoreName.Root : StoreName.TrustedPublisher;
                using (X509Store x = new X509Store(store, StoreLocation.LocalMachine)) {
                    x.Open(OpenFlags.ReadWrite);
                    X509Certificate2Collection found = x.Certificates.Find(X509FindType.FindByThumbprint,
                        UninstallIdentity.Thumbprint, false);
                    foreach (X509Certificate2 candidate in found) x.Remove(candidate);
                }
            }
        }
    }

    /// <summary>
    /// Relay only: copies the relay certificate and key into the protected TLS folder, overwriting
    /// older copies. The destination is guarded too, so a planted link there stops the copy.
    /// </summary>
    public override void PreserveData(RemovalPlan p) {
        if (p.Role != "relay") return;
        string backup = Path.Combine(data, "RemoteSupportRelay", "Tls");
        foreach (string name in new[] { "relay.crt", "relay.key" }) {
            string source = Path.Combine(root, "certificates", name);
            if (!File.Exists(source)) continue;
            Guard(source); Guard(Path.Combine(backup, name)); File.Copy(source, Path.Combine(backup, name), true);
        }
    }

    /// <summary>
    /// Covers local and domain user profiles (SIDs beginning S-1-5-21-) and skips ProfileList
    /// entries ending in .bak. Each path is guarded and recorded whether or not the file exists.
    /// </summary>
    private void FindNicknames() {
        using (RegistryKey machine = Machine(), profiles = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")) {
            if (profiles == null) return;
            foreach (string sid in profiles.GetSubKeyNames())
                if (sid.StartsWith("S-1-5-21-") && !sid.EndsWith(".bak"))
                    using (RegistryKey account = profiles.OpenSubKey(sid)) {
                        string profilePath = account.GetValue("ProfileImagePath") as string;
                        if (profilePath == null) continue;
                        string target = Path.Combine(Environment.ExpandEnvironmentVariables(profilePath),
                            @"AppData\Local\KBSupportTechnician\nicknames.json");
                        Guard(target); nicknameFiles.Add(target);
                    }
        }
    }

    /// <summary>
    /// Refuses to delete any data while any of the three product services remains installed.
    /// </summary>
    public override void DeleteData(RemovalPlan p) {
        foreach (string name in new[] { "KBSupportService", "KBSupportRelay", "KBSupportUpdater" })
            if (ServicePath(name) != null) throw new IOException("Noch ein LANVORO-Dienst installiert; Daten bleiben.");
        if (p.Role == "technician") {
            // The Microsoft Platform Crypto Provider stores keys in the TPM, so the machine key is
            // removed through the provider.
            CngProvider provider = new CngProvider("Microsoft Platform Crypto Provider");
            if (CngKey.Exists(KeyName, provider, CngKeyOpenOptions.MachineKey)) {
                using (CngKey key = CngKey.Open(KeyName, provider, CngKeyOpenOptions.MachineKey)) key.Delete();
            }
        }
        // The lock files live inside the updater data folder, which is deleted below. Their open
        // streams must be released first.
        ReleaseLocks();
        foreach (string target in dataTargets) {
            Guard(target);
            if (Directory.Exists(target)) Directory.Delete(target, true);
        }
        foreach (string target in nicknameFiles) {
            Guard(target);
            if (File.Exists(target)) File.Delete(target);
            string folder = Path.GetDirectoryName(target);
            // The nickname folder is deleted only when it is left empty.
            if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
        }
    }

    /// <summary>
    /// The inventory is reloaded right before deletion, so a file added after the last check still
    /// aborts removal of the product folder.
    /// </summary>
    public override void RemoveProgram(RemovalPlan p) {
        Guard(root); Guard(helper); LoadInventory();
        if (p.Updater && Directory.Exists(helper)) Directory.Delete(helper, true);
        RemoveInventoryTree(root, productFiles);
        string label = p.Role == "relay" ? "LANVORO Support Relay" : p.Role == "customer" ? "LANVORO Support" : "LANVORO Support Techniker";
        foreach (string shortcut in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), label + ".lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Calrinex Elvotro", label + ".lnk") }) {
            Guard(shortcut);
            if (File.Exists(shortcut)) File.Delete(shortcut);
        }
        // Deleting the uninstall entry is not an error if the key is missing.
        using (RegistryKey machine = Machine()) machine.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\KBSupport-" + p.Role, false);
        RemoveEmptyLegacyStages(Path.GetDirectoryName(root));
    }

    /// <summary>
    /// Accepts a folder name made of the fixed prefix and a decimal counter without leading zeros,
    /// of up to 19 digits. For example, "-0" and "-42" match, while "-01" does not. The DACL must
    /// be protected, owned by SYSTEM or Administrators, and contain exactly two explicit
    /// full-control allow rules, one for SYSTEM and one for Administrators, that inherit to
    /// containers and objects.
    /// </summary>
    internal static bool IsLegacyStage(string name, DirectorySecurity acl) {
        if (!Regex.IsMatch(name, @"\AKB Support Uninstall-(?:0|[1-9][0-9]{0,18})\z") ||
            !acl.AreAccessRulesProtected) return false;
        string owner = acl.GetOwner(typeof(SecurityIdentifier)).Value;
        if (owner != "S-1-5-18" && owner != "S-1-5-32-544") return false;
        FileSystemAccessRule[] rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>().ToArray();
        return rules.Length == 2 && rules.All(r => !r.IsInherited &&
            r.AccessControlType == AccessControlType.Allow &&
            r.FileSystemRights == FileSystemRights.FullControl &&
            r.InheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) &&
            r.PropagationFlags == PropagationFlags.None) &&
            rules.Any(r => r.IdentityReference.Value == "S-1-5-18") &&
            rules.Any(r => r.IdentityReference.Value == "S-1-5-32-544");
    }

    /// <summary>
    /// Best effort: if the vendor folder is untrusted or unreadable nothing happens, and failures
    /// on single folders are swallowed. The delete is non-recursive, so only empty matching folders
    /// disappear.
    /// </summary>
    private static void RemoveEmptyLegacyStages(string vendor) {
        string[] directories;
        try { TrustedEntry(vendor); directories = Directory.GetDirectories(vendor,
            "KB Support Uninstall-*", SearchOption.TopDirectoryOnly); }
        catch (UnauthorizedAccessException) { return; }
        catch (IOException) { return; }
        foreach (string directory in directories) {
            try {
                GuardEntry(directory);
                if (IsLegacyStage(Path.GetFileName(directory), Directory.GetAccessControl(directory)))
                    Directory.Delete(directory, false);
            } catch (UnauthorizedAccessException) {
            } catch (IOException) {
            }
        }
    }

    /// <summary>
    /// Converts the listed paths to normalised full paths and throws on any that lie outside
    /// folder. It then walks every file on disk and accepts only listed files or bytecode caches of
    /// listed sources. For example, pkg\__pycache__\mod.cpython-313.opt-1.pyc is accepted only if
    /// pkg\mod.py is listed. Listed files that do not exist stay in the result.
    /// </summary>
    public static HashSet<string> CollectInventory(string folder, IEnumerable<string> files) {
        Guard(folder);
        HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in files) {
            string fullFile = Full(file);
            if (!fullFile.StartsWith(Full(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Dateiliste verlässt Produktordner");
            result.Add(Child(folder, fullFile.Substring(Full(folder).Length + 1)));
        }
        // Cache files are checked against the original listing only, so an accepted .pyc never
        // vouches for another file.
        HashSet<string> known = new HashSet<string>(result, StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
            if (result.Contains(Full(file))) continue;
            string parent = Path.GetDirectoryName(file);
            Match cached = Regex.Match(Path.GetFileName(file), @"\A(.+)\.cpython-313(?:\.opt-[012])?\.pyc\z", RegexOptions.IgnoreCase);
            if (String.Equals(Path.GetFileName(parent), "__pycache__", StringComparison.OrdinalIgnoreCase) && cached.Success && known.Contains(Full(Path.Combine(Path.GetDirectoryName(parent), cached.Groups[1].Value + ".py")))) result.Add(Full(file));
            else throw new IOException("Unbekannte Datei bleibt erhalten; bitte prüfen: " + file);
        }
        return result;
    }

    /// <summary>
    /// Deletes the inventory files, then empty directories, and finally requires the folder itself
    /// to be empty.
    /// </summary>
    public static void RemoveInventoryTree(string folder, IEnumerable<string> files) {
        HashSet<string> contents = CollectInventory(folder, files);
        // The file inventory is deleted second to last and the installation journal last. If
        // deletion stops partway, both remain for a retry.
        foreach (string file in contents.OrderBy(f => f.EndsWith("installation-state.json") ? 2 :
            f.EndsWith("program-files.json") ? 1 : 0))
            if (File.Exists(file)) File.Delete(file);
        // Sorting by descending length visits subfolders before their parents, so nested empty
        // folders collapse bottom-up.
        foreach (string directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
            .OrderByDescending(d => d.Length))
            if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory);
        if (Directory.GetFileSystemEntries(folder).Length != 0) throw new IOException("Unbekannte Programmreste bleiben erhalten.");
        Directory.Delete(folder);
    }

    /// <summary>
    /// Safe to call repeatedly, because the list is cleared after the streams are unlocked and
    /// disposed.
    /// </summary>
    private void ReleaseLocks() {
        foreach (FileStream stream in locks) { stream.Unlock(0, 1); stream.Dispose(); }
        locks.Clear();
    }

    /// <summary>
    /// Releases any lock files still held and the firewall COM object if Preflight created one.
    /// </summary>
    public override void Dispose() { ReleaseLocks(); if (firewall != null) Marshal.FinalReleaseComObject(firewall); }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string p, uint access, uint share, IntPtr sa, uint creation, uint flags, IntPtr template);
    /// <summary>
    /// Sequential layout of the Win32 file information record. Attributes and the link count are
    /// read from it by GuardEntry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Info { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info i);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder b, ref uint size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr h, uint code);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern uint RegisterWindowMessage(string message);
    private delegate bool EnumProc(IntPtr hwnd, IntPtr param);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc p, IntPtr arg);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
}
