namespace GaussianSplat.Data;
using System;
using System.Collections.Generic;

/// <summary>Floater mask of one asset at one strength.</summary>
public sealed class AutoCropResult
{
    /// <summary>One byte per splat; non-zero marks a floater.</summary>
    public byte[] Hidden { get; }
    /// <summary>Number of splats that are not hidden.</summary>
    public int Kept { get; }

    public AutoCropResult(byte[] hidden, int kept) { Hidden = hidden; Kept = kept; }
}

/// <summary>
/// Floater detection from the neighbour cloud of the splat centres. The centres are binned in a
/// uniform grid; a splat whose 27 surrounding cells hold only a small fraction of the scene's typical
/// neighbourhood is isolated from the dense scene and is hidden. Linear in the splat count and
/// deterministic; a higher strength only raises the fraction, so it hides at least what a lower one
/// hides.
/// </summary>
public static class AutoCrop
{
    /// <summary>Cell coordinates are kept within 21 bits each so three of them pack into a long.</summary>
    const int CellRange = (1 << 20) - 2;

    public static AutoCropResult Compute(SplatData data, CropStrength strength)
    {
        int n = data.Count;
        var hidden = new byte[n];
        var p = data.Positions;
        // At most about 100,000 centres are sampled for the percentiles and the median below.
        int stride = Math.Max(1, n / 100_000);

        // Robust extent: the 1st to 99th percentile on each axis, so far-off floaters do not stretch
        // the grid.
        var lo = new double[3];
        var hi = new double[3];
        var sample = new List<float>();
        for (int axis = 0; axis < 3; axis++)
        {
            sample.Clear();
            for (int i = 0; i < n; i += stride)
                if (IsFinite(p, i)) sample.Add(p[i * 3 + axis]);
            if (sample.Count == 0) break;
            sample.Sort();
            lo[axis] = sample[(int)(0.01 * (sample.Count - 1))];
            hi[axis] = sample[(int)(0.99 * (sample.Count - 1))];
        }

        // Cell edge of about two mean splat spacings over that extent; a flat axis counts as 1 % of
        // the widest one.
        double widest = Math.Max(hi[0] - lo[0], Math.Max(hi[1] - lo[1], hi[2] - lo[2]));
        double volume = 1;
        for (int axis = 0; axis < 3; axis++) volume *= Math.Max(hi[axis] - lo[axis], widest * 0.01);
        double cell = widest > 0 ? 2 * Math.Cbrt(volume / Math.Max(n, 1)) : 1;

        var keys = new long[n];
        var counts = new Dictionary<long, int>();
        for (int i = 0; i < n; i++)
        {
            keys[i] = -1;
            // Non-finite centres, and centres more than a million cells away, are floaters outright.
            if (!IsFinite(p, i)) { hidden[i] = 1; continue; }
            double cx = Math.Floor((p[i * 3] - lo[0]) / cell), cy = Math.Floor((p[i * 3 + 1] - lo[1]) / cell),
                cz = Math.Floor((p[i * 3 + 2] - lo[2]) / cell);
            if (Math.Abs(cx) > CellRange || Math.Abs(cy) > CellRange || Math.Abs(cz) > CellRange) { hidden[i] = 1; continue; }
            keys[i] = Pack((long)cx, (long)cy, (long)cz);
            counts[keys[i]] = counts.GetValueOrDefault(keys[i]) + 1;
        }

        // Splats in the 27 cells around each occupied cell, itself included.
        var around = new Dictionary<long, int>(counts.Count);
        foreach (var key in counts.Keys)
        {
            long cx = (key >> 42) - (1 << 20), cy = ((key >> 21) & 0x1FFFFF) - (1 << 20), cz = (key & 0x1FFFFF) - (1 << 20);
            int sum = 0;
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    for (long dz = -1; dz <= 1; dz++)
                        sum += counts.GetValueOrDefault(Pack(cx + dx, cy + dy, cz + dz));
            around[key] = sum;
        }

        // The typical neighbourhood is the median over the sampled splats.
        var typical = new List<int>();
        for (int i = 0; i < n; i += stride)
            if (keys[i] >= 0) typical.Add(around[keys[i]]);
        typical.Sort();
        double median = typical.Count > 0 ? typical[typical.Count / 2] : 0;
        double fraction = strength switch { CropStrength.Low => 0.02, CropStrength.Medium => 0.05, _ => 0.12 };
        double threshold = median * fraction;

        int kept = 0;
        for (int i = 0; i < n; i++)
        {
            if (keys[i] >= 0 && around[keys[i]] < threshold) hidden[i] = 1;
            if (hidden[i] == 0) kept++;
        }
        return new AutoCropResult(hidden, kept);
    }

    static bool IsFinite(float[] p, int i) =>
        float.IsFinite(p[i * 3]) && float.IsFinite(p[i * 3 + 1]) && float.IsFinite(p[i * 3 + 2]);

    static long Pack(long cx, long cy, long cz) =>
        ((cx + (1 << 20)) << 42) | ((cy + (1 << 20)) << 21) | (cz + (1 << 20));
}
