/*
 * Checks FileWebhookLogger in a temp folder: entries written through LogAsync are read back newest
 * first, searched, exported as a JSON array and summarised, and entries still queued at disposal
 * still reach the file. Writes land asynchronously, so the test waits until they are readable
 * before asserting.
 */
using System.Text.Json;
using ValbeTro.Core.Models;
using ValbeTro.Core.Services;

namespace ValbeTro.Core.Tests;

public class FileWebhookLoggerTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FileWebhookLogger _logger;

    public FileWebhookLoggerTests() => _logger = new FileWebhookLogger(_dir.Path, retentionDays: 30);

    public void Dispose()
    {
        _logger.Dispose();
        _dir.Dispose();
    }

    private static WebhookLogEntry Entry(string eventId, string type, string user, bool success, long ms) => new()
    {
        EventId = eventId,
        Type = type,
        UserId = user,
        Timestamp = DateTime.UtcNow,
        ReceivedAt = DateTime.UtcNow,
        ProcessingTimeMs = ms,
        Data = new { instrument = "US30-Pepperstone" },
        Forwarding = { new ForwardingLogEntry { Destination = "bot", Url = "http://localhost:8000/webhook", Success = success, Error = success ? null : "refused" } }
    };

    [Fact]
    public async Task LoggedEntriesAreReadBackSearchedExportedAndCounted()
    {
        // A daily file dated far outside the 30-day retention is expected to be deleted once the
        // logger has run.
        var oldFile = Path.Combine(_dir.Path, "webhooks-2000-01-01.jsonl");
        File.WriteAllText(oldFile, "");

        await _logger.LogAsync(Entry("e1", "signal", "u1", true, 10));
        await _logger.LogAsync(Entry("e2", "connection_test", "u2", false, 30));
        await Wait.UntilAsync(async () => (await _logger.GetRecentLogsAsync()).Count == 2);

        var recent = await _logger.GetRecentLogsAsync();
        Assert.Equal(new[] { "e2", "e1" }, recent.Select(e => e.EventId));
        // Data comes back as a JsonElement, not as the anonymous object it was logged with.
        Assert.Equal("US30-Pepperstone", ((JsonElement)recent[1].Data!).GetProperty("instrument").GetString());
        Assert.Single(await _logger.GetRecentLogsAsync(1));
        Assert.False(File.Exists(oldFile));

        async Task<string[]> Search(WebhookSearchCriteria criteria) =>
            (await _logger.SearchLogsAsync(criteria)).Select(e => e.EventId).ToArray();
        Assert.Equal(new[] { "e1" }, await Search(new() { EventId = "e1" }));
        Assert.Equal(new[] { "e2" }, await Search(new() { Type = "connection_test" }));
        Assert.Equal(new[] { "e2" }, await Search(new() { UserId = "u2" }));
        Assert.Equal(new[] { "e1" }, await Search(new() { SuccessOnly = true }));
        Assert.Equal(new[] { "e2" }, await Search(new() { FailuresOnly = true }));
        Assert.Empty(await Search(new() { StartDate = DateTime.UtcNow.AddDays(2), EndDate = DateTime.UtcNow.AddDays(3) }));

        var exported = JsonDocument.Parse(await _logger.ExportLogsAsync(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)));
        Assert.Equal(2, exported.RootElement.GetArrayLength());

        // Over the last hour: two webhooks, one success and one failure, an average of (10 + 30) /
        // 2 = 20 ms, and both forwards went to "bot".
        var stats = await _logger.GetStatisticsAsync(TimeSpan.FromHours(1));
        Assert.Equal(2, stats.TotalWebhooks);
        Assert.Equal(1, stats.SuccessfulForwards);
        Assert.Equal(1, stats.FailedForwards);
        Assert.Equal(20, stats.AverageProcessingTimeMs);
        Assert.Equal(1, stats.WebhooksByType["signal"]);
        Assert.Equal(2, stats.ForwardsByDestination["bot"]);

        // Entries still queued when the logger is disposed reach the file.
        for (var i = 3; i <= 14; i++)
            await _logger.LogAsync(Entry($"e{i}", "signal", "u1", true, 10));
        _logger.Dispose();
        // Reopening without a retention argument reads the same folder: the 2 earlier entries plus
        // 12 new ones make 14.
        using var reopened = new FileWebhookLogger(_dir.Path);
        Assert.Equal(14, (await reopened.GetRecentLogsAsync()).Count);
    }
}
