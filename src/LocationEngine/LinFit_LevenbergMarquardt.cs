namespace Linfit.Levenbergmarquardt
{
	///<summary>Fits the line y = p[1]*x + p[2] through the points (x, y) for LinFit.</summary>
	public class LinFit_LevenbergMarquardt : AP.LevenbergMarquardt
	{
		public double[] x;
		public double[] y;

		protected override void funcvecjac(int n, int m, double[] p, double[] fvec, double[,] fjac)
		{
			for (int i = 1; i <= m; i++)
			{
				fvec[i] = p[1] * x[i - 1] + p[2] - y[i - 1];
				fjac[i, 1] = x[i - 1];
				fjac[i, 2] = 1.0;
			}
		}
	}
}
