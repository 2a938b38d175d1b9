namespace Mirage.Core.Battle;

/// <summary>
/// Flag bits and source codes carried by a <see cref="HitEvent"/>.
/// </summary>
public static class HitFlags
{
    /// <summary>
    /// Flags combine in one ushort. Bits 0-7 are used and bits 8-15 are free.
    /// </summary>
    public const ushort Crit = 1 << 0;
    public const ushort Miss = 1 << 1;
    public const ushort Resist = 1 << 2;
    public const ushort Block = 1 << 3;
    public const ushort Derived = 1 << 4;
    public const ushort Kill = 1 << 5;
    public const ushort Dot = 1 << 6;
    public const ushort Reflect = 1 << 7;

    // The source of a hit.
    public const byte SrcSwing = 0;
    /// <summary>
    /// Source codes are distinct values, not bits. Compare them with ==, never by masking.
    /// </summary>
    public const byte SrcSomeone = 1;
    public const byte SrcSkill = 2;
    public const byte SrcDot = 3;
    public const byte SrcAreaDot = 4;
    public const byte SrcReflect = 5;
}
