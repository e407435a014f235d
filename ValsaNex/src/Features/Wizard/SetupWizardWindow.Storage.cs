/*
 * Runs the wizard's storage step, which tests storage systems through the engine call
 * "storageTest" and shows one summary line per system. It tests either the single system open in
 * the form (_stEdit) or every stored system, and records each outcome in _stResults under its
 * address. StorageSummaryRow reads those results to pick each line's text and marks the step in
 * Ready once any system is usable. Results are only meaningful after LoadStorageInfoAsync has run,
 * so testing loads storage info before it starts and again after it finishes. The file also holds
 * step and group lookups, a page rebuild helper, the UniFi sites header and the scan arguments for
 * several integrations.
 */
#pragma warning disable CA2211, CS8604

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Bmc;
using ValsaNex.Features.Storage;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Wizard;

public sealed partial class SetupWizardWindow : Window
{
    // ---------- Speicher-Systeme ----------

    /// <summary>Testet das gerade bearbeitete System oder alle eingetragenen Systeme.</summary>
    private async Task<(St, string)> TestStorageStepAsync()
    {
        // StTestOneAsync and StorageHasInput read testMode from _stInfo, so storage info is loaded
        // before any test if it is still missing.
        if (_stInfo == null) await LoadStorageInfoAsync();
        // Edit mode tests only the system open in the form, using the typed address, user and
        // certificate setting instead of stored values.
        if (_stEdit != null)
        {
            var (state, msg, tested) = await StTestOneAsync(_stEdit, _stUrl.Text.Trim(), _stUser.Text.Trim(),
                _stIgnore.IsChecked == true, fromForm: true);
            // An empty address means StTestOneAsync stopped before calling the engine, so nothing
            // is recorded. Otherwise the key is the address the engine reported, or the typed one
            // if the call threw.
            if (tested.Length > 0) _stResults[tested] = (state, msg);
            // Only a non-failed test closes the form; after a failure the inputs stay open for
            // correction.
            if (state != St.Fail) { _stEdit = null; _stEditUrl = null; }
            await LoadStorageInfoAsync();
            // Clearing the cached view forces the step page to be rebuilt from the reloaded
            // storage info.
            StepOf("storage")!.View = null;
            var (agg, _) = StAggregate();
            // If the aggregate is still the enum's default value, the single test's state is
            // returned instead. The message is always the one from the single test.
            return (agg == default ? state : agg, msg);
        }

        var list = StSystems().ToList();
        if (list.Count == 0)
            return (St.Warn, "Kein Storage-System eingetragen – „+ Storage hinzufügen“ oder den Schritt überspringen.");
        // Stored systems are tested without a password, so vault credentials are pushed to the
        // engine first whenever the vault is unlocked.
        if (CredentialVault.IsUnlocked) await VaultService.ApplyToEngineAsync();
        foreach (var s in list)
        {
            var url = J.S(s, "url", "");
            _busyWhat = "Storage " + url;
            try
            {
                var (state, msg, _) = await StTestOneAsync(J.S(s, "vendor", ""), url, J.S(s, "user", ""),
                    J.B(s, "ignoreCert", false), fromForm: false);
                // Results are keyed by the stored address, so the summary row can look them up by
                // url.
                _stResults[url] = (state, msg);
            }
            catch (Exception ex) { _stResults[url] = (St.Fail, ex.Message); }
        }
        await LoadStorageInfoAsync();
        var (total, text) = StAggregate();
        // A default aggregate becomes Warn, so the step is never reported as unset after a bulk
        // test.
        return (total == default ? St.Warn : total, text);
    }

