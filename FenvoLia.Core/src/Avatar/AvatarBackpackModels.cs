/*
 * Immutable records that System.Text.Json maps to and from camelCase JSON: a list of packs with
 * their files, a download grant with size and digest, and a locally installed avatar entry.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Avatar;

/// <summary>
/// The JsonPropertyName attributes fix the JSON keys, so renaming a parameter leaves the format
/// unchanged.
/// </summary>
public sealed record AvatarPackFileEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>
/// DeliveredAt is nullable, so a null or absent deliveredAt reads as null.
/// </summary>
public sealed record AvatarPackRecord(
    [property: JsonPropertyName("packId")] string PackId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("catName")] string CatName,
    [property: JsonPropertyName("deliveredAt")] double? DeliveredAt,
    [property: JsonPropertyName("files")] IReadOnlyList<AvatarPackFileEntry> Files);

public sealed record AvatarPackListResponse(
    [property: JsonPropertyName("packs")] IReadOnlyList<AvatarPackRecord> Packs);

/// <summary>
/// ExpiresAt is a double, while InstalledAtMs below is a whole long.
/// </summary>
public sealed record AvatarDownloadTicketResponse(
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("expiresAt")] double ExpiresAt,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("sha256")] string Sha256);

public sealed record InstalledWindowsAvatar(
    [property: JsonPropertyName("packId")] string PackId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("catName")] string CatName,
    [property: JsonPropertyName("installedAtMs")] long InstalledAtMs);
