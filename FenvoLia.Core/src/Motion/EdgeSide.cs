/*
 * Names the two edge sides: Left is zero, Right is one.
 */
namespace FenvoLia.Core.Motion;

public enum EdgeSide
{
    Left,
    Right
}
