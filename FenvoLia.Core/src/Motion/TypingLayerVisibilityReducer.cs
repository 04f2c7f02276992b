namespace FenvoLia.Core.Motion;

/// <summary>
/// 桌面模式 typing 挂件层可见性与动画路由的核心规律（WPF 侧仅作为副作用执行）。
///
/// 关键不变量：
/// 1. 互动开始：必须申明目标 typing clip。HD 的 <see cref="TypingLayerVisibilityEvent.PresentLayered"/> 为多数规则的起点；Idle.sit 等非
///    Layered 入口也可先进入 <see cref="TypingLayerVisibilityEvent.PresentTransitionWithLiveTail"/>（临时共显）。
/// 2. 互动结束：离开 idle/types overlay seam，但保留最后 HD tail 局部淡出至完全不可见。
/// 3. 边缘 react：stop/scenter 后保持 typingActive、overlay Hidden、断开 PausableMediaTimeline；
///    <see cref="TypingLayerVisibilityEvent.PresentSingleFrame"/> 处理单帧冻结。
///
/// 设计约束：
/// - tail fade 内的 SwitchClip 只更新 stage，不清空 HD 可见性
/// - 非 TailFadeOnly 上的 <see cref="TypingLayerVisibilityEvent.SwitchToStageClip"/>：一律 Hidden。
///   TailFadeOnly 上仅 idle.sit 原地切 SwitchClip 保留尾效，其它 clip 激活 Hidden。
/// - debug idle（UI 动画检查器）覆盖 typing 时：非 HD（SVG/遗留）仍按原规律 typing→idle→静态；
///   HD 同 clip 仅换 MediaTimeline，不走 Hidden/桥接淡入淡出（见 DesktopModeTypingCoordinator.ContinueDebugIdle）。
/// </summary>
public static class TypingLayerVisibilityReducer
{
    public static TypingLayerVisibilityState Reduce(TypingLayerVisibilityState state, TypingLayerVisibilityEvent ev)
    {
        switch (ev.Kind)
        {
            case TypingLayerVisibilityEventKind.PresentLayered:
                return new TypingLayerVisibilityState(TypingLayerVisibilityMode.Layered, ev.ClipId, 1);

            case TypingLayerVisibilityEventKind.PresentTransitionWithLiveTail:
                return new TypingLayerVisibilityState(TypingLayerVisibilityMode.TransitionWithLiveTail, ev.ClipId, 1);

            case TypingLayerVisibilityEventKind.PresentSingleFrame:
                return new TypingLayerVisibilityState(TypingLayerVisibilityMode.SingleFrame, null, 0);

            case TypingLayerVisibilityEventKind.UpdateTailFade:
            {
                // 非 TailFadeOnly 模式下，tail fade 不得覆盖共显为 TailFadeOnly。
                if (state.Mode != TypingLayerVisibilityMode.TailFadeOnly)
                    return state;

                // NaN or infinite opacity counts as 0 and hides the layer; finite values are
                // clamped to [0, 1].
                var opacity = double.IsFinite(ev.Opacity) ? Math.Clamp(ev.Opacity, 0.0, 1.0) : 0.0;
                // At or below 0.001 the tail counts as invisible and the state collapses to
                // Hidden, so the clip id is dropped.
                return opacity <= 0.001
                    ? TypingLayerVisibilityState.Hidden
                    : new(TypingLayerVisibilityMode.TailFadeOnly, state.ActiveKeysClipId, opacity);
            }

            case TypingLayerVisibilityEventKind.ReleaseTyping:
                if (!ev.Immediate && ev.KeepTailForFade)
                {
                    // typing→桌宠：下层 DotNetSvg stage 已可见（React/显式 stage 入口先行 idle/static），
                    // HD key tail 用 idle seam 淡出盖住 DotNetSvg 切换缝隙；不立刻 Hidden。
                    var clipId = state.ActiveKeysClipId;
                    // A tail needs a clip to fade; a null clip or a SingleFrame/Hidden mode falls
                    // through to Hidden.
                    if (clipId is not null
                        && state.Mode is TypingLayerVisibilityMode.Layered
                            or TypingLayerVisibilityMode.TransitionWithLiveTail
                            or TypingLayerVisibilityMode.TailFadeOnly)
                    {
                        // A tail already partly faded resumes from its current opacity, e.g. 0.4
                        // stays 0.4; an opacity of 0.001 or less restarts at 1.0.
                        var fromOpacity = state.TailOpacity > 0.001 ? Math.Min(1.0, state.TailOpacity) : 1.0;
                        return new(TypingLayerVisibilityMode.TailFadeOnly, clipId, fromOpacity);
                    }
                }

                return TypingLayerVisibilityState.Hidden;

            case TypingLayerVisibilityEventKind.SwitchToStageClip:
                // HD 只交给 idle.sit 的「原地 + 尾效」入口（IsSitIdleClipId）；其它 stage clip 交棒时不留 tail。
                if (state.Mode == TypingLayerVisibilityMode.TailFadeOnly
                    && IsSitIdleClipId(ev.ClipId))
                {
                    // Returns the state unchanged, so the fade keeps its clip and opacity across
                    // the stage switch.
                    return state;
                }

                return TypingLayerVisibilityState.Hidden;

            case TypingLayerVisibilityEventKind.SwitchSkin:
            // SwitchSkin, FinishToStatic, EvictPool, HidePet and any unknown kind all reset to
            // Hidden.
            default:
                return TypingLayerVisibilityState.Hidden;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match; null is never a sit idle clip.
    /// </summary>
    public static bool IsSitIdleClipId(string? clipId)
        => clipId is "idle.sit.a" or "idle.sit.b" or "sitidle" or "slowblink";
}
