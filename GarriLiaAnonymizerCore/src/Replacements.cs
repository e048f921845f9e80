/*
 * ReplacementMap gives each (kind, original) pair one generated value and remembers it, numbering
 * values per kind in the order they are first seen. The constructor seeds the custom values first,
 * so they take the first custom numbers. Load rebuilds a map by seeding the custom values and then
 * re-adding the saved entries through Add, so later calls to Replace continue each kind's
 * numbering. TranslateBack maps the generated values in a text back to their originals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GarriLia.Anonymizer.Core
{
    // What kind of sensitive thing a token is.
    public enum IdentifierKind { Address, Device, Name, Account, Custom, Other, Fragment }

    public sealed record Replacement(IdentifierKind Kind, string Original, string Value);

    // One run's replacements: each original gets its value once and keeps it.
    public sealed class ReplacementMap
    {
        /// <summary>
        /// The key includes the kind, so the same text under two kinds gets two separate values.
        /// </summary>
        private readonly Dictionary<(IdentifierKind, string), string> _values = new();
        /// <summary>
        /// Count of entries per kind; the next value uses count + 1, so after two addresses the
        /// next is 198.18.0.3.
        /// </summary>
        private readonly Dictionary<IdentifierKind, int> _counts = new();

        public List<Replacement> Entries { get; } = new();

        public ReplacementMap(IEnumerable<string> customValues)
        {
            foreach (var value in customValues) Replace(IdentifierKind.Custom, value);
        }

        public string Replace(IdentifierKind kind, string original)
        {
            // The value is generated and stored only when the pair is new; a repeated original
            // returns its stored value.
            if (!_values.TryGetValue((kind, original), out var value))
                Add(new Replacement(kind, original,
                    value = ReplacementGenerator.Generate(kind, original, _counts.GetValueOrDefault(kind) + 1)));
            return value;
        }

        private void Add(Replacement entry)
        {
            // A pair that is already present is ignored, leaving both the count and Entries
            // unchanged.
            if (!_values.TryAdd((entry.Kind, entry.Original), entry.Value)) return;
            _counts[entry.Kind] = _counts.GetValueOrDefault(entry.Kind) + 1;
            Entries.Add(entry);
        }

        /// <summary>
        /// Groups follow enum order, giving for example "2 addresses, 1 custom value".
        /// </summary>
        public string Summary => string.Join(", ", Entries.GroupBy(e => e.Kind).OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} {Label(g.Key, g.Count())}"));

        private static string Label(IdentifierKind kind, int count) => kind switch
        {
            IdentifierKind.Address => count == 1 ? "address" : "addresses",
            IdentifierKind.Custom => count == 1 ? "custom value" : "custom values",
            _ => kind.ToString().ToLowerInvariant() + (count == 1 ? "" : "s"),
        };

        // One pass, longer values first, so that a value that begins another is not taken for it.
        public string TranslateBack(string text)
        {
            var originals = new Dictionary<string, string>();
            // If two originals share a value, the first entry keeps it.
            foreach (var e in Entries) originals.TryAdd(e.Value, e.Original);
            // With no values the pattern would be empty and match at every position, so the text
            // is returned unchanged.
            if (originals.Count == 0) return text;
            var pattern = string.Join("|", originals.Keys.OrderByDescending(v => v.Length).Select(Regex.Escape));
            return Regex.Replace(text, pattern, m => originals[m.Value]);
        }

        // Custom entries are left out: they come back from the custom values given to Load.
        public void Save(string path) =>
            File.WriteAllText(path, JsonSerializer.Serialize(Entries.Where(e => e.Kind != IdentifierKind.Custom)));

        public static ReplacementMap? Load(string path, IEnumerable<string> customValues)
        {
            // Any read or parse failure returns null instead of throwing.
            try
            {
                var map = new ReplacementMap(customValues);
                foreach (var entry in JsonSerializer.Deserialize<List<Replacement>>(File.ReadAllText(path)) ?? new())
                    map.Add(entry);
                return map;
            }
            catch { return null; }
        }
    }

    // How payload regions are treated in a run.
    [JsonConverter(typeof(JsonStringEnumConverter<PayloadPolicy>))]
    public enum PayloadPolicy { Adaptive, Keep, Truncate, AdaptiveFloor, ZeroAfterBoundary }
}
