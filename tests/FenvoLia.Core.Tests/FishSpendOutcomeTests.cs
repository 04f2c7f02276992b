/*
 * Checks how a spend that does not succeed is classified: relay status codes and error bodies map
 * to outcome kinds. A relay that cannot be reached gives Offline, and the request tracker hands
 * back the same request id for the retry.
 */
using System.Net;
using FenvoLia.Core.Fish;
using FenvoLia.Core.Identity;

namespace FenvoLia.Core.Tests;

public class FishSpendOutcomeTests
{
    [Theory]
    [InlineData(HttpStatusCode.Conflict, "{\"error\":\"already_owned\"}", FishSpendOutcomeKind.AlreadyOwned)]
    [InlineData(HttpStatusCode.PaymentRequired, "not json", FishSpendOutcomeKind.Insufficient)]
    [InlineData(HttpStatusCode.Forbidden, "{\"error\":\"fish_paused\"}", FishSpendOutcomeKind.Paused)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "{\"error\":\"disabled\"}", FishSpendOutcomeKind.Unavailable)]
    [InlineData(HttpStatusCode.BadRequest, "{\"error\":\"disabled\"}", FishSpendOutcomeKind.Failed)]
    public void RelayErrorsMapToTheOutcomeTheStoreShows(HttpStatusCode status, string body, FishSpendOutcomeKind kind)
        => Assert.Equal(kind, FishClient.ParseSpendError(status, body).Kind);

    [Fact]
    public async Task UnreachableRelayIsOfflineAndTheRetryKeepsItsRequestId()
    {
        using var client = new FishClient(new Uri("https://relay.invalid"), DeviceKey.Generate(), new Unreachable());
        var tracker = new FishSpendRequestTracker();
        var id = tracker.GetOrCreate("furn.mac.box", 30);
        var r = await client.SpendAsync("furn.mac.box", 30, id);
        tracker.Finish("furn.mac.box", r.Kind);
        Assert.Equal(FishSpendOutcomeKind.Offline, r.Kind);
        // After an Offline finish the tracker returns the same id, so the retried spend reuses it.
        Assert.Equal(id, tracker.GetOrCreate("furn.mac.box", 30));
    }

    private sealed class Unreachable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => throw new HttpRequestException("unreachable");
    }
}
