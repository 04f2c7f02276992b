/*
 * Names five Lily easter egg stages, implicitly numbered zero to four.
 */
namespace FenvoLia.Core.Desk;

/// <summary>Lily 彩蛋阶段</summary>
public enum LilyEasterEggStage
{
    Initial,
    ConfiscatedFirst,
    ConfiscatedSecond,
    OfferCatGrass,
    Claimed
}
