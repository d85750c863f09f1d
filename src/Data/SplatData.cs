namespace GaussianSplat.Data;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

/// <summary>
/// Decoded splats as flat arrays indexed by splat number; every array is sized from Count at
/// construction.
/// </summary>
public sealed class SplatData
{
    /// <summary>DC spherical harmonic basis constant (Y_0^0).</summary>
    public const float ShC0 = 0.2820948f;
    /// <summary>Fixed-point scale of the int8 spherical harmonic coefficients.</summary>
    public const float ShQuant = 127f;

    /// <summary>Position of each splat centre (x, y, z interleaved).</summary>
    public float[] Positions { get; }
    /// <summary>3D covariance (upper triangle: xx, xy, xz, yy, yz, zz interleaved).</summary>
    public float[] Covariances { get; }
    /// <summary>Linear RGB colour packed as 0xAABBGGRR.</summary>
    public uint[] Colors { get; }
    public BoundingBox Bounds { get; private set; }
    public int Count { get; }

    /// <summary>View-dependent colour terms, only present when the source file provides them.</summary>
    public int ShDegree { get; private set; }
    /// <summary>
    /// Degree 1 gives 3 coefficients, 2 gives 8, 3 gives 15; the DC term is stored in Colors, not
    /// here.
    /// </summary>
    public int ShCoeffs => CoeffsForDegree(ShDegree);
    /// <summary>Per splat, per coefficient, 3 colour channels, int8 scale = ShQuant.</summary>
    public sbyte[]? Sh { get; private set; }

    public SplatData(int count)
    {
        Count = count;
        Positions = new float[count * 3];
        Covariances = new float[count * 6];
        Colors = new uint[count];
    }

    public static int CoeffsForDegree(int degree) => degree > 0 ? (degree + 1) * (degree + 1) - 1 : 0;

    public void AllocateSh(int degree)
    {
        // Degree is clamped to 0..3; at 0 Sh is null and SetSh must not be called.
        ShDegree = Math.Clamp(degree, 0, 3);
        Sh = ShDegree > 0 ? new sbyte[Count * ShCoeffs * 3] : null;
    }

    public void SetSh(int i, int k, int c, float v) =>
        Sh![(i * ShCoeffs + k) * 3 + c] = (sbyte)Math.Clamp((int)MathF.Round(v * ShQuant), -127, 127);

    public void Set(int i, float x, float y, float z, float sx, float sy, float sz,
        float qw, float qx, float qy, float qz, float r, float g, float b, float a)
    {
        int p = i * 3;
        Positions[p] = x; Positions[p + 1] = y; Positions[p + 2] = z;

        float qn = MathF.Sqrt(qw * qw + qx * qx + qy * qy + qz * qz);
        // A zero quaternion would divide by zero; it falls back to identity rotation.
        if (qn < 1e-12f) { qw = 1; qx = qy = qz = 0; }
        else { qw /= qn; qx /= qn; qy /= qn; qz /= qn; }

        // C = R * S, covariance = C * C^T; store the symmetric upper triangle.
        float r00 = 1 - 2 * (qy * qy + qz * qz), r01 = 2 * (qx * qy - qw * qz), r02 = 2 * (qx * qz + qw * qy);
        float r10 = 2 * (qx * qy + qw * qz), r11 = 1 - 2 * (qx * qx + qz * qz), r12 = 2 * (qy * qz - qw * qx);
        float r20 = 2 * (qx * qz - qw * qy), r21 = 2 * (qy * qz + qw * qx), r22 = 1 - 2 * (qx * qx + qy * qy);
        // Columns of the rotation scaled by sx, sy, sz form C = R*S, so the covariance is
        // R*S^2*R^T.
        float c0 = r00 * sx, c1 = r01 * sy, c2 = r02 * sz;
        float c4 = r10 * sx, c5 = r11 * sy, c6 = r12 * sz;
        float c8 = r20 * sx, c9 = r21 * sy, c10 = r22 * sz;
        int m = i * 6;
        // Order xx, xy, xz, yy, yz, zz matches the Covariances layout.
        Covariances[m + 0] = c0 * c0 + c1 * c1 + c2 * c2;
        Covariances[m + 1] = c0 * c4 + c1 * c5 + c2 * c6;
        Covariances[m + 2] = c0 * c8 + c1 * c9 + c2 * c10;
        Covariances[m + 3] = c4 * c4 + c5 * c5 + c6 * c6;
        Covariances[m + 4] = c4 * c8 + c5 * c9 + c6 * c10;
        Covariances[m + 5] = c8 * c8 + c9 * c9 + c10 * c10;

        Colors[i] = PackColor(r, g, b, a);
    }

