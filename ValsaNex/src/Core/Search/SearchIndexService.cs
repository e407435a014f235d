using System.Text.Json.Nodes;
using System.Windows;

namespace ValsaNex.Core.Search;

/// Baut und hält den Suchindex als flache Liste. Der Index ist ein Schnappschuss des
/// Datenstands: bei jedem neuen Stand wird er neu aufgebaut. Der Kern wird angefragt,
/// bis alle Teile beantwortet sind oder die Runden erschöpft sind.
public static class SearchIndexService
{
    static readonly object _lock = new();
    static IReadOnlyList<SearchEntry> _entries = [];
    /// Je Teil seine Einträge.
    static readonly Dictionary<string, SearchEntry[]> _parts = [];
    /// <summary>
    /// Starts at int.MinValue so that the first generation reported always differs and triggers a
    /// build.
    /// </summary>
    static int _gen = int.MinValue;
    /// <summary>
    /// Run counter: every rebuild takes the next number. A run that finds _run moved on drops its
    /// results, so only the newest run writes parts or status.
    /// </summary>
    static int _run;
    /// Feldnamen, die im Index vorkommen – für die Feldprüfung der Suchabfrage.
    static HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);

    /// App-eigene Einträge. Kommen von außen, damit der Index nicht jede App-Seite
    /// kennen muss.
    public static Func<IEnumerable<SearchEntry>> AppItems = () => [];

    public static string Status { get; private set; } = Lang.T("Index wird aufgebaut …");
    public static IReadOnlyList<SearchEntry> Entries => _entries;
    public static bool Complete { get; private set; }
    /// Index vollständig und am aktuellen Stand.
    public static bool IsCurrent => Complete && _gen == J.I(AppState.Summary, "generation",
        AppState.Generation);
    /// Stand, aus dem der Index aufgebaut wurde – der Dialog prüft ihn nach dem Warten.
    public static int IndexedGeneration => _gen;
    public static event Action? Changed;
    public static long LastBuildMs { get; private set; }
    public static IReadOnlyCollection<string> KnownFields => _known;

    public static List<Recent> RecentItems { get; private set; } = [];
    public static List<SavedSearch> Saved { get; private set; } = [];

    /// Letzte Durchläufe – damit ein leerer Index erkennbar wird.
    public static readonly List<string> Trace = [];
    /// Zuletzt gewählter Treffer: Gruppe, Titel, Sprungziel.
    public sealed record Recent(string G, string T, string N);

    /// Hängt den Index an die Ereignisse des Datenstands: bei neuem Stand sofort neu aufbauen.
    public static void Init()
    {
        // Guards against attaching the handlers twice, which would start two rebuilds per change.
        if (_started)
        {
            return;
        }

        _started = true;
        // Ein Feld gilt als bekannt, wenn ein Eintrag es führt; name und text immer.
        SearchQuery.KnownField = k => _known.Contains(k) || k is "name" or "text";
        AppState.SummaryChanged += () =>
        {
            int gen = J.I(AppState.Summary, "generation", AppState.Generation);
            Note(Lang.F("Zusammenfassung Stand {0} (Index {1})", gen, _gen));
            // Rebuilds only when the generation differs, so repeated notices for the same state do
            // not restart the running build.
            if (gen != _gen)
            {
                _ = RebuildAsync(gen);
            }
        };
        AppState.DataChanged += () =>
        {
            Note($"Datenstand {AppState.Generation} (Index {_gen})");
            if (AppState.Generation != _gen)
            {
                _ = RebuildAsync(AppState.Generation);
            }
        };
        AppState.LoadingChanged += () =>
        {
            if (AppState.ScanLoading)
            {
                Status = Lang.T("Scan wird geladen – Index folgt …");
                Changed?.Invoke();
            }
        };
        _ = RebuildAsync();
    }
    static bool _started;

    static void Note(string s)
    {
        lock (Trace)
        {
            Trace.Add($"{DateTime.Now:HH:mm:ss.fff} {s}");
            // Keeps at most 200 lines by dropping the oldest.
            if (Trace.Count > 200)
            {
                Trace.RemoveAt(0);
            }
        }
    }

    public static async Task RebuildAsync(int? generation = null)
    {
        try
        {
            await RebuildCoreAsync(generation);
        }
        catch (Exception ex) // Hintergrundlauf – Fehler müssen im Log stehen, nicht verschluckt werden
        {
            Note(Lang.F("Fehler: {0}", ex.Message));
            Log.Write("Suchindex: Fehler beim Aufbau: " + ex);
        }
    }

    static async Task RebuildCoreAsync(int? generation)
    {
        int run = Interlocked.Increment(ref _run);
        Note(Lang.F("Lauf {0} startet (Stand {1})", run, generation));

        int gen = generation ?? J.I(AppState.Summary, "generation", AppState.Generation);
        _gen = gen;
        lock (_lock)
        {
            // Clearing drops entries of the previous state; until a part is answered again it is
            // missing from the index.
            _parts.Clear();
        }
        Complete = false;
        Status = Lang.T("Index wird aufgebaut …");
        Publish();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Gespeicherte Suchen und letzte Treffer kommen aus dem Kern.
        _ = LoadPrefsAsync();

        // Offen: welche Teile noch fehlen. Jede Runde eine Anfrage; der Kern nennt in der
        // Antwort, was noch offen ist.
        var pending = new List<string> { "core", "net", "objects", "certs" };
        bool ovDone = false;
        int ovWait = 0;
        // Höchstens 200 Runden; auf die Übersichten wird bis zu 40 mal gewartet.
        for (int round = 0; round < 200 && run == _run; round++)
        {
            if (AppState.Engine == null)
            {
                await Task.Delay(500);
                continue;
            }

            // Alle Teile da: nur noch auf die Übersichten warten.
            if (pending.Count == 0)
            {
                // The call also counts as a wait: after 41 answers that are not ready, the run
                // stops waiting.
                ovDone = await LoadOverviewsAsync(run);
                if (!ovDone && ++ovWait > 40)
                {
                    ovDone = true;
                }
                if (run != _run)
                {
                    return;
                }
                if (ovDone)
                {
                    Status = "";
                    Publish();
                    break;
                }
                await Task.Delay(3000);
                continue;
            }

            var r = await AppState.TryCall("searchIndex",
                new { parts = pending });
            lock (Trace)
            {
                Trace.Add($"{DateTime.Now:HH:mm:ss.fff} Lauf {run} Runde {round} Gen {gen}: "
                    + (r == null ? "keine Antwort"
                        : $"loading={J.B(r, "loading")} gen={J.I(r, "generation")} "
                        + $"teile={string.Join(",", (r["parts"] as JsonObject)?.Select(x => x.Key
                        + ":" + ((x.Value as JsonArray)?.Count ?? -1)) ?? [])} "
                        + $"offen={string.Join(",", J.Strings(r, "pending"))}"));
                // Same 200-line limit as in Note.
                if (Trace.Count > 200)
                {
                    Trace.RemoveAt(0);
                }
            }
            if (run != _run)
            {
                return;
            }
            if (r == null)
            {
                await Task.Delay(1500);
                continue;
            }
            if (J.B(r, "loading"))
            {
                Status = Lang.T("Scan wird geladen – Index folgt …");
                Changed?.Invoke();
                await Task.Delay(1200);
                continue;
            }

            // The generation from the answer replaces the requested one, so _gen follows what the
            // core actually delivered.
            gen = J.I(r, "generation", gen);
            _gen = gen;
            // Ein Teil, der nicht beantwortet wurde, behält seine letzten Einträge.
            if (r["parts"] is JsonObject partsObj)
            {
                // Umwandlung großer Antworten auf einem Hintergrundfaden (Task.Run), nicht im UI-Faden.
                var conv = await Task.Run(() => partsObj
                    .Select(p => (Key: p.Key, List: Convert(p.Value as JsonArray))).ToList());
                if (run != _run)
                {
                    return;
                }
                // The conversion above runs outside the lock; only the assignment is locked, so
                // Publish never blocks on it.
                lock (_lock)
                {
                    foreach (var (part, entries) in conv)
                    {
                        _parts[part] = entries;
                    }
                }
            }
            // The core names what is still open, so the next round asks only for those parts.
            pending = J.Strings(r, "pending").ToList();
            if (!ovDone)
            {
                ovDone = await LoadOverviewsAsync(run);
                // Die Wartezeit auf die Übersichten zählt erst, wenn alle Teile da sind.
                if (!ovDone && pending.Count == 0 && ++ovWait > 40)
                {
                    ovDone = true;
                }
            }
            Status = pending.Count == 0 && ovDone ? ""
                : Lang.F("Index wird ergänzt ({0}) …", string.Join(", ",
                    pending.Select(PartTitle).Concat(ovDone
                        ? [] : ["Prüfberichte"])));
            // Complete reflects the parts only; missing overviews show in Status but do not make
            // the index incomplete.
            Complete = pending.Count == 0;
            Publish();
            if (pending.Count == 0 && ovDone)
            {
                break;
            }
            // Teile fertig, Übersichten noch nicht: länger warten.
            await Task.Delay(pending.Count == 0 ? 3000 : 1500);
        }

        if (run != _run)
        {
            return;
        }
        LastBuildMs = sw.ElapsedMilliseconds;
        // Unvollständigkeit benennen: welche Teile noch fehlen.
        Complete = pending.Count == 0;
        // Names the parts still open after 200 rounds so the status line says what is missing.
        if (!Complete)
        {
            Status = Lang.F("Index unvollständig – {0} noch nicht verfügbar.",
                string.Join(", ", pending.Select(PartTitle))); }
        Publish();
        Log.Write($"Suchindex: {_entries.Count} Einträge in {LastBuildMs} ms"
            + (Complete ? "" : Lang.T(" (unvollständig)")));
    }

    /// Titel neben dem Teilschlüssel: der Schlüssel allein macht die Meldung in der
    /// Statuszeile nicht verständlicher.
    static string PartTitle(string p) => p switch
    {
        "core" => Lang.T("Systeme, AD, Probleme"),
        "net" => Lang.T("Adressen und Netze"),
        "objects" => Lang.T("Dienste, Ports, Freigaben"),
        "certs" => Lang.T("Zertifikate"),
        _ => p,
    };

    /// Die Übersichten als Einträge: je Reiter ein Sprungziel mit seinem Bereich. Meldet der
    /// Kern die Übersichten noch nicht bereit, wird später erneut gefragt (false).
    static async Task<bool> LoadOverviewsAsync(int run)
    {
        var st = await AppState.TryCall("engineStatus");
        if (st == null)
        {
            return false;
        }

        var ovrow = J.A(st, "shared").FirstOrDefault(x => J.S(x, "key") == "overviews");
        if (ovrow == null)
        {
            // When the core lists no "overviews" row, waiting would never end, so this counts as
            // done without adding an "ov" part.
            return true; // Kern meldet ihn nicht – aufgegeben
        }
        if (!J.B(ovrow, "ready"))
        {
            return false;
        }

        var r = await AppState.TryCall("overviews");
        // A failed call or a superseded run also returns true, which ends the waiting without
        // entries; a newer run rebuilds them.
        if (r == null || run != _run)
        {
            return true;
        }
        var list = new List<SearchEntry>();
        foreach (JsonNode? t in J.A(r, "tabs"))
        {
            var title = SectionsView.BaseTitle(J.S(t, "title"));
            var area = OverviewCatalog.AreaOf(title, J.S(t, "module"));

            list.Add(new SearchEntry
            {
                Group = "ov",
                Title = title,
                Sub = Lang.F("Prüfbericht · {0}", area.Title),
                Nav = "page:overviews",
                Glyph = Icons.For(title),
                Run = () => Nav.Go("overviews", title),
                Fields = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["typ"] = "Übersicht",
                    ["bereich"] = area.Title,
                },
            }.Prepare());
        }

        lock (_lock)
        {
            _parts["ov"] = [.. list];
        }
        return true;
    }

    static SearchEntry[] Convert(JsonArray? arr)
    {
        if (arr == null)
        {
            return [];
        }

        var list = new SearchEntry[arr.Count];
        int n = 0;
        foreach (JsonNode? item in arr)
        {
            // Rows need at least group, title, sub and nav; shorter or non-array rows are skipped,
            // and the array is trimmed afterwards. For example, 10 rows with 2 skipped give 8
            // entries.
            if (item is not JsonArray a || a.Count < 4)
            {
                continue;
            }

            string group = Str(a[0]);
            var entry = new SearchEntry
            {
                Group = group,
                Title = Str(a[1]),
                Sub = Str(a[2]),
                Nav = Str(a[3]),
                Fields = SearchEntry.ParseFields(a.Count > 4 ? Str(a[4]) : ""),
            };
            entry.Glyph = GlyphOf(entry);
            // Rang nach Schweregrad nur für Befunde und Pläne.
            if (group is "finding" or "plan")
            {
                // Other groups keep the default rank.
                entry.Rank = Theme.SevRank(entry.Field("schweregrad"));
            }
            list[n++] = entry.Prepare();
        }

        if (n < list.Length)
        {
            Array.Resize(ref list, n);
        }

        return list;
    }

    /// <summary>
    /// Non-string values are kept as JSON text, so the number 5 becomes "5" and null becomes "".
    /// </summary>
    static string Str(JsonNode? n) => n == null ? ""
        : n.GetValueKind() == System.Text.Json.JsonValueKind.String ? n.GetValue<string>()
        : n.ToJsonString();

    /// Glyph aus Untertyp, Schweregrad oder Gruppe; ein Typ ohne eigenes Zeichen fällt auf
    /// das Zeichen der Gruppe zurück.
    static string GlyphOf(SearchEntry e) => e.Group switch
    {
        "sys" => Icons.Kind(e.Field("kind"), e.Field("rollen")),
        "finding" => Icons.Sev(e.Field("schweregrad")),
        "obj" or "app" or "svc" => Icons.TryFor(e.Field("typ")) ?? SearchGroups.Get(e.Group).Glyph,
        _ => SearchGroups.Get(e.Group).Glyph,
    };

    static void Publish()
    {
        List<SearchEntry> local;
        lock (_lock)
        {
            // Capacity is the part sizes plus 200 as room for the app items, which are added
            // first.
            local = new(_parts.Values.Sum(p => p.Length) + 200);
            try
            {
                local.AddRange(AppItems());
            }
            catch (Exception ex) // App-seitiger Zulieferer – ohne seine Einträge indexieren
            {
                Log.Write("Suchindex App-Einträge: " + ex.Message);
            }
            // Fixed order of the parts in the published list; parts not yet received are left out.
            foreach (string key in new[] { "core", "ov", "net", "objects", "certs" })
            {
                if (_parts.TryGetValue(key, out var part))
                {
                    local.AddRange(part);
                }
            }
        }
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in local)
        {
            known.UnionWith(e.Fields.Keys);
        }

        // Both fields get new instances instead of being changed in place, so a reader holding the
        // old list or set never sees it half-filled.
        _known = known;
        _entries = local;
        // Changed is raised on the UI thread; without an application object no event is raised.
        Application.Current?.Dispatcher.BeginInvoke(() => Changed?.Invoke());
    }

    /// App-Einträge neu anbieten – dieselbe Veröffentlichung wie die der Index-Teile.
    public static void RefreshAppItems() => Publish();

    /// Im Testlauf (SmokeDir) nur speichern, wenn ein eigenes Datenverzeichnis gesetzt ist.
    static bool PersistAllowed => App.SmokeDir == null
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_DATADIR"));

    /// Gespeicherte Suchen und letzte Treffer aus dem Kern laden.
    static async Task LoadPrefsAsync()
    {
        var pr = await AppState.TryCall("searchPrefs");
        if (pr == null)
        {
            return;
        }

        // Entries without a navigation key are dropped, as are saved searches without a name
        // below.
        RecentItems = [.. J.A(pr, "recent").Select(x =>
            new Recent(J.S(x, "g"), J.S(x, "t"), J.S(x, "n"))).Where(x => x.N.Length > 0)];
        Saved = [.. J.A(pr, "saved").Select(x => new SavedSearch
        {
            Name = J.S(x, "name"),
            Query = J.S(x, "query"),
            Filters = x?["filters"]?.DeepClone() as JsonObject,
            Columns = [.. J.Strings(x, "columns")],
        }).Where(s => s.Name.Length > 0)];
        Application.Current?.Dispatcher.BeginInvoke(() => Changed?.Invoke());
    }

    /// Navigationsschlüssel der letzten Treffer – für die Hervorhebung.
    public static HashSet<string> RecentNavs() =>
        new(RecentItems.Select(r => r.N), StringComparer.OrdinalIgnoreCase);

    static string FindGroup(string nav) => _entries.FirstOrDefault(x => x.Nav == nav)?.Group ?? "";

    /// Ein angewählter Eintrag kommt nach vorn (höchstens 30 werden behalten).
    public static void NoteChosen(SearchEntry? e)
    {
        if (e == null || string.IsNullOrEmpty(e.Nav) || e.Group == "page")
        {
            return; // Seiten sind keine Suchtreffer
        }

        // Removes the same target regardless of case so that it appears once, at the front; at
        // most 30 are kept.
        var list = RecentItems.Where(r => !string.Equals(r.N, e.Nav,
            StringComparison.OrdinalIgnoreCase)).ToList();
        // A choice made from the recent list stores the entry's real group; if the index no longer
        // knows the target, the group is empty.
        list.Insert(0, new Recent(e.Group == "recent" ? FindGroup(e.Nav) : e.Group,
            e.Title, e.Nav));
        RecentItems = list.Take(30).ToList();
        if (PersistAllowed)
        {
            _ = AppState.TryCall("searchPrefsSet",
                new { recent = RecentItems.Select(r => new { g = r.G, t = r.T, n = r.N }).ToArray() });
        }
    }

    /// Gespeicherte Suchen übernehmen und im Kern ablegen.
    public static async Task SaveSearchesAsync(List<SavedSearch> list)
    {
        Saved = list;
        if (!PersistAllowed)
        {
            return;
        }
        await AppState.TryCall("searchPrefsSet", new JsonObject
        {
            ["saved"] = new JsonArray(list.Select(s => (JsonNode)new JsonObject
            {
                ["name"] = s.Name,
                ["query"] = s.Query,
                ["filters"] = s.Filters?.DeepClone(),
                ["columns"] = new JsonArray(s.Columns.Select(c => (JsonNode)c).ToArray()),
            }).ToArray()),
        });
    }

    /// Letzte Treffer als Einträge. Kennt der aktuelle Index den Eintrag, wird dieser
    /// geliefert; sonst ein Ersatzeintrag mit Glyph und Titel der gemerkten Gruppe.
    public static IEnumerable<SearchEntry> RecentEntries()
    {
        var byNav = new Dictionary<string, SearchEntry>(StringComparer.OrdinalIgnoreCase);
        var recentNavs = new HashSet<string>(RecentItems.Select(r => r.N),
            StringComparer.OrdinalIgnoreCase);
        foreach (var e in _entries)
        {
            // The first entry with a given nav key wins; later duplicates are ignored.
            if (e.Nav != null && recentNavs.Contains(e.Nav) && !byNav.ContainsKey(e.Nav))
            {
                byNav[e.Nav] = e; // erster Treffer gewinnt
            }
        }
        foreach (var r in RecentItems)
        {
            // Output follows the order of RecentItems, newest first.
            if (byNav.TryGetValue(r.N, out var e))
            {
                yield return e;
            }
            else
            {
                yield return new SearchEntry
                {
                    Group = r.G,
                    Title = r.T,
                    Nav = r.N,
                    Glyph = SearchGroups.Get(r.G).Glyph,
                    Sub = SearchGroups.Get(r.G).Title,
                }.Prepare();
            }
        }
    }

    /// Gespeicherte Suche.
    public sealed class SavedSearch
    {
        public string Name = "";
        public string Query = "";
        public JsonObject? Filters;
        public List<string> Columns = [];
    }

    /// Test: Einträge ohne Datenstand setzen.
    internal static void TestSet(System.Collections.Generic.IEnumerable<SearchEntry> entries)
    {
        // Moves the run counter so any rebuild still looping sees itself superseded and leaves the
        // test entries alone.
        Interlocked.Increment(ref _run);
        _entries = entries.ToList();
        var known = new System.Collections.Generic.HashSet<string>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in _entries)
        {
            known.UnionWith(e.Fields.Keys);
        }
        _known = known;
        Complete = true;
        Status = "";
        SearchQuery.KnownField = k => _known.Contains(k) || k is "name" or "text";
    }
}
