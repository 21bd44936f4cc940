namespace AP
{
    /// <summary>
    /// Levenberg-Marquardt solver: finds x[1..n] that minimises F(x) = f[1]^2 + ... + f[m]^2.
    /// A derived class gives the functions f[1..m] and their Jacobian.  Arrays are 1-based, as in AlgLib.
    /// </summary>
    public abstract class LevenbergMarquardt
    {
        /// <summary>
        /// Computes fvec[1..m] and the Jacobian fjac[1..m, 1..n] at x[1..n].
        /// </summary>
        protected abstract void funcvecjac(int n, int m, double[] x, double[] fvec, double[,] fjac);

        /// <summary>
        /// Minimises F from the starting point x, which holds the result on return.
        /// Each step tried first undamped (Gauss-Newton), then with more damping until F falls.
        /// </summary>
        /// <param name="maxits">The most steps tried.</param>
        /// <param name="info">-1 wrong parameters; 1 relative decrease of F &lt;= epsf; 2 step &lt;= epsx;
        /// 4 gradient &lt;= epsg; 5 maxits steps tried.</param>
        public void levenbergmarquardtminimize(int n, int m, ref double[] x, double epsg, double epsf, double epsx, int maxits, ref int info)
        {
            if (n < 1 || m < 1 || x == null || x.Length <= n || epsg < 0 || epsf < 0 || epsx < 0 || maxits < 0)
            {
                info = -1;
                return;
            }

            double[] fvec = new double[m + 1];
            double[,] fjac = new double[m + 1, n + 1];
            double[] fvec_new = new double[m + 1];
            double[,] fjac_new = new double[m + 1, n + 1];
            double[] x_new = new double[n + 1];
            double[] gradient = new double[n + 1];
            double[] step = new double[n + 1];
            double[,] normal = new double[n + 1, n + 1];
            double lambda = 0.0;

            funcvecjac(n, m, x, fvec, fjac);
            double f = SumOfSquares(fvec, m);

            info = 5;
            for (int its = 0; its < maxits; its++)
            {
                // gradient J'f, and normal matrix J'J + lambda * I
                double gradient_max = 0.0;
                double diagonal_max = 0.0;
                for (int i = 1; i <= n; i++)
                {
                    gradient[i] = 0.0;
                    for (int k = 1; k <= m; k++)
                    {
                        gradient[i] += fjac[k, i] * fvec[k];
                    }
                    gradient_max = System.Math.Max(gradient_max, System.Math.Abs(gradient[i]));

                    for (int j = 1; j <= n; j++)
                    {
                        normal[i, j] = 0.0;
                        for (int k = 1; k <= m; k++)
                        {
                            normal[i, j] += fjac[k, i] * fjac[k, j];
                        }
                    }
                    diagonal_max = System.Math.Max(diagonal_max, normal[i, i]);
                    normal[i, i] += lambda;
                }
                if (gradient_max <= epsg)
                {
                    info = 4;
                    return;
                }

                double f_new = double.NaN;
                double x_norm = 0.0;
                double step_norm = 0.0;
                bool solved = Solve(n, normal, gradient, step);
                if (solved)
                {
                    for (int i = 1; i <= n; i++)
                    {
                        x_new[i] = x[i] + step[i];
                        x_norm += Math.Sqr(x[i]);
                        step_norm += Math.Sqr(step[i]);
                    }
                    x_norm = System.Math.Sqrt(x_norm);
                    step_norm = System.Math.Sqrt(step_norm);
                    funcvecjac(n, m, x_new, fvec_new, fjac_new);
                    f_new = SumOfSquares(fvec_new, m);
                }

                if (!(f_new < f))
                {
                    // rejected: damp the next step more
                    if (solved && step_norm <= epsx * (x_norm + epsx))
                    {
                        info = 2;
                        return;
                    }
                    lambda = (lambda == 0.0) ? 0.001 * diagonal_max : 10.0 * lambda;
                    continue;
                }

                // accepted
                double decrease = f - f_new;
                for (int i = 1; i <= n; i++)
                {
                    x[i] = x_new[i];
                }
                double[] fvec_old = fvec;
                fvec = fvec_new;
                fvec_new = fvec_old;
                double[,] fjac_old = fjac;
                fjac = fjac_new;
                fjac_new = fjac_old;
                lambda /= 10.0;

                if (decrease <= epsf * f)
                {
                    info = 1;
                    return;
                }
                f = f_new;
                if (step_norm <= epsx * (x_norm + epsx))
                {
                    info = 2;
                    return;
                }
            }
        }

        private static double SumOfSquares(double[] fvec, int m)
        {
            double sum = 0.0;
            for (int k = 1; k <= m; k++)
            {
                sum += Math.Sqr(fvec[k]);
            }
            return sum;
        }

        /// <summary>
        /// Solves normal * step = -gradient by factoring normal = L D L'; false if normal is not positive definite.
        /// </summary>
        private static bool Solve(int n, double[,] normal, double[] gradient, double[] step)
        {
            double[,] l = new double[n + 1, n + 1];
            double[] d = new double[n + 1];
            for (int j = 1; j <= n; j++)
            {
                d[j] = normal[j, j];
                for (int k = 1; k < j; k++)
                {
                    d[j] -= Math.Sqr(l[j, k]) * d[k];
                }
                if (d[j] <= Math.MachineEpsilon * normal[j, j])
                {
                    return false;
                }
                for (int i = j + 1; i <= n; i++)
                {
                    double s = normal[i, j];
                    for (int k = 1; k < j; k++)
                    {
                        s -= l[i, k] * l[j, k] * d[k];
                    }
                    l[i, j] = s / d[j];
                }
            }

            for (int i = 1; i <= n; i++)
            {
                step[i] = -gradient[i];
                for (int k = 1; k < i; k++)
                {
                    step[i] -= l[i, k] * step[k];
                }
            }
            for (int i = n; i >= 1; i--)
            {
                step[i] /= d[i];
                for (int k = i + 1; k <= n; k++)
                {
                    step[i] -= l[k, i] * step[k];
                }
            }
            return true;
        }
    }
}
