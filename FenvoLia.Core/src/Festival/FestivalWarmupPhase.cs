/*
 * Names four festival warmup phases, implicitly numbered zero to three.
 */
namespace FenvoLia.Core.Festival;

/// <summary>节日预热阶段</summary>
public enum FestivalWarmupPhase
{
    BareTeaser,
    AmbientDecor,
    InteractiveProps,
    LiveFestival
}
