namespace FenvoLia.Core.Motion;

public enum InterruptLevel
{
    /// <summary>
    /// Ordered so higher values mean stronger interrupts. Ambient is below System at -1; None, the
    /// level of a plain play that any leveled request outranks, is below Ambient at -2.
    /// </summary>
    None = -2,
    Ambient = -1,
    System = 0,
    User = 1,
    Physical = 2
}
