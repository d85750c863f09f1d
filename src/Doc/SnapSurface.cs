/*
 * Turns splats into a triangle mesh for snapping. Splats are kept only when they are not hidden,
 * the top byte of their colour is at least 128, and their centre lies inside the unit box.
 * Outliers are then dropped by covariance trace, the rest are subsampled to a per-detail budget,
 * and three triangles are appended per splat to the caller's mesh. Append does nothing when Budget
 * returns zero.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GaussianSplat.Data;
using GaussianSplat.Doc;

namespace GaussianSplat.Doc
{
    // Builds a coarse triangle surface from the visible splats inside a box, used for snapping.
    internal static class SnapSurface
    {
        const double PatchSigma = 0.6;   // patch radius in standard deviations along the two widest axes

        public static int Budget(SnapDetail detail)
        {
            switch (detail)
            {
                case SnapDetail.Low: return 20_000;
                case SnapDetail.Medium: return 60_000;
                case SnapDetail.High: return 150_000;
                case SnapDetail.VeryHigh: return 400_000;
                case SnapDetail.Max: return 600_000;
                default: return 0;
            }
        }

        public static void Append(Mesh mesh, SplatData data, Transform boxToLocal, byte[] hidden, SnapDetail detail)
        {
            int budget = Budget(detail);
            if (budget == 0 || data == null) return;
            // The inverse takes each splat centre into box coordinates, where it must lie between
            // 0 and 1 on every axis. A singular transform leaves the mesh untouched.
            if (!boxToLocal.TryGetInverse(out Transform localToBox)) return;

            var idx = new List<int>();
            float[] pos = data.Positions;
            float[] cov = data.Covariances;
            for (int i = 0; i < data.Count; i++)
            {
                if (hidden != null && hidden[i] != 0) continue;
                if (data.Colors[i] >> 24 < 128) continue;
                var p = localToBox * new Point3d(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                if (p.X < 0 || p.Y < 0 || p.Z < 0 || p.X > 1 || p.Y > 1 || p.Z > 1) continue;
                idx.Add(i);
            }
            if (idx.Count == 0) return;

            // Drop splats whose covariance trace exceeds four times the 90th percentile.
            var trace = new float[idx.Count];
            for (int k = 0; k < idx.Count; k++)
            {
                int c = idx[k] * 6;
                trace[k] = cov[c] + cov[c + 3] + cov[c + 5];
            }
            var sorted = (float[])trace.Clone();
            Array.Sort(sorted);
            // With 11 candidates the index is (int)(0.9 * 10) = 9, the second-largest trace. Any
            // trace above four times that value is dropped.
            float tMax = sorted[(int)(0.9 * (sorted.Length - 1))] * 4f;

            var keep = new List<int>(idx.Count);
            for (int k = 0; k < idx.Count; k++)
                if (trace[k] <= tMax) keep.Add(idx[k]);

            // The step spreads the picks evenly. 150000 kept splats under a 60000 budget give step
            // 2.5, which takes indices 0, 2, 5, 7 and so on. With fewer splats than the budget,
            // step is 1 and every splat is used.
            double step = Math.Max(1.0, keep.Count / (double)budget);
            for (int j = 0, count = Math.Min(keep.Count, budget); j < count; j++)
            {
                int i = keep[(int)(j * step)];
                int c = i * 6;
                Eigen3.Solve(cov[c], cov[c + 1], cov[c + 2], cov[c + 3], cov[c + 4], cov[c + 5], out var vals, out var vecs);

                // Triangle fan: centre plus three points on the ellipse spanned by the two widest axes.
                var n = vecs[2] * (PatchSigma * Math.Sqrt(Math.Max(vals[2], 0.0)));
                var u = vecs[1] * (PatchSigma * Math.Sqrt(Math.Max(vals[1], 0.0)));
                var p = new Point3d(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);

                int v0 = mesh.Vertices.Count;
                mesh.Vertices.Add(p);
                for (int k = 0; k < 3; k++)
                {
                    // Angles of 0, 120 and 240 degrees place the three rim points evenly around
                    // the centre.
                    double angle = k * 2 * Math.PI / 3.0;
                    mesh.Vertices.Add(p + n * Math.Cos(angle) + u * Math.Sin(angle));
                }

                // Faces are indexed from v0, the vertex count before this splat was added, so
                // patches appended after existing geometry keep correct indices.
                mesh.Faces.AddFace(v0, v0 + 1, v0 + 2);
                mesh.Faces.AddFace(v0, v0 + 2, v0 + 3);
                mesh.Faces.AddFace(v0, v0 + 3, v0 + 1);
            }
        }
    }
}
