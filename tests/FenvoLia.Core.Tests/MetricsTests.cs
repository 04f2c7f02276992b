/*
 * Tests the anonymous usage metrics client. Events are queued in a file under the given directory,
 * sent in one batch to the relay, then cleared or kept depending on the answer. Opting out clears
 * the queue, replaces the anonymous id and is remembered on disk. A fixed clock keeps the
 * day-based checks repeatable.
 */
using System.Net;
using System.Text.Json;
using FenvoLia.Core.Metrics;

namespace FenvoLia.Core.Tests;

public class MetricsTests
{
    /// <summary>
    /// The upload ignores the /app/ base path and goes to /v1/m at the host root, as the request
    /// URI check shows.
    /// </summary>
    private static readonly Uri Relay = new("https://relay.test/app/");

    [Theory]
    [InlineData(HttpStatusCode.Accepted, 2, 0)]
    [InlineData(HttpStatusCode.BadRequest, 0, 0)]          // rejected batch is dropped
    [InlineData(HttpStatusCode.ServiceUnavailable, 0, 2)]  // kept for a retry
    public async Task QueuedEventsAreSentInOneBatchAndAcknowledgedOnes(HttpStatusCode status, int sent, int left)
    {
        using var dir = new TempDir();
        long now = 1_000_000;
        var handler = StubHandler.Json(status, "{}");
        // The padded version string is sent trimmed as "1.2.3".
        var metrics = new MetricsClient(dir.Path, Relay, new HttpClient(handler), nowMs: () => now, appVersion: " 1.2.3 ");
        Assert.True(metrics.TrackDailyActiveIfNeeded(new DateTime(2025, 3, 10)));
        // A second call later on the same calendar day queues nothing.
        Assert.False(metrics.TrackDailyActiveIfNeeded(new DateTime(2025, 3, 10, 23, 0, 0)));
        Assert.True(metrics.TrackOnboardingStep("welcome", "next", replay: false));
        // A second client on the same directory sees both events, so the queue is read back from
        // disk.
        Assert.Equal(2, new MetricsClient(dir.Path, Relay, nowMs: () => now).PendingEvents().Count); // the queue is on disk

        Assert.Equal(sent, await metrics.FlushAsync());
        Assert.Equal(left, metrics.PendingEvents().Count);
        var (request, body) = Assert.Single(handler.Seen);
        Assert.Equal((HttpMethod.Post, "https://relay.test/v1/m"), (request.Method, request.RequestUri!.ToString()));
        using var doc = JsonDocument.Parse(body);
        Assert.Equal(metrics.AnonymousId, doc.RootElement.GetProperty("anonId").GetString());
        var events = doc.RootElement.GetProperty("events");
        Assert.Equal(["app_active", "onboarding_step"], events.EnumerateArray().Select(e => e.GetProperty("event").GetString()));
        var props = events[0].GetProperty("props");
        Assert.Equal(("windows", "1.2.3", "d0"), (props.GetProperty("platform").GetString(), props.GetProperty("app_version").GetString(),
            props.GetProperty("day_bucket").GetString()));
    }

    [Fact]
    public async Task OptingOutDropsTheQueueAndRotatesTheAnonymousId()
    {
        using var dir = new TempDir();
        var handler = StubHandler.Json(HttpStatusCode.OK, "{}");
        var metrics = new MetricsClient(dir.Path, Relay, new HttpClient(handler));
        var before = metrics.AnonymousId;
        Assert.True(metrics.TrackFirstOpenIfNeeded("en-US"));
        Assert.False(metrics.TrackFirstOpenIfNeeded("en-US"));
        metrics.SetEnabled(false);

        // Opting out replaces the anonymous id, refuses new events and sends nothing, and a new
        // client reads it back as disabled.
        Assert.NotEqual(before, metrics.AnonymousId);
        Assert.False(metrics.Track("app_active"));
        Assert.Empty(metrics.PendingEvents());
        Assert.Equal(0, await metrics.FlushAsync());
        Assert.Empty(handler.Seen);
        Assert.False(new MetricsClient(dir.Path, Relay).IsEnabled);

        File.WriteAllText(Path.Combine(dir.Path, "metrics-state.json"), "{oops");
        Assert.True(new MetricsClient(dir.Path, Relay).IsEnabled); // a damaged state file resets to defaults
    }
}
