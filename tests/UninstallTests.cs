/*
 * Tests the uninstaller's journal parsing, step order, service stop wait, and Windows path and ACL
 * checks without touching the machine. A Recorder subclass of RemovalMachine logs each step the
 * engine calls, so the order and any skipped steps can be compared with the expected list. A
 * failing preflight shows that nothing after it runs. Journals are written as temp JSON files,
 * read, and parsed against a role, a mode and the uninstaller's thumbprint. The service stop wait
 * is driven by fake state, clock and sleep delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Xunit;

public class UninstallTests
{
    /// <summary>
    /// Journal fragment for a started driver whose thumbprint matches the uninstaller's own; it is
    /// used in a valid journal and to show that a relay journal may not carry a driver.
    /// </summary>
    private const string Driver = "'driver_started':true,'driver_thumbprint':'" + UninstallIdentity.Thumbprint + "'";
    /// <summary>
    /// Firewall rule name for relay_firewall; a copy with a trailing space must be refused.
    /// </summary>
    private const string Firewall = "KBSupportRelay TCP 5608 - 0123456789abcdef0123456789abcdef";

    private sealed class Recorder : RemovalMachine
    {
        public readonly List<string> Steps = new List<string>();
        public bool FailPreflight;
        /// <summary>
        /// The step is recorded before throwing, so the test can see that Run stopped right after
        /// Preflight.
        /// </summary>
        public override void Preflight(RemovalPlan p) { Steps.Add("Preflight"); if (FailPreflight) throw new IOException("Administratorrechte erforderlich"); }
        public override void QuiesceAndValidate(RemovalPlan p) { Steps.Add("QuiesceAndValidate"); }
        public override void StopAndRemoveServices(RemovalPlan p) { Steps.Add("StopAndRemoveServices"); }
        public override void UndoGlobals(RemovalPlan p) { Steps.Add("UndoGlobals"); }
        public override void PreserveData(RemovalPlan p) { Steps.Add("PreserveData"); }
        public override void DeleteData(RemovalPlan p) { Steps.Add("DeleteData"); }
        public override void RemoveProgram(RemovalPlan p) { Steps.Add("RemoveProgram"); }
        public override void Dispose() { }
    }

    private static string Journal(string json)
    {
        string path = Path.Combine(Path.GetTempPath(), "journal-" + Guid.NewGuid().ToString("N") + ".json");
        // Single quotes are swapped for double quotes so the JSON can be written inline inside
        // attribute strings.
        File.WriteAllText(path, json.Replace('\'', '"'));
        return path;
    }

    [Theory]
    [InlineData("full", "Preflight QuiesceAndValidate StopAndRemoveServices UndoGlobals DeleteData RemoveProgram",
        "Fenster schliessen und Dienste beenden …|Gespeicherte Daten entfernen …|Programmdateien entfernen …")]
    [InlineData("keep", "Preflight QuiesceAndValidate StopAndRemoveServices UndoGlobals PreserveData RemoveProgram",
        "Fenster schliessen und Dienste beenden …|Programmdateien entfernen …")]
    public void JournalRunsTheRemovalStepsInOrder(string mode, string steps, string phases)
    {
        string journal = Journal("{'role':'customer','service_created':true,'updater_created':true," + Driver + ",'added_stores':['Root'],'sas_previous':null,'sas_set':1}");
        RemovalPlan plan = RemovalPlan.Parse(RemovalPlan.Read(journal), "customer", mode == "full", UninstallIdentity.Thumbprint);
        var machine = new Recorder();
        var shown = new List<string>();
        RemovalEngine.Run(plan, machine, shown.Add);
        // full calls DeleteData while keep calls PreserveData, and keep shows no phase for
        // removing saved data.
        Assert.Equal(steps.Split(' '), machine.Steps);
        Assert.Equal(phases.Split('|'), shown);
    }

    [Fact]
    public void FailedPreflightChangesNothing()
    {
        RemovalPlan plan = RemovalPlan.Parse(RemovalPlan.Read(Journal("{'role':'relay'}")), "relay", true, UninstallIdentity.Thumbprint);
        var machine = new Recorder { FailPreflight = true };
        var shown = new List<string>();
        Assert.Throws<IOException>(() => RemovalEngine.Run(plan, machine, shown.Add));
        // Only Preflight ran and no phase text was shown, so the user sees nothing before the
        // failure.
        Assert.Equal(new[] { "Preflight" }, machine.Steps);
        Assert.Empty(shown);
    }

    /// <summary>
    /// Each journal breaks one rule: admin is not a removable role, the journal role must equal the
    /// given role, and flags must be JSON booleans. sas_set 4 is refused, as are a wrong driver
    /// thumbprint, a driver in a relay journal, a My store and a firewall entry in a customer
    /// journal; firewall names must match exactly.
    /// </summary>
    [Theory]
    [InlineData("admin", "{'role':'admin'}", "Rolle")]
    [InlineData("customer", "{'role':'technician'}", "Journalrolle")]
    [InlineData("customer", "{'role':'customer','service_created':'true'}", "Ungültiges Flag: service_created")]
    [InlineData("customer", "{'role':'customer','sas_set':4}", "Ungültiger SAS-Wert.")]
    [InlineData("customer", "{'role':'customer','driver_started':true,'driver_thumbprint':'00'}", "Treiberjournal passt nicht zum Uninstaller.")]
    [InlineData("relay", "{'role':'relay'," + Driver + "}", "Treiberjournal passt nicht zum Uninstaller.")]
    [InlineData("customer", "{'role':'customer'," + Driver + ",'added_stores':['My']}", "Zertifikatstore")]
    [InlineData("customer", "{'role':'customer'," + Driver + ",'driver_before':['oem1.inf','setup.inf']}", "INF-Name")]
    [InlineData("customer", "{'role':'customer','relay_firewall':{'name':'" + Firewall + "','executable':'python.exe'}}", "Firewalljournal")]
    [InlineData("relay", "{'role':'relay','relay_firewall':{'name':'" + Firewall + " ','executable':'python.exe'}}", "Firewallname")]
    public void ParseRefusesJournalsThatDoNotFit(string role, string json, string message)
    {
        var journal = RemovalPlan.Read(Journal(json));
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => RemovalPlan.Parse(journal, role, true, UninstallIdentity.Thumbprint)).Message);
    }

    [Fact]
    public void ReadRefusesAJournalOverOneMebibyte()
    {
        // 1048576 filler characters plus the surrounding JSON push the file just over 1 MiB, so
        // Read must refuse it.
        string journal = Journal("{'role':'customer','x':'" + new string('x', 1048576) + "'}");
        Assert.Equal("Journal zu gross.", Assert.Throws<InvalidDataException>(() => RemovalPlan.Read(journal)).Message);
    }

    [Fact]
    public void ServiceStopIsAskedOnceGrantedAndNeverWhileStopping()
    {
        // States use the Windows SCM codes: 1 stopped, 3 stop pending, 4 running. Each poll
        // dequeues one state, and the ask delegate records the state it was called in and answers
        // no, then yes.
        var states = new Queue<int>(new[] { 3, 4, 4, 4, 3, 1 });
        var answers = new Queue<bool>(new[] { false, true });
        var asked = new List<int>();
        var observed = new List<int>();
        int state = 0;
        long now = 0;
        NativeServiceStop.Wait(() => state = states.Dequeue(), () => { asked.Add(state); return answers.Dequeue(); },
            10000, () => now, ms => now += ms, observed.Add);
        // The stop is asked only while running: once on the first 4 (refused), again on the next 4
        // (granted), then never again.
        Assert.Equal(new[] { 4, 4 }, asked);
        Assert.Empty(states);
        // A state is reported only when it differs from the previous one, so 3,4,4,4,3,1 becomes
        // 3,4,3,1.
        Assert.Equal(new[] { 3, 4, 3, 1 }, observed);
    }

    [Fact]
    public void ServiceStopTimesOutAtTheDeadline()
    {
        long now = 0;
        var observed = new List<int>();
        // With a null ask delegate and the state stuck at 4, the fake clock reaches the 1000 ms
        // deadline exactly, and the error names the last SCM state.
        var error = Assert.Throws<TimeoutException>(() => NativeServiceStop.Wait(() => 4, null, 1000, () => now, ms => now += ms, observed.Add));
        Assert.Equal("Dienst nicht STOPPED; SCM-Status 4", error.Message);
        Assert.Equal(1000, now);
        Assert.Equal(new[] { 4 }, observed);
    }

    [Fact]
    public void ChildResolvesNestedPathsInsideTheParent()
    {
        string parent = Path.Combine(Path.GetTempPath(), "product");
        // Forward slashes in the relative path become nested folders under the parent.
        Assert.Equal(Path.Combine(parent, "runtime", "Lib", "site.py"), WindowsRemoval.Child(parent, "runtime/Lib/site.py"));
    }

    /// <summary>
    /// A rooted path, a drive-relative path and .. segments in either slash style are all refused
    /// with IOException.
    /// </summary>
    [Theory]
    [InlineData("/etc/passwd")]
    [InlineData("C:x")]
    [InlineData("a/../../x")]
    [InlineData("a\\..\\b")]
    public void ChildRefusesPathsThatLeaveTheParent(string relative)
    {
        Assert.Throws<IOException>(() => WindowsRemoval.Child(Path.Combine(Path.GetTempPath(), "product"), relative));
    }

    /// <summary>
    /// The name must match exactly: a leading zero in the number or another prefix is refused, as
    /// is an ACL that is unprotected or carries an extra rule.
    /// </summary>
    [Theory]
    [InlineData("KB Support Uninstall-42", true, false, true)]
    [InlineData("KB Support Uninstall-042", true, false, false)]
    [InlineData("LANVORO Support Uninstall-42", true, false, false)]
    [InlineData("KB Support Uninstall-42", false, false, false)]
    [InlineData("KB Support Uninstall-42", true, true, false)]
    public void LegacyStageNeedsItsNameAndItsPrivateAcl(string name, bool protectedAcl, bool extraRule, bool accepted)
    {
        // Builds the ACL of a private stage folder: owned by LocalSystem (S-1-5-18), with
        // inheritable full control for LocalSystem and Administrators.
        var acl = new DirectorySecurity();
        var system = new SecurityIdentifier("S-1-5-18");
        acl.SetOwner(system);
        foreach (var sid in new[] { system, new SecurityIdentifier("S-1-5-32-544") })
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        // An extra read rule for Users (S-1-5-32-545) must make the folder unacceptable.
        if (extraRule) acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"), FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        // Without protection, inherited rules could apply, which must also reject the folder.
        acl.SetAccessRuleProtection(protectedAcl, false);
        Assert.Equal(accepted, WindowsRemoval.IsLegacyStage(name, acl));
    }
}
