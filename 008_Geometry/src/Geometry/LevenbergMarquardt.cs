/*
 * Minimizes the sum of squared residuals of a caller-supplied model by damped Gauss-Newton
 * (Levenberg-Marquardt) steps. Solve asks the ModelEvaluator delegate for residuals and, when it
 * passes a non-null array, the Jacobian. It forms JᵀJ and Jᵀr, adds diagonal damping, and solves
 * the damped system with TrySolveLinear, a Gaussian elimination with partial pivoting. A step is
 * kept only if it lowers the cost. The length of the residuals array the caller passes sets the
 * residual count, and on return that array holds the residuals of the returned parameters.
 */
using System;

namespace Geometry
{
    /// <summary>
    /// Levenberg-Marquardt least-squares solver.
    /// </summary>
    internal static class LevenbergMarquardt
    {
        /// <summary>
        /// Caps the outer iterations; each one may call the model several times during its damping
        /// search.
        /// </summary>
        private const int MaxIterations = 100;
        /// <summary>
        /// Used both as the relative threshold on the cost decrease and as the relative threshold
        /// on the step length.
        /// </summary>
        private const double Tolerance = 1e-12;

        /// <summary>
        /// Levenberg-Marquardt algorithm to minimize the residual vector function
        /// </summary>
        public static double[] Solve(ModelEvaluator model,
            double[] initial,
            double[] residuals)
        {
            int paramCount = initial.Length;
            int residualCount = residuals.Length;                            // number of residuals
            // Cloned so the caller's initial guess is never overwritten.
            double[] parameters = (double[])initial.Clone();                // current parameters
            double[,] jacobian = new double[residualCount, paramCount];     // Jacobian J
            double[] trialResiduals = new double[residualCount];            // trial residuals
            double[] trial = new double[paramCount];                        // trial parameters
            double[,] normalMatrix = new double[paramCount, paramCount];    // JᵀJ
            double[] gradient = new double[paramCount];                     // Jᵀr

            // initial residuals and cost
            model(parameters, residuals, jacobian);
            double cost = SumOfSquares(residuals);

            // λ is not reset between iterations, so the damping reached in one iteration carries
            // into the next.
            double lambda = 0.001;                 // damping λ

            for (int iteration = 0; iteration < MaxIterations; iteration++)
            {
                // ---------------------------------------------------------------------
                // 1) Build normal equations from the current Jacobian ------------------
                // ---------------------------------------------------------------------
                for (int row = 0; row < paramCount; row++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < residualCount; k++)
                        sum += jacobian[k, row] * residuals[k];

                    gradient[row] = sum;

                    // JᵀJ is symmetric, so only the upper triangle is computed and then mirrored.
                    for (int col = row; col < paramCount; col++)
                    {
                        double product = 0.0;
                        for (int k = 0; k < residualCount; k++)
                            product += jacobian[k, row] * jacobian[k, col];

                        normalMatrix[row, col] = product;
                        normalMatrix[col, row] = product;
                    }
                }

                // ---------------------------------------------------------------------
                // 2) λ-search to get a successful step
                // ---------------------------------------------------------------------
                bool improved = false;
                // Each failed try multiplies λ by 10, so starting from 0.001 at most 19 tries run
                // before λ reaches 1e16 and the search gives up.
                while (lambda < 1e16)
                {
                    double[,] damped = new double[paramCount, paramCount];

                    // copy JᵀJ and add Marquardt damping to diagonal
                    for (int row = 0; row < paramCount; row++)
                        for (int col = 0; col < paramCount; col++)
                            damped[row, col] = normalMatrix[row, col] + (row == col ? lambda * Math.Max(normalMatrix[row, row], 1e-30) : 0.0);

                    // The step solves (JᵀJ + D)δ = Jᵀr, so subtracting it from the parameters
                    // moves them downhill.
                    if (!TrySolveLinear(damped, gradient, out double[] step))
                    {
                        lambda *= 10;  // ill-conditioned → increase damping then retry
                        continue;
                    }

                    // trial parameters
                    for (int i = 0; i < paramCount; i++)
                        trial[i] = parameters[i] - step[i];

                    // evaluate residuals only
                    model(trial, trialResiduals, null);
                    // The trial is evaluated with a null Jacobian, so a rejected trial costs only
                    // one residual pass.
                    double trialCost = SumOfSquares(trialResiduals);

                    if (trialCost < cost && !double.IsNaN(trialCost))
                    {
                        // check convergence --------------------------------------------
                        double stepNorm = 0.0, paramNorm = 0.0;
                        for (int i = 0; i < paramCount; i++)
                        {
                            stepNorm += step[i] * step[i];
                            paramNorm += trial[i] * trial[i];
                        }

                        // Converged when the relative cost drop is tiny; for example, cost 1.0 and
                        // trialCost 0.9999999999995 give a drop of 5e-13 ≤ 1e-12. It also counts
                        // as converged when the step length is tiny relative to the parameter
                        // norm.
                        bool converged = (cost - trialCost <= Tolerance * cost) || (Math.Sqrt(stepNorm) <= Tolerance * (Math.Sqrt(paramNorm) + Tolerance));

                        // accept
                        Array.Copy(trial, parameters, paramCount);
                        cost = trialCost;
                        // After a success λ shrinks tenfold, but never below 1e-12.
                        lambda = Math.Max(lambda / 10.0, 1e-12);

                        // Refreshes the residuals and Jacobian at the accepted point, so the next
                        // normal equations use them and an early return leaves matching residuals.
                        model(parameters, residuals, jacobian);
                        if (converged) return parameters;
                        improved = true;   // keep outer loop going
                        break;             // exit λ-search
                    }

                    // otherwise increase damping and retry
                    lambda *= 10;
                }

                // Stops when no λ below 1e16 gave a lower cost.
                if (!improved) break;      // could not improve within λ limits
            }