    public static uint PackColor(float r, float g, float b, float a)
    {
        uint B(float v) => (uint)Math.Clamp((int)MathF.Round(v * 255), 0, 255);
        // Red sits in the low byte: r=1, a=0.5 packs to 0x800000FF.
        return B(r) | (B(g) << 8) | (B(b) << 16) | (B(a) << 24);
    }

    public static float Sigmoid(float v) => 1f / (1f + MathF.Exp(-v));

    public void ComputeBounds()
    {
        var bb = BoundingBox.Unset;
        if (Count > 0)
        {
            // Running extremes over the finite positions only.
            float xMin = float.MaxValue, yMin = float.MaxValue, zMin = float.MaxValue;
            float xMax = float.MinValue, yMax = float.MinValue, zMax = float.MinValue;
            var p = Positions;
            for (int i = 0; i < p.Length; i += 3)
            {
                float x = p[i], y = p[i + 1], z = p[i + 2];
                // Non-finite splats are left out so a single NaN cannot spoil the box.
                if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) continue;
                if (x < xMin) xMin = x;
                if (x > xMax) xMax = x;
                if (y < yMin) yMin = y;
                if (y > yMax) yMax = y;
                if (z < zMin) zMin = z;
                if (z > zMax) zMax = z;
            }
            // False only when no finite position was seen; Bounds then stays Unset.
            if (xMin <= xMax)
                bb = new BoundingBox(xMin, yMin, zMin, xMax, yMax, zMax);
        }
        Bounds = bb;
    }

    /// <summary>Transform from the file's native axes to Rhino's Z-up axes.
    /// Maps the naturally up axis of the file onto +Z.</summary>
    public static Transform AxisConversion(UpAxis up)
    {
        var t = Transform.Identity;
        switch (up)
        {
            case UpAxis.YUp: // (x, y, z) -> (x, -z, y), y-up right handed becomes z-up right handed
                // The new Y is -z and the new Z is y, so file +Y becomes Rhino +Z.
                t.M11 = 0; t.M12 = -1; t.M21 = 1; t.M22 = 0; break;
            case UpAxis.YDown: // (x, y, z) -> (x, z, -y)
                t.M11 = 0; t.M12 = 1; t.M21 = -1; t.M22 = 0; break;
        }
        return t;
    }

    /// <summary>Plain coloured cloud used as a fallback when the host model cannot
    /// render points as 3D gaussian splats.</summary>
    public PointCloud ToPointCloud()
    {
        var cloud = new PointCloud();
        var pts = new Point3d[Count];
        var cols = new System.Drawing.Color[Count];
        for (int i = 0; i < Count; i++)
        {
            pts[i] = new Point3d(Positions[i * 3], Positions[i * 3 + 1], Positions[i * 3 + 2]);
            uint c = Colors[i];
            // Alpha is forced to 255 because the fallback point cloud draws opaque points.
            cols[i] = System.Drawing.Color.FromArgb(255, (int)(c & 0xFF), (int)((c >> 8) & 0xFF), (int)((c >> 16) & 0xFF));
        }
        cloud.AddRange(pts, cols);
        return cloud;
    }
}
