using ValsaNex.Core;

namespace ValsaNex.Features.Vault;

/// <summary>
/// Was der Tresor verwaltet — je Art ein Eintrag: Beschriftungen und Felder des Dialogs,
/// Geltungsbereich, Anlegen und Verbindungstest.
/// </summary>
public sealed class VaultKind
{
    /// <summary>Schlüssel der Art im Tresor.</summary>
    public string Id { get; init; }
    /// <summary>Anzeigename der Art.</summary>
    public string Name { get; init; }
    /// <summary>Bereich, unter dem die Art gezeigt wird.</summary>
    public string Area { get; init; }
    /// <summary>Fest vorgegebener Benutzer, falls die Art einen hat.</summary>
    public string? FixedUser { get; init; }
    /// <summary>Ob die Art ein „Gilt für"-Feld hat.</summary>
    public bool HasScope { get; init; }
    /// <summary>Überschrift des Zielfelds im Dialog.</summary>
    public string TargetLabel { get; init; } = Lang.T("Ziel");
    /// <summary>
    /// Controls whether the dialog lets the target field be edited.
    /// </summary>
    public bool TargetEditable { get; init; } = true;
    /// <summary>Überschrift des Benutzerfelds im Dialog.</summary>
    public string UserLabel { get; init; } = Lang.T("Benutzer");
    /// <summary>
    /// Controls whether the dialog lets the user field be edited.
    /// </summary>
    public bool UserEditable { get; init; } = true;
    /// <summary>Überschrift des Geheimfelds im Dialog.</summary>
    public string SecretLabel { get; init; } = Lang.T("Kennwort");
    /// <summary>
    /// Controls whether the dialog lets the secret field be edited.
    /// </summary>
    public bool SecretEditable { get; init; } = true;
    /// <summary>Hinweis zum Zielfeld im Dialog.</summary>
    public string TargetHint { get; init; } = "";
    /// <summary>Hinweis zum Verbindungstest dieser Art.</summary>
    public string TestNote { get; init; } = Lang.T("Für diese Art gibt es keinen eigenen Verbindungstest.");

    /// <summary>Was ein leeres „Gilt für" bedeutet.</summary>
    public string ScopeEmpty => Id switch
    {
        "ssh" => Lang.T("alle Switches"),
        "bmc" => Lang.T("alle BMCs"),
        "win" => Lang.T("ohne „Gilt für“ (nur zugeordnete Server)"),
        "linuxkey" => Lang.T("ohne „Gilt für“ (Standard bzw. zugeordnet)"),
        _ => Lang.T("alle Adressen"),
    };
    /// <summary>Hinweiszeile unter „Gilt für" im Dialog.</summary>
    public string ScopeHint => Id switch
    {
        "win" => Lang.T("Server, für die diese Anmeldung statt der eigenen Anmeldung verwendet wird: Name, FQDN, IP, 10.1.0.0/24, 10.1.0.10-20 oder Muster dmz-*; mehrere mit Komma. Leer = nur bei ausdrücklich zugeordneten Servern."),
        "linuxkey" => Lang.T("Linux-Server, für die dieser Schlüssel verwendet wird (ohne eigenen Schlüssel je Server): Name, IP, Bereich oder Muster web-*; leer = nur als Standard bzw. wo zugeordnet."),
        "bmc" => Lang.T("iLO/iDRAC/IMC, für die der Zugang gilt: IP bzw. Hostname (z. B. für das Kennwort vom Typenschild), Bereich 10.1.0.0/24 bzw. 10.1.0.10-20 oder Muster ilo-*; mehrere mit Komma. Leer = alle BMCs."),
        _ => Lang.T("Switches, für die der Zugang gilt: IP bzw. Hostname, 10.1.0.0/16, 10.1.0.1-50 oder Muster sw-core-*; mehrere mit Komma. Leer = alle Switches."),
    };

    /// <summary>Ob es ein Zertifikat gibt.</summary>
    public bool HasCert { get; init; }
    /// <summary>Sortierrang der Art.</summary>
    public int Order { get; init; } = 500;
    /// <summary>Glyphe der Art.</summary>
    public string Glyph { get; init; } = "\uE72E";

    /// <summary>Bildet aus einem Ziel den Schlüssel im Tresor.</summary>
    public Func<string, string>? KeyFor { get; init; }
    /// <summary>Eigener Dialog zum Anlegen eines Eintrags.</summary>
    public Func<System.Windows.Window, Task<VaultEntry>>? Create { get; init; }
    /// <summary>Verbindungstest für einen Eintrag.</summary>
    public Func<VaultEntry, Task<VaultTestResult>>? Test { get; init; }

    /// <summary>
    /// An entry can be created if there is either a key builder for a target or a custom create
    /// dialog; if both are null, the kind offers no create action.
    /// </summary>
    public bool CanCreate => KeyFor != null || Create != null;
}

/// <summary>Ergebnis eines Verbindungstests für einen Tresor-Eintrag.</summary>
public sealed record VaultTestResult(bool? Ok, string Text);
