// The app's language files (linked from ValsaNex/src/Core) are written for .NET 10; these few
// members let them compile unchanged for .NET Framework 4.8, with the same results.
using System;
using System.Diagnostics;

namespace ValsaNex.Core
{
    /// <summary>Datenordner des Programms, wie ihn das Setup einrichtet (Lang liest daraus ui.json).</summary>
    public static class Profiles
    {
        public static string DataDir => ElreZo.Options.DefaultData;
    }

    internal static class NetFx
    {
        public static bool EndsWith(this string s, char c) => s.Length > 0 && s[s.Length - 1] == c;
        public static string[] Split(this string s, string separator) => s.Split(new[] { separator }, StringSplitOptions.None);

        extension(Environment)
        {
            public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
        }
    }
}
