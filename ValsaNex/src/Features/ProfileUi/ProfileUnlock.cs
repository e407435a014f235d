using System.IO;
using System.Windows;
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.ProfileUi;

/// <summary>
/// Entsperrt das verschlüsselte Profil im richtigen Moment: nach der Domänen-Anmeldung, nach dem
/// Entsperren des Tresors und vor dem Öffnen einer geschützten Datei. Prüft, ob eine Anmeldung
/// zum Profil passt.
/// </summary>
public static class ProfileUnlock
{
    /// <summary>Test-Zugang: beantwortet Fragen statt eines Dialogs (Hinweise landen in <see cref="TestLog"/>).</summary>
    public static Func<string, bool>? TestAnswer { get; set; }
    public static List<string> TestLog { get; } = [];
    static bool _init;

    /// <summary>Tresor und Profil koppeln: ein neu entsperrter Tresor bekommt den Profilschlüssel.</summary>
    public static void Init()
    {
        if (_init) return;
        _init = true;
        CredentialVault.Changed += () => { if (CredentialVault.IsUnlocked) ProfileGate.EnsureVaultEntry(); };
    }

    static bool Ask(Window? owner, string title, string text, string yes, string no)
    {
        if (TestAnswer is not null) { bool t = TestAnswer(title + ": " + text); TestLog.Add("FRAGE „" + title + "“ → " + (t ? yes : no)); return t; }
        return new AskWindow(title, text, yes, no) { Owner = owner }.ShowDialog() == true;
    }

    static void Info(Window? owner, string title, string text)
    {
        if (TestAnswer is not null) { TestLog.Add("HINWEIS „" + title + "“: " + text); return; }
        new AskWindow(title, text, "OK") { Owner = owner }.ShowDialog();
    }

    /// <summary>Meldung des Entsperrens zeigen (null = OK) und den Schlüssel an die Engine geben.</summary>
    static async Task<bool> DoneAsync(Window? owner, string? error)
    {
        if (error is not null) { Info(owner, Lang.T("Profil entsperren"), error); return false; }
        await ProfileGate.SendToEngineAsync();
        return true;
    }

    /// <summary>Nach dem Entsperren des Tresors: geschütztes Profil mit dem Schlüssel aus dem Tresor öffnen.</summary>
    public static async Task AfterVaultUnlockAsync(Window? owner)
    {
        if (!ProfileGate.Enabled || !ProfileGate.IsProtected || ProfileGate.IsUnlocked) return;
        await DoneAsync(owner, ProfileGate.UnlockFromVault());
    }

    /// <summary>
    /// Nach der Domänen-Anmeldung: ein Profil ohne Domäne wird auf Wunsch an sie gebunden; passt die
    /// Domäne nicht zum Profil, entscheidet der Anwender. false = Anmeldung verwerfen.
    /// </summary>
    public static async Task<bool> AfterLoginAsync(Window? owner, string domain)
    {
        if (!ProfileGate.Enabled) return true;
        var p = Profiles.Active ?? Profiles.Get(Profiles.StandardId);
        if (string.IsNullOrEmpty(p.Domain))
        {
            if (Ask(owner, Lang.T("Profil binden"), Lang.F("Das Profil „{0}“ an die Domäne {1} binden? Scans anderer Domänen lassen sich danach in deren eigenes Profil verschieben.", p.Name, domain),
                    Lang.T("Binden"), Lang.T("Nicht binden")))
                Profiles.SetDomain(p.Id, domain);
        }
        else if (!Profiles.DomainMatches(p.Domain, domain)
                 && !Ask(owner, Lang.T("Andere Domäne"), Lang.F("Die Anmeldung an {0} passt nicht zum Profil „{1}“ ({2}). Trotzdem in diesem Profil verwenden?", domain, p.Name, p.Domain),
                     Lang.T("Trotzdem verwenden"), Lang.T("Verwerfen")))
            return false;
        if (ProfileGate.IsUnlocked && !ProfileGate.ReauthRequired) ProfileGate.Reauthed(Lang.T("Domänen-Anmeldung"));
        // The login stays valid when only the profile key could not be read.
        else if (!await DoneAsync(owner, ProfileGate.UnlockFromLogin())) return true;
        await ProfileSplit.OfferOnceAsync(owner!);
        return true;
    }

    /// <summary>Vor dem Öffnen einer geschützten Datei: Profil über den Tresor entsperren. false = nicht öffnen.</summary>
    public static async Task<bool> EnsureForOpenAsync(Window? owner, string path)
    {
        if (ProfileGate.CanOpenSilently(path)) return true;
        if (!Ask(owner, Lang.T("Profil gesperrt"), Lang.F("„{0}“ gehört zum verschlüsselten Profil „{1}“. Jetzt mit dem Tresor entsperren?", Path.GetFileName(path), Profiles.Active?.Name),
                Lang.T("Entsperren"), Lang.T("Abbrechen"))
            || !VaultService.EnsureUnlocked(owner)) return false;
        return await DoneAsync(owner, ProfileGate.UnlockFromVault());
    }
}
