using System.Text.RegularExpressions;
using ValsaNex.Core;

namespace ValsaNex.Features.Linux;

/// <summary>
/// Befehle für den Scan-Zugang auf Linux-/Unix-Servern: öffentlichen Schlüssel in die
/// authorized_keys des Scan-Kontos eintragen oder wieder entfernen (ohne oder mit sudo),
/// Scan-Konto anlegen/löschen und sudoers-Eintrag für die nur lesenden Befehle.
/// </summary>
public static class LinuxCommands
{
    /// <summary>sudoers-Datei mit den nur lesenden Befehlen des Scan-Kontos.</summary>
    public const string SudoersFile = "/etc/sudoers.d/alvarel-healthcheck";

    /// <summary>Fingerabdrücke aller öffentlichen Host-Schlüssel (…_key.pub) dieses Servers.</summary>
    public const string HostKeyCommand = "for f in /etc/ssh/ssh_host_*_key.pub; do ssh-keygen -lf \"$f\"; done";

    /// <summary>Benutzernamen à la Linux: Kleinbuchstaben, optional abschließendes $; root ist ausgeschlossen.</summary>
    public static bool ValidUser(string u) =>
        u != null && Regex.IsMatch(u, @"^[a-z_][a-z0-9_.-]{0,31}\$?$") && u != "root";

    /// <summary>null bei gültigem Linux-Benutzernamen, sonst deutscher Hinweis.</summary>
    public static string UserError(string u)
    {
        if (string.IsNullOrWhiteSpace(u)) return Lang.T("Bitte den Anmeldenamen auf dem Linux-Server angeben (z. B. healthcheck).");
        if (u == "root") return Lang.T("Bitte nicht „root“ verwenden – ein eigenes Konto nur für den Scan anlegen (Befehl c).");
        return ValidUser(u) ? null : Lang.F("Ungültiger Linux-Benutzername „{0}“: nur Kleinbuchstaben, Ziffern, _ . - (beginnt mit Buchstabe oder _, höchstens 32 Zeichen).", u);
    }

    /// <summary>Scanner-Adresse(n) für from=: leer oder kommagetrennte IPv4-/IPv6-Adressen oder CIDR-Netze.</summary>
    public static bool ValidFrom(string f)
    {
        if (string.IsNullOrWhiteSpace(f)) return true;
        return f.Split(',').All(x => Regex.IsMatch(x.Trim(),
            @"^(\d{1,3}(\.\d{1,3}){3}(/\d{1,2})?|[0-9A-Fa-f:]{2,39}(/\d{1,3})?)$"));
    }

    /// <summary>Eine authorized_keys-Zeile aus öffentlichem Schlüssel, optionaler from=-Einschränkung
    /// und (Standard) Optionen ohne Port-, Agent- und X11-Weiterleitung.</summary>
    public static string KeyLine(string publicKey, string from, bool restrict = true)
    {
        // Called only for its side effect of rejecting a malformed key before any command is
        // built.
        SshKeyGen.ParsePublicKey(publicKey);
        if (!ValidFrom(from)) throw new FormatException(Lang.F("Ungültige Scanner-Adresse für from=: {0}", from));
        var opts = new List<string>();
        if (!string.IsNullOrWhiteSpace(from)) opts.Add("from=\"" + string.Join(",", from.Split(',').Select(x => x.Trim())) + "\"");
        if (restrict) opts.AddRange(new[] { "no-port-forwarding", "no-agent-forwarding", "no-X11-forwarding" });
        return (opts.Count > 0 ? string.Join(",", opts) + " " : "") + publicKey.Trim();
    }

