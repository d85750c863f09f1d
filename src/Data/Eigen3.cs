/*
 * Finds the eigenvalues and eigenvectors of a symmetric 3x3 matrix by cyclic Jacobi rotations,
 * returned in ascending eigenvalue order. Placement feeds it a scatter matrix and takes the first
 * vector, the one with the smallest spread, as the plane normal.
 */
namespace GaussianSplat.Data;
using Rhino.Geometry;
using System;

static class Eigen3
{
    public static void Solve(double a00, double a01, double a02, double a11, double a12, double a22,
        out double[] values, out Vector3d[] vectors)
    {
        // The full symmetric matrix is rebuilt from the six upper-triangle inputs. v accumulates
        // every rotation, so its columns end up as the eigenvectors.
        var a = new double[,] { { a00, a01, a02 }, { a01, a11, a12 }, { a02, a12, a22 } };
        var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

        // At most 12 sweeps are run, stopping early once the off-diagonal magnitudes sum to almost
        // zero.
        for (int sweep = 0; sweep < 12; sweep++)
        {
            if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-30) break;
            for (int p = 0; p < 2; p++) for (int q = p + 1; q < 3; q++)
            {
                if (Math.Abs(a[p, q]) < 1e-300) continue;
                // t is the smaller root of t² + 2·tau·t − 1 = 0, the tangent of the angle that
                // zeroes a[p,q]. When tau is 0 (equal diagonal entries), t is 1, a 45 degree turn.
                var tau = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                var t = tau == 0 ? 1.0 : Math.Sign(tau) / (Math.Abs(tau) + Math.Sqrt(tau * tau + 1));
                var c = 1 / Math.Sqrt(t * t + 1);
                var s = t * c;
                for (int k = 0; k < 3; k++) { var g = a[k, p]; var h = a[k, q]; a[k, p] = c * g - s * h; a[k, q] = s * g + c * h; }
                for (int k = 0; k < 3; k++) { var g = a[p, k]; var h = a[q, k]; a[p, k] = c * g - s * h; a[q, k] = s * g + c * h; }
                for (int k = 0; k < 3; k++) { var g = v[k, p]; var h = v[k, q]; v[k, p] = c * g - s * h; v[k, q] = s * g + c * h; }
            }
        }

        var order = new[] { 0, 1, 2 };
        // Sorts the column indices by diagonal value. For example, diagonals 5, 0.1, 2 give the
        // order 1, 2, 0.
        Array.Sort(order, (x, y) => a[x, x].CompareTo(a[y, y]));
        values = new double[3];
        vectors = new Vector3d[3];
        for (int i = 0; i < 3; i++)
        {
            int j = order[i];
            values[i] = a[j, j];
            vectors[i] = new Vector3d(v[0, j], v[1, j], v[2, j]);
        }
    }
}
