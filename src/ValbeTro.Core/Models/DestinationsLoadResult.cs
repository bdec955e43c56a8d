namespace ValbeTro.Core.Models
{
    /// <summary>
    /// Result of loading persisted webhook destinations from disk.
    /// Captures both the loaded destinations and the outcome of load-time
    /// validation (e.g. how many malformed entries were skipped), so callers
    /// can log/surface skip summaries instead of silently dropping entries.
    /// </summary>
    public sealed class DestinationsLoadResult
    {
        /// <summary>
        /// Destinations that passed validation and were loaded.
        /// Always non-null; empty when the file is missing, has no destinations,
        /// or every entry failed validation.
        /// </summary>
        public List<WebhookDestination> Destinations { get; init; } = new();

        /// <summary>
        /// Number of entries that were skipped because they failed validation
        /// (e.g. missing/empty <see cref="WebhookDestination.Name"/> or
        /// <see cref="WebhookDestination.Url"/>).
        /// </summary>
        public int SkippedCount { get; init; }

        /// <summary>
        /// True when the TOP-LEVEL file content could not be deserialized
        /// (the destinations.json was null or not an object). When this is
        /// true, <see cref="Destinations"/> is empty (corrupt content cannot
        /// produce destinations). This distinguishes a real file-format error
        /// from a file that parsed successfully but had no enabled destinations.
        /// </summary>
        public bool FileFormatError { get; init; }

        /// <summary>
        /// True when the destinations.json file does not exist on disk
        /// (fresh install / never saved). When this is true, <see cref="Destinations"/>
        /// is empty. This lets callers distinguish "no file on disk" (expected on a
        /// fresh install) from a corrupt JSON file (<see cref="FileFormatError"/>).
        /// </summary>
        public bool FileMissing { get; init; }
    }
}
