using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Assistant;

/// <summary>Eine Skriptzeile mit ihrer Art und den Auffälligkeiten, die vor der Freigabe gezeigt werden.</summary>
public sealed record ScriptLine(int No, string Text, ScriptLineKind Kind, bool Hidden, bool Credential);

/// <summary>Prüft ein vorgeschlagenes Skript Zeile für Zeile (lesend, ändernd, Fernzugriff, Zugang,
/// versteckte Zeichen) und zeigt es mit Zusammenfassung und hervorgehobenen wirksamen Befehlen.</summary>
public static class ScriptView
{
    const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    static readonly Regex Remote = new(@"(?<![$.\w-])(Invoke-Command|Enter-PSSession|New-PSSession|New-CimSession|Invoke-WebRequest|Invoke-RestMethod|Start-BitsTransfer|ssh|scp|rsync|curl|wget|nc)\b|-ComputerName\b|-CimSession\b", O);
    static readonly Regex PsChange = new(@"(?<![$.\w-])(?!New-Object\b)(Set|New|Remove|Add|Enable|Disable|Stop|Start|Restart|Suspend|Resume|Install|Uninstall|Clear|Rename|Move|Copy|Reset|Update|Register|Unregister|Grant|Revoke|Unlock|Mount|Dismount|Format|Initialize|Invoke|Export)-\w+|\bOut-File\b|(?<![$.\w-])(iex|sc\.exe|reg|netsh|schtasks|shutdown|del|rd|rmdir|icacls|takeown)\b|(?<![<>=!-])>{1,2}(?!\s*\$null|&)", O);
    static readonly Regex ShChange = new(@"(?<![$.\w-])(rm|mv|cp|dd|chmod|chown|chgrp|ln|mkdir|rmdir|touch|tee|kill|pkill|killall|reboot|shutdown|useradd|userdel|usermod|groupadd|passwd|mount|umount|crontab|iptables|nft|ufw|truncate|install)\b|\bsystemctl\s+(start|stop|restart|reload|enable|disable|mask)\b|\b(apt|apt-get|yum|dnf|zypper|snap|pip)\s+(install|remove|purge|upgrade|update)\b|\bsed\s+-i|(?<![<>=!&12])>{1,2}(?!\s*/dev/null|&)", O);
    static readonly Regex Cred = new(@"\b(Get-Credential|PSCredential|ConvertTo-SecureString|Get-Secret|sshpass|sudo\s+-S)\b|-Credential\b|\$(env:)?\w*(password|passwort|kennwort|secret|token|cred)\w*|\b(password|passwd|token|apikey|api_key)\s*[=:]", O);

    /// <summary>Zerlegt das (bereits sichtbar gemachte) Skript in Zeilen; versteckte Zeichen erscheinen als ⟦U+…⟧.</summary>
    public static List<ScriptLine> Analyze(string script, string interpreter, string agent)
    {
        var list = new List<ScriptLine>();
        bool bash = interpreter == "bash", block = false;
        var lines = (script ?? "").Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var t = lines[i];
            var code = t.Trim();
            // PowerShell block comments <# … #> may span lines.
            bool comment = block || code.StartsWith('#') || (!bash && code.StartsWith("<#"));
            if (!bash && code.StartsWith("<#")) block = true;
            if (block && code.Contains("#>")) block = false;
            var kind = code.Length == 0 ? ScriptLineKind.Blank
                : comment ? ScriptLineKind.Comment
                : Remote.IsMatch(code) ? ScriptLineKind.Remote
                : (bash ? ShChange : PsChange).IsMatch(code) ? ScriptLineKind.Change
                : ScriptLineKind.Read;
            list.Add(new ScriptLine(i + 1, t, kind, t.Contains("⟦U+"), !comment && Cred.IsMatch(code)));
        }
        return list;
    }

    /// <summary>Kurzfassung über dem Skript: was es auf dem Gerät tut und was auffällt.</summary>
    public static FrameworkElement Summary(List<ScriptLine> lines, string agent)
    {
        int change = lines.Count(l => l.Kind == ScriptLineKind.Change), remote = lines.Count(l => l.Kind == ScriptLineKind.Remote),
            hidden = lines.Count(l => l.Hidden), cred = lines.Count(l => l.Credential);
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        tb.Inlines.Add(new Run(change + remote == 0
            ? Lang.F("Auf „{0}“: nur lesende Befehle ({1} Zeilen).", agent, lines.Count(l => l.Kind == ScriptLineKind.Read))
            : Lang.F("Auf „{0}“: {1} ändernde Zeile(n), {2} Zeile(n) mit Zugriff auf andere Systeme.", agent, change, remote)));
        if (cred > 0) tb.Inlines.Add(new Run(Lang.F("\n⚠ {0} Zeile(n) verwenden Anmeldedaten.", cred)) { FontWeight = FontWeights.SemiBold });
        if (hidden > 0) tb.Inlines.Add(new Run(Lang.F("\n⚠ {0} Zeile(n) enthalten unsichtbare Zeichen (⟦U+…⟧) – nicht freigeben, wenn unklar.", hidden)) { FontWeight = FontWeights.SemiBold, Foreground = Brushes.IndianRed });
        return tb;
    }

    /// <summary>Das Skript mit Zeilennummern; ändernde Befehle, Fernzugriffe und Auffälligkeiten farbig.</summary>
    public static FrameworkElement Script(List<ScriptLine> lines, double maxHeight)
    {
        var tb = new TextBlock { FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11.5 };
        foreach (var l in lines)
        {
            tb.Inlines.Add(new Run($"{l.No,4}  ") { Foreground = Brushes.Gray });
            var run = new Run(l.Text + "\n");
            if (l.Kind == ScriptLineKind.Comment) run.Foreground = Brushes.Gray;
            else if (l.Kind == ScriptLineKind.Change) { run.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x8C, 0x00)); run.FontWeight = FontWeights.SemiBold; }
            else if (l.Kind == ScriptLineKind.Remote) { run.Foreground = new SolidColorBrush(Color.FromRgb(0x5A, 0x8F, 0xD8)); run.FontWeight = FontWeights.SemiBold; }
            if (l.Hidden || l.Credential) run.Background = new SolidColorBrush(Color.FromArgb(50, 0xC0, 0x30, 0x30));
            tb.Inlines.Add(run);
        }
        return new ScrollViewer { Content = tb, MaxHeight = maxHeight, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
