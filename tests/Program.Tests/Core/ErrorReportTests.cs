/*
 * Checks that a crash report reaches the server only while the enablement callback returns true.
 * It also checks that the message arrives with paths, addresses, accounts, host names and known
 * system names replaced by placeholders.
 */
using System.Text.Json.Nodes;
using ValsaNex.Core;
using Xunit;

namespace Program.Tests.Core;

[Collection("core")]
public sealed class ErrorReportTests
{
    [Fact]
    public void ReportReachesTheServerOnlyWhileEnabledAndWithoutNames()
    {
        // The loopback server answers every request with status 200 and an empty body, and keeps
        // what it received in Requests.
        using var server = new Loopback(200, "");
        bool enabled = false;
        // Init receives a closure over the local enabled, so setting it later changes whether
        // reports go out without calling Init again.
        ErrorReport.Init(server.Url + "report.php", "test-app", "1.2.3", @"C:\Daten\ALNOLIA", () => enabled);
        // This report is raised while disabled, so the Assert.Single below also proves it never
        // reached the server.
        ErrorReport.Crash(new ArgumentException("aus"), "Test");
        enabled = true;
        // The expected <System> placeholder for SRV-DC01 rests on this entry in AppState.Systems.
        AppState.Systems["SRV-DC01"] = "Windows";
        ErrorReport.Crash(new InvalidOperationException(@"Datei C:\Daten\ALNOLIA\Scans\a.jsonl auf 10.1.2.3 fehlt; CORP\jdoe: srv01.corp.local und SRV-DC01 antworten nicht"), "Test");
        var sent = Assert.Single(server.Requests);
        var o = JsonNode.Parse(sent.Body)!;
        Assert.Equal("System.InvalidOperationException", (string?)o["type"]);
        // The data root given to Init becomes <Daten>, while the part of the path below it is
        // kept.
        Assert.Equal("Datei <Daten>\\Scans\\a.jsonl auf <Adresse> fehlt; <Konto>: <Host> und <System> antworten nicht", (string?)o["message"]);
        Assert.Equal("1.2.3", (string?)o["version"]);
    }
}
