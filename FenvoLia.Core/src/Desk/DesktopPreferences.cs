/*
 * Keeps desktop equipment, window size, sound, language, update and easter-egg settings, stored as
 * indented camel-case JSON. Load deserializes the file and then calls Normalize, which resolves
 * ids through the catalog, clamps values and drops window sizes outside their allowed ranges. Save
 * runs Normalize on the live instance before it writes. Errors are swallowed in both directions:
 * Load falls back to normalized defaults, and a failed Save is abandoned. The properties marked
 * JsonIgnore are not stored; they map the stored string and int fields to enum views.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FenvoLia.Core.Avatar;
using FenvoLia.Core.L10n;

namespace FenvoLia.Core.Desk;

/// <summary>本体装備・インタフェース設定の永続化。</summary>
public sealed class DesktopPreferences
{
    /// <summary>
    /// Load and Save share these options, so property names such as TreeId are written and read
    /// back as treeId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    public string TreeId { get; set; } = "tree1";

    public string MatId { get; set; } = "mat2";

    public string WandId { get; set; } = "wand3";

    public List<string> AccessoryIds { get; set; } = [];

    /// <summary>アクセサリー id → 背景の横空間（-1 左寄せ .. 1 右寄せ）。</summary>
    public Dictionary<string, double> AccessoryPositions { get; set; } = [];

    public string IconStyle { get; set; } = "paw";

    /// <summary>最後に取得した絵アバター skin の updatedAt（オフライン再表示用の目安）。</summary>
    public long LocalSkinUpdatedAtMs { get; set; }

    /// <summary>PC のおでかけ window サイズ（論理 ≒ DIP）。null は OS 任せ。</summary>
    public double? DenWidth { get; set; }

    public double? DenHeight { get; set; }

    /// <summary>旧小窓（980×720 未満）を見た場合はサイズを破棄して 2 へ移行する。</summary>
    public int DenSizeVersion { get; set; }

    /// <summary>非アクティブ時に先頭画像なら透過操作窓。</summary>
    public bool PassThroughMode { get; set; }

    /// <summary>新規バディの初回ヒント表示を 1 回に留める。</summary>
    public bool PassThroughHintShown { get; set; }

    /// <summary>初回セットアップ（両画面）完了。MVP は未完了なら welcome 窓を案内する。</summary>
    public bool OnboardingCompleted { get; set; }

    public string? DismissedUpdateVersion { get; set; }

    public bool UseOzUnit { get; set; }

    public int LilyEasterEggStage { get; set; }

    public int LilyDodgeCount { get; set; }

    [JsonIgnore]
    public LilyEasterEggStage ParsedLilyEasterEggStage
    {
        get => LilyEasterEggPolicy.Clamp(LilyEasterEggStage);
        // The stage is assigned first because the allowed dodge count is clamped against the new
        // stage.
        set
        {
            LilyEasterEggStage = (int)value;
            LilyDodgeCount = LilyEasterEggPolicy.ClampDodgeCount(value, LilyDodgeCount);
        }
    }

    [JsonIgnore]
    public bool CatGrassUnlocked => LilyEasterEggPolicy.IsCatGrassUnlocked(ParsedLilyEasterEggStage);

    /// <summary>空き容量 20% 未満の初回ヒントを表示済み（CatReactivePolicy）。</summary>
    public bool FreeNearCapHintShown { get; set; }

    /// <summary>
    /// desktop.json に無い旧データ等で欠けた設定を既定値で埋める。
    /// <see cref="Load"/> が自動で呼ぶ。
    /// </summary>
    public void Normalize()
    {
        TreeId = DesktopCatalog.ResolveTree(TreeId).Id;
        // "none" is kept as an explicit choice of no mat, and an id the catalog cannot resolve
        // falls back to "mat2".
        MatId = MatId == "none"
            ? "none"
            : DesktopCatalog.ResolveMat(MatId)?.Id ?? "mat2";
        WandId = DesktopCatalog.ResolveWand(WandId).Id;
        AccessoryIds = DesktopCatalog.SanitizeAccessories(AccessoryIds);
        AccessoryPositions ??= [];
        IconStyle = DesktopCatalog.IconStyleKey(DesktopCatalog.ParseIconStyle(IconStyle));
        // Ids that map to an avatar pack are kept as trimmed text; any other id is replaced by the
        // catalog's resolved skin.
        LocalSkinId = AvatarPackStore.PackIdFromSkinId(LocalSkinId) is not null
            ? LocalSkinId.Trim()
            : DesktopCatalog.ResolveSkin(LocalSkinId).Id;
        // A blank value or "system" in any letter case becomes "system"; any other value becomes a
        // normalized language tag.
        Language =
            string.IsNullOrWhiteSpace(Language) || string.Equals(Language, "system", StringComparison.OrdinalIgnoreCase)
            ? "system"
            : WinL10n.NormalizeLanguageTag(Language);
        SoundVolume = SoundPolicy.ClampVolume(SoundVolume);
        // One-time migration: with DenSizeVersion 0 and a stored width of 900, both dimensions are
        // cleared. The version is then set to 2, so this block does not run again.
        if (DenSizeVersion < 2)
        {
            if ((DenWidth.HasValue && DenWidth.Value < 980) || (DenHeight.HasValue && DenHeight.Value < 720))
            {
                DenWidth = null;
                DenHeight = null;
            }

            DenSizeVersion = 2;
        }

        // This range check runs on every normalize; a width of 1400 or 700 becomes null, which
        // leaves the size to the OS.
        if (DenWidth.HasValue && (DenWidth.Value < 760 || DenWidth.Value > 1360))
        {
            DenWidth = null;
        }

        if (DenHeight.HasValue && (DenHeight.Value < 560 || DenHeight.Value > 940))
        {
            DenHeight = null;
        }

        // The stage is clamped before the dodge count so that the count is checked against a valid
        // stage.
        LilyEasterEggStage = (int)LilyEasterEggPolicy.Clamp(LilyEasterEggStage);
        LilyDodgeCount = LilyEasterEggPolicy.ClampDodgeCount(ParsedLilyEasterEggStage, LilyDodgeCount);
    }

    public static DesktopPreferences Load(string path)
    {
        try
        {
            // A missing file, a JSON null literal or any exception all fall through to a fresh,
            // normalized default instance.
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<DesktopPreferences>(
                    File.ReadAllText(path),
                    JsonOpts);
                if (loaded is not null)
                {
                    loaded.Normalize();
                    return loaded;
                }
            }
        }
        catch
        {
            // 壊れた JSON は既定で続行
        }

        var fresh = new DesktopPreferences();
        fresh.Normalize();
        return fresh;
    }

    public void Save(string path)
    {
        try
        {
            // Normalize mutates this instance, so after Save the caller sees the repaired values.
            Normalize();
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so directory creation is skipped.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch
        {
            // I/O 失敗時は端末軸の保存を放棄
        }
    }

    [JsonIgnore]
    public DesktopIconStyle ParsedIconStyle
    {
        get => DesktopCatalog.ParseIconStyle(IconStyle);
        set => IconStyle = DesktopCatalog.IconStyleKey(value);
    }

    public string LocalSkinId { get; set; } = "builtin.77art";

    public string Language { get; set; } = "system";

    public bool SoundEnabled { get; set; } = true;

    /// <summary>
    /// This default matches SoundPolicy.DefaultVolume.
    /// </summary>
    public double SoundVolume { get; set; } = 0.65;

    public bool AutoCheckUpdates { get; set; } = true;
}