    /// <summary>
    /// Single-quotes for sh: each ' becomes '\'' (close, escaped quote, reopen), so "it's" gives
    /// 'it'\''s'. Null gives ''.
    /// </summary>
    public static string Q(string s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";

    private static void Check(string user)
    {
        string err = UserError(user);
        if (err != null) throw new ArgumentException(err);
    }

    /// <summary>Schlüssel zum Scan-Konto hinzufügen, ohne root: Ausführung im Terminal auf dem Server.</summary>
    /// <remarks>restorecon fehlt auf Systemen ohne SELinux; der Aufruf ist deshalb eingeklammert und
    /// mit true abgeschlossen, damit die &amp;&amp;-Kette nicht abbricht.</remarks>
    public static string AsUser(string publicKey, string from, bool restrict = true)
    {
        string line = KeyLine(publicKey, from, restrict);
        string key = SshKeyGen.Base64Of(publicKey);
        // umask 077 makes newly created files private before chmod runs; grep -qF on the key's
        // base64 part skips the append when the key is already there, so repeated runs do not add
        // duplicates.
        return "umask 077; mkdir -p ~/.ssh && touch ~/.ssh/authorized_keys && " +
               $"{{ grep -qF {Q(key)} ~/.ssh/authorized_keys || printf '%s\\n' {Q(line)} >> ~/.ssh/authorized_keys; }} && " +
               "chmod 700 ~/.ssh && chmod 600 ~/.ssh/authorized_keys && { command -v restorecon >/dev/null 2>&1 && restorecon -R ~/.ssh; true; } && echo OK";
    }

    /// <summary>Dasselbe mit Administratorrechten für ein anderes Linux-Konto; die Schlüsselzeile
    /// kommt über die Standardeingabe.</summary>
    public static string ViaSudo(string user, string publicKey, string from, bool restrict = true)
    {
        Check(user);
        string line = KeyLine(publicKey, from, restrict);
        string key = SshKeyGen.Base64Of(publicKey);
        // The key line comes from stdin through cat, not from the script text; the home directory
        // comes from getent, and the script stops when the account has none. Chown is needed
        // because sudo runs as root.
        string script = Lang.F("u=\"{0}\"; h=$(getent passwd \"$u\" | cut -d: -f6); [ -n \"$h\" ] || {{ echo \"Benutzer $u nicht gefunden\" >&2; exit 1; }}; umask 077; mkdir -p \"$h/.ssh\" && touch \"$h/.ssh/authorized_keys\" && {{ grep -qF \"{1}\" \"$h/.ssh/authorized_keys\" || cat >> \"$h/.ssh/authorized_keys\"; }} && chown \"$u\": \"$h/.ssh\" \"$h/.ssh/authorized_keys\" && chmod 700 \"$h/.ssh\" && chmod 600 \"$h/.ssh/authorized_keys\" && {{ command -v restorecon >/dev/null 2>&1 && restorecon -R \"$h/.ssh\"; true; }} && echo OK", user, key);
        // The line is piped in before sudo, so sudo's password prompt reads the terminal, not the
        // key.
        return "printf '%s\\n' " + Q(line) + " | sudo sh -c " + Q(script);
    }

    /// <summary>Scan-Konto anlegen (sudo) und den Gruppen adm und systemd-journal hinzufügen, sofern vorhanden.</summary>
    public static string CreateUser(string user)
    {
        Check(user);
        // id first makes a repeated run skip useradd; groups that do not exist are skipped.
        return Lang.F("id {0} >/dev/null 2>&1 || sudo useradd -m -s /bin/bash -c \"ALNOLIA Health Check (nur lesend)\" {1}; for g in adm systemd-journal; do getent group $g >/dev/null && sudo usermod -aG $g {2}; done; id {3}", user, user, user, user);
    }

    /// <summary>Maskiert die in sudoers-Argumenten besonderen Zeichen \ , : =.</summary>
    public static string SudoEsc(string s) =>
        Regex.Replace(s ?? "", @"([\\,:=])", @"\$1");

    /// <summary>Zeilen der sudoers-Datei: Cmnd_Alias mit allen lesenden Befehlen (je Pfad) und
    /// NOPASSWD nur für diese Liste.</summary>
    public static string[] SudoersLines(string user)
    {
        Check(user);
        // Each command is listed under four directories, since its path differs by distribution:
        // 20 entries give 80 aliases.
        var cmds = SudoCommands.SelectMany(c => new[] { "/usr/bin/", "/usr/sbin/", "/bin/", "/sbin/" }
            .Select(p => p + c.Command + " " + SudoEsc(c.Args)));
        return new[]
        {
            "# ALNOLIA Health Check: nur lesende Befehle für " + user,
            "Cmnd_Alias ALNOLIA_HEALTHCHECK_RO = " + string.Join(", ", cmds),
            user + " ALL=(root) NOPASSWD: ALNOLIA_HEALTHCHECK_RO"
        };
    }

    /// <summary>sudoers-Datei für sudo ohne Passwort einspielen, vorher und nachher mit visudo geprüft.</summary>
    public static string Sudoers(string user)
    {
        // The file is checked with visudo in a temporary location before install, so a bad syntax
        // never reaches sudoers.d; the temporary file is removed on success or failure, then the
        // installed file is checked once more.
        return "t=$(mktemp) && printf '%s\\n' " + string.Join(" ", SudoersLines(user).Select(Q)) +
               " > \"$t\" && sudo visudo -cf \"$t\" && sudo install -m 0440 -o root -g root \"$t\" /etc/sudoers.d/alvarel-healthcheck; rm -f \"$t\"; sudo visudo -cf /etc/sudoers.d/alvarel-healthcheck && echo OK";
    }

    /// <summary>Schlüsselzeile aus der eigenen authorized_keys entfernen.</summary>
    public static string RemoveAsUser(string publicKey)
    {
        string b64 = SshKeyGen.Base64Of(publicKey);
        SshKeyGen.ParsePublicKey(publicKey);
        // cat into the existing file keeps its owner, mode and inode; a plain mv would replace
        // them.
        return "f=~/.ssh/authorized_keys; grep -vF " + Q(b64) + " \"$f\" > \"$f.alvarel\"; cat \"$f.alvarel\" > \"$f\" && rm -f \"$f.alvarel\" && echo OK";
    }

    /// <summary>Schlüsselzeile für ein anderes Linux-Konto entfernen (mit sudo-Recht); die sudoers-Datei wird mit gelöscht.</summary>
    public static string RemoveViaSudo(string user, string publicKey)
    {
        Check(user);
        string b64 = SshKeyGen.Base64Of(publicKey);
        SshKeyGen.ParsePublicKey(publicKey);
        // Missing authorized_keys ends with exit 0, so the sudoers file is then left in place.
        string script = $"u=\"{user}\"; h=$(getent passwd \"$u\" | cut -d: -f6); f=\"$h/.ssh/authorized_keys\"; [ -f \"$f\" ] || exit 0; " +
                        $"grep -vF \"{b64}\" \"$f\" > \"$f.alvarel\"; cat \"$f.alvarel\" > \"$f\" && rm -f \"$f.alvarel\"; rm -f {SudoersFile}; echo OK";
        return "sudo sh -c " + Q(script);
    }

    /// <summary>Scan-Konto samt sudoers-Datei löschen (optional, mit sudo).</summary>
    public static string DeleteUser(string user)
    {
        Check(user);
        return $"sudo rm -f {SudoersFile}; sudo userdel -r {user} && echo OK";
    }

    /// <summary>Nur lesende Befehle, die das Scan-Konto per sudo ohne Passwort ausführen darf.</summary>
    public static readonly (string Command, string Args)[] SudoCommands =
    {
        ("ss", "-tulpnH"),
        ("sshd", "-T"),
        ("ufw", "status verbose"),
        ("nft", "list ruleset"),
        ("iptables", "-S"),
        ("firewall-cmd", "--list-all"),
        ("journalctl", "-p err -n 100 --no-pager -q -o short-iso"),
        ("ss", "-tnpH state established"),
        ("cat", "/etc/sssd/sssd.conf"),
        ("cat", "/etc/sudoers"),
        ("grep", "-RH . /etc/sudoers.d"),
        ("crontab", "-l -u root"),
        ("tail", "-n 5000 /var/log/secure"),
        ("journalctl", "-u ssh -u sshd --since -7d --no-pager -q -o short-iso -n 5000"),
        ("journalctl", "-p warning --since -7d --no-pager -q -o json -n 800"),
        ("nginx", "-T"),
        ("grep", "-RH . /etc/postgresql /var/lib/pgsql/data/postgresql.conf /var/lib/pgsql/data/pg_hba.conf"),
        ("cat", "/etc/redis/redis.conf /etc/redis.conf"),
        ("grep", "-RH . /etc/netplan"),
        ("docker", "ps -a --no-trunc --format {{json .}}")
    };
}
