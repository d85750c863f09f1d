namespace GaussianSplat.Data;

/// <summary>Up-axis convention of the source file.</summary>
public enum UpAxis
{
    /// <summary>
    /// Values are fixed integers, so their numeric order must stay stable.
    /// </summary>
    ZUp = 0,
    YUp = 1,
    YDown = 2
}
