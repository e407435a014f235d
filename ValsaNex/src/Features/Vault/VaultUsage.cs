using System.Text.Json.Nodes;
using System.Windows;
using ValsaNex.Core;
using static ValsaNex.Core.Lang;

namespace ValsaNex.Features.Vault;

public sealed record VaultUse(string Key, string User, string Area, string System, string Detail, string Nav);

/// <summary>
/// Wo welcher gespeicherte Zugang im Inventar eingesetzt wird. Die Inventar-Server
/// liefern die Liste bereits aufgeloest als <c>vaultUsage</c>.
/// </summary>
public static class VaultUsage
{
    static List<VaultUse> _items = [];
    public static IReadOnlyList<VaultUse> Items => _items;
    public static DateTime LoadedAt { get; private set; }

    /// <summary>
    /// Laedt die Nutzung neu; bei entsperrtem Tresor werden die Bindungen der
    /// bindbaren Eintraege mitgeschickt. Schlaegt der Aufruf fehl, bleibt der letzte Stand.
    /// </summary>
    public static async Task<IReadOnlyList<VaultUse>> LoadAsync()
    {
        var bindings = new JsonArray();
        if (CredentialVault.IsUnlocked)
            foreach (var e in CredentialVault.Entries.Where(x => CredentialVault.CanBind(CredentialVault.KindOf(x.Key))))
            {
                var s = CredentialVault.BindingOf(e);
                // Only entries with a non-empty binding scope are sent; with a locked vault the
                // array stays empty.
                if (s is { Length: > 0 }) bindings.Add(new JsonObject { ["key"] = e.Key, ["scope"] = s });
            }

        var r = await AppState.TryCall("vaultUsage", new JsonObject { ["bindings"] = bindings }, false);
        // If the call fails, the previous list and LoadedAt stay unchanged.
        if (r is null) return _items;
        _items = J.A(r, "items").Select(x => new VaultUse(
            J.S(x, "key"), J.S(x, "user"), J.S(x, "area"), J.S(x, "system"), J.S(x, "detail"), J.S(x, "nav"))).ToList();
        LoadedAt = DateTime.Now;
        return _items;
    }

    /// <summary>
    /// Null and whitespace-only values count as empty, so " Admin" equals "admin".
    /// </summary>
    static bool Eq(string? a, string? b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Einsaetze ZU DIESEM Eintrag: gleicher Schluessel genuegt; Einsaetze unter dem
    /// Basisschluessel zaehlen mit, wenn der Benutzer passt und der Stammeintrag
    /// nicht selbst diesen Benutzer hat. Bei Linux-Schluesseln kommen die vermerkten
    /// Server hinzu.
    /// </summary>
    public static List<VaultUse> For(VaultEntry? e, IReadOnlyList<VaultUse> items, IReadOnlyList<VaultEntry> entries)
    {
        List<VaultUse> r = [];
        if (e is null) return r;
        var bk = CredentialVault.BaseKey(e.Key);
        foreach (var u in items ?? [])
        {
            if (Eq(u.Key, e.Key))
            {
                // Einsätze der anderen Stammsätze hier nicht doppeln
                if (string.IsNullOrEmpty(u.User) || Eq(u.User, e.User) || !Eq(bk, e.Key) || !Siblings(u, entries, e)) r.Add(u);
            }
            else if (Eq(u.Key, bk) && !string.IsNullOrEmpty(u.User) && Eq(u.User, e.User)
                     && !(entries.FirstOrDefault(x => Eq(x.Key, bk)) is VaultEntry std && Eq(std.User, u.User)))
                r.Add(u);
        }
        if (CredentialVault.KindOf(e.Key) == "linuxkey")
            foreach (var d in (e.Deployed ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var host = d.Contains('@') ? d[(d.IndexOf('@') + 1)..] : d;
                var norm = host.Split(':')[0].Split('.')[0].ToUpperInvariant();
                var known = AppState.Systems.ContainsKey(norm);
                // A deployed target is added only if no collected use already mentions it in its
                // detail, so a server is not listed twice.
                if (!r.Any(x => x.Detail.Contains(d, StringComparison.OrdinalIgnoreCase)))
                    r.Add(new VaultUse(e.Key, "", "Linux-Server (vermerkt)", known ? norm : host,
                        Lang.F("Anmeldung {0} mit diesem Schlüssel", d), known ? "server:" + norm : ""));
            }
        return r;
    }

    // Weitere Eintraege mit gleichem Basisschluessel und gleichem Benutzer
    static bool Siblings(VaultUse u, IReadOnlyList<VaultEntry> entries, VaultEntry std)
        => entries.Any(x => !Eq(x.Key, std.Key) && Eq(CredentialVault.BaseKey(x.Key), std.Key) && Eq(x.User, u.User));

    /// <summary>Zusammenfassung je: „Bereich: System"; bei mehreren Systemen in einem Bereich „Bereich (2)".</summary>
    public static string Summary(IReadOnlyList<VaultUse> uses)
        => uses is null || uses.Count == 0 ? "–"
            : string.Join(" · ", uses.GroupBy(u => u.Area).Select(g =>
            {
                var names = g.Select(x => x.System).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Area "Switches" with systems SW1 and sw1 gives "Switches: SW1"; with SW1 and SW2
                // it gives "Switches (2)".
                return names.Count == 1 ? g.Key + ": " + names[0] : $"{g.Key} ({names.Count})";
            }));

    /// <summary>
    /// Counts distinct systems per area, for example "2× Switches, 1× VMware".
    /// </summary>
    public static string Counted(IReadOnlyList<VaultUse> uses)
        => string.Join(", ", uses.GroupBy(u => u.Area).Select(g => $"{g.Select(x => x.System).Distinct(StringComparer.OrdinalIgnoreCase).Count()}× {g.Key}"));
}
