/*
 * Solves 3×3 linear systems by Gaussian elimination with partial pivoting and back substitution,
 * and diagonalises symmetric 3×3 matrices with cyclic Jacobi rotations. The two methods share no
 * state. Each works on its own copy of the input (an augmented array or a clone), so the caller's
 * arrays are left unchanged.
 */
using System;

namespace Measurements
{
    /// <summary>
    /// Dense 3×3 linear algebra: solving a linear system, and finding the eigenvalues and
    /// eigenvectors of a symmetric matrix.
    /// </summary>
    public static class MatrixSolver
    {
        /// <summary>
        /// Returns false with a null solution when a pivot falls below 1e-20, which treats singular
        /// or nearly singular matrices as unsolvable.
        /// </summary>
        public static bool SolveLinear(double[,] matrix, double[] rightHandSide, out double[] solution)
        {
            var augmented = new double[3, 4];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) augmented[r, c] = matrix[r, c];
                augmented[r, 3] = rightHandSide[r];
            }

            for (int col = 0; col < 3; col++)
            {
                // Partial pivoting picks the largest magnitude in the column to limit rounding.
                // For example, with column values 0.001, 5 and -7 it picks the third row.
                int pivot = col;
                for (int r = col + 1; r < 3; r++)
                    if (Math.Abs(augmented[r, col]) > Math.Abs(augmented[pivot, col])) pivot = r;

                // The pivot is already the largest remaining entry, so if it is tiny, the whole
                // rest of the column is effectively zero.
                if (Math.Abs(augmented[pivot, col]) < 1e-20) { solution = null; return false; }

                if (pivot != col)
                    for (int c = 0; c < 4; c++)
                    {
                        var t = augmented[col, c];
                        augmented[col, c] = augmented[pivot, c];
                        augmented[pivot, c] = t;
                    }

                for (int r = col + 1; r < 3; r++)
                {
                    var factor = augmented[r, col] / augmented[col, col];
                    // The loop starts at col because the entries to its left are already zero in
                    // both rows.
                    for (int c = col; c < 4; c++) augmented[r, c] -= factor * augmented[col, c];
                }
            }

            solution = new double[3];
            // Back substitution runs upward because each row needs the unknowns below it, which
            // are already solved.
            for (int r = 2; r >= 0; r--)
            {
                var sum = augmented[r, 3];
                for (int c = r + 1; c < 3; c++) sum -= augmented[r, c] * solution[c];
                solution[r] = sum / augmented[r, r];
            }
            return true;
        }

        /// <summary>
        /// Diagonalise a symmetric 3×3 matrix by Jacobi rotations: the eigenvalues come out in
        /// <c>diagonal</c> and their eigenvectors as the columns of <c>vectors</c>.
        /// </summary>
        public static void Diagonalize(double[,] matrix, out double[] diagonal, out double[,] vectors)
        {
            var a = (double[,])matrix.Clone();
            var accumulated = new[,] { { 1.0, 0, 0 }, { 0, 1.0, 0 }, { 0, 0, 1.0 } };

            // The loop is capped at 50 sweeps, so input that converges poorly still returns, with
            // approximate values.
            for (int sweep = 0; sweep < 50; sweep++)
            {
                // Only the upper triangle is tested, because rotating both rows and columns keeps
                // the matrix symmetric.
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-18) break;

                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-30) continue;

                        // The rotation angle that zeroes a[p, q].
                        var t = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        // This takes the smaller root, so |t| ≤ 1 and the angle is at most 45°.
                        // With a[p,p] equal to a[q,q], t starts at 0 and becomes 1, giving cos =
                        // sin = 1/√2.
                        t = (t >= 0 ? 1 : -1) / (Math.Abs(t) + Math.Sqrt(t * t + 1));
                        var cos = 1 / Math.Sqrt(t * t + 1);
                        var sin = t * cos;

                        for (int i = 0; i < 3; i++)
                        {
                            var apI = a[i, p];
                            var aqI = a[i, q];
                            a[i, p] = cos * apI - sin * aqI;
                            a[i, q] = sin * apI + cos * aqI;
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            var api = a[p, i];
                            var aqi = a[q, i];
                            a[p, i] = cos * api - sin * aqi;
                            a[q, i] = sin * api + cos * aqi;
                        }
                        // Multiplying the same rotations into accumulated makes its columns the
                        // eigenvectors.
                        for (int i = 0; i < 3; i++)
                        {
                            var vip = accumulated[i, p];
                            var viq = accumulated[i, q];
                            accumulated[i, p] = cos * vip - sin * viq;
                            accumulated[i, q] = sin * vip + cos * viq;
                        }
                    }
            }

            // The eigenvalues come out unsorted, and AxisAnalyzer orders them itself.
            diagonal = new[] { a[0, 0], a[1, 1], a[2, 2] };
            vectors = accumulated;
        }
    }
}
