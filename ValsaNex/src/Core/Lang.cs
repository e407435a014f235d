/*
 * Translates the program's German interface texts into English at display time, and does nothing
 * to them when the language is German. Init chooses the language from the command line, the
 * VALSANEX_LANG variable, ui.json or the OS, and sets the UI culture. For English it registers WPF
 * class handlers so every element runs through ApplyOne when it first gets a size, when a window
 * loads and when a tooltip or context menu opens. ApplyOne rewrites string Text, Content, Header
 * and ToolTip values through D and wraps bound TextBlock texts in DisplayConverter. Watch
 * retranslates strings assigned later. D caches sentence results from Translate, while T and F use
 * the dictionary that Build assembles by reflection on first use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>
/// Interface-Umschaltung Deutsch/Englisch. Die Quelltexte sind deutsch; bei
/// "en" wird jeder deutsche Text zur Anzeigezeit uebersetzt.
/// </summary>
public static partial class Lang
{
    /// <summary>
    /// Counts the elements handled by the SizeChanged class handler; nothing else in this class
    /// increments it.
    /// </summary>
    public static int LoadedCount;

    // Der gemeinsame DataTemplate fuer rohe String-Eintraege
    private static DataTemplate? _strTpl;

    // Wort-Diktionar + Zaehler der Bereichsdateien
    private static Dictionary<string, string>? _dict;
    /// <summary>
    /// Set by Build to the number of nested types that supplied a Pairs array, so it stays zero
    /// until Dict is first read.
    /// </summary>
    public static int Areas;

    // Ergebnis-Cache der satzweisen Uebersetzung
    private static Dictionary<string, string>? _cache;

    private static Dictionary<string, List<Tpl>> _byHead = new();
    private static Dictionary<string, List<Tpl>> _byTail = new();
    private static List<Tpl> _middle = new();

    // Nicht-uebersetzte Fundstellen protokollieren
    public static bool TrackMissing;

    // Erkennungs-Diktionär für Deutsch, nicht das Uebersetzungwörterbuch
    private static HashSet<string> _deWords = new(GermanWords.Split(' '), StringComparer.Ordinal);

    /// <summary>
    /// Split on single spaces into _deWords with ordinal comparison, so case matters, which is why
    /// both "unbekannt" and "Unbekannt" are listed. Repeated words such as "Hersteller" collapse to
    /// one set entry.
    /// </summary>
    public const string GermanWords = "und nicht mit kein keine keinen keiner wird werden wurde wurden oder auf bei beim nach vom zum zur der das den dem des ist sind noch alle allen aller bitte ein eine einen einer eines einem ohne sich nur auch wenn dann diese dieser dieses seit bis je wie gefunden fehlt fehlen fehlende fehlender Fehler Benutzer Konto Konten Gruppe Gruppen Dienst Dienste Zertifikat Zertifikate Einstellungen Anmeldung Abbrechen Speichern Schliessen Ergebnis Ergebnisse aktiviert deaktiviert Zugang Zugangs Kennwort Freigabe Freigaben Hinweis Hinweise Warnung Kritisch Hoch Mittel Niedrig Ja Nein unbekannt Unbekannt Seite Seiten Tage Tagen Stunden Minuten Sekunden Richtlinie Richtlinien Netzwerk Datei Dateien Ordner Laufwerk Speicher Schweregrad Massnahme Massnahmen Befund Befunde Bereich Bereiche Anzahl Wert Werte Typ Eigenschaft Eigenschaften Beschreibung Zustand Ursache Hersteller Modell Gerät Geraet Verbindung Verbindungen Sicherung Abfrage Abfragen Auswahl Ansicht Anzeige Hilfe Weiter Zurück Neu Alle Keine Gesamt Letzte Letzter Erste Erster Liste Tabelle Spalte Zeile Zeilen Eintrag Einträge Eintraege Abschnitt Reiter Knopf Fenster Profil Tresor Lizenz Prüfung Pruefung geprüft geprueft prüfen pruefen läuft laeuft gestartet gestoppt beendet abgebrochen fehlgeschlagen erfolgreich erreichbar nicht erkannt vorhanden veraltet abgelaufen gültig gueltig ungültig ungueltig gesperrt entsperrt Ereignis Ereignisse Protokoll Protokolle Aufgabe Aufgaben Rolle Rollen Rechte Berechtigung Berechtigungen Mitglied Mitglieder Kennwörter Kennwoerter Schlüssel Schluessel Anleitung Bericht Berichte Quelle Ziel Zeitpunkt Datum Uhrzeit Dauer Grösse Groesse Übersicht Uebersicht Systeme Hersteller zuletzt zuerst gesehen behoben offen erledigt bestätigt bestaetigt Grund Lösung Loesung Empfehlung Empfehlungen sollte sollten muss müssen kann können darf dürfen soll wurde worden hat haben habe";

    /// <summary>
    /// Recomputed on every access from Profiles.DataDir, so a changed data directory takes effect
    /// on the next read or write.
    /// </summary>
    private static string FilePath => Path.Combine(Profiles.DataDir, "ui.json");

    /// <summary>Sprach-Einstellung "auto" | "de" | "en" (ui.json → language)</summary>
    public static string Setting
    {
        get
        {
            // The file is read again on every get. A missing file, invalid JSON, a non-string
            // "language" value (GetValue throws and is logged) or an unknown value such as "fr"
            // all yield "auto".
            try
            {
                if (File.Exists(FilePath))
                {
                    var v = JsonNode.Parse(File.ReadAllText(FilePath))?["language"]?.GetValue<string>();
                    if (v != null && (v == "auto" || v == "de" || v == "en"))
                        return v;
                }
            }
            catch (Exception ex) { Log.Write("Sprache lesen: " + ex.Message); }
            return "auto";
        }
        set
        {
            // Re-parses the existing ui.json so that its other keys survive the write. An
            // unreadable or non-object file is silently replaced by a new object that holds only
            // "language".
            try
            {
                JsonObject? o = null;
                try
                {
                    if (File.Exists(FilePath))
                        o = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
                }
                catch { }
                if (o == null) o = new JsonObject();
                // Anything other than "de" or "en" is stored as "auto", so the getter never sees
                // an invalid value written by this setter.
                o["language"] = value == "de" || value == "en" ? value : "auto";
                // Creates the data directory first because WriteAllText fails when it does not
                // exist.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, o.ToJsonString());
            }
            catch (Exception ex) { Log.Write("Sprache speichern: " + ex.Message); }
        }
    }

    /// <summary>Sprache des Betriebssystems — de, wenn die OS-UI-Sprache oder die CurrentUICulture Deutsch ist; sonst en.</summary>
    public static string OsLanguage
    {
        get
        {
            var os = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            var cur = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Either source being German is enough. For example, an installed en-US system with
            // CurrentUICulture de-CH gives "de".
            return (os == "de" || cur == "de") ? "de" : "en";
        }
    }

    /// <summary>"auto" → Sprache des Betriebssystems (Deutsch → Deutsch, sonst Englisch).</summary>
    public static string Resolve(string setting) =>
        setting == "de" || setting == "en" ? setting : OsLanguage;

    /// <summary>
    /// Aufruf gleich am Start: Argument/Umgebung überschreiben die Einstellung, ohne ui.json
    /// zu schreiben. Bei "en" werden Klassen-Handler eingehaengt, bei "de" nichts.
    /// </summary>
    public static void Init(string[] args)
    {
        // Priority is: a "--lang" argument, then VALSANEX_LANG, then the stored Setting, then the
        // OS language through Resolve. Only "de" and "en" are accepted from the argument or the
        // environment. For example, VALSANEX_LANG=fr together with ui.json "en" gives "en".
        string? sel = Environment.GetEnvironmentVariable("VALSANEX_LANG");
        // A null args array is treated as empty. "--lang" needs a following value, and that value
        // wins over VALSANEX_LANG.
        int i = Array.IndexOf(args ?? Array.Empty<string>(), "--lang");
        // args! holds here because i can only be non-negative when args was not null.
        if (i >= 0 && i + 1 < args!.Length) sel = args[i + 1];
        Code = Resolve(sel == "de" || sel == "en" ? sel : Setting);

        // The culture is set both as the default for new threads and on the current thread, so
        // formatting in the UI thread and in later worker threads agree.
        var cult = CultureInfo.GetCultureInfo(Code == "en" ? "en-US" : "de-CH");
        CultureInfo.DefaultThreadCurrentUICulture = cult;
        Thread.CurrentThread.CurrentUICulture = cult;

        // Only the exact value "1" enables the logging of untranslated texts.
        TrackMissing = Environment.GetEnvironmentVariable("VALSANEX_LANG_MISSING") == "1";

        if (!IsEn) return; // "de": keinerlei Einhaengung — Quelle unveraendert

        // Elementtyp-Handler: jedes Element, das im Baum landet (auch dynamisch
        // neu erzeugte), wird erfasst.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, _) =>
            {
                // SizeChanged fires at the first layout of every element, including ones created
                // later. AppliedProperty limits this to one ApplyOne per element; later text
                // changes are left to Watch.
                if (s is FrameworkElement fe && !(bool)fe.GetValue(AppliedProperty))
                {
                    fe.SetValue(AppliedProperty, true);
                    LoadedCount++;
                    ApplyOne(fe);
                }
            }), true);
        // Windows are also handled on Loaded so that the title is translated before the window
        // sizes. As with the other handlers, the trailing true delivers events even after they are
        // marked handled.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => ApplyOne(s as DependencyObject)), true);
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((s, _) =>
            {
                // This covers ToolTip objects whose Content is a plain string. A string assigned
                // directly to an element's ToolTip property is handled in ApplyOne and
                // OnTipChanged instead.
                if (s is ToolTip tt && tt.Content is string ttx)
                    tt.Content = D(ttx);
            }), true);
        // ContextMenu liegt in keinem Visual-Tree
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) => Apply(s as DependencyObject)), true);
    }

    /// <summary>Startet das Programm mit denselben Argumenten neu.</summary>
    public static void Restart()
    {
        string? exe = Environment.ProcessPath;
        // Skip(1) drops the executable path. Arguments containing a space are wrapped in quotes so
        // they reach the new process as one argument.
        var args = Environment.GetCommandLineArgs().Skip(1)
            .Select(a => a.Contains(' ') ? "\"" + a + "\"" : a);
        // The new process is started from the Exit handler, so it launches only after this
        // instance has begun shutting down. Start failures are only logged.
        Application.Current.Exit += (_, __) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe!, string.Join(" ", args)) { UseShellExecute = false }); }
            catch (Exception ex) { Log.Write("Neustart: " + ex.Message); }
        };
        Application.Current.Shutdown();
    }

    /// <summary>Untersucht einen logischen Baum</summary>
    public static void Apply(DependencyObject root)
    {
        // Walks the logical tree rather than the visual tree, which is what reaches ContextMenu
        // items that are not part of any visual tree. In German mode it does nothing.
        if (!IsEn || root == null) return;
        ApplyOne(root);
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject d) Apply(d);
    }

    // ---- Einhängung -----------------------------------------------------

    /// <summary>Gibt zurück, ob die Eigenschaft an Daten gebunden ist</summary>
    private static bool Bound(DependencyObject d, DependencyProperty p) =>
        BindingOperations.IsDataBound(d, p);

    /// <summary>
    /// Called through DependencyPropertyDescriptor whenever a watched Text changes. Assigning
    /// tb.Text raises the notification again; the comparison assigns only when D actually changes
    /// the text, so the repeat ends once D leaves it as it is.
    /// </summary>
    private static void OnTextChanged(object? s, EventArgs e)
    {
        if (s is TextBlock tb && !Bound(tb, TextBlock.TextProperty)
            && tb.Text is { Length: > 0 } t)
        {
            var dd = D(t);
            if (!ReferenceEquals(dd, t) && t != dd) tb.Text = dd;
        }
    }

    /// <summary>
    /// Item containers for raw string items are skipped: their Content is the data item itself,
    /// which StringItems already shows translated through a template.
    /// </summary>
    private static void OnContentChanged(object? s, EventArgs e)
    {
        if (s is ContentControl cc && cc.Content is string st
            && !Bound(cc, ContentControl.ContentProperty) && !IsItemContainer(cc))
        {
            var dd = D(st);
            if (!ReferenceEquals(dd, st) && st != dd) cc.Content = dd;
        }
    }

    private static void OnHeaderChanged(object? s, EventArgs e)
    {
        if (s is HeaderedContentControl hc && hc.Header is string st
            && !Bound(hc, HeaderedContentControl.HeaderProperty))
        {
            var dd = D(st);
            if (!ReferenceEquals(dd, st) && st != dd) hc.Header = dd;
        }
    }

    private static void OnTipChanged(object? s, EventArgs e)
    {
        if (s is FrameworkElement fe && fe.ToolTip is string st
            && !Bound(fe, FrameworkElement.ToolTipProperty))
        {
            var dd = D(st);
            if (!ReferenceEquals(dd, st) && st != dd) fe.ToolTip = dd;
        }
    }

    /// <summary>
    /// WatchedProperty ensures an element is subscribed only once. UnloadHookedProperty ensures the
    /// Loaded/Unloaded pair is attached only once; it detaches all value-change handlers while the
    /// element is out of the tree and reattaches them on Loaded.
    /// </summary>
    private static void Watch(FrameworkElement fe)
    {
        if ((bool)fe.GetValue(WatchedProperty)) return;
        fe.SetValue(WatchedProperty, true);
        Subscribe(true);
        if (!(bool)fe.GetValue(UnloadHookedProperty))
        {
            fe.SetValue(UnloadHookedProperty, true);
            fe.Unloaded += (_, __) => Subscribe(false);
            fe.Loaded += (_, __) => Subscribe(true);
        }

        void Subscribe(bool on)
        {
            // Every element gets the ToolTip hook, and additional hooks are added according to its
            // type. Removing each handler before adding it keeps repeated Loaded events from
            // subscribing twice.
            var hooks = new List<(DependencyProperty Property, EventHandler Handler)>();
            if (fe is TextBlock) hooks.Add((TextBlock.TextProperty, OnTextChanged));
            if (fe is ContentControl) hooks.Add((ContentControl.ContentProperty, OnContentChanged));
            if (fe is HeaderedContentControl) hooks.Add((HeaderedContentControl.HeaderProperty, OnHeaderChanged));
            hooks.Add((FrameworkElement.ToolTipProperty, OnTipChanged));
            foreach (var (property, handler) in hooks)
            {
                // The descriptor is looked up for the concrete type. A null result means the
                // property does not apply to that type, and the property is skipped.
                var dpd = DependencyPropertyDescriptor.FromProperty(property, fe.GetType());
                if (dpd == null) continue;
                dpd.RemoveValueChanged(fe, handler);
                if (on) dpd.AddValueChanged(fe, handler);
            }
        }
    }

    /// <summary>
    /// Template parts (non-null TemplatedParent) and DataGrid headers, cells and rows are never
    /// watched. Among the rest, only TextBlocks, ContentControls and elements whose ToolTip is a
    /// string at this moment qualify.
    /// </summary>
    private static bool Watchable(FrameworkElement fe) =>
        fe.TemplatedParent == null && !(fe is DataGridColumnHeader)
        && !(fe is DataGridCell) && !(fe is DataGridRow)
        && (fe is TextBlock || fe is ContentControl || fe.ToolTip is string);

    /// <summary>Uebersetzt die Texte eines einzelnen Elements (auf dem UI-Thread)</summary>
    private static void ApplyOne(DependencyObject d)
    {
        if (!IsEn || d == null) return;

        // Bound TextBlocks are not watched because their binding is converted below, so
        // value-change events would only see text that is already translated.
        if (d is FrameworkElement fe && Watchable(fe)
            && (d is not TextBlock || !Bound(fe, TextBlock.TextProperty)))
            Watch(fe);

        switch (d)
        {
            case TextBlock t:
                // There are three cases. A bound Text gets a converting binding. Several inlines,
                // or a first inline that is not a Run, are translated one Run at a time so bold or
                // link formatting survives. A single plain Run is translated as a whole Text.
                if (Bound(t, TextBlock.TextProperty)) ConvertBinding(t);
                else if (t.Inlines.Count > 1 || t.Inlines.FirstInline is not Run)
                    foreach (var inl in t.Inlines.ToList()) ApplyInline(inl);
                else if (t.Text is { Length: > 0 } && D(t.Text) is { } dd
                         && !ReferenceEquals(dd, t.Text) && t.Text != dd)
                    t.Text = dd;
                break;
            case Window w:
                if (!Bound(w, Window.TitleProperty) && w.Title is { Length: > 0 })
                    w.Title = D(w.Title);
                break;
            // Columns are not elements of the tree, so their string headers are translated here;
            // headers that are not strings are left alone.
            case DataGrid dg:
                foreach (var col in dg.Columns)
                    if (col.Header is string ch && ch.Length > 0) col.Header = D(ch);
                break;
            // Raw string items are shown through the converting template, and ComboBoxItems
            // declared with string content are translated in place.
            case ComboBox cb:
                StringItems(cb);
                foreach (var it in cb.Items.OfType<ComboBoxItem>())
                    if (it.Content is string cis && !Bound(it, ContentControl.ContentProperty))
                    {
                        var dd = D(cis);
                        if (!ReferenceEquals(dd, cis) && cis != dd) it.Content = dd;
                    }
                break;
            case ListBox lb:
                StringItems(lb);
                break;
        }

        // The HeaderedContentControl case is checked first. The else branch covers
        // HeaderedItemsControls such as menu items and tree items, which have their own Header
        // property.
        if (d is HeaderedContentControl hc && hc.Header is string st
            && !Bound(hc, HeaderedContentControl.HeaderProperty))
            hc.Header = D(st);
        else if (d is HeaderedItemsControl hic && hic.Header is string hs
                 && !Bound(hic, HeaderedItemsControl.HeaderProperty))
            hic.Header = D(hs);

        // Windows are excluded here; their title is handled in the switch above.
        if (d is ContentControl cc && cc is not Window
            && cc.Content is string stc && !Bound(cc, ContentControl.ContentProperty) && !IsItemContainer(cc))
            cc.Content = D(stc);

        if (d is FrameworkElement fet && fet.ToolTip is string tip
            && !Bound(fet, FrameworkElement.ToolTipProperty))
            fet.ToolTip = D(tip);
    }

    /// <summary>
    /// True only for a ComboBoxItem or ListBoxItem that was generated for a string item. Such
    /// containers are left to the item template so the underlying data string is never overwritten.
    /// </summary>
    private static bool IsItemContainer(ContentControl cc) =>
        (cc is ComboBoxItem or ListBoxItem)
        && ItemsControl.ItemsControlFromItemContainer(cc) is { } owner
        && owner.ItemContainerGenerator.ItemFromContainer(cc) is string;

    /// <summary>Uebersetzt die Teilelemente einer Inline-Folge</summary>
    private static void ApplyInline(Inline inl)
    {
        // Recurses into Span, which is also the base of Bold, Italic and Hyperlink. Other inline
        // kinds, such as LineBreak, are left unchanged.
        switch (inl)
        {
            case Run r:
                if (!Bound(r, Run.TextProperty) && r.Text is { Length: > 0 } t)
                {
                    var dd = D(t);
                    if (!ReferenceEquals(dd, t) && t != dd) r.Text = dd;
                }
                break;
            case Span sp:
                foreach (var c in sp.Inlines.ToList()) ApplyInline(c);
                break;
        }
    }

    /// <summary>Ersetzt eine gebundene Textbindung durch eine umwandelnde Nachbildung</summary>
    private static void ConvertBinding(TextBlock tb)
    {
        try
        {
            var b = BindingOperations.GetBindingExpression(tb, TextBlock.TextProperty)?.ParentBinding;
            // A binding that already has a converter is left alone, which also makes a second call
            // on an already converted TextBlock a no-op. Two-way and OneWayToSource bindings are
            // kept as they are, so edits still reach the source.
            if (b == null || b.Converter != null || b.Mode is BindingMode.TwoWay or BindingMode.OneWayToSource) return;

            var nb = new Binding
            {
                Path = b.Path, Mode = BindingMode.OneWay,
                Converter = DisplayConverter.Instance,
                StringFormat = b.StringFormat, TargetNullValue = b.TargetNullValue,
                FallbackValue = b.FallbackValue, XPath = b.XPath
            };
            // Only one source kind is copied, in the order Source, RelativeSource, ElementName.
            // With none of them set, the new binding resolves against the DataContext as the old
            // one did.
            if (b.Source != null) nb.Source = b.Source;
            else if (b.RelativeSource != null) nb.RelativeSource = b.RelativeSource;
            else if (!string.IsNullOrEmpty(b.ElementName)) nb.ElementName = b.ElementName;
            tb.SetBinding(TextBlock.TextProperty, nb);
        }
        catch (Exception ex) { Log.Write("Sprache (Bindung): " + ex.Message); }
    }

    /// <summary>Rohe String-Eintraege einer Liste/Auswahlbox uebersetzt anzeigen</summary>
    private static void StringItems(ItemsControl ic)
    {
        // Controls that already define how items are displayed are left alone. Assigning _strTpl
        // makes ItemTemplate non-null, so later calls on the same control return here.
        if (ic.ItemTemplate != null || ic.ItemTemplateSelector != null || !string.IsNullOrEmpty(ic.DisplayMemberPath)) return;
        // The control is only switched to the template when at least one item is a string.
        if (!ic.Items.OfType<object>().Any(x => x is string)) return;
        if (_strTpl == null)
        {
            // The binding has no path, so it binds to the item itself, and DisplayConverter turns
            // each string into its displayed text. The single template is built once and shared by
            // all controls.
            var factory = new FrameworkElementFactory(typeof(TextBlock));
            factory.SetBinding(TextBlock.TextProperty, new Binding
            { Converter = DisplayConverter.Instance, Mode = BindingMode.OneWay });
            _strTpl = new DataTemplate { VisualTree = factory };
        }
        ic.ItemTemplate = _strTpl;
    }

    /// <summary>Sammelt die sichtbaren deutschen Texte eines visuellen Baums</summary>
    public static List<string> GermanTexts(DependencyObject? root)
    {
        // A text counts if it looks German or has a dictionary entry that differs from it. Each
        // text is added once, in the order first seen. Checking Dict builds the dictionary if that
        // has not happened yet.
        var found = new List<string>();
        void Check(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            if (LooksGerman(s) || (Dict.TryGetValue(s, out var dd) && dd != s))
                if (!found.Contains(s)) found.Add(s);
        }

        void Walk(DependencyObject? d, int depth)
        {
            // The depth limit of 400 stops the walk on very deep trees, and a collapsed or hidden
            // element hides its whole subtree.
            if (d == null || depth > 400) return;
            if (d is UIElement ue && ue.Visibility != Visibility.Visible) return;
            switch (d)
            {
                case TextBlock t: Check(t.Text); break;
                case System.Windows.Controls.TextBox: break; // Eingabefeld — Inhalte sind Daten
                case Window w: Check(w.Title); break;
            }
            if (d is HeaderedContentControl hc && hc.Header is string st) Check(st);
            if (d is FrameworkElement ft && ft.ToolTip is string tip) Check(tip);
            // VisualTreeHelper only accepts Visual and Visual3D objects, so other objects are
            // treated as leaves.
            int n = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetChildrenCount(d) : 0;
            for (int i = 0; i < n; i++) Walk(VisualTreeHelper.GetChild(d, i), depth + 1);
        }
        Walk(root, 0);
        return found;
    }

    /// <summary>Sprach-Id des UI — "de" oder "en"</summary>
    public static string Code
    {
        get => _code;
        set
        {
            // Any value other than "en" becomes "de". The cache is dropped because its entries
            // belong to the previous language.
            _code = value == "en" ? "en" : "de";
            _cache = null;
        }
    }

    public static bool IsEn => _code == "en";

    /// <summary>Sprache aus Argumenten, Umgebung oder UI-Kultur</summary>
    public static string Detect(string[] args)
    {
        // Accepts "/lang=x" or "--lang=x" (prefix case-insensitive) or "--lang x". Any value
        // starting with "de" means German and everything else English: "--lang=DE-ch" gives "de",
        // and "--lang=fr" gives "en".
        if (args != null)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                if (a.StartsWith("/lang=", StringComparison.OrdinalIgnoreCase)
                    || a.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))
                    return a.Substring(a.IndexOf('=') + 1).Trim().ToLowerInvariant().StartsWith("de") ? "de" : "en";
                if (a == "--lang" && i + 1 < args.Length)
                    return (args[i + 1] ?? "").ToLowerInvariant().StartsWith("de") ? "de" : "en";
            }
        }
        // The first variable set to something other than C or POSIX decides. For example,
        // LANG=de_CH.UTF-8 gives "de". Only when none is set does the UI culture decide.
        foreach (var name in new[] { "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            string? v = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(v) && v != "C" && v != "POSIX")
                return v.ToLowerInvariant().StartsWith("de") ? "de" : "en";
        }
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
    }

    /// <summary>Diktionar deutsch → englisch, einmalig aus allen Bereichsdateien aufgebaut</summary>
    public static Dictionary<string, string> Dict
    {
        get
        {
            // Double-checked locking: the common path reads the field once without a lock, and
            // only the first callers contend on _sync while Build runs.
            var d = _dict;
            if (d != null) return d;
            lock (_sync)
            {
                if (_dict == null) _dict = Build();
                return _dict;
            }
        }
    }

    private static Dictionary<string, string> Build()
    {
        var dict = new Dictionary<string, string>(32768, StringComparer.Ordinal);
        int areas = 0;
        // Only nested types whose names start with "En" and that have a static string[] field
        // named Pairs contribute. Each such type raises Areas, even when its array is empty.
        foreach (var type in typeof(Lang).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!type.Name.StartsWith("En", StringComparison.Ordinal)) continue;
            var field = type.GetField("Pairs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.FieldType != typeof(string[])) continue;
            var pairs = (string[])field.GetValue(null)!;
            areas++;
            // Pairs alternate between German and English. For example,
            // {"Fehler","Error","Hinweis","Note","X"} adds two entries, and the unpaired "X" is
            // ignored.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                string de = pairs[i];
                string en = pairs[i + 1];
                if (de == null || en == null) continue;
                // The first definition of a German key wins. A later differing translation is
                // recorded in Conflicts with the type name, and an identical repeat is ignored
                // silently.
                if (dict.TryGetValue(de, out var existing))
                {
                    if (existing != en)
                        Conflicts.Add(type.Name + ": " + de + " => " + existing + " | " + en);
                }
                else
                {
                    dict[de] = en;
                }
            }
        }
        Areas = areas;
        return dict;
    }

    /// <summary>Uebersetzt einen festen Text ueber das Diktionar</summary>
    public static string T(string de)
    {
        // This is an exact whole-string lookup with no sentence splitting; a miss returns the
        // German input unchanged.
        if (_code != "en" || string.IsNullOrEmpty(de)) return de;
        if (Dict.TryGetValue(de, out var en)) return en;
        NoteMissing(de, de);
        return de;
    }

    /// <summary>Uebersetzt und formatiert; deutsche Endungs-Argumente werden zum englischen Plural-s</summary>
    public static string F(string de, params object[] args)
    {
        string t = T(de);
        // Endings are rewritten only when T found a translation, because a miss returns the same
        // reference as de.
        if (_code == "en" && args != null && !ReferenceEquals(t, de))
        {
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i] as string;
                if (a is "e" or "n" or "en" or "er" or "r")
                {
                    // Only the first occurrence of {i} is checked, and it must follow a letter.
                    // For example, with English "{0} file{1}" and args (3, "en"), the character
                    // before {1} is 'e', so "en" becomes "s" and the result is "3 files". After an
                    // 's' the ending becomes "" instead.
                    int p = t.IndexOf("{" + i.ToString(CultureInfo.InvariantCulture) + "}", StringComparison.Ordinal);
                    if (p > 0 && char.IsLetter(t[p - 1]))
                    {
                        // The array is cloned so the caller's arguments are not modified.
                        args = (object[])args.Clone();
                        args[i] = t[p - 1] == 's' ? "" : "s";
                    }
                }
            }
        }
        // When the English pattern does not match the arguments, formatting falls back to the
        // German pattern.
        try { return string.Format(CultureInfo.CurrentCulture, t, args); }
        catch (FormatException) { return string.Format(CultureInfo.CurrentCulture, de, args); }
    }

    /// <summary>Uebersetzt einen beliebigen Anzeigetext (mit Ergebnis-Cache)</summary>
    public static string D(string s)
    {
        // German mode, empty strings and strings without letters are returned unchanged without
        // touching the cache.
        if (_code != "en" || string.IsNullOrEmpty(s) || !HasLetter(s)) return s;

        var cache = _cache;
        if (cache == null)
        {
            // The cache is created lazily and set to null whenever Code changes; a new dictionary
            // is created on the next call.
            lock (_cacheSync)
            {
                if (_cache == null)
                    _cache = new Dictionary<string, string>(4096, StringComparer.Ordinal);
                cache = _cache;
            }
        }

        lock (cache)
        {
            if (cache.TryGetValue(s, out var hit)) return hit;
        }

        // Translate runs outside the lock, so two threads may translate the same string at once;
        // the last write wins. Strings over 20000 characters are cached untranslated.
        string result = s.Length > 20000 ? s : Translate(s, 0);

        lock (cache)
        {
            // Once the cache exceeds 200000 entries it is emptied completely rather than trimmed.
            if (cache.Count > 200000) cache.Clear();
            cache[s] = result;
        }

        // Two cases are recorded: an unchanged text that looks German, and a changed result that
        // still looks German, which is logged together with its partial translation.
        if (TrackMissing && result == s && LooksGerman(s))
            NoteMissing(s, s);
        else if (TrackMissing && result != s && LooksGerman(result))
            NoteMissing(s, result);
        return result;
    }

    /// <summary>
    /// Lets callers pass values of any type: only strings are translated, and everything else is
    /// returned as it is.
    /// </summary>
    public static object DV(object v) => v is string s ? D(s) : v;
}