    /// <summary>Testet ein Storage-System; liefert Zustand, Meldung und die geprüfte Adresse.</summary>
    private async Task<(St State, string Msg, string Url)> StTestOneAsync(string vendor, string url, string user, bool ignoreCert, bool fromForm)
    {
        // The empty third value tells TestStorageStepAsync that no address was tested and no
        // result should be stored.
        if (url.Length == 0) return (St.Fail, "Bitte die Adresse des Storage-Systems angeben.", "");
        var v = StorageVendors.Get(vendor);
        var pw = "";
        var fromVault = false;
        // A picker exists only in form mode; pk is dereferenced only when fromForm or fromVault is
        // true, and fromVault can only be true in form mode.
        var pk = fromForm ? StPick(vendor) : null;
        if (fromForm)
        {
            pw = _stPws[vendor].Password;
            // A vault entry is prepared only when the password box is empty. Its user fills an
            // empty user field.
            fromVault = pw.Length == 0 && await pk!.PrepareAsync();
            if (fromVault && user.Length == 0) user = pk!.Selected?.User ?? "";
            // With no typed password, no usable vault pick and no stored credential for vendor and
            // address, the test fails before reaching the engine.
            if (pw.Length == 0 && !fromVault && !StHasCred(vendor, url))
                return (St.Fail, "Bitte Benutzer und Kennwort angeben oder einen gespeicherten Zugang wählen.", "");
        }

        var args = new JsonObject { ["vendor"] = vendor, ["url"] = url, ["user"] = user, ["ignoreCert"] = ignoreCert };
        // The password is only sent when typed; otherwise the engine works with credentials it
        // already holds.
        if (pw.Length > 0) args["password"] = pw;
        JsonNode? r;
        try { r = await AppState.Engine.Call("storageTest", args); }
        catch (Exception ex)
        {
            if (fromVault) pk!.MarkResult(false);
            return (St.Fail, ex.Message, url);
        }
        finally { args["password"] = null; }

        // The password box is cleared only after the engine call returned. After an exception the
        // typed password stays in the box.
        if (fromForm) _stPws[vendor].Clear();
        if (fromVault) pk!.MarkResult(true);
        var tested = J.S(r, "url", "");
        // Saving happens only for a typed password entered in the form, outside test mode. For
        // example, in form mode with a typed password and testMode false, a vault entry keyed by
        // vendor and the reported address is saved, replacing pk.ReplaceKey when that is set. The
        // returned text is appended to the message.
        var saved = !fromForm || J.B(_stInfo, "testMode", false) || fromVault || pw.Length == 0
            ? ""
            : await SaveToVaultAsync(new VaultEntry
            {
                Key = StorageVendors.Key(vendor, tested),
                Area = "Storage (" + (v?.Short ?? vendor) + ")",
                Target = tested,
                User = user,
                Password = pw,
                IgnoreCert = ignoreCert
            }, pk?.ReplaceKey);

        // Each area the engine marks as not ok becomes "area (reason)"; any such entry downgrades
        // the result from Ok to Warn.
        var missing = J.A(r, "areas").Where(a => !J.B(a, "ok", false))
            .Select(a => J.S(a, "area", "") + " (" + J.S(a, "reason", "") + ")").ToList();
        // Maps the engine's API flavor to a display label; an unknown flavor gives an empty label.
        var api = J.S(r, "flavor", "") switch
        {
            "dsm" => "DSM Web API",
            "nimble" => "NimbleOS-REST-API",
            "wsapi" => "WSAPI",
            _ => ""
        };
        var name = J.S(r, "name", "");
        // The device name is used when present, otherwise the host. For example, an empty name
        // with host "nas1" gives "nas1: product model, version (DSM Web API address)".
        var head = $"{(name.Length > 0 ? name : J.S(r, "host", ""))}: {J.S(r, "product", "")} {J.S(r, "model", "")}, {J.S(r, "version", "")} ({api} {tested})";
        // A newly pinned certificate adds its SHA-256 fingerprint so the user can compare it with
        // the device.
        var pin = J.B(r, "newPin", false)
            ? Lang.F("\nZertifikat gemerkt (SHA-256 {0}) – bitte mit der Anzeige des Geräts vergleichen.", J.S(r, "fingerprint", ""))
            : "";
        return (missing.Count > 0 ? St.Warn : St.Ok,
            head
            + (missing.Count > 0 ? Lang.F("\nMit diesem Konto nicht lesbar: {0}", string.Join(", ", missing)) : "")
            + pin
            + (fromForm ? Lang.T("\nKennwort bleibt 15 Minuten in der Sitzung – „Verfügbares jetzt scannen“ braucht keine neue Eingabe.") : "")
            + saved,
            tested);
    }

