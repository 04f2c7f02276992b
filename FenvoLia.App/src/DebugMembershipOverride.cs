namespace FenvoLia.App;

/// <summary>调试用会员形态覆盖。</summary>
internal enum DebugMembershipOverride
{
    /// <summary>不覆盖。</summary>
    FollowServer = 0,

    /// <summary>仅界面按高级版。</summary>
    ForcePro = 1,

    /// <summary>仅界面按标准版（免费机能）。</summary>
    ForceFree = 2,
}
