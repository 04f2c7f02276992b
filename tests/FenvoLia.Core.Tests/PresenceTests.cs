/*
 * Covers the sync side. It checks JSON round trips of the pet snapshot with defaults for older
 * payloads, and the presence engine's merge of server states, where version orders placement but
 * the skin has its own timestamp with a device-id tie-break. It also checks the follow gate and
 * away-follow bookkeeping, the relay HTTP client with a stub handler, and the live WebSocket
 * connection against a local HttpListener. The relay tests record each request's method, path and
 * body so that signatures can be checked over exactly those bytes.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FenvoLia.Core.Identity;
using FenvoLia.Core.Presence;
using FenvoLia.Core.Relay;

namespace FenvoLia.Core.Tests;

public class PresenceTests
{
    /// <summary>
    /// Starts from PetState.Default and sets only the fields the tests vary. By default the pet is
    /// on windows, held by pc-1 and last written by pc-2.
    /// </summary>
    private static PetState State(long version, string location = "windows", string holder = "pc-1", string skin = "builtin.77art",
        long skinAt = 0, string skinBy = "", PetTravel? travel = null, string updatedBy = "pc-2") =>
        PetState.Default with
        {
            Version = version, Location = location, HolderDeviceId = holder, ActiveSkinId = skin,
            SkinUpdatedAt = skinAt, SkinUpdatedBy = skinBy, Travel = travel, UpdatedBy = updatedBy,
        };

    [Fact]
    public void SnapshotSurvivesTheWireAndOldStateKeepsItsDefaults()
    {
        var snap = new PetSyncSnapshot(
            State(7, "traveling", "mac-1", travel: new PetTravel("mac", "mac-1", "windows", "pc-1", 100, "call", DepartBy: 200)),
            [new RegisteredDevice("pc-1", "windows", "Desk", false, 5, 3, 6)],
            QuietUntil: 900, Reminders: new SyncedReminderPreferences(false, 30, 1320, 420, true, 11));
        // An unset LastArrivedAt is written as an explicit null rather than left out.
        var json = JsonSerializer.Serialize(snap, PetState.Json);
        Assert.Contains("\"lastArrivedAt\":null", json);
        var back = JsonSerializer.Deserialize<PetSyncSnapshot>(json, PetState.Json)!;
        Assert.Equal(snap.State, back.State);
        Assert.Equal(snap.Devices, back.Devices);
        Assert.Equal((snap.QuietUntil, snap.Reminders), (back.QuietUntil, back.Reminders));

        // The payload has no followYouEnabled or travel keys, so those fields take their defaults.
        var old = JsonSerializer.Deserialize<PetState>(
            """{"activeSkinId":"x","location":"iphone","holderDeviceId":"","version":1,"updatedBy":"","skinUpdatedBy":""}""", PetState.Json)!;
        Assert.True(old.FollowYouEnabled);
        Assert.Null(old.Travel);
    }

    [Fact]
    public void ServerStateMergesSkinByItsOwnVersionAndOlderStatesAreDropped()
    {
        // This engine is device pc-1 at version 5, wearing custom.slime set at 200 by itself.
        var engine = new PetPresenceEngine("pc-1", State(5, skin: "custom.slime", skinAt: 200, skinBy: "pc-1"));
        // A newer placement from another device carries an older skin: placement wins, skin stays ours.
        var notices = engine.ApplyServer(State(6, "mac", "mac-1", skin: "builtin.77art", skinAt: 100, skinBy: "mac-1"));
        // Version 6 wins placement and moves the pet to mac. Its skin time of 100 is older than
        // 200, so the skin stays custom.slime. Losing the pet from here raises a single
        // LostClaimWhileHere notice.
        Assert.Equal(("mac", "custom.slime", 6L), (engine.State.Location, engine.State.ActiveSkinId, engine.State.Version));
        Assert.IsType<PresenceNotice.LostClaimWhileHere>(Assert.Single(notices));
        Assert.IsType<LocalPetView.Window>(engine.View());

        // Version 4 is older than 6 and is dropped whole, even though its skin time of 999 is
        // newer.
        Assert.Empty(engine.ApplyServer(State(4, skin: "custom.old", skinAt: 999)));
        Assert.Equal(6, engine.State.Version);

        // Same skin time: the writer's device id breaks the tie the same way on every device.
        var tie = engine.ApplyServer(State(6, "mac", "mac-1", skin: "custom.zz", skinAt: 200, skinBy: "pc-2"));
        // At equal skin time 200, the writer pc-2 beats pc-1, so the skin switches and SkinSynced
        // is raised.
        Assert.Equal(new PresenceNotice.SkinSynced("custom.zz"), Assert.Single(tie));
        // A positive compare means the engine's skin, written by pc-2, ranks above pc-1's at the
        // same time.
        Assert.True(PetStateMerge.CompareSkin(engine.State, State(0, skinAt: 200, skinBy: "pc-1")) > 0);

        // A traveling state headed for windows/pc-1 is reported as incoming here, naming the
        // origin and the reason.
        var incoming = engine.ApplyServer(State(7, "traveling", "", travel: new PetTravel("mac", "mac-1", "windows", "pc-1", 1, "call")));
        Assert.Equal(new PresenceNotice.IncomingHere("mac", "call"), Assert.Single(incoming));
    }

    [Fact]
    public void FollowGateWaitsForARealAwayAndActiveCycleThenFiresOncePerVersion()
    {
        var gate = new ComputerFollowGate();
        var window = new LocalPetView.Window("mac", "mac-1");
        var state = State(3, "mac", "mac-1");
        bool Eval(double idle, bool screen = true, PetState? s = null) =>
            gate.Evaluate(s ?? state, window, 200, idle, screen, false, false, 1_000_000);

        // When the pet's view is Here, the gate never fires.
        Assert.False(gate.Evaluate(state, new LocalPetView.Here(), 200, 0, true, false, false, 0));
        Assert.False(Eval(0));            // left while here: must first go idle
        Assert.False(Eval(400));          // away seen
        Assert.True(Eval(5));             // back at the keyboard
        Assert.False(Eval(5));            // one attempt per version
        // A new version re-arms the gate for another attempt.
        Assert.True(Eval(5, s: state with { Version = 4 }));
        Assert.False(Eval(5, s: state with { Version = 5, LastArrivedAt = 900_000 })); // arrived < 5 min ago
        // Following disabled on the state blocks the gate.
        Assert.False(Eval(5, s: state with { Version = 6, FollowYouEnabled = false }));

        var away = new AwayFollow();
        // A reply whose note reads deviceAway arms a return. The next TakeReturnVersion hands back
        // the given version once and returns null afterwards.
        away.Sent(new IntentResponse(state with { Note = new PetNote("windows", "mac", "", 1, "deviceAway") }, true, ""));
        Assert.Equal(5, away.TakeReturnVersion(state with { Version = 5 }));
        Assert.Null(away.TakeReturnVersion(state with { Version = 6 })); // handed out once
    }

    private static readonly Uri Relay = new("https://relay.test");

    [Fact]
    public async Task RelayClientSignsTheExactBytesItSendsAndParsesTheReply()
    {
        // A fresh device key signs every request.
        var key = DeviceKey.Generate();
        var snap = new PetSyncSnapshot(State(9), []);
        // The stub answers GET with the serialized snapshot and any other method with a quietUntil
        // body, recording each request.
        var handler = new StubHandler(r => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(r.Method == HttpMethod.Get
                ? JsonSerializer.Serialize(snap, PetState.Json)
                : """{"quietUntil":123}""", Encoding.UTF8, "application/json"),
        });
        // The clock function returns 55, and this value later appears in the live authorization
        // string.
        using var client = new PresenceRelayClient(Relay, key, handler, () => 55);

        Assert.Equal(snap.State, (await client.FetchPet()).State);
        Assert.Equal(123, (await client.PutReminders(123)).QuietUntil);

        // The GET carries an empty body, and its signature must verify over method, path and those
        // exact bytes.
        var (get, getBody) = handler.Seen[0];
        Assert.Empty(getBody);
        Assert.True(Signature.Verifies(key.Public, Signature.Header(get), "GET", "/v1/me/pet", getBody));
        var (put, putBody) = handler.Seen[1];
        Assert.Equal("""{"quietUntil":123}""", Encoding.UTF8.GetString(putBody)); // no reminders key when none given
        Assert.True(Signature.Verifies(key.Public, Signature.Header(put), "PUT", "/v1/me/reminders", putBody));
        // The live authorization embeds the clock value 55 between spaces.
        Assert.Contains(" 55 ", client.LiveAuthorization());
    }

    [Fact]
    public async Task RelayErrorsCarryTheServerCodeAndAnUnknownPairingCodeIsNull()
    {
        // A 409 reply with error "stale" surfaces as RelayException carrying both the status and
        // the server's code.
        using var client = new PresenceRelayClient(Relay, DeviceKey.Generate(), StubHandler.Json(HttpStatusCode.Conflict, """{"error":"stale"}"""));
        var ex = await Assert.ThrowsAsync<RelayException>(() => client.Intent("call", "pc-1"));
        Assert.Equal((HttpStatusCode.Conflict, "stale"), (ex.Status, ex.Code));
        using var nullBody = new PresenceRelayClient(Relay, DeviceKey.Generate(), StubHandler.Json(HttpStatusCode.OK, "null"));
        // A literal JSON null body fails with code "empty" rather than returning null.
        Assert.Equal("empty", (await Assert.ThrowsAsync<RelayException>(() => nullBody.FetchPet())).Code);

        // An unknown pairing code (404) gives null. A valid body gives the owner and device id,
        // and an OK reply missing both throws.
        Assert.Null(await PresenceRelayClient.ClaimLink(Relay, "abc", StubHandler.Json(HttpStatusCode.NotFound, "")));
        Assert.Equal(("own-1", "pc-9"), await PresenceRelayClient.ClaimLink(Relay, "abc",
            StubHandler.Json(HttpStatusCode.OK, """{"owner":"own-1","deviceId":"pc-9"}""")));
        await Assert.ThrowsAsync<RelayException>(() => PresenceRelayClient.ClaimLink(Relay, "abc", StubHandler.Json(HttpStatusCode.OK, "{}")));
    }

    [Fact]
    public async Task LivePushReachesTheAppAndStoppingClosesTheSocket()
    {
        // Binding to port 0 lets the OS choose a free port, which is released so that HttpListener
        // can take it.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        // The live connection targets the listener, and the request must arrive on /v1/me/live.
        var live = new LiveConnection(new PresenceRelayClient(new Uri(url), DeviceKey.Generate()));
        var got = new TaskCompletionSource<PetState>();
        live.StateReceived += s => got.TrySetResult(s);
        live.Start();

        var ctx = await listener.GetContextAsync();
        Assert.Equal("/v1/me/live", ctx.Request.Url!.AbsolutePath);
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        // The server pushes a text frame of the form {"state": …}, and StateReceived must deliver
        // version 3 within 9 s.
        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { state = State(3) }, PetState.Json), WebSocketMessageType.Text, true, default);
        Assert.Equal(3, (await got.Task.WaitAsync(TimeSpan.FromSeconds(9))).Version);
        // The receive is started before disposal so that the close frame is observed. Disposing
        // must close the socket with NormalClosure.
        var closing = ws.ReceiveAsync(new byte[64], default);
        await live.DisposeAsync();
        Assert.Equal(WebSocketCloseStatus.NormalClosure, (await closing.WaitAsync(TimeSpan.FromSeconds(9))).CloseStatus);
    }
}
