/*
 * Names five festival gift origins, implicitly numbered from zero.
 */
namespace FenvoLia.Core.Festival;

/// <summary>节日礼物来源</summary>
public enum FestivalGiftOrigin
{
    WatchStand,
    IphoneDen,
    FriendVisit,
    WebsiteEgg,
    InsSecretCode
}
