/*
 * Collects one file's counters, custom value pairs and findings. NeedsReview becomes true as soon
 * as any finding is an error, as the leftover check in Anonymizer reports.
 */
namespace GarriLia.Anonymizer.Core
{
    // What one file's run did, as ResultPanel shows it.
    public sealed class RunResult
    {
        public int Packets { get; set; }
        public int Modified { get; set; }
        public int FieldsModified { get; set; }
        public int Sliced { get; set; }
        public long PayloadRemoved { get; set; }
        public bool SharedMapping { get; set; }
        public string? Note { get; set; }
        /// <summary>
        /// Each entry is an (original, replacement) pair, added once per run.
        /// </summary>
        public List<(string label, string value)> CustomValues { get; set; } = new();
        public List<Finding> Findings { get; set; } = new();
        public bool NeedsReview => Findings.Any(f => f.IsError);
    }

    public sealed record Finding(string Code, string Title, string Message, int? Packet, string Field, bool IsError);
}
