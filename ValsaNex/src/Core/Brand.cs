/*
 * Carries one brand's descriptive strings, settable only during object initialization.
 */
using System.IO;

namespace ValsaNex.Core
{
    public sealed class Brand
    {
        public string Key { get; init; }
        public string Title { get; init; }
        public string Hex { get; init; }
        public string Path { get; init; }
        public string GlyphKeyword { get; init; }

        /// <summary>
        /// Init fixes only the array reference; its elements stay writable.
        /// </summary>
        public string[] Tiles { get; init; }
    }
}
