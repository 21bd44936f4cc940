using System;

namespace Test
{
	/// <summary>
	/// The top level class for unit tests of the Rssi Location Engine.
	/// </summary>
	public class RunTests
	{
		/// <summary>
		/// Constructing RunTests runs only the speed tests and then waits for input; UnitTests must
		/// be called separately.
		/// </summary>
		public RunTests()
		{
			SpeedTests();
		}

		/// <summary>
		/// Run some speed tests.
		/// </summary>
		public void SpeedTests()
		{
		   new LocationEngine.LocationEstimator_Test(true);
		   Console.WriteLine("Done -- press <ENTER>");
		   // Blocks until console input arrives.
		   Console.Read();
		}

		/// <summary>
		/// Run some unit tests.
		/// </summary>
		public void UnitTests()
		{
			new LocationEngine.LocationEstimator_Test( false);
			new Linfit.Test.Linfit_Test();				 // test the linfit Dll first
			new LocationEngine.RssiDistanceMap_Test();   // test the rssi to distance map
			new LocationEngine.AnchorManager_Test();	 // test the anchor manager
			new LocationEngine.AnchorRssiSample_Test();  // test an rssi sample
			new LocationEngine.AnchorRssiData_Test();  // test an anchor rssi data sample
			new LocationEngine.LocationSample_Test();  // test location sample
			new LocationEngine.AnchorDataManager_Test();  // test anchor data manager
			new LocationEngine.LocationEstimator_BigTest();  // a big test
			new LocationEngine.CoordinateConversion_Test();  // coordinate conversion

			// Report total test fails
			UnitTest.PrintTotalFails();
		}
	}

	/// <summary>
	/// A class with helepful routines to make unit tests easy to write.
	/// </summary>
	public class UnitTest
	{
		/// <summary>
		/// Static, so it totals fails from every UnitTest instance for the life of the process,
		/// with no reset.
		/// </summary>
		static int totalTestFails;
		int testFails;

		/// <summary>
		/// Add a fail to the number of current and total fails.
		/// </summary>
		public void AddFail()
		{
		   testFails++;
		   totalTestFails++;
		}

		/// <summary>
		/// Get the fail string.
		/// </summary>
		public string FailString()
		{
			if (testFails>0)
				return string.Format("FAIL -- We had {0} test fails, {1} in total so far", testFails, totalTestFails);
			else
				return "SUCCESS -- No recorded test fails";
		}

		/// <summary>
		/// Print fails
		/// </summary>
		public void PrintFails(string caller)
		{
			Console.WriteLine("{0}: {1}", caller, FailString());
		}

		/// <summary>
		/// Static method for printing the total number of fails.
		/// </summary>
		public static void PrintTotalFails()
		{
			Console.WriteLine("Total test fails: {0}", totalTestFails);
		}
	}

	/// <summary>
	/// Very simple class to test approximate equality within a predefined resolution
	/// </summary>
	public static class NumericalTest
	{
		/// <summary>
		/// Default resolution for double approximation
		/// </summary>
		private const double default_resolution = 1e-15;

		/// <summary>
		/// Check if two doubles are equal within the default_resolution
		/// </summary>
		/// <param name="a">A double</param>
		/// <param name="b">A double</param>
		/// <returns>The approximate test</returns>
		public static bool approximate( double a, double b) 
		{
			// With 1e-15, values of magnitude 8 or more pass only when exactly equal, since
			// neighbouring doubles there lie further apart.
			return approximate(a, b, default_resolution);
		}

		/// <summary>
		/// Check if two vectors of doubles are equal within the default_resolution.  If two vectors
		/// don't have the same dimension, they are not approximate.
		/// </summary>
		/// <param name="a">A vector of doubles</param>
		/// <param name="b">A vector of doubles</param>
		/// <returns>The approximate test</returns>
		public static bool approximate( double[] a, double[] b) 
		{
			return approximate(a, b, default_resolution);
		}

		/// <summary>
		/// Check if two vectors of doubles are close with respect to the resolution.  If two vectors
		/// don't have the same dimension, they are not approximate.
		/// </summary>
		/// <param name="a">A vector of doubles</param>
		/// <param name="b">A vector of doubles</param>
		/// <param name="resolution">The resolution.</param>
		/// <returns>The approximate test</returns>
		public static bool approximate( double[] a, double[] b, double resolution) 
		{
			// Vectors of different length are never approximate, whatever the values.
			if ( a.Length != b.Length )
				return false;
			for ( int i=0; i<a.Length; i++)
				if (!approximate(a[i], b[i], resolution))
					return false;
			return true;
		}

		/// <summary>
		/// Check if two doubles are close with respect to the resolution.
		/// </summary>
		/// <param name="a">A double</param>
		/// <param name="b">A double</param>
		/// <returns>The approximate test</returns>
		public static bool approximate(double a, double b, double resolution) 
		{
			double dif = Math.Abs(a-b);
			// Strict comparison: with resolution 1.0, 15.0 against 16.0 fails but 15.0 against
			// 15.9 passes. NaN on either side always fails.
			if ( dif < resolution )
				return true;
			return false;
		}
	}
}
