/*
 * Turns a deserialized JSON journal into a validated RemovalPlan and then drives a RemovalMachine
 * through fixed removal steps. Parse requires the journal's role to equal the caller's and rejects
 * any flag, SAS value or list of the wrong type or range. Driver and firewall data are admitted
 * only for the roles that allow them. Run calls Preflight first, deletes or preserves data
 * according to Full, and removes program files last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>Validiertes Entscheidungsbild eines Agentenjournals.</summary>
public sealed class RemovalPlan {
    public string Role;
    public bool Full;
    public bool Service;
    public bool Updater;
    public bool Driver;
    public string[] Stores = new string[0];
    public string[] DriverBefore = new string[0];
    public int? SasBefore;
    public int? SasSet;
    public string FirewallName;
    public string FirewallExe;

    /// <summary>
    /// Files over 1 MiB are rejected before reading; the serializer caps the text at the same size
    /// and nesting at 32 levels.
    /// </summary>
    public static Dictionary<string, object> Read(string path) {
        if (new FileInfo(path).Length > 1048576)
            throw new InvalidDataException("Journal zu gross.");
        JavaScriptSerializer j = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
        return j.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
    }

    /// <summary>
    /// A missing key means false, but a present value that is not a bool, including null, throws
    /// instead of being coerced.
    /// </summary>
    private static bool Flag(Dictionary<string, object> d, string key) {
        if (!d.ContainsKey(key)) return false;
        if (!(d[key] is bool)) throw new InvalidDataException("Ungültiges Flag: " + key);
        return (bool)d[key];
    }

    /// <summary>
    /// Missing or null yields null; otherwise only a boxed int from 0 to 3 passes, so a string such
    /// as "2" or the value 4 throws.
    /// </summary>
    private static int? Sas(Dictionary<string, object> d, string key) {
        if (!d.ContainsKey(key) || d[key] == null) return null;
        if (!(d[key] is int) || (int)d[key] < 0 || (int)d[key] > 3)
            throw new InvalidDataException("Ungültiger SAS-Wert.");
        return (int)d[key];
    }

    /// <summary>
    /// A missing key gives an empty array; for example ["Root"] gives one element, while null, a
    /// lone string or any non-string element throws.
    /// </summary>
    private static string[] Strings(Dictionary<string, object> d, string key) {
        if (!d.ContainsKey(key)) return new string[0];
        var raw = d[key] as System.Collections.IEnumerable;
        // A string is itself enumerable over its chars, so it must be rejected explicitly.
        if (raw == null || d[key] is string) throw new InvalidDataException(key);
        List<string> result = new List<string>();
        foreach (object o in raw) {
            if (!(o is string)) throw new InvalidDataException(key);
            result.Add((string)o);
        }
        return result.ToArray();
    }

    public static RemovalPlan Parse(Dictionary<string, object> d, string role, bool full,
                                    string thumbprint) {
        if (role != "customer" && role != "technician" && role != "relay")
            throw new InvalidDataException("Rolle");
        // string.Equals(object) is true only for a string with the same ordinal text, so a
        // missing, null or differently cased role throws.
        if (!d.ContainsKey("role") || !role.Equals(d["role"])) throw new InvalidDataException("Journalrolle");
        RemovalPlan p = new RemovalPlan {
            Role = role, Full = full, Service = Flag(d, "service_created"),
            Updater = Flag(d, "updater_created"), Driver = Flag(d, "driver_started"),
            SasBefore = Sas(d, "sas_previous"), SasSet = Sas(d, "sas_set")
        };
        // Without a started driver, Stores and DriverBefore stay empty. With one, relay is
        // refused, the thumbprint must match, stores are limited to Root and TrustedPublisher, and
        // earlier names must look like oem12.inf.
        if (p.Driver) {
            if (role == "relay" || !d.ContainsKey("driver_thumbprint")
                || !thumbprint.Equals(d["driver_thumbprint"]))
                throw new InvalidDataException("Treiberjournal passt nicht zum Uninstaller.");
            p.Stores = Strings(d, "added_stores");
            p.DriverBefore = Strings(d, "driver_before");
            foreach (string s in p.Stores)
                if (s != "Root" && s != "TrustedPublisher") throw new InvalidDataException("Zertifikatstore");
            foreach (string inf in p.DriverBefore)
                if (!Regex.IsMatch(inf, @"\Aoem[0-9]+\.inf\z", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("INF-Name");
        }
        // A null entry is skipped. Otherwise only relay may carry one, it must be an object with
        // name and executable, and both must be strings.
        if (d.ContainsKey("relay_firewall") && d["relay_firewall"] != null) {
            Dictionary<string, object> fw = d["relay_firewall"] as Dictionary<string, object>;
            if (role != "relay" || fw == null || !fw.ContainsKey("name") || !fw.ContainsKey("executable"))
                throw new InvalidDataException("Firewalljournal");
            p.FirewallName = fw["name"] as string;
            p.FirewallExe = fw["executable"] as string;
            if (p.FirewallName == null || p.FirewallExe == null
                || !Regex.IsMatch(p.FirewallName, @"\AKBSupportRelay TCP 5608 - [0-9a-f]{32}\z"))
                throw new InvalidDataException("Firewallname");
        }
        return p;
    }
}

/// <summary>Systemadapter.</summary>
public abstract class RemovalMachine : IDisposable {
    /// <summary>
    /// QuiesceAndValidate is the only step with a default, and that default does nothing.
    /// </summary>
    public abstract void Preflight(RemovalPlan p);
    public virtual void QuiesceAndValidate(RemovalPlan p) { }
    public abstract void StopAndRemoveServices(RemovalPlan p);
    public abstract void UndoGlobals(RemovalPlan p);
    public abstract void PreserveData(RemovalPlan p);
    public abstract void DeleteData(RemovalPlan p);
    public abstract void RemoveProgram(RemovalPlan p);
    public abstract void Dispose();
}

public static class RemovalEngine {
    /// <summary>
    /// Steps run strictly in order, so an exception from any step skips all later ones; program
    /// files are removed only after services, global settings and data were handled. A null phase
    /// suppresses the progress messages.
    /// </summary>
    public static void Run(RemovalPlan p, RemovalMachine m, Action<string> phase = null) {
        m.Preflight(p);
        if (phase != null) phase("Fenster schliessen und Dienste beenden …");
        m.QuiesceAndValidate(p);
        m.StopAndRemoveServices(p);
        m.UndoGlobals(p);
        // Deletion has its own progress message, while PreserveData runs without one.
        if (p.Full) { if (phase != null) phase("Gespeicherte Daten entfernen …"); m.DeleteData(p); }
        else m.PreserveData(p);
        if (phase != null) phase("Programmdateien entfernen …");
        m.RemoveProgram(p);
    }
}
