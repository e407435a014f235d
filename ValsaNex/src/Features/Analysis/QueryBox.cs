/*
 * Classifies typed text as an IP address, port, MAC address, account or name by pattern, and
 * suggests matching inventory entries in a popup below the box. Suggestions come from a static
 * cache keyed by command, filled by one asynchronous call on the first keyboard focus. Each text
 * change reclassifies the input and refilters the cached rows. Enter in the box raises Submitted
 * with the trimmed text, while Enter or a click in the list raises it with the chosen entry's
 * value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Analysis
{
    /// <summary>QueryBox: zentrales Suchfeld mit Vorschlägen (Geräte/Namen/IPs/MACs/Konten aus der
    /// Inventar-Abfrage). Die Art der Eingabe (IP, MAC, Port, Konto, Name) wird automatisch erkannt
    /// und als farbiges Kennzeichen angezeigt, ohne dass der User den Typ vorher einstellt.</summary>
    public sealed class QueryBox : Grid
    {
        // Cache und laufende Ladevorgänge sind static (eine geteilte Vorschlagsliste über alle Instanzen);
        // Invalidate setzt beide zurück, damit die Vorschläge beim nächsten Fokus neu geladen werden.
        public static void Invalidate() { Cache.Clear(); Loading.Clear(); }
        /// <summary>
        /// The right padding of 96 keeps typed text clear of the kind badge, which shares this grid
        /// cell and is right-aligned over the box.
        /// </summary>
        public readonly TextBox Input = new TextBox { FontSize = 15, Padding = new Thickness(10, 6, 96, 6), VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Not hit-testable, so clicks on the badge still reach the text box underneath.
        /// </summary>
        readonly Border _kind = new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        readonly TextBlock _kindText = new TextBlock { FontSize = 11, Foreground = Brushes.White };
        readonly Popup _pop = new Popup { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true };
        readonly ListBox _list = new ListBox { MaxHeight = 340, MinWidth = 460 };
        readonly string _cmd;
        /// <summary>
        /// Keyed by the command string, so every QueryBox built with the same command shares one
        /// row list; each tuple holds strings from the result rows.
        /// </summary>
        static readonly Dictionary<string, List<(string typ, string name, string ip, string mac, string src)>> Cache = new();
        /// <summary>
        /// Holds the load task per command so repeated focus events reuse one call; a successful
        /// load leaves its entry here, and EnsureLoaded checks Cache first.
        /// </summary>
        static readonly Dictionary<string, Task> Loading = new();

        public event Action<string> Submitted;

        public QueryBox(string cmd, string placeholder)
        {
            _cmd = cmd;
            _kind.Child = _kindText;
            Children.Add(Input);
            Children.Add(_kind);
            Grids.SetPlaceholder(Input, placeholder);
            // The card brush is used only when it is an opaque solid color, because the popup
            // allows transparency and a translucent background would let content behind it show
            // through.
            _pop.Child = new Border
            {
                BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                Background = Theme.Card is SolidColorBrush scb && scb.Color.A == 255
                    ? Theme.Card
                    : (Theme.IsDark ? Theme.Brush("#2B2B2B") : Brushes.White),
                Child = _list
            };
            _pop.PlacementTarget = Input;
            // UpdateSuggest is async and not awaited here, so each keystroke starts its own run
            // and stale runs drop out after their await.
            Input.TextChanged += (_, _) => { UpdateKind(); UpdateSuggest(); };
            Input.GotKeyboardFocus += (_, _) => EnsureLoaded();
            Input.PreviewKeyDown += (s, e) =>
            {
                // Down moves focus into the list on its first item so arrow keys then navigate it;
                // the container can be null if it has not been generated yet.
                if (e.Key == Key.Down && _pop.IsOpen && _list.Items.Count > 0)
                {
                    _list.SelectedIndex = 0;
                    (_list.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter)
                {
                    // Enter submits the typed text as is, even with suggestions showing; only a
                    // pick from the list substitutes a suggestion.
                    _pop.IsOpen = false;
                    e.Handled = true;
                    Submitted?.Invoke(Input.Text.Trim());
                }
                else if (e.Key == Key.Escape) _pop.IsOpen = false;
            };
            _list.MouseUp += (_, _) => Pick();
            _list.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { Pick(); e.Handled = true; }
                else if (e.Key == Key.Escape) { _pop.IsOpen = false; Input.Focus(); }
            };
        }

        public string Text { get => Input.Text; set { Input.Text = value; _pop.IsOpen = false; } }
        public void FocusInput() { Input.Focus(); Input.SelectAll(); }

        void Pick()
        {
            // Tag carries the value chosen in UpdateSuggest, so this is what lands in the box and
            // in Submitted.
            if (_list.SelectedItem is ListBoxItem li && li.Tag is string v)
            {
                _pop.IsOpen = false;
                Input.Text = v;
                Submitted?.Invoke(v);
            }
        }

        /// <summary>
        /// Rules are tried in order, so earlier ones win: "192" is a port through the 1 to 5 digit
        /// rule, "192." is an incomplete IP, and "001122334455" skips the port rule (too long) and
        /// becomes a MAC because it has 12 hex digits. Text shorter than 2 characters gives an
        /// empty kind.
        /// </summary>
        public static string KindOf(string t)
        {
            t = (t ?? "").Trim();
            if (t.Length < 2) return "";
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d{1,3}(\.\d{1,3}){3}$")) return "IP-Adresse";
            if (System.Text.RegularExpressions.Regex.Match(t, @"^(?i)(port\s*|:)(\d{1,5})$").Success
                || System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d{1,5}$")) return "Dienstport";
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^[0-9A-Fa-f:\-\. ]+$")
                && System.Text.RegularExpressions.Regex.Replace(t, "[^0-9A-Fa-f]", "").Length == 12) return "MAC-Adresse";
            if (t.Contains('\\') || t.Contains('@')) return "Konto";
            // Unvollständiges IP-Präfix.
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d{1,3}(\.\d{1,3}){0,2}\.?$")) return Lang.T("IP (unvollständig)");
            return "Name";
        }

        void UpdateKind()
        {
            string k = KindOf(Input.Text);
            _kind.Visibility = k.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Only the incomplete IP label comes back already translated from KindOf, so it
            // matches no key below and gets the default grey.
            _kindText.Text = Lang.T(k);
            _kind.Background = k switch
            {
                "IP-Adresse" => Theme.Brush("#1565C0"),
                "MAC-Adresse" => Theme.Brush("#00897B"),
                "Konto" => Theme.Brush("#6A1B9A"),
                "Dienstport" => Theme.Brush("#EF6C00"),
                "Name" => Theme.Brush("#546E7A"),
                _ => Theme.Brush("#90A4AE"),
            };
        }

        Task EnsureLoaded()
        {
            if (Cache.ContainsKey(_cmd)) return Task.CompletedTask;
            // A running load is returned as is; otherwise Load starts and its task is stored, so
            // concurrent callers wait on the same call.
            return Loading.TryGetValue(_cmd, out var t) ? t : Loading[_cmd] = Load();
        }

        async Task Load()
        {
            var r = await AppState.TryCall(_cmd, null, false);
            // On a null result the pending entry is removed so the next focus tries again; nothing
            // is cached.
            if (r == null) { Loading.Remove(_cmd); return; }
            // Each element of "rows" becomes one tuple, with the "quelle" field stored as src.
            Cache[_cmd] = J.A(r, "rows").Select(row => (
                typ: J.S(row, "typ"), name: J.S(row, "name"), ip: J.S(row, "ip"), mac: J.S(row, "mac"), src: J.S(row, "quelle"))).ToList();
        }

        async Task UpdateSuggest()
        {
            string t = Input.Text.Trim();
            // The popup closes below 2 characters or when the box has lost focus.
            if (t.Length < 2 || !Input.IsKeyboardFocusWithin) { _pop.IsOpen = false; return; }
            await EnsureLoaded();
            // After the await the text may have changed; this run then stops and leaves the list
            // to the newer one.
            if (!Cache.TryGetValue(_cmd, out var src) || Input.Text.Trim() != t) return;
            // tm keeps only hex digits, e.g. "00:1A" gives "001A", which is 4 digits long and so
            // counts as MAC-like; it is then looked for in the MAC with colons removed.
            string tm = System.Text.RegularExpressions.Regex.Replace(t, "[^0-9A-Fa-f]", "");
            bool macLike = tm.Length >= 4 && System.Text.RegularExpressions.Regex.IsMatch(t, @"^[0-9A-Fa-f:\-\.]+$");
            // Entries whose name or IP starts with the text come first, accounts follow devices,
            // then names sort alphabetically; at most 30 are shown.
            var matches = src
                .Where(e => e.name.Contains(t, StringComparison.OrdinalIgnoreCase)
                         || e.ip.Contains(t, StringComparison.OrdinalIgnoreCase)
                         || (macLike && e.mac.Replace(":", "").Contains(tm, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(e => e.name.StartsWith(t, StringComparison.OrdinalIgnoreCase) || e.ip.StartsWith(t, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(e => e.typ == "Konto" ? 1 : 0).ThenBy(e => e.name, StringComparer.OrdinalIgnoreCase)
                .Take(30).ToList();
            _list.Items.Clear();
            foreach (var (typ, name, ip, mac, srcName) in matches)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var tgl = Icons.Glyph(TypeGlyph(typ));
                tgl.Width = 20; tgl.Opacity = 0.7; row.Children.Add(tgl);
                row.Children.Add(new TextBlock { Text = typ, Width = 96, Opacity = 0.6 });
                row.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, Width = 210, TextTrimming = TextTrimming.CharacterEllipsis });
                // Nur Name/IP/MAC sichtbar; die Quelle steht im Tooltip.
                row.Children.Add(new TextBlock { Text = string.Join("  ", new[] { ip, mac }.Where(x => x.Length > 0)), Opacity = 0.7 });
                string ins = name.Length > 0 ? name : (ip.Length > 0 ? ip.Split(',')[0].Trim() : mac.Split(',')[0].Trim());
                _list.Items.Add(new ListBoxItem { Content = row, Tag = ins, ToolTip = srcName.Length > 0 ? Lang.F("Quelle: {0}", srcName) : null });
            }
            // With no matches the popup stays closed instead of showing an empty list.
            _pop.IsOpen = matches.Count > 0;
        }

        // Segoe-MDL2-Glyph je Gerätetyp; unbekannte Typen bekommen den Standard-Glyph.
        public static string TypeGlyph(string typ) => typ switch
        {
            "Server" => "\uE7F4",
            "Switch" => "\uE8CE",
            "ESXi" => "\uE964",
            "ProxmoxNode" => "\uE964",
            "vCenter" => "\uE977",
            "VM" => "\uE7F4",
            "Client" => "\uE7F8",
            "Konto" => "\uE77B",
            "Drucker" => "\uE749",
            "Netzwerkgerät" => "\uE8CE",
            "UniFi" => "\uE701",
            "Firewall" => "\uE83D",
            _ => "\uE8FD",
        };
    }
}
