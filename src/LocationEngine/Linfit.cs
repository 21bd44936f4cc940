using System;

namespace Linfit
{
	#region Exceptions
	///<summary>This exception is thrown when fewer than 2 points are passed in.</summary>
	public class InsufficientDataException : ArgumentException
	{
		public InsufficientDataException(int n)
			:base("Need at least 2 incoming data points, got " + n + ".") {}
	}
	///<summary>This exception is thrown when the X and Y vectors are not the same length.</summary>
	public class DimensionalityException : ArgumentException
	{
		public DimensionalityException(int m, int n)
			:base("Dimension of data vectors must be the same; were " + m + " and " + n + ".") {}
	}
	#endregion

	#region LinFit class
	///<summary>Class used to compute line of best fit.</summary>
	public class LinFit
	{
		/// <summary>
		/// The number of line parameters passed to the minimizer.
		/// </summary>
		const int n_2D = 2;
		Levenbergmarquardt.LinFit_LevenbergMarquardt lm;
		int verbose;

		///<summary>Compute line of best fit given incoming data points.</summary>
		///<param name="x">x-values of single line</param>
		///<param name="y">y-values of line</param>
		///<returns>double array containing the two fitted line parameters</returns>
		public double[] linfit(double[] x, double[] y)
		{
			// The default verbosity passed through is 1.
			return linfit(x, y, 1);
		}

		///<summary>Compute line of best fit given incoming data points.</summary>
		///<param name="x">x-values of single line</param>
		///<param name="y">y-values of line</param>
		///<param name="verbose">controls debug printing of Levenberg Marquardt class</param>
		///<returns>double array containing the two fitted line parameters</returns>
		public double[] linfit(double[] x, double[] y, int verbose)
		{
			this.verbose = verbose;
			//error checking
			if (x.Length != y.Length)
				throw new DimensionalityException(x.Length,y.Length);
			// A line needs at least two points.
			if (x.Length < 2)
				throw new InsufficientDataException(x.Length);
			for (int i = 0; i < x.Length; i++)
			{
				// NaN and infinite values are rejected before fitting, and the exception carries
				// the offending value.
				if (double.IsNaN(x[i]) || double.IsInfinity(x[i]))
					throw new NotFiniteNumberException(x[i]);
				if (double.IsNaN(y[i]) || double.IsInfinity(y[i]))
					throw new NotFiniteNumberException(y[i]);
			}

			this.lm = new Linfit.Levenbergmarquardt.LinFit_LevenbergMarquardt();
			lm.x = x;
			lm.y = y;

			//initial estimates for parameters of function to minimize
			double b = 0.0;
			double c = 0.0;
			// Only slots 1 and 2 hold parameters and are returned; slot 0 is left at 0.
			double[] par = new double[3];
			par[1] = b;
			par[2] = c;
			//some constants required by the algorithm
			double stoppingParameter = 0.0001;
			// All three stopping tolerances share the same value, 0.0001.
			double epsilon1 = stoppingParameter;
			double epsilon2 = stoppingParameter;
			double epsilon3 = stoppingParameter;
			// The minimizer is capped at 7 iterations.
			int maximumIterations = 7;
			int returnValue = 2;
			lm.levenbergmarquardtminimize (n_2D, x.Length, ref par, epsilon1, epsilon2, epsilon3, maximumIterations, ref returnValue);
			// A negative status from the minimizer becomes an ArgumentException with no message.
			if (returnValue < 0)
				throw new ArgumentException();

			return new double[] {par[1],par[2]};
		}
	}
#endregion

}
