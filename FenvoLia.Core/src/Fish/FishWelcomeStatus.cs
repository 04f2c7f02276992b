using System.Text.Json.Serialization;

namespace FenvoLia.Core.Fish;

/// <summary>
/// First-time onboarding hints for fish messages (<c>GET /api/v1/fish/{id}/welcome-status</c>).
/// iOS builds the equivalent system prompt in <c>MessageService.buildSystemPrompt</c>.
/// </summary>
public sealed record FishWelcomeStatus(
    bool Start = false,
    bool Adopt = false,
    bool Desktop = false,
    bool FirstFriend = false)
{
    /// <summary>
    /// All flags default to false, so a key missing from the welcome-status payload reads as false.
    /// </summary>
    [JsonPropertyName("start")]
    public bool Start { get; init; } = Start;

    [JsonPropertyName("adopt")]
    public bool Adopt { get; init; } = Adopt;

    [JsonPropertyName("desktop")]
    public bool Desktop { get; init; } = Desktop;

    [JsonPropertyName("firstFriend")]
    public bool FirstFriend { get; init; } = FirstFriend;
}
