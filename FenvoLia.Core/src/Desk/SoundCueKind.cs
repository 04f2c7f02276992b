/*
 * Names five sound cue kinds, implicitly numbered from zero.
 */
namespace FenvoLia.Core.Desk;

/// <summary>音效提示类型。</summary>
public enum SoundCueKind
{
    Pat,
    Drink,
    Stretch,
    Ball,
    Unbox
}
