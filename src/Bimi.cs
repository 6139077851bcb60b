/*
 * Holds the outcome of checking an SVG: an ordered list of levelled findings, some with an
 * optional Id, plus facts read from the SVG. Pass or fail is derived from those findings. A
 * separate type returns changed SVG text, with two lists of text entries named Applied and Manual.
 */
using System.Collections.Generic;
using System.Linq;

namespace CertTools
{
    public enum BimiLevel { Ok, Info, Warn, Fail }

    public sealed record BimiCheck(BimiLevel Level, string Text, string? Id = null);

    public sealed class BimiResult
    {
        public List<BimiCheck> Checks { get; } = new();
        public bool WasBase64 { get; set; }
        public int ByteSize { get; set; }
        public string? Title { get; set; }
        public string ViewBox { get; set; } = "";
        public string Svg { get; set; } = "";
        /// <summary>
        /// Counts are recomputed from Checks on every read, so later Add calls are reflected;
        /// Compliant stays true when only warnings exist.
        /// </summary>
        public int Fails => Checks.Count(c => c.Level == BimiLevel.Fail);
        public int Warns => Checks.Count(c => c.Level == BimiLevel.Warn);
        public bool Compliant => Fails == 0;

        public void Add(BimiLevel level, string text) => Checks.Add(new BimiCheck(level, text));
        public void Add(BimiLevel level, string text, string id) => Checks.Add(new BimiCheck(level, text, id));
    }

    public sealed class BimiFixResult
    {
        public List<string> Applied { get; } = new();
        public List<string> Manual { get; } = new();
        public string Svg { get; set; } = "";
    }
}