            // Re-evaluates at the final parameters so the caller's residuals array matches them.
            model(parameters, residuals, null);
            return parameters;
        }

        // helper: squared L2 norm
        private static double SumOfSquares(double[] values)
        {
            double sum = 0.0;
            foreach (double value in values) sum += value * value;
            return sum;
        }

        // helper: solves A*x = b  (n×n) -> x
        private static bool TrySolveLinear(double[,] matrix,
            double[] rhs,
            out double[] solution)
        {
            int n = rhs.Length;
            // The work is done on a copy, so the damped matrix and the gradient stay unchanged.
            double[,] augmented = new double[n, n + 1]; // augmented matrix [A | b]

            // build augmented matrix
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++) augmented[row, col] = matrix[row, col];
                augmented[row, n] = rhs[row];
            }

            // forward elimination w/ partial pivot
            for (int pivotCol = 0; pivotCol < n; pivotCol++)
            {
                // find pivot
                int pivotRow = pivotCol;
                for (int row = pivotCol + 1; row < n; row++)
                    if (Math.Abs(augmented[row, pivotCol]) > Math.Abs(augmented[pivotRow, pivotCol])) pivotRow = row;

                // A near-zero pivot means the matrix is singular; returning false makes Solve
                // raise λ and retry.
                if (Math.Abs(augmented[pivotRow, pivotCol]) < 1e-300) { solution = null; return false; }

                // swap rows
                if (pivotRow != pivotCol)
                    for (int col = 0; col <= n; col++)
                    {
                        double temp = augmented[pivotCol, col];
                        augmented[pivotCol, col] = augmented[pivotRow, col];
                        augmented[pivotRow, col] = temp;
                    }

                // eliminate below
                for (int row = pivotCol + 1; row < n; row++)
                {
                    double factor = augmented[row, pivotCol] / augmented[pivotCol, pivotCol];
                    for (int col = pivotCol; col <= n; col++)
                        augmented[row, col] -= factor * augmented[pivotCol, col];
                }
            }

            // back-substitution
            solution = new double[n];
            for (int row = n - 1; row >= 0; row--)
            {
                double sum = augmented[row, n];
                for (int col = row + 1; col < n; col++) sum -= augmented[row, col] * solution[col];
                // Back-substitution runs from the last row upward, so every solution[col] it uses
                // has already been computed.
                solution[row] = sum / augmented[row, row];
            }

            // A non-finite solution is reported as a failure, so Solve treats it like an
            // ill-conditioned system.
            foreach (double value in solution) if (double.IsNaN(value) || double.IsInfinity(value)) return false;
            return true;
        }

        /// <summary>
        /// The model fills r for the parameters p and, when J is not null, fills one Jacobian row
        /// per residual and one column per parameter.
        /// </summary>
        public delegate void ModelEvaluator(double[] p, double[] r, double[,] J);
    }
}
