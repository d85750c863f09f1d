namespace GaussianSplat.Data;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

/// <summary>
/// Finds the world up-axis that best fits the splat scene: RANSAC plane fit to the
/// visible splat centres, with PCA refinement and horizon validation.
/// </summary>
public static class Placement
{
    /// <summary>
    /// Returns a transform that moves the model so that its floor sits on the world XY
    /// plane, level with world gravity. False when no floor could be identified.
    /// </summary>
    public static bool TryLevel(SplatData data, byte[]? hidden, Transform model,
        out Transform leveling, out double tiltDegrees)
    {
        leveling = Transform.Identity;
        tiltDegrees = 0;
        // At most about 150,000 sampled visible centres; fewer than 100 is too little to fit a
        // floor.
        var world = SampleWorld(data, hidden, model, 150_000);
        if (world.Count < 100) return false;
        var bb = new BoundingBox(world);
        double diag = bb.Diagonal.Length;
        if (diag <= 0) return false;
        double tol = diag * 0.004; // ~0.4 % of the scene extent

        // Fixed seed makes leveling repeatable: the same scene and transform always give the same
        // result.
        var rng = new Random(12345);
        var sub = new List<Point3d>();
        // Inlier counting runs on about 20,000 points to keep 1500 iterations affordable; the full
        // sample is used again for refinement.
        int stride = Math.Max(1, world.Count / 20_000);
        for (int i = 0; i < world.Count; i += stride) sub.Add(world[i]);

        // Cosine of 45 degrees; a candidate normal with |Z| below this is more wall than floor and
        // is skipped.
        double maxTilt = Math.Cos(45 * Math.PI / 180);
        int best = 0;
        var bestN = Vector3d.Unset;
        var bestPoint = Point3d.Unset;
        // RANSAC: candidate planes from random triples, accepted when their normal is
        // within 45 degrees of the Z axis.
        for (int it = 0; it < 1500; it++)
        {
            var d0 = world[rng.Next(world.Count)];
            var d1 = world[rng.Next(world.Count)];
            var d2 = world[rng.Next(world.Count)];
            var n = Normalized(Vector3d.CrossProduct(d1 - d0, d2 - d0));
            if (n.IsZero || Math.Abs(n.Z) < maxTilt) continue;
            int inliers = 0, above = 0, below = 0;
            foreach (var p in sub)
            {
                var dist = (p - d0) * n;
                if (Math.Abs(dist) < tol) inliers++;
                else if (dist > 0) above++;
                else below++;
            }
            // A true floor has nearly everything on one side; more than 15 % on both sides means
            // the plane cuts through the scene.
            if (Math.Min(above, below) > sub.Count * 0.15) continue; // a slab, not a floor
            if (inliers > best) { best = inliers; bestN = n; bestPoint = d0; }
        }
        // Requires at least 5 % of the subsample on the winning plane, otherwise no floor is
        // reported.
        if (best < sub.Count * 0.05) return false;

        var inl = new List<Point3d>();
        // Inliers are taken from the full sample, not the subsample, so the PCA fit uses every
        // nearby point.
        foreach (var p in world) if (Math.Abs((p - bestPoint) * bestN) < tol) inl.Add(p);
        var centroid = Point3d.Origin;
        foreach (var p in inl) centroid += p;
        centroid /= inl.Count;
        double sxx = 0, sxy = 0, sxz = 0, syy = 0, syz = 0, szz = 0;
        foreach (var p in inl)
        {
            var d = p - centroid;
            sxx += d.X * d.X; sxy += d.X * d.Y; sxz += d.X * d.Z;
            syy += d.Y * d.Y; syz += d.Y * d.Z; szz += d.Z * d.Z;
        }
        // The eigenvector of the smallest eigenvalue of the inlier scatter is the direction of
        // least spread, the refined plane normal.
        Eigen3.Solve(sxx, sxy, sxz, syy, syz, szz, out _, out var eigenvectors);
        var normal = eigenvectors[0];
        // Eigenvector sign is arbitrary; first orient it toward +Z before the horizon check
        // decides.
        if (normal.Z < 0) normal = -normal;

        // Horizon check: most of the scene lies above the floor, so flip the normal when
        // more points lie below the fitted plane than above it.
        int above2 = 0, below2 = 0;
        foreach (var p in world)
        {
            double dist = (p - centroid) * normal;
            if (dist > tol) above2++; else if (dist < -tol) below2++;
        }
        if (below2 > above2) normal = -normal;

        normal = Normalized(normal);
        // Clamp guards Acos against rounding just past 1; e.g. normal.Z = 0.985 gives about 9.9
        // degrees.
        tiltDegrees = Math.Acos(Math.Clamp(normal.Z, -1, 1)) * 180 / Math.PI;
        // Rotating about the floor centroid keeps that point fixed, so its rotated Z is the floor
        // height to remove.
        var preRotation = RotationTo(normal, Vector3d.ZAxis, centroid);

        // Re-centre horizontally on the cloud's extent and put the floor centroid on z = 0.
        var rotated = new List<Point3d>(world.Count);
        foreach (var p in world) rotated.Add(preRotation * p);
        var rb = new BoundingBox(rotated);
        var floorCentroid = preRotation * centroid;
        var center = Transform.Identity;
        // Horizontal centring uses the bounding box midpoint of the rotated cloud, not the floor
        // centroid.
        center.M03 = -(rb.Min.X + rb.Max.X) / 2;
        center.M13 = -(rb.Min.Y + rb.Max.Y) / 2;
        center.M23 = -floorCentroid.Z;
        // Applied right to left: rotate upright first, then translate.
        leveling = center * preRotation;
        return true;
    }

