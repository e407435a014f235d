/*
 * Holds the setup wizard's step and navigation state types, a reset that makes the UniFi step
 * query its sites again, and a formatter for SSH test results. RefreshUniFiSites empties the shown
 * site list, puts the "unifi" step back to its initial state and redraws it only when it is the
 * current step.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Vault;
using static ValsaNex.Core.J;

namespace ValsaNex.Features.Wizard;

/// Einrichtungsassistent – geführte Vorbereitung der ersten Suche.
public sealed partial class SetupWizardWindow : Window {
    private sealed class Group {
        public string Key => Info.Key;
        public ValsaNex.Features.Scan.VendorGroup Info = null!;
        public readonly List<Step> Steps = new();
        /// <summary>
        /// Both sets compare entries ignoring case, so "Host" and "host" count as one entry.
        /// </summary>
        public readonly HashSet<string> Added = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Removed = new(StringComparer.OrdinalIgnoreCase);
        public string? Edit;
        public bool Picking;
        public Action? Preload;
    }

    private sealed class NavGroup {
        public int Cat;
        public StackPanel Rows = null!;
        public TextBlock Chevron = null!, Count = null!;
        public Border Head = null!;
    }

    /// Setzt den UniFi-Schritt zurück, damit die Sites neu abgefragt werden.
    private void RefreshUniFiSites() {
        _ufSites.Children.Clear();
        // First throws if no step has the key "unifi".
        var step = _steps.First(x => x.Key == "unifi");
        step.State = St.Open;
        step.Result = ""; step.View = null;
        // Redraw only when the UniFi step is the one shown now.
        if (_steps[_i].Key == "unifi") Go(_i);
    }

    /// Eine Zeile je Testergebnis: Host und Detail, bei Erfolg die vorher abgelehnten Hosts dahinter.
    /// Als statische Funktion, damit sie testbar ist.
    internal static string SshTestLine(JsonNode x) {
        var tried = Strings(x, "tried").Where(t => t.EndsWith("✗"))
            .Select(t => t.TrimEnd('✗', ' ')).ToList();
        var extra = tried.Count > 0 ? Lang.F(" – vorher abgelehnt: {0}", string.Join(", ", tried)) : "";
        // A failed result gets "✗ host: detail" without the rejected list, which is appended only
        // on success.
        return !J.B(x, "ok") ? "✗ " + J.S(x, "host") + ": " + J.S(x, "detail")
            : $"✓ {J.S(x, "host")}: {J.S(x, "detail")}{extra}";
    }

    public enum St { Open, Ok, Warn, Fail, Skipped }

    public sealed class Step {
        public string Key, Title, Sub;
        public Func<FrameworkElement> Build;
        public Func<Task<(St, string)>> Test;
        public Func<bool> CanTest;
        public string NeedsText;
        public bool AutoTest;
        /// <summary>
        /// A new step starts Open with an empty Result, the same state RefreshUniFiSites restores.
        /// </summary>
        public St State = St.Open;
        public string Result = "";
        public FrameworkElement View;
        internal TextBlock NavGlyph, NavText;
    }
}