    /// <summary>Gibt es im Storage-Schritt etwas zu testen?</summary>
    private bool StorageHasInput()
    {
        // Outside edit mode there is input whenever some stored system has no entry in _stResults
        // yet.
        if (_stEdit == null) return StSystems().Any(s => !_stResults.ContainsKey(J.S(s, "url", "")));
        if (_stUrl.Text.Trim().Length == 0) return false;
        // In edit mode a typed address is needed, plus a typed password, a selected stored
        // credential, or engine test mode.
        return _stPws.TryGetValue(_stEdit, out var pb) && pb.Password.Length > 0
            || StPick(_stEdit).Selected != null
            || J.B(_stInfo, "testMode", false);
    }

    /// <summary>Eingerichtet? und Kurztext zu den eingetragenen Storage-Systemen.</summary>
    private (bool, string) StorageConfigInfo()
    {
        var list = StSystems().ToList();
        if (list.Count == 0)
        {
            // With no systems listed, the first vault entry whose key StorageVendors recognizes is
            // mentioned, but the step still counts as not set up.
            var e = CredentialVault.Entries.FirstOrDefault(x => StorageVendors.OfKey(x.Key) != null);
            return e == null
                ? (false, "")
                : (false, Lang.F("{0} an {1} (Kennwort im Tresor – über „+ Storage hinzufügen“ eintragen)", e.User, e.Target));
        }
        // The step counts as set up once at least one system has credentials. For example, six
        // systems with two credentials list the first four names or addresses, then " …" and "2
        // mit Zugang".
        var withCred = list.Count(s => StHasCred(J.S(s, "vendor", ""), J.S(s, "url", "")));
        return (withCred > 0, Lang.F("{0} Storage-System(e): {1}{2} · {3} mit Zugang", list.Count,
            string.Join(", ", list.Take(4).Select(s => J.S(s, "name", "").Length > 0 ? J.S(s, "name", "") : J.S(s, "url", ""))),
            list.Count > 4 ? " …" : "", withCred));
    }