    /// <summary>
    /// Axis-aligned bounding box of the non-ignored splats, trimmed from the outside by a
    /// fraction on each side and with a small padding so the splats stay inside.
    /// </summary>
    public static Transform WorldAlignedBox(SplatData data, byte[]? hidden, Transform model, double trim)
    {
        var world = SampleWorld(data, hidden, model, 200_000);
        // The box is built in world space and mapped back through the inverse, so a singular model
        // transform returns identity.
        if (world.Count == 0 || !model.TryGetInverse(out var inverse)) return Transform.Identity;
        var lo = Point3d.Origin;
        var hi = Point3d.Origin;
        var values = new double[world.Count];
        for (int axis = 0; axis < 3; axis++)
        {
            for (int i = 0; i < world.Count; i++) values[i] = world[i][axis];
            Array.Sort(values);
            // Percentile clipping: with trim 0.01 and 1001 values the bounds are values[10] and
            // values[990].
            lo[axis] = values[(int)(trim * (values.Length - 1))];
            hi[axis] = values[values.Length - 1 - (int)(trim * (values.Length - 1))];
        }
        // Padding is 1 % of the box diagonal plus a tiny constant so a flat or single-point cloud
        // still gets a non-zero box.
        double pad = (hi - lo).Length * 0.01 + 1e-6;
        var box = Transform.Identity;
        box.M00 = hi.X - lo.X + 2 * pad; box.M03 = lo.X - pad;
        box.M11 = hi.Y - lo.Y + 2 * pad; box.M13 = lo.Y - pad;
        box.M22 = hi.Z - lo.Z + 2 * pad; box.M23 = lo.Z - pad;
        // Maps the unit cube to the padded world box and then into the model's own space.
        return inverse * box;
    }

    /// <summary>
    /// Returns the zero vector for degenerate input so callers can test IsZero instead of getting
    /// NaN.
    /// </summary>
    static Vector3d Normalized(Vector3d v)
    {
        double n = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        return n > 1e-300 ? new Vector3d(v.X / n, v.Y / n, v.Z / n) : new Vector3d(0, 0, 0);
    }

    /// <summary>Transform that rotates direction <paramref name="from"/> onto
    /// <paramref name="to"/> about the given centre point.</summary>
    static Transform RotationTo(Vector3d from, Vector3d to, Point3d center)
    {
        var axis = Vector3d.CrossProduct(from, to);
        double s = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
        double c = from * to;
        var r = Transform.Identity;
        // Parallel or antiparallel directions leave the cross product near zero with no usable
        // axis.
        if (s < 1e-12)
        {
            if (c > 0) return r;
            // Antiparallel case: a half turn about X maps -Z onto +Z.
            r.M11 = -1; r.M22 = -1; // 180 degree turn
        }
        else
        {
            var k = new Vector3d(axis.X / s, axis.Y / s, axis.Z / s);
            double t = 1 - c;
            // Rodrigues rotation matrix about unit axis k with cos c and sin s.
            r.M00 = c + k.X * k.X * t;
            r.M01 = k.X * k.Y * t - k.Z * s;
            r.M02 = k.X * k.Z * t + k.Y * s;
            r.M10 = k.Y * k.X * t + k.Z * s;
            r.M11 = c + k.Y * k.Y * t;
            r.M12 = k.Y * k.Z * t - k.X * s;
            r.M20 = k.Z * k.X * t - k.Y * s;
            r.M21 = k.Z * k.Y * t + k.X * s;
            r.M22 = c + k.Z * k.Z * t;
        }
        // The translation column makes the rotation leave the centre point where it is.
        var p = r * center;
        r.M03 = center.X - p.X;
        r.M13 = center.Y - p.Y;
        r.M23 = center.Z - p.Z;
        return r;
    }

    /// <summary>Sample of the visible splat centres, transformed to world space.</summary>
    static List<Point3d> SampleWorld(SplatData data, byte[]? hidden, Transform model, int max)
    {
        // Stride sampling, so the result holds about max points; e.g. 450,000 splats with max
        // 150,000 keeps every third.
        int stride = Math.Max(1, data.Count / max);
        var pts = new List<Point3d>(Math.Min(data.Count, max) + 1);
        var p = data.Positions;
        for (int i = 0; i < data.Count; i += stride)
        {
            // Skips hidden splats, splats with alpha below 64 of 255, and non-finite positions;
            // only X is tested for finiteness.
            if ((hidden is not null && hidden[i] != 0) || (data.Colors[i] >> 24) < 64 ||
                !float.IsFinite(p[i * 3])) continue;
            pts.Add(model * new Point3d(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]));
        }
        return pts;
    }
}
