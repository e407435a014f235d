/*
 * Stores the chosen theme under the "theme" key of ui.json in the data directory. Load accepts
 * only "Light", "Dark" or "System" and returns "System" for a missing file, any other value or any
 * error. Save keeps the other keys of an existing JSON object. ToMode turns the stored string into
 * the WPF ThemeMode.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;

namespace ValsaNex.Core;

/// <summary>
/// Design-Einstellung (Light, Dark oder System), gespeichert in ui.json im Datenverzeichnis.
/// </summary>
public static class ThemePref
{
    private static string FilePath => Path.Combine(Profiles.DataDir, "ui.json");

    public static string Load()
    {
        try
        {
            // A non-string "theme" value makes GetValue throw; the catch below logs it and the
            // method returns "System".
            if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath))?["theme"]?.GetValue<string>() is { } t
                && t is "Light" or "Dark" or "System")
                return t;
        }
        catch (Exception ex) { Log.Write("Design lesen: " + ex.Message); }
        return "System";
    }

    public static void Save(string mode)
    {
        try
        {
            JsonObject? root = null;
            // An unreadable file or contents that are not a JSON object are silently replaced by a
            // new object, which drops any other keys that were in the file.
            try { if (File.Exists(FilePath)) root = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject; } catch { }
            root ??= [];
            // The mode is written as given; only Load restricts it to the three known values.
            root["theme"] = mode;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, root.ToJsonString());
        }
        catch (Exception ex) { Log.Write("Design speichern: " + ex.Message); }
    }

    /// <summary>
    /// Any string other than "Dark" or "Light" maps to System.
    /// </summary>
    public static ThemeMode ToMode(string s) => s switch
    {
        "Dark" => ThemeMode.Dark,
        "Light" => ThemeMode.Light,
        _ => ThemeMode.System,
    };
}
