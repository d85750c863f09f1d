namespace GaussianSplat.Data;
using System;

/// <summary>
/// Crop options of one splat object. The text form is kept in the object's user string
/// GaussianSplat.Crop and read back by Parse.
/// </summary>
public sealed class CropSettings
{
    /// <summary>Auto-crop strength whose floaters are hidden.</summary>
    public CropStrength Strength { get; set; } = CropStrength.Medium;
    /// <summary>True when the floaters found at Strength are hidden.</summary>
    public bool Floaters { get; set; }

    /// <summary>Uses the crop command's option words, e.g. "Strength=High, Floaters=Hide".</summary>
    public override string ToString() => $"Strength={Strength}, Floaters={(Floaters ? "Hide" : "Show")}";

    /// <summary>A missing or unreadable part keeps its default.</summary>
    public static CropSettings Parse(string? text)
    {
        var crop = new CropSettings();
        foreach (var part in (text ?? "").Split(','))
        {
            var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length != 2) continue;
            if (pair[0] == "Strength" && Enum.TryParse<CropStrength>(pair[1], out var strength)) crop.Strength = strength;
            else if (pair[0] == "Floaters") crop.Floaters = pair[1] == "Hide";
        }
        return crop;
    }
}
