using System;
using System.IO;
using FenvoLia.Core.Avatar;

namespace FenvoLia.Core.Clips;

/// <summary>
/// Which clips to play for a requested skin. A skin plays its own clips when
/// its folder holds a <c>clips.json</c>; otherwise it falls back to the
/// built-in animation set.
/// </summary>
public sealed record ResolvedSkinClips(
    string RequestedSkinId,
    string EffectiveSkinId,
    string ClipsDirectory,
    bool IsFallback);

/// <summary>
/// Resolution order is custom.* skins, then the built-in skin, then skin packs, then a per-skin
/// subfolder of the default folder, and finally the fallback. The first match wins.
/// </summary>
public static class SkinClipResolver
{
    /// <param name="requestedSkinId">As saved in options (<c>custom.*</c>, a built-in pack key, or <c>builtin.77art</c>).</param>
    /// <param name="defaultClipsDir">The bundled 77art clip folder, used for the built-in skin and as the fallback.</param>
    public static ResolvedSkinClips Resolve(
        string requestedSkinId,
        string defaultClipsDir,
        AvatarPackStore? avatarPacks = null,
        SkinPackStore? skinPacks = null)
    {
        // A blank or whitespace id is treated as the built-in skin, so the result always carries a
        // non-empty skin id.
        string skin = string.IsNullOrWhiteSpace(requestedSkinId) ? "builtin.77art" : requestedSkinId.Trim();

        // custom.* ids are checked case-sensitively and never reach the skin-pack or subfolder
        // lookups. Without clips they go straight to the fallback.
        if (skin.StartsWith("custom.", StringComparison.Ordinal))
        {
            string? dir = avatarPacks?.ClipsDirectoryForSkin(skin);
            if (!string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "clips.json")))
                return new ResolvedSkinClips(skin, skin, dir, IsFallback: false);

            return new ResolvedSkinClips(skin, "builtin.77art", defaultClipsDir, IsFallback: true);
        }

        // This check is case-insensitive, unlike the custom.* prefix, so a differently cased
        // built-in id still counts as no fallback.
        if (string.Equals(skin, "builtin.77art", StringComparison.OrdinalIgnoreCase))
            return new ResolvedSkinClips(skin, "builtin.77art", defaultClipsDir, IsFallback: false);

        string? packDir = skinPacks?.ClipsDirectoryForSkin(skin);
        if (!string.IsNullOrWhiteSpace(packDir) && File.Exists(Path.Combine(packDir, "clips.json")))
            return new ResolvedSkinClips(skin, skin, packDir, IsFallback: false);

        // The key is sanitized before it joins the path, so the skin id is not used raw as a
        // folder name.
        string scaledDefaultDir = Path.Combine(defaultClipsDir, SkinPackStore.SanitizeSkinKey(skin));
        if (File.Exists(Path.Combine(scaledDefaultDir, "clips.json")))
            return new ResolvedSkinClips(skin, skin, scaledDefaultDir, IsFallback: false);

        // IsFallback is only true when the requested skin asked for clips it does not have.
        return new ResolvedSkinClips(skin, "builtin.77art", defaultClipsDir, IsFallback: true);
    }
}
