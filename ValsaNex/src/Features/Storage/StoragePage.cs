/*
 * Storage tab page: the constructor builds a fixed header with scan, add and settings buttons,
 * plus empty containers for the summary, system buttons, metric tiles, bars and section tables.
 * ShowAsync fills these containers from the "storageView" call. A dirty flag decides whether a
 * show reloads; ScanCenter.Changed and Invalidate set it. A token counter makes a call discard its
 * result when a newer call has started. Each storage system becomes a button that opens the
 * systems page with that system's name.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Graph;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.Storage
{
    /// <summary>
    /// Die Registerkarte „Storage“: zeigt die Daten aus <c>storageView</c> – Volumen-Auslastung als
    /// Balken, je Storage-System eine klickbare Kachel, Kennzahl-Kacheln und die Abschnitte als
    /// Tabellen (gleiche Bausteine wie die Graph-Seiten).
    /// </summary>
    [Page("storage", "Speicher (Storage)", "\uEDA2", 310, Group = "Server & Speicher")]
    public sealed class StoragePage : UserControl, IPage, ISmokePage
    {
        private readonly TextBlock _sum;
        private readonly ContentControl _tiles = new() { Focusable = false };
        private readonly WrapPanel _bars = new();
        private readonly WrapPanel _systems = new() { Margin = new Thickness(0, 0, 0, 4) };   // je Storage-System eine klickbare Kachel (Marke-Symbol)
        private readonly ContentControl _tables = new() { Focusable = false };
        /// <summary>
        /// Starts true so the first ShowAsync loads. It is cleared only after a non-null result, so
        /// a failed load is retried on the next show.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Incremented by each ShowAsync call. A call keeps its own copy and compares it with this
        /// field after the await.
        /// </summary>
        private int _tok;

        public StoragePage()
        {
            _sum = new TextBlock { Opacity = 0.75, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            var head = new DockPanel();
            var headR = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            headR.Children.Add(GfxUi.IconButton("\uE72C", Lang.T("Scannen"),
                Lang.T("Alle eingerichteten Storage-Systeme mit den gespeicherten Zugängen scannen (nur lesend)"),
                () => { Nav.Go("scans"); ScanCenter.RunOneAsync("storage"); }));
            headR.Children.Add(GfxUi.IconButton("\uE710", Lang.T("Storage hinzufügen …"),
                Lang.T("Hersteller wählen (Synology DSM, HPE Alletra) und Zugang eintragen – Einrichtungsassistent, Schritt „Storage“"),
                () => ScanStartup.Instance?.ShowWizardAsync("storage:add")));
            headR.Children.Add(GfxUi.IconButton("\uE713", Lang.T("Einstellungen …"),
                Lang.T("Dialog „Storage“: Verbindung testen, Zertifikat, Rohantworten, einzelnes System scannen"),
                () => StorageStartup.Open?.Invoke(null)));
            DockPanel.SetDock(headR, Dock.Right);
            head.Children.Add(headR);
            head.Children.Add(Icons.Titled("\uEDA2", new TextBlock { Text = Lang.T("Speicher (Storage)"), Style = (Style)Application.Current.FindResource("PageTitle") }));
            var top = new StackPanel();
            top.Children.Add(head);
            top.Children.Add(_sum);
            top.Children.Add(_systems);
            top.Children.Add(_tiles);
            top.Children.Add(_bars);
            DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
            var root = new DockPanel();
            root.Children.Add(top);
            root.Children.Add(_tables);
            Content = root;

            _sum.Text = Lang.T("Lade Storage-Systeme …");
            // Only flags the page, on the UI dispatcher; the reload waits until the next ShowAsync
            // instead of running immediately.
            ScanCenter.Changed += () => Dispatcher.BeginInvoke(() => _dirty = true);
        }

        public void Invalidate() => _dirty = true;

        /// <summary>
        /// "neu" is the argument ShowAsync treats as a forced reload, so the smoke run always goes
        /// through a full load.
        /// </summary>
        public System.Collections.Generic.IEnumerable<object?> SmokeArgs() { yield return "neu"; }

        public async Task ShowAsync(object? arg)
        {
            // Returns without loading when the data is current, unless the argument is "neu".
            // Example: arg null and _dirty false returns at once; arg "neu" reloads anyway.
            if (!_dirty && arg is not ("neu")) return;
            // Example: call A takes token 1, then call B takes token 2 before A's await completes;
            // A then sees _tok == 2 and returns without touching the UI.
            var tok = ++_tok;
            var data = await AppState.TryCall("storageView", null);
            if (tok != _tok) return;
            // _dirty stays true here, and the previously shown tiles, bars and tables are left in
            // place.
            if (data is null) { _sum.Text = Lang.T("Storage-Auswertung fehlgeschlagen (Details im Protokoll)."); return; }
            _dirty = false;
            _sum.Text = J.S(data, "summary");
            // Clears the tile area when the array is empty, rather than building an empty tile
            // panel.
            _tiles.Content = J.A(data, "tiles").Any() ? GfxUi.Tiles(data["tiles"]) : null;
            // Bars and system buttons are rebuilt from scratch on every load, so repeated shows do
            // not pile up duplicates.
            _bars.Children.Clear();
            foreach (var bp in J.A(data, "bars")) _bars.Children.Add(GfxUi.Bars(bp));
            // je Storage-System eine Kachel mit dem Hersteller-Symbol; für „HPE“ liegt das Symbol als „hpe“ vor
            _systems.Children.Clear();
            foreach (JsonNode sys in J.A(data, "systems"))
            {
                var name = J.S(sys, "name");
                // Falls back to the generic storage icon, passed as the third argument, for the
                // vendor lookup.
                var el = BrandIcons.ElementFor(J.S(sys, "vendor") == "HPE" ? "hpe" : J.S(sys, "vendor"), 18, Icons.For("storage"));
                el.Margin = new Thickness(0, 0, 8, 0); el.VerticalAlignment = VerticalAlignment.Center;
                var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                sp.Children.Add(el);
                var txt = new StackPanel();
                txt.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
                // Trim only removes the outer spaces. Example: with product, model and version all
                // empty, " · " becomes "·".
                txt.Children.Add(new TextBlock { Text = $"{J.S(sys, "product")} {J.S(sys, "model")} · {J.S(sys, "version")}".Trim(), FontSize = 11.5, Opacity = 0.75 });
                sp.Children.Add(txt);
                var btn = new Button
                {
                    Content = sp,
                    Padding = new Thickness(10, 5, 12, 5),
                    Margin = new Thickness(0, 0, 8, 6),
                    ToolTip = Lang.F("{0} öffnen (Systemdetails mit Reitern „Storage“ und „Abhängigkeiten“)", name),
                };
                // name is a fresh local on each iteration, so every button navigates with its own
                // system's name.
                btn.Click += (_, _) => Nav.Go("systems", name);        // Systemdetails: Reiter „Storage“
                _systems.Children.Add(btn);
            }
            _tables.Content = SectionsView.BuildScroll(UiSection.ListFrom(data["sections"]), 480);
        }
    }
}
