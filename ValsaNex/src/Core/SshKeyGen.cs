/*
 * Generates an SSH key pair, preferring Windows OpenSSH's ssh-keygen and falling back to an
 * in-process ECDSA P-256 key. Generate first sanitizes the comment and then tries Ed25519. Ed25519
 * runs ssh-keygen in a random temporary folder, checks its output with ParsePublicKey and wipes
 * the folder afterwards. If that throws, Generate logs the error and calls Ecdsa, which builds the
 * OpenSSH public-key blob by hand from SshString and Concat. Both paths return LF-only private key
 * text, the public key line and a fingerprint computed over the same binary blob.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaNex.Core;

/// <summary>
/// Erzeugt ein SSH-Schlüsselpaar.
///
/// Bevorzugt wird ssh-keygen.exe aus Windows' OpenSSH (liefert ed25519-Schlüssel). Fehlt das Programm, wird ein
/// ECDSA-P-256-Schlüssel über .NET erzeugt und der öffentliche Schlüssel im OpenSSH-Format von Hand zusammengesetzt.
/// </summary>
public static class SshKeyGen
{
    /// <summary>
    /// Method is a readable label for which of the two generation paths produced the key.
    /// </summary>
    public sealed record KeyPair(string Type, string PrivateKey, string PublicKey, string Fingerprint, string Method);

    /// <summary>Bereinigt den Schlüsselkommentar auf erlaubte Zeichen und höchstens 64 Zeichen.</summary>
    public static string SafeComment(string c)
    {
        // Every character other than letters, digits, @, dot, underscore and hyphen becomes a
        // hyphen, so "ops team/1" becomes "ops-team-1". This keeps quotes and spaces out of the
        // quoted -C argument passed to ssh-keygen.
        var t = Regex.Replace((c ?? "").Trim(), "[^A-Za-z0-9@._\\-]", "-");
        // Runs of hyphens collapse to one and edge hyphens are dropped, so "  a  b " becomes
        // "a--b" and then "a-b".
        t = Regex.Replace(t, "-{2,}", "-").Trim('-');
        // An input that ends up empty (null, blank or only symbols such as "###") gets a fixed
        // default comment, and longer results are cut to their first 64 characters.
        return t.Length == 0 ? "alvarel-healthcheck" : t.Length > 64 ? t[..64] : t;
    }

    /// <summary>
    /// Returns the first candidate path that exists, or null when neither does.
    /// </summary>
    private static string? SshKeygenPath()
    {
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Aus einem 32-Bit-Prozess auf 64-Bit-Windows ist das echte System32 nur über Sysnative erreichbar.
        string[] kandidaten = [Path.Combine(sys, "OpenSSH", "ssh-keygen.exe"), Path.Combine(winDir, "Sysnative", "OpenSSH", "ssh-keygen.exe")];
        return kandidaten.FirstOrDefault(File.Exists);
    }

    // Mit VALSANEX_SSHKEYGEN=dotnet lässt sich der .NET-Weg erzwingen.
    public static bool HasSshKeygen => Environment.GetEnvironmentVariable("VALSANEX_SSHKEYGEN") != "dotnet" && SshKeygenPath() is not null;

    /// <summary>
    /// Only failures inside Ed25519 lead to the fallback; an exception thrown by Ecdsa reaches the
    /// caller.
    /// </summary>
    public static KeyPair Generate(string comment)
    {
        comment = SafeComment(comment);
        if (HasSshKeygen)
            try { return Ed25519(comment); }
            catch (Exception ex) { Log.Write("ssh-keygen nicht nutzbar, erzeuge ECDSA über .NET: " + ex.Message); }
        return Ecdsa(comment);
    }

    // Der private Schlüssel landet (mit -N "" ohne Passphrase) kurz im temporären Ordner und wird danach überschrieben
    // und gelöscht.
    private static KeyPair Ed25519(string comment)
    {
        // Eight random bytes give a 16-character lowercase hex suffix, so concurrent calls do not
        // share a folder.
        var dir = Path.Combine(Path.GetTempPath(), "alvarel-ssh-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "id");
        try
        {
            // -q silences output, -N "" sets an empty passphrase and -f names the private key
            // file; ssh-keygen writes the public key next to it as file + ".pub".
            var psi = new ProcessStartInfo(SshKeygenPath()!, $"-q -t ed25519 -N \"\" -C \"{comment}\" -f \"{file}\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            using var p = Process.Start(psi)!;
            // Closing stdin gives ssh-keygen end-of-input instead of leaving it waiting for an
            // answer.
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEnd();
            // The wait is 30 seconds; any error from Kill is ignored so that the timeout exception
            // is the one reported.
            if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } throw new IOException(Lang.T("ssh-keygen antwortet nicht")); }
            // A zero exit code alone is not trusted; both output files must also exist.
            if (p.ExitCode != 0 || !File.Exists(file) || !File.Exists(file + ".pub"))
                throw new IOException(Lang.F("ssh-keygen Exitcode {0}: {1}", p.ExitCode, err.Trim()));
            var priv = File.ReadAllText(file);
            var pub = File.ReadAllText(file + ".pub").Trim();
            if (!priv.Contains("BEGIN OPENSSH PRIVATE KEY")) throw new IOException(Lang.T("unerwartetes Schlüsselformat"));
            // ParsePublicKey checks that the type embedded in the blob matches the text and
            // supplies the blob for the fingerprint.
            var (type, blob, _) = ParsePublicKey(pub);
            if (type != "ssh-ed25519") throw new IOException(Lang.F("unerwarteter Schlüsseltyp {0}", type));
            return new KeyPair(type, priv.Replace("\r\n", "\n"), pub, Fingerprint(blob), "ssh-keygen (Windows OpenSSH)");
        }
        finally
        {
            // Runs on success and on every throw, so the temporary private key is removed in both
            // cases.
            Wipe(dir);
        }
    }

    /// <summary>
    /// Each file is overwritten with zero bytes of its own length and flushed to disk, then
    /// deleted; per-file errors are swallowed and only a failure of the final directory deletion is
    /// logged.
    /// </summary>
    private static void Wipe(string dir)
    {
        try
        {
            foreach (var f in Directory.GetFiles(dir))
            {
                try
                {
                    var len = new FileInfo(f).Length;
                    using var s = new FileStream(f, FileMode.Open, FileAccess.Write, FileShare.None);
                    s.Write(new byte[len]); s.Flush(true);
                }
                catch { }
                try { File.Delete(f); } catch { }
            }
            Directory.Delete(dir, true);
        }
        catch (Exception ex) { Log.Write("Temporären Schlüsselordner nicht vollständig gelöscht: " + ex.Message); }
    }

    private static KeyPair Ecdsa(string comment)
    {
        // Creates a new P-256 key pair; only the exported PEM keeps the private part.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var par = ec.ExportParameters(false);
        // Uncompressed point encoding: one 0x04 byte followed by the 32-byte X and 32-byte Y
        // coordinates, 65 bytes in total.
        var q = new byte[65];
        q[0] = 0x04;
        par.Q.X!.CopyTo(q, 1);
        par.Q.Y!.CopyTo(q, 33);
        // The public blob is three length-prefixed strings: key type, curve name and point.
        var blob = Concat(SshString("ecdsa-sha2-nistp256"), SshString("nistp256"), SshString(q));
        var pub = "ecdsa-sha2-nistp256 " + Convert.ToBase64String(blob) + " " + comment;
        // Exported as an "EC PRIVATE KEY" PEM block, converted to LF line endings and given a
        // trailing newline.
        var priv = ec.ExportECPrivateKeyPem().Replace("\r\n", "\n");
        if (!priv.EndsWith("\n")) priv += "\n";
        return new KeyPair("ecdsa-sha2-nistp256", priv, pub, Fingerprint(blob), "ECDSA P-256 (.NET)");
    }

    private static byte[] SshString(string s) => SshString(Encoding.ASCII.GetBytes(s));

    /// <summary>
    /// Prefixes the bytes with their length as a 4-byte big-endian integer; "nistp256" becomes 00
    /// 00 00 08 followed by its 8 ASCII bytes.
    /// </summary>
    private static byte[] SshString(byte[] b)
    {
        var r = new byte[4 + b.Length];
        r[0] = (byte)(b.Length >> 24); r[1] = (byte)(b.Length >> 16); r[2] = (byte)(b.Length >> 8); r[3] = (byte)b.Length;
        b.CopyTo(r, 4);
        return r;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var m = new MemoryStream();
        foreach (var p in parts) m.Write(p);
        return m.ToArray();
    }

    /// <summary>Fingerprint-Darstellung, wie OpenSSH sie nutzt (SHA256 über den binären Schlüsselblock).</summary>
    public static string Fingerprint(byte[] blob) => "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');

    /// <summary>Prüft eine Zeile wie „ssh-ed25519 AAAA… kommentar" und liefert Typ, Blob, Kommentar.</summary>
    public static (string type, byte[] blob, string comment) ParsePublicKey(string line)
    {
        // The line is split into at most three parts, so a comment may itself contain spaces.
        var t = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (t.Length < 2) throw new FormatException(Lang.T("Kein öffentlicher SSH-Schlüssel (erwartet: „typ base64 kommentar“)."));
        if (!Regex.IsMatch(t[0], "^(ssh-ed25519|ecdsa-sha2-nistp(256|384|521)|ssh-rsa)$")) throw new FormatException(Lang.F("Unbekannter Schlüsseltyp: {0}", t[0]));
        // Only the Base64 alphabet with up to two '=' padding characters passes.
        if (!Regex.IsMatch(t[1], "^[A-Za-z0-9+/]+={0,2}$")) throw new FormatException(Lang.T("Schlüssel ist kein gültiges Base64."));
        var blob = Convert.FromBase64String(t[1]);
        if (blob.Length < 8) throw new FormatException(Lang.T("Schlüssel zu kurz."));
        // Reads the big-endian length of the first field in the blob; an ed25519 blob starts with
        // 00 00 00 0B, which is 11, the length of "ssh-ed25519".
        int n = (blob[0] << 24) | (blob[1] << 16) | (blob[2] << 8) | blob[3];
        // The length must be between 1 and 64 and fit inside the blob, and the bytes must spell
        // exactly the declared type.
        if (n <= 0 || n > 64 || 4 + n > blob.Length || Encoding.ASCII.GetString(blob, 4, n) != t[0])
            throw new FormatException(Lang.T("Typ im Schlüssel passt nicht zur Angabe."));
        // A missing comment becomes an empty string.
        return (t[0], blob, t.Length > 2 ? t[2] : "");
    }

    /// <summary>
    /// Returns the second whitespace-separated token without checking it, or an empty string.
    /// </summary>
    public static string Base64Of(string publicKey) => (publicKey ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? "";
}
