namespace FenvoLia.Core.Motion;

public enum InterruptLevel
{
    /// <summary>
    /// Ordered so higher values mean stronger interrupts. Ambient is below System at -1.
    /// </summary>
    Ambient = -1,
    System = 0,
    User = 1,
    Physical = 2
}
