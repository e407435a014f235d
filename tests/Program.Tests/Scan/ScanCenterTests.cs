/*
 * Drives the static ScanCenter helpers directly. ApplyHistory turns a saved history entry into an
 * area's last-run flag and text, and InventoryText summarises one kind from a loaded scan. When,
 * Dur and Norm format times, durations and addresses. RunAllAsync and CancelAllAsync work on
 * shared static state and a static Changed event, so the run-all tests compare that state before
 * and after and detach their handler in finally.
 */
using System.Text.Json.Nodes;
using ValsaNex.Features.Scan;
using Xunit;

namespace Program.Tests.Scan;

/// <summary>The scan centre's WPF-free paths: area state from a saved history/scan, run-all bookkeeping, cancel, texts.</summary>
public sealed class ScanCenterTests
{
    /// <summary>
    /// A minimal area whose title and wizard step both equal its key, which is enough for the
    /// helpers under test.
    /// </summary>
    static ScanCenter.Area Area(string key) => new() { Key = key, Title = key, Glyph = "", WizardStep = key };

    [Theory]
    [InlineData("""{"ok":true,"result":"12 Switches"}""", true, "✓ 12 Switches")]
    [InlineData("""{"ok":false,"result":"Zeitüberschreitung"}""", false, "✗ Zeitüberschreitung")]
    [InlineData("""{"ok":true,"cancelled":true,"result":""}""", null, "abgebrochen")]
    public void LastRunComesFromTheSavedHistory(string entry, bool? ok, string text)
    {
        var a = Area("net");
        // History is looked up by area key. A cancelled entry yields LastOk null and the cancelled
        // text in place of its result, even when ok is true.
        ScanCenter.ApplyHistory("net", a, new JsonObject { ["net"] = JsonNode.Parse(entry) });
        Assert.Equal(ok, a.LastOk);
        Assert.StartsWith("Zuletzt ", a.Last);
        Assert.EndsWith(text, a.Last);
    }

    [Fact]
    public void LongResultIsCutAndMissingHistoryLeavesTheAreaAlone()
    {
        var a = Area("vm");
        // A 200-character result is cut to its first 160 characters, followed by a space and an
        // ellipsis.
        ScanCenter.ApplyHistory("vm", a, new JsonObject { ["vm"] = new JsonObject { ["ok"] = true, ["result"] = new string('x', 200) } });
        Assert.EndsWith(new string('x', 160) + " …", a.Last);
        var b = Area("vm");
        // History with no entry under this area's key leaves LastOk null and Last empty.
        ScanCenter.ApplyHistory("vm", b, new JsonObject { ["net"] = new JsonObject { ["ok"] = false } });
        Assert.Null(b.LastOk);
        Assert.Equal("", b.Last);
    }

    /// <summary>
    /// The error count appears only when it is non-zero. A scan with no entry for the asked kind
    /// gives the "none yet" sentence instead of counts.
    /// </summary>
    [Theory]
    [InlineData("""{"kinds":{"switch":{"count":5,"ok":4,"fail":1}}}""", "5 Switches · 4 OK · 1 mit Fehler")]
    [InlineData("""{"kinds":{"switch":{"count":3,"ok":3,"fail":0}}}""", "3 Switches · 3 OK")]
    [InlineData("""{"kinds":{"vmware":{"count":2}}}""", "Noch keine Switches im geladenen Scan.")]
    public void InventoryCountsComeFromTheLoadedScan(string sc, string text) =>
        Assert.Equal(text, ScanCenter.InventoryText("switch", "Switches", JsonNode.Parse(sc)));

    [Fact]
    public void InventoryNamesTheLastScanTime() =>
        Assert.EndsWith(" · zuletzt gescannt 01.03.2024 10:15",
            ScanCenter.InventoryText("bmc", "BMC(s)", JsonNode.Parse("""{"kinds":{"bmc":{"count":1,"ok":1,"last":"01.03.2024 10:15"}}}""")));

