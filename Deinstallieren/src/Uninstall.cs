/*
 * Uninstaller entry point that checks its arguments, runs a removal plan read from the product's
 * journal, and shows any failure in a copyable error window. UninstallAcl resets the owner and
 * access rules on a product folder tree, using backup and restore privileges. Main creates one
 * WindowsRemoval and uses it in a fixed order: PrepareProductAccess, then Guard on its Journal,
 * then reading and parsing the plan, then RemovalEngine.Run. Status lines that WindowsRemoval
 * reports through the log callback are collected and appended to any error message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;

public static class UninstallIdentity {
    /// <summary>
    /// Passed to RemovalPlan.Parse together with the role and mode from the command line.
    /// </summary>
    public const string Thumbprint = "CF52041AB59D657F2603F1768892844BCC31514F";
    public const string InfHash = "4A69F54EEEE65BFD7590F07C5A4DBBD1E43BE8B801F8B679E21FD39F4016B2B0";
}

public static class UninstallMain {
    [STAThread]
    public static int Main(string[] args) {
        var log = new List<string>();
        try {
            // Uses the system ANSI code page for the console output that the engine writes through
            // Console.WriteLine.
            Console.OutputEncoding = System.Text.Encoding.Default;
            if (args.Length != 2 || (args[1] != "keep" && args[1] != "full"))
                throw new ArgumentException("Uninstall-Aufruf ungültig");
            if (args[0] != "customer" && args[0] != "technician" && args[0] != "relay")
                throw new ArgumentException("Rolle");
            using (var work = new WindowsRemoval(args[0], log.Add)) {
                work.PrepareProductAccess();
                // Guard runs on the journal before RemovalPlan.Read parses it, so the plan is only
                // read after that check has passed.
                WindowsRemoval.Guard(work.Journal);
                var plan = RemovalPlan.Parse(RemovalPlan.Read(work.Journal), args[0], args[1] == "full", UninstallIdentity.Thumbprint);
                RemovalEngine.Run(plan, work, Console.WriteLine);
            }
            return 0;
        } catch (Exception e) {
            string msg = e.Message;
            // When the exception wraps others, the innermost message is added as well, because it
            // often carries the actual Win32 or IO cause.
            if (e.GetBaseException() != e) msg += Environment.NewLine + e.GetBaseException().Message;
            // Service status lines recorded during the run are added under their own heading, so
            // the message also shows what happened before the failure.
            if (log.Count > 0) msg += Environment.NewLine + Environment.NewLine + "Dienststatus im Verlauf" + Environment.NewLine + string.Join(Environment.NewLine, log);
            ShowError(msg);
            return 1;
        }
    }
    private static void ShowError(string message) {
        using (var form = new Form()) {
            form.Text = "LANVORO Support – Deinstallation angehalten";
            form.Size = new Size(780, 350);
            form.MinimumSize = new Size(500, 250);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.TopMost = true;
            var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = "Deinstallation angehalten. Bitte diese vollständige Meldung kopieren:\r\n\r\n" + message };
            var copy = new Button { Text = "Meldung kopieren", Dock = DockStyle.Bottom, Height = 36 };
            // If the clipboard cannot be set, the text is selected and focused instead so the user
            // can copy it by hand.
            copy.Click += delegate { try { Clipboard.SetText(text.Text); } catch { text.SelectAll(); text.Focus(); } };
            // The button is added last, so it is docked at the bottom first and the text box fills
            // the space that is left.
            form.Controls.Add(text); form.Controls.Add(copy); form.ShowDialog();
        }
    }
}

internal static class UninstallAcl {
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr h);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool OpenProcessToken(IntPtr p, uint access, out IntPtr token);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool LookupPrivilegeValue(string system, string name, out Luid id);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool AdjustTokenPrivileges(IntPtr token, bool disable, ref Privilege value, uint length, out Privilege previous, out uint used);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr result, out uint size);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool GetSecurityDescriptorOwner(IntPtr sd, out IntPtr owner, out bool def);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool GetSecurityDescriptorDacl(IntPtr sd, out bool present, out IntPtr dacl, out bool def);
    [DllImport("advapi32.dll", SetLastError=false)] private static extern uint SetSecurityInfo(Microsoft.Win32.SafeHandles.SafeFileHandle h, int type, uint info, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr sa, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle h, out Info i);
    private static Privilege Enable(IntPtr token, string name) {
        var value = new Privilege { Count = 1, Attributes = 2 };
        if (!LookupPrivilegeValue(null, name, out value.Id)) throw new System.ComponentModel.Win32Exception();
        Privilege previous; uint used;
        // AdjustTokenPrivileges can return true without granting the privilege and set
        // ERROR_NOT_ALL_ASSIGNED instead, so the last error is checked as well. The previous state
        // is returned so Restore can undo the change.
        if (!AdjustTokenPrivileges(token, false, ref value, (uint)Marshal.SizeOf(typeof(Privilege)), out previous, out used) || Marshal.GetLastWin32Error() != 0) throw new System.ComponentModel.Win32Exception();
        return previous;
    }
    private static void Restore(IntPtr token, ref Privilege previous) {
        Privilege ignored; uint used;
        AdjustTokenPrivileges(token, false, ref previous, (uint)Marshal.SizeOf(typeof(Privilege)), out ignored, out used);
    }
    /// <summary>
    /// Does nothing if the folder does not exist. Rejects a path if it or any ancestor up to the
    /// root is a reparse point; GetDirectoryName returns null at the root, which ends the loop.
    /// Privileges and the descriptor are released in the finally block on every path, with the
    /// privileges restored in reverse order.
    /// </summary>
    public static void Repair(string folder) {
        if (!System.IO.Directory.Exists(folder)) return;
        string complete = System.IO.Path.GetFullPath(folder);
        for (string ancestor = complete; ancestor != null; ancestor = System.IO.Path.GetDirectoryName(ancestor))
            if ((System.IO.File.GetAttributes(ancestor) & System.IO.FileAttributes.ReparsePoint) != 0)
                throw new System.IO.IOException("Verweis im ACL-Reparaturpfad");
        IntPtr token, descriptor = IntPtr.Zero;
        // 32 and 8 are TOKEN_ADJUST_PRIVILEGES and TOKEN_QUERY, the access needed to enable and
        // later restore privileges.
        if (!OpenProcessToken(GetCurrentProcess(), 32 | 8, out token)) throw new System.ComponentModel.Win32Exception();
        Privilege previousBackup = new Privilege();
        Privilege previousRestore = new Privilege();
        bool changedBackup = false, changedRestore = false;
        try {
            previousBackup = Enable(token, "SeBackupPrivilege"); changedBackup = true;
            previousRestore = Enable(token, "SeRestorePrivilege"); changedRestore = true;
            uint size;
            // SDDL: owner and group are Builtin Administrators, and the protected DACL grants full
            // access to SYSTEM and Administrators, inherited by files and subfolders.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)", 1, out descriptor, out size)) throw new System.ComponentModel.Win32Exception();
            IntPtr owner, dacl; bool present, defaulted;
            if (!GetSecurityDescriptorOwner(descriptor, out owner, out defaulted) || !GetSecurityDescriptorDacl(descriptor, out present, out dacl, out defaulted) || !present) throw new System.ComponentModel.Win32Exception();
            Visit(folder, owner, dacl);
        } finally {
            if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            if (changedRestore) Restore(token, ref previousRestore);
            if (changedBackup) Restore(token, ref previousBackup);
            CloseHandle(token);
        }
    }
    private static void Visit(string path, IntPtr owner, IntPtr dacl) {
        // Opens with READ_CONTROL, WRITE_DAC and WRITE_OWNER (0xE0000) as OPEN_EXISTING (3).
        // Backup semantics allow directories to be opened, and FILE_FLAG_OPEN_REPARSE_POINT opens
        // a link itself rather than its target.
        using (var h = CreateFile(path, 0x000E0000, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
            Info info;
            if (h.IsInvalid || !GetFileInformationByHandle(h, out info)) throw new System.ComponentModel.Win32Exception();
            // Stops at a reparse point (0x400), or at a non-directory file with more than one hard
            // link, because changing its ACL would also change it for another path.
            if ((info.Attributes & 0x400) != 0 || ((info.Attributes & 0x10) == 0 && info.Links != 1)) throw new System.IO.IOException("Verweis/Hardlink im Produktordner; keine Rechteänderung am Verweisziel");
            // Sets the owner (1) and the DACL (4) on a file object (1), with bit 31 marking the
            // DACL as protected so ACEs from the parent are not inherited.
            uint rc = SetSecurityInfo(h, 1, 1u | 4 | (1u<<31), owner, IntPtr.Zero, dacl, IntPtr.Zero);
            if (rc != 0) throw new System.ComponentModel.Win32Exception((int)rc);
            // Subfolders are processed depth-first after their parent, while the parent's handle
            // stays open.
            if ((info.Attributes & 0x10) != 0) foreach (string child in System.IO.Directory.GetFileSystemEntries(path)) Visit(child, owner, dacl);
        }
    }
    /// <summary>
    /// Matches BY_HANDLE_FILE_INFORMATION field for field; Links is the hard link count.
    /// </summary>
    private struct Info { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    [StructLayout(LayoutKind.Sequential)] private struct Luid { public uint Low; public int High; }
    /// <summary>
    /// TOKEN_PRIVILEGES with a single entry; Attributes 2 means enabled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Privilege { public uint Count; public Luid Id; public uint Attributes; }
}
