namespace BelteNix;

/// <summary>
/// Math.Clamp, which .NET Framework 4.8 does not have.
/// </summary>
internal static class Num
{
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
