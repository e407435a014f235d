/*
 * Checks that LogBundle.Write produces a zip holding the app log with a line written just before,
 * a diagnosis text, and a copy of Settings.json from the data directory. In that copy the password
 * value is removed while the other settings are kept.
 */
using System.IO.Compression;
using ValsaNex.Core;
using Xunit;

namespace Program.Tests.Core;

[Collection("core")]
public sealed class LogBundleTests
{
    [Fact]
    public void ExportHoldsTheLogLinesWrittenBeforeAndNoPasswords()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, zip = Path.Combine(dir, "bundle.zip");
        // The settings hold one account password so the test can show that it is left out of the
        // exported copy while the server name stays.
        File.WriteAllText(Path.Combine(dir, "Settings.json"), "{\"Server\":\"dc1\",\"Accounts\":[{\"User\":\"admin\",\"Password\":\"geheim\"}]}");
        Environment.SetEnvironmentVariable("VALSANEX_DATADIR", dir);
        try
        {
            // A new GUID makes the marker unique, so finding it proves the line came from this run
            // and not from an older log.
            string marker = "Testzeile " + Guid.NewGuid();
            Log.Write(marker);
            LogBundle.Write(zip, withScan: false);
            using var z = ZipFile.OpenRead(zip);
            // Each entry is read whole as text; a missing entry makes GetEntry return null and the
            // test fail.
            string Read(string n) => new StreamReader(z.GetEntry(n)!.Open()).ReadToEnd();
            Assert.Contains(marker, Read("App.log"));
            Assert.Contains("Diagnose", Read("Diagnose.txt"));
            string settings = Read("Einstellungen/Settings.json");
            Assert.Contains("dc1", settings);
            Assert.DoesNotContain("geheim", settings);
        }
        finally { Environment.SetEnvironmentVariable("VALSANEX_DATADIR", null); Directory.Delete(dir, true); }
    }
}
