/*
 * Keeps a registry of independent profiles in profiles.json inside one shared data folder and maps
 * each profile to its own data folder: Standard uses the shared folder itself, and every other
 * profile uses Profile\<id> beneath it. The registry is read lazily into static fields the first
 * time a public member needs it, and the mutating methods write the whole list back through Save.
 * Activate makes a profile current, records it as the last one used and publishes its folder and
 * name as process environment variables. Switching profiles at runtime goes through RestartWith,
 * which relaunches the program with the chosen id. Domain helpers normalise and compare domain
 * names so that a profile bound to a domain can be found again.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNex.Core;

/// <summary>
/// Profile: voneinander unabhängige Einstellungen in eigenem Datenordner.
/// Registry: Datenordner\profiles.json.
/// </summary>
public static class Profiles
{
    public const string StandardId = "standard";

    /// <summary>
    /// Null until Load runs; Load uses that null as its only "already loaded" check, so the file is
    /// read at most once per process.
    /// </summary>
    private static List<ProfileInfo> _all;
    private static bool _ask = true;
    private static string _lastId;

    public static ProfileInfo Active { get; private set; }
    /// <summary>
    /// The setter loads first so that Save writes the full registry and not just this flag.
    /// </summary>
    public static bool AskAtStart { get { Load(); return _ask; } set { Load(); _ask = value; Save(); } }
    public static IReadOnlyList<ProfileInfo> All { get { Load(); return _all; } }
    public static string LastId { get { Load(); return _lastId; } }

    /// <summary>
    /// Der gemeinsame Datenordner – nie profilbezogen. Enthält profiles.json.
    /// </summary>
    public static string DataDir
    {
        // Order of precedence: VALSANEX_DATADIR, then DataDir from installed.json beside the engine,
        // then a per-user folder if installed.json exists, else the engine folder.
        get
        {
            string env = Environment.GetEnvironmentVariable("VALSANEX_DATADIR");
            if (!string.IsNullOrEmpty(env)) return env;
            // Without an engine the program's own folder is used, so installed.json is then looked
            // for beside the executable.
            string eng = EngineClient.FindEngine();
            string engDir = eng != null ? Path.GetDirectoryName(eng) : AppContext.BaseDirectory;
            string ins = Path.Combine(engDir, "installed.json");
            if (File.Exists(ins))
            {
                try
                {
                    JsonNode n = JsonNode.Parse(File.ReadAllText(ins));
                    string dd = n?["DataDir"]?.GetValue<string>();
                    // Environment variables in the configured path are expanded, so a value such
                    // as %LOCALAPPDATA%\X resolves per user.
                    if (!string.IsNullOrEmpty(dd)) return Environment.ExpandEnvironmentVariables(dd);
                }
                catch { }
                // Installation aber keine Angabe: unter Programme liegt sie nicht –
                // der übliche Datenordner ist der beschreibbare.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALNOLIAHealthChecker");
            }
            return engDir;              // Entwicklung: Setup-\dist\-Ordner
        }
    }

    /// <summary>
    /// Recomputed on every access because DataDir reads the environment and the file system each
    /// time.
    /// </summary>
    private static string RegistryFile => Path.Combine(DataDir, "profiles.json");

    /// <summary>
    /// Datenordner des Profils: für Standard der gemeinsame Datenordner
    /// (bisheriges Verhalten unverändert), sonst DataDir\Profile\&lt;id&gt;.
    /// </summary>
    public static string DirOf(ProfileInfo p) =>
        p == null || p.Id == StandardId ? DataDir : Path.Combine(DataDir, "Profile", p.Id);

    /// <summary>Scan-Ordner des Profils.</summary>
    public static string ScanDirOf(ProfileInfo p) => Path.Combine(DirOf(p), "Scans");

    private static void Load()
    {
        if (_all != null) return;
        _all = new List<ProfileInfo>();
        try
        {
            string f = RegistryFile;
            if (File.Exists(f))
            {
                JsonNode j = JsonNode.Parse(File.ReadAllText(f));
                _lastId = j?["last"]?.GetValue<string>();
                _ask = j?["askAtStart"]?.GetValue<bool>() ?? true;
                JsonArray arr = j?["profiles"] as JsonArray ?? new JsonArray();
                // Missing fields fall back to defaults: an unparsable "created" becomes the load
                // time, and any startLoad other than "none" becomes "last".
                foreach (JsonNode n in arr)
                {
                    _all.Add(new ProfileInfo
                    {
                        Id = J.S(n, "id"),
                        Name = J.S(n, "name"),
                        Domain = J.S(n, "domain"),
                        Created = DateTime.TryParse(J.S(n, "created"), out DateTime cr) ? cr : DateTime.Now,
                        StartLoad = J.S(n, "startLoad") == "none" ? "none" : "last",
                        SplitAsked = J.B(n, "splitAsked"),
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("profiles.json nicht lesbar: " + ex.Message);
            // The unreadable registry is kept as profiles.json.bak, since the next Save replaces it.
            try { File.Copy(RegistryFile, RegistryFile + ".bak", true); } catch { }
        }
        // Standard is inserted at the front when it is missing, so Get(StandardId) and
        // Activate(null) always find a profile even with no registry file.
        if (!_all.Any(p => p.Id == StandardId))
            _all.Insert(0, new ProfileInfo { Id = StandardId, Name = "Standard", Created = DateTime.Now });
    }

    private static void Save()
    {
        try
        {
            // The data folder may not exist yet on a fresh per-user install; without it the write
            // would fail.
            Directory.CreateDirectory(DataDir);
            JsonObject o = new JsonObject
            {
                ["last"] = _lastId,
                ["askAtStart"] = _ask,
                ["profiles"] = new JsonArray(_all.Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.Id, ["name"] = p.Name, ["domain"] = p.Domain ?? "",
                    ["created"] = p.Created.ToString("s"), ["startLoad"] = p.StartLoad ?? "last",
                    ["splitAsked"] = p.SplitAsked,
                }).ToArray()),
            };
            File.WriteAllText(RegistryFile, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Write("profiles.json nicht speicherbar: " + ex.Message); }
    }

    public static ProfileInfo Get(string id)
    {
        Load();
        // Ids are compared case-insensitively here, so "Standard" finds the "standard" profile.
        return _all.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static ProfileInfo Create(string name, string domain = null)
    {
        Load();
        name = (name ?? "").Trim();
        if (name.Length < 2) throw new InvalidOperationException(Lang.T("Bitte einen Namen mit mindestens 2 Zeichen angeben."));
        // Display names must be unique ignoring case.
        if (_all.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(Lang.F("Ein Profil „{0}“ gibt es schon.", name));
        // The id is a folder-safe slug of the name: "Büro Nord 2" becomes "buero-nord-2". Umlauts
        // are transliterated first, and every other run of non a–z/0–9 characters collapses into
        // one hyphen.
        string slug = Regex.Replace(name.ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss"), "[^a-z0-9]+", "-").Trim('-');
        // A name made only of symbols gives an empty slug, and "standard" would collide with the
        // shared-folder profile, so both fall back to "profil".
        if (slug.Length == 0 || slug == StandardId) slug = "profil";
        string id = slug; int n = 2;
        while (_all.Any(p => p.Id == id) || Directory.Exists(Path.Combine(DataDir, "Profile", id))) id = slug + "-" + (n++);
        ProfileInfo p2 = new ProfileInfo { Id = id, Name = name, Domain = NormDomain(domain), Created = DateTime.Now };
        // Creating the Scans subfolder also creates the profile folder itself.
        Directory.CreateDirectory(Path.Combine(DirOf(p2), "Scans"));
        _all.Add(p2);
        Save();
        Log.Write($"Profil angelegt: {name} ({DirOf(p2)})");
        return p2;
    }

    public static void Rename(string id, string name)
    {
        ProfileInfo p = Get(id) ?? throw new InvalidOperationException(Lang.T("Profil nicht gefunden."));
        name = (name ?? "").Trim();
        if (name.Length < 2) throw new InvalidOperationException(Lang.T("Bitte einen Namen mit mindestens 2 Zeichen angeben."));
        if (_all.Any(x => x != p && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(Lang.F("Ein Profil „{0}“ gibt es schon.", name));
        // Only the display name changes; the id and therefore the data folder stay as they were.
        p.Name = name; Save();
    }

    public static void SetDomain(string id, string domain)
    {
        ProfileInfo p = Get(id) ?? throw new InvalidOperationException(Lang.T("Profil nicht gefunden."));
        p.Domain = NormDomain(domain); Save();
        Log.Write($"Profil „{p.Name}“ an Domäne {p.Domain} gebunden.");
    }

    public static void SetStartLoad(string id, string mode)
    {
        ProfileInfo p = Get(id) ?? throw new InvalidOperationException(Lang.T("Profil nicht gefunden."));
        p.StartLoad = mode == "none" ? "none" : "last"; Save();
    }

    public static void SetSplitAsked(string id)
    {
        ProfileInfo p = Get(id);
        // Unknown ids are ignored, and the file is written only when the flag actually flips.
        if (p == null || p.SplitAsked) return;
        p.SplitAsked = true;
        Save();
    }

    /// <summary>Domäne normalisieren: kleingeschrieben, kein Punkt am Ende.</summary>
    public static string NormDomain(string d) => (d ?? "").Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>Domänen gleichwertig? Exakt gleich oder Einzelname gegen FQDN („ad“ ↔ „ad.firma.local“).</summary>
    public static bool DomainMatches(string a, string b)
    {
        a = NormDomain(a); b = NormDomain(b);
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;
        // A dotless name matches the first label of a dotted one: "ad" matches "ad.firma.local"
        // but not "x.ad.local".
        if (!a.Contains('.') && b.Split('.')[0] == a) return true;
        if (!b.Contains('.') && a.Split('.')[0] == b) return true;
        return false;
    }

    public static ProfileInfo FindByDomain(string domain)
    {
        Load();
        return _all.FirstOrDefault(p => DomainMatches(p.Domain, domain));
    }

    /// <summary>Entwicklungsbetrieb: kein VALSANEX_DATADIR und kein installed.json neben der Engine.</summary>
    public static bool DevMode => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_DATADIR"))
        && !File.Exists(Path.Combine(EngineClient.FindEngine() is string e ? Path.GetDirectoryName(e) : AppContext.BaseDirectory, "installed.json"));

    public static void Delete(string id, bool deleteFiles)
    {
        ProfileInfo p = Get(id) ?? throw new InvalidOperationException(Lang.T("Profil nicht gefunden."));
        if (p.Id == StandardId) throw new InvalidOperationException(Lang.T("Das Profil „Standard“ kann nicht gelöscht werden."));
        if (Active != null && Active.Id == p.Id) throw new InvalidOperationException(Lang.T("Das aktive Profil kann nicht gelöscht werden – zuerst ein anderes Profil öffnen."));
        // If deleting the folder throws, the method exits before the profile is removed from the
        // registry.
        if (deleteFiles && Directory.Exists(DirOf(p))) Directory.Delete(DirOf(p), true);
        _all.Remove(p);
        // The last-used profile falls back to Standard so that the next start does not point at a
        // missing id.
        if (_lastId == p.Id) _lastId = StandardId;
        Save();
        Log.Write("Profil gelöscht: " + p.Name + (deleteFiles ? Lang.T(" (inkl. Ordner)") : ""));
    }

    public static void Activate(ProfileInfo p)
    {
        Load();
        // Null selects Standard, which Load guarantees to exist.
        Active = p ?? Get(StandardId);
        _lastId = Active.Id;
        Save();
        // These variables are set for this process, so processes it starts afterwards inherit the
        // profile folder and name.
        Environment.SetEnvironmentVariable("VALSANEX_PROFILEDIR", DirOf(Active));
        Environment.SetEnvironmentVariable("VALSANEX_PROFILENAME", Active.Name);
        Log.Write($"Profil: {Active.Name} ({DirOf(Active)})");
    }

    /// <summary>Programm mit einem anderen Profil neu starten.</summary>
    public static void RestartWith(string id)
    {
        // The id is passed quoted after --profile to the same executable, and the current
        // application shuts down right after the launch.
        ProcessStartInfo psi = new ProcessStartInfo(Environment.ProcessPath, $"--profile \"{id}\"") { UseShellExecute = false };
        Process.Start(psi);
        Application.Current.Shutdown();
    }
}