    /// <summary>Zusammenfassungszeile des Storage-Schritts – eine Zeile je System.</summary>
    private FrameworkElement StorageSummaryRow(int idx)
    {
        var st = StepOf("storage")!;
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // The columns hold the status mark (28), the title (230), the per-system lines (fill) and
        // the edit button (auto).
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var edit = new Button
        {
            Content = Lang.T("Bearbeiten"),
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(10, -2, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        edit.Click += (_, _) =>
        {
            // Clicks are ignored while busy. Clearing edit and picker state and the view reopens
            // the storage page in its overview form.
            if (_busyFlag) return;
            _stEdit = null; _stPicking = false; st.View = null; Go(idx);
        };
        Grid.SetColumn(edit, 3);
        row.Children.Add(edit);

        var lines = new StackPanel();
        var anyReady = false;
        foreach (var s in StSystems())
        {
            var url = J.S(s, "url", "");
            var vendor = J.S(s, "vendor", "");
            var hasCred = StHasCred(vendor, url);
            string text;
            // A test result decides the line text; without one, the text only says whether
            // credentials exist.
            if (_stResults.TryGetValue(url, out var res))
                text = res.Item1 switch
                {
                    St.Ok => Lang.F("bereit – {0}", FirstLine(res.Item2)),
                    St.Warn => Lang.F("eingeschränkt – {0}", FirstLine(res.Item2)),
                    _ => Lang.F("nicht verfügbar – {0}", FirstLine(res.Item2))
                };
            else
                text = hasCred ? Lang.T("eingerichtet – Zugang im Tresor bzw. in der Sitzung") : Lang.T("Kennwort fehlt");

            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var icon = StorageVendors.Icon(StorageVendors.Get(vendor), 15);
            icon.Margin = new Thickness(0, 1, 6, 0);
            icon.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(icon, Dock.Left);
            line.Children.Add(icon);
            var name = J.S(s, "name", "");
            line.Children.Add(new TextBlock { Text = (name.Length > 0 ? name : url) + ": " + text, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 });
            lines.Children.Add(line);

            // A failed lookup leaves res at its default, so a null message means untested and
            // readiness then rests on stored credentials; tested systems count as ready on Ok or
            // Warn.
            if (res.Item2 != null ? res.Item1 is St.Ok or St.Warn : hasCred) anyReady = true;
        }
        // With no systems, one placeholder line shows whether the step was skipped or just empty.
        if (!StSystems().Any())
            lines.Children.Add(new TextBlock
            {
                Text = st.State == St.Skipped ? Lang.T("übersprungen") : Lang.T("kein Storage-System eingetragen"),
                Opacity = 0.85
            });
        // The storage check mark is only added here, never removed.
        if (anyReady) Ready.Add("storage");

        // A ready step whose own state is still default shows the Ok glyph; any set state is shown
        // as it is.
        var (glyph, brush) = StateGlyph(anyReady && st.State == default ? St.Ok : st.State);
        var mark = Icons.Glyph(glyph, 16, brush, null, 0);
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 1, 0, 0);
        row.Children.Add(mark);
        var title = new TextBlock { Text = st.Title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        Grid.SetColumn(lines, 2);
        row.Children.Add(lines);
        return row;
    }

    /// <summary>Auswertung des Hersteller-Tests im Assistenten (fürs Skripting).</summary>
    internal async Task<string> TestStorageAsync(string? vendor, bool picker, bool runTest)
    {
        await LoadInfoAsync(rebuild: true);
        // Automatic tests are turned off for every step, so only the optional explicit test below
        // runs.
        foreach (var s in _steps) s.AutoTest = false;            // deterministisch: nie automatisch testen
        await LoadStorageInfoAsync();
        var st = StepOf("storage")!;
        // A given vendor opens that vendor's form; otherwise the overview or the picker is shown,
        // depending on picker.
        if (vendor != null) StOpen(vendor, null);
        else { _stPicking = picker; _stEdit = null; st.View = null; Go(StepIndex("storage")); }
        Go(StepIndex("storage"));
        // The fixed 600 ms wait gives the page time to build before an optional test runs.
        await Task.Delay(600);
        if (!runTest) return "";
        await RunTestAsync(st);
        // The result string has the form "State: Result".
        return $"{st.State}: {st.Result}";
    }

    /// <summary>Häkchen je bereiter Schritt.</summary>
    public HashSet<string> Ready { get; } = new();

    /// <summary>Sofort scannen.</summary>
    public bool ScanNow { get; private set; }

    /// <summary>
    /// Only the two groups _fw and _vg are searched for grouped steps.
    /// </summary>
    private IEnumerable<Group> Groups => new[] { _fw, _vg };
    private Group? GroupOfStep(string key) => Groups.FirstOrDefault(g => g.Key == key);
    private Group? GroupOfMember(string key) => Groups.FirstOrDefault(g => g.Steps.Any(x => x.Key == key));
    /// <summary>
    /// Top-level steps are searched first, then the members of each group.
    /// </summary>
    private Step? StepOf(string key) => _steps.FirstOrDefault(x => x.Key == key)
        ?? Groups.SelectMany(g => g.Steps).FirstOrDefault(x => x.Key == key);

    // Geänderte Seite neu aufbauen, falls sie gerade angezeigt wird
    private void RebuildIf(string key)
    {
        // An index past the end of the step list means no page is shown, so nothing is rebuilt.
        if (_steps.Count <= _i) return;
        var st = _steps[_i];
        // The shown page is the changed step itself, so it is rebuilt directly.
        if (st.Key == key) { st.View = null; Go(_i); return; }
        var g = GroupOfStep(st.Key);
        // The shown page is a group containing the changed step, and that group is editing this
        // step or no step. Both cached views are dropped before redrawing.
        if (g != null && g.Steps.Any(x => x.Key == key) && (g.Edit == key || g.Edit == null))
        {
            var s = StepOf(key); if (s != null) s.View = null;
            st.View = null; Go(_i);
        }
    }

    // ---------- UniFi ----------
    private bool UniFiCloud => _ufModeCloud.IsChecked == true;

    /// <summary>Sites-Zeile: Titel + „Keine" + „Alle auswählen".</summary>
    private UIElement SitesHeader()
    {
        var g = new DockPanel { Margin = new Thickness(0, 14, 0, 4) };
        var none = new Button { Content = "Keine", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
        var all = new Button { Content = Lang.T("Alle auswählen"), Padding = new Thickness(10, 3, 10, 3) };
        DockPanel.SetDock(none, Dock.Right); DockPanel.SetDock(all, Dock.Right);
        var title = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // The checkbox list is captured once. Each box then updates the "x of y" count in the
        // title whenever it is checked or unchecked.
        var boxes = _ufSites.Children.OfType<CheckBox>().ToList();
        title.Text = Lang.F("Sites ({0} von {1} ausgewählt)", boxes.Count(b => b.IsChecked == true), boxes.Count);
        foreach (var b in boxes)
        {
            b.Checked += (_, _) => title.Text = Lang.F("Sites ({0} von {1} ausgewählt)", boxes.Count(x => x.IsChecked == true), boxes.Count);
            b.Unchecked += (_, _) => title.Text = Lang.F("Sites ({0} von {1} ausgewählt)", boxes.Count(x => x.IsChecked == true), boxes.Count);
        }
        // Setting IsChecked raises each box's Checked or Unchecked handler, so the count in the
        // title follows along.
        all.Click += (_, _) => { foreach (var b in boxes) b.IsChecked = true; };
        none.Click += (_, _) => { foreach (var b in boxes) b.IsChecked = false; };
        g.Children.Add(none); g.Children.Add(all); g.Children.Add(title);
        return g;
    }

    /// <summary>Scan-Argumente für UniFi – null, solange keine Site ausgewählt ist.</summary>
    public JsonObject? UniFiScanArgs
    {
        get
        {
            // Each checked box's Tag string is taken as a site value for the scan.
            var sites = _ufSites.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
                .Select(c => (JsonNode?)(c.Tag as string)).ToArray();
            // With no site checked, null signals that UniFi has nothing to scan.
            if (sites.Length == 0) return null;
            // Cloud mode sends only the cloud flag, sites and the proxy choice. Local mode sends
            // address, user and certificate setting, and neither mode includes a password.
            if (UniFiCloud)
                return new JsonObject { ["cloud"] = true, ["sites"] = new JsonArray(sites),
                    ["proxy"] = _ufProxy.IsChecked == true };
            return new JsonObject
            {
                ["url"] = _ufUrl.Text.Trim(),
                ["user"] = _ufUser.Text.Trim(),
                ["ignoreCert"] = _ufIgnore.IsChecked == true,
                ["sites"] = new JsonArray(sites)
            };
        }
    }

    public JsonObject? SccScanArgs
    {
        get
        {
            var doms = _scDoms.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
                .Select(c => (JsonNode?)(c.Tag as string)).ToArray();
            // Needs at least one checked domain and a non-empty _scTested; the address sent is
            // _scTested, not any text box value.
            if (doms.Length == 0 || string.IsNullOrEmpty(_scTested)) return null;
            return new JsonObject { ["url"] = _scTested, ["domains"] = new JsonArray(doms) };
        }
    }

    // ---------- Veeam ----------
    public JsonObject? VeeamScanArgs => string.IsNullOrEmpty(_vrTested) ? null : new JsonObject
    {
        ["url"] = _vrTested,
        ["user"] = _vrUser.Text.Trim(),
        ["ignoreCert"] = _vrIgnore.IsChecked == true,
        ["capture"] = false
    };

    // ---------- Cisco Duo ----------
    public JsonObject? DuoScanArgs => string.IsNullOrEmpty(_duTested) ? null : new JsonObject
    {
        ["apiHost"] = _duTested,
        ["ikey"] = _duIkey.Text.Trim(),
        ["capture"] = false,
        ["logDays"] = 30
    };

    // ---------- Printix ----------
    public JsonObject? PrintixScanArgs => string.IsNullOrEmpty(_ptTested) ? null : new JsonObject
    {
        ["tenantId"] = _ptTested,
        ["clientId"] = _ptClient.Text.Trim(),
        ["capture"] = false,
        ["jobDays"] = 30
    };

    // ---------- BMC ----------
    public JsonObject? BmcScanArgs => _bmc.ScanArgs();

    /// <summary>Zugänge für die zu scannenden Geräte.</summary>
    public async Task<JsonArray?> BmcCredsAsync() => await _bmc.Creds.PrepareAsync();

    // ---------- Linux ----------
    public JsonObject? LinuxScanArgs => Ready.Contains("linux") ? new JsonObject() : null;
}
