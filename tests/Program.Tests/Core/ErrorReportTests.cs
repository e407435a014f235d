using System.Text.Json.Nodes;
using ValsaNex.Core;
using Xunit;

namespace Program.Tests.Core;

[Collection("core")]
public sealed class ErrorReportTests
{
    [Fact]
    public void ReportReachesTheServerOnlyWhileEnabled()
    {
        using var server = new Loopback(200, "");
        bool enabled = false;
        ErrorReport.Init(server.Url + "report.php", "test-app", "1.2.3", @"C:\Daten\ALNOLIA", () => enabled);
        ErrorReport.Crash(new ArgumentException("aus"), "Test");
        enabled = true;
        ErrorReport.Crash(new InvalidOperationException(@"Datei C:\Daten\ALNOLIA\Scans\a.jsonl auf 10.1.2.3 fehlt"), "Test");
        var sent = Assert.Single(server.Requests);
        var o = JsonNode.Parse(sent.Body)!;
        Assert.Equal("System.InvalidOperationException", (string?)o["type"]);
        Assert.Equal("Datei <Daten>\\Scans\\a.jsonl auf <Adresse> fehlt", (string?)o["message"]);
        Assert.Equal("1.2.3", (string?)o["version"]);
    }

    [Fact]
    public void ReportCarriesNoHostSystemOrAccountName()
    {
        using var server = new Loopback(200, "");
        ErrorReport.Init(server.Url + "report.php", "test-app", "1.2.3", "", () => true);
        AppState.Systems["SRV-DC01"] = "Windows";
        ErrorReport.Crash(new TimeoutException(@"CORP\jdoe: srv01.corp.local und SRV-DC01 antworten nicht"), "Test");
        var o = JsonNode.Parse(Assert.Single(server.Requests).Body)!;
        Assert.Equal("<Konto>: <Host> und <System> antworten nicht", (string?)o["message"]);
    }
}