    /// <summary>
    /// Input that is empty, unparseable or already in display form comes back unchanged. An ISO
    /// time is rewritten as day.month.year hours:minutes.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("kaputt", "kaputt")]
    [InlineData("01.03.2024 10:15", "01.03.2024 10:15")]
    [InlineData("2024-03-01T10:15:00", "01.03.2024 10:15")]
    public void WhenFormatsEngineTimes(string input, string expected) => Assert.Equal(expected, ScanCenter.When(input));

    /// <summary>
    /// The input is built from today's date, so the "today" branch is hit on any day the test runs.
    /// </summary>
    [Fact]
    public void WhenShowsOnlyTheTimeForToday() =>
        Assert.Equal("heute 07:05", ScanCenter.When(DateTime.Today.AddHours(7).AddMinutes(5).ToString("dd.MM.yyyy HH:mm")));

    /// <summary>
    /// Under a minute shows seconds, and under an hour shows minutes:seconds (185 s gives 3:05).
    /// Longer spans show hours and zero-padded minutes (3720 s gives 1 h 02).
    /// </summary>
    [Theory]
    [InlineData(45, "45 s")]
    [InlineData(185, "3:05 min")]
    [InlineData(3720, "1 h 02 min")]
    public void DurIsShort(int seconds, string expected) => Assert.Equal(expected, ScanCenter.Dur(TimeSpan.FromSeconds(seconds)));

    /// <summary>
    /// Input is trimmed, lower-cased and stripped of a trailing slash. A bare host gets https, and
    /// an explicit scheme and port are kept.
    /// </summary>
    [Theory]
    [InlineData(" Host.Example/ ", "https://host.example")]
    [InlineData("http://FW1:4444/", "http://fw1:4444")]
    [InlineData("", "")]
    public void NormMakesAddressesComparable(string url, string expected) => Assert.Equal(expected, ScanCenter.Norm(url));

    [Fact]
    public async Task RunAllWithoutKeysDoesNothing()
    {
        // An empty key list returns before it touches the summary or the active flag.
        var before = ScanCenter.RunAllSummary;
        await ScanCenter.RunAllAsync([]);
        Assert.False(ScanCenter.RunAllActive);
        Assert.Equal(before, ScanCenter.RunAllSummary);
    }

    [Fact]
    public async Task RunAllRefusesASecondRunAndAlwaysEndsInactive()
    {
        Task? second = null;
        string during = "";
        // Changed fires right after the run is flagged active, so this call lands in the running batch.
        void Again() { if (second == null) { second = ScanCenter.RunAllAsync(["entra"]); during = ScanCenter.RunAllSummary; } }
        ScanCenter.Changed += Again;
        try { await ScanCenter.RunAllAsync(["vm", "net"]); }
        finally { ScanCenter.Changed -= Again; }
        // The nested call completed while the first batch was still running, and entra never shows
        // up in LastResults, so it was refused rather than queued. The summary captured during the
        // run lists the titles of both requested areas.
        Assert.True(second!.IsCompleted);
        Assert.Equal("„Alles neu scannen“ läuft: Switches, VMware vSphere", during);
        Assert.False(ScanCenter.RunAllActive);
        Assert.False(ScanCenter.RunAllOk);
        Assert.DoesNotContain(ScanCenter.LastResults, r => r.Ok || r.Key == "entra");
    }

    [Fact]
    public async Task CancelMarksTheNextStartCancelled()
    {
        // Cancelling while nothing runs still marks the next RunAsync, which then reports
        // cancelled and not ok.
        await ScanCenter.CancelAllAsync();
        var a = Area("sophos");
        a.Starts.Add(new JsonObject { ["url"] = "https://fw.example.test" });
        var r = await ScanCenter.RunAsync(a);
        Assert.True(r.Cancelled);
        Assert.False(r.Ok);
    }
}
