using System;

namespace LocationEngine.Levenbergmarquardt
{
    // Trilateration for the LocationEstimator: finds the tag coordinates x[1..3] that minimise the weighted
    // squares of (distance from x to anchor i - distance measured to anchor i).
    class levenbergmarquardt : AP.LevenbergMarquardt
    {
        /// <summary>
        /// Solver arrays x, fvec and fjac start at 1, while the anchor, weight and distance arrays
        /// start at 0, hence the i - 1 and j - 1 below.
        /// </summary>
        public double[] Weights;
        public double[,] AnchorCoordinates;  // [m, 3]
        public double[] DistanceMeasured;

        protected override void funcvecjac(int n, int m, double[] x, double[] fvec, double[,] fjac)
        {
            for (int i = 1; i <= m; i++)
            {
                double distance = 0.0;
                for (int j = 1; j <= n; j++)
                {
                    distance += AP.Math.Sqr(x[j] - AnchorCoordinates[i - 1, j - 1]);
                }
                distance = Math.Sqrt(distance);
                // The solver squares fvec, so scaling by the root applies the full weight: a
                // weight of 4 doubles the residual.
                double weight = Math.Sqrt(Weights[i - 1]);

                fvec[i] = weight * (distance - DistanceMeasured[i - 1]);
                for (int j = 1; j <= n; j++)
                {
                    // On the anchor itself the distance has no slope: that row stays zero
                    fjac[i, j] = (distance == 0.0) ? 0.0 : weight * (x[j] - AnchorCoordinates[i - 1, j - 1]) / distance;
                }
            }
        }
    }
}
