using System;
using System.Diagnostics; // for stopwatch

namespace LocationEngine
{
	/// <summary>
	/// A class to test the location estimator
	/// </summary>
	internal class LocationEstimator_Test
	{
		/// <summary>
		/// The rssi location estimator
		/// </summary>
		private LocationEstimator le;

		/// <summary>
		/// Constructor
		/// </summary>
		public LocationEstimator_Test() 
		{
			// The default constructor runs the five small cases at verbosity 3.
			LocationEstimator_RunTest( false );
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public LocationEstimator_Test(bool speed_test) 
		{
			LocationEstimator_RunTest( speed_test );
		}

		/// <summary>
		/// Runs the estimation test, or the speed test.
		/// </summary>
		/// <param name="speed_test">True to run the speed test</param>
		private void LocationEstimator_RunTest( bool speed_test )
		{
			le = new LocationEstimator();
			if ( speed_test )
			{
				SpeedTest();
				return;
			}

			int verbosity = 3;  // with verbose level 2 or above, the result is printed
			SmallTest( verbosity );
		}

		/// <summary>
		/// SmallTest without verbosity
		/// </summary>
		public void SmallTest()
		{
			int verbosity = 0;
			SmallTest( verbosity );
		}

		/// <summary>
		/// SmallTest with a given verbosity
		/// </summary>
		/// <param name="verbose">Verbosity.</param>
		public void SmallTest( int verbose )
		{
			// Test all test cases
			for( int i=0; i < 5; i++ )
			{	
				// Indices 0..4 match the five rows of rssi_distances.
				SmallTest( verbose, i);
			}
		}

		/// <summary>
		/// SmallTest with specific test case verbosity
		/// </summary>
		/// <param name="verbose">Verbosity. </param>
		/// <param name="testNo">Testno.</param>
		public void SmallTest( int verbose, int testNo )
		{
			// Int32.MaxValue stands for "all anchors" once clamped below.
			int nAnchors = Int32.MaxValue;  // it will be reduced to the number of anchors
			SmallTest(verbose, testNo, nAnchors);
		}

		/// <summary>
		/// SmallTest with specific test case verbosity and possibility to use a smaller data set
		/// </summary>
		/// <param name="verbose">Verbosity.</param>
		/// <param name="testNo">Testno.</param>
		/// <param name="nAnchors">Number of anchors to use as data set.</param>
		public void SmallTest( int verbose, int testNo, int nAnchors )
		{
			// Define 4 anchor coordinates
			double[,] anchors = new double[,] { { 1, 0, 0 },
												{ 0, 1, 0 },
												{ 0, 0, 1 },
												{ 1, 1, 1 } };

			// define 5 test cases of rssi distances from different distances 
			double[][] rssi_distances = 	new double[][]  {   
																new double [4] {0.010, 0, 0, 0},				// Anchors close to the tag
																new double [4] {0.003, 0.003, 0.003, 0.003},	// Anchors close to the tag
																new double [4] {0.3, 0.3, 0.3, 0.3},			// Anchors an average distance.
																new double [4] {0.5, 0.5, 0.5, 0.5},			// Small average distances
																new double [4] {0.86,0.86,0.86,0.86}			// Star-like configuration.
															};

			// Weights for the test data
			double[] weights = new double[] {1, 1, 1, 1};

			// Number crunching
			double[] target = new double[3];

			// Requests above the 4 defined anchors are clamped to 4. testNo must be 0..4 to index
			// rssi_distances.
			if ( nAnchors > anchors.GetLength(0) ) 
				nAnchors = anchors.GetLength(0);

			// With all anchors, the arrays are passed directly. Otherwise the first nAnchors rows
			// of anchors, weights and distances are copied.
			if (nAnchors == anchors.GetLength(0)) 
			{
				// target is passed by ref and reused; the estimate is not checked here.
				le.EstimateLocation_Test(anchors, rssi_distances[testNo], weights, ref target, verbose);
			}
			else 
			{
				double[,] ancrs     = new double[nAnchors,3];
				double[]   weightss = new double[nAnchors];
				double[]   dists    = new double[nAnchors];

				for (int k=0; k<nAnchors; k++) 
				{
					for (int j=0; j<3; j++) 
					{
						ancrs[k,j] = anchors[k,j];
					}
					weightss[k] =   weights[k];
					dists[k] =  rssi_distances[testNo][k];
				}
				le.EstimateLocation_Test(ancrs, dists, weightss, ref target, verbose);
			}
		}

		/// <summary>
		/// Speed test the SmallTest
		/// </summary>
		private void SpeedTest() 
		{
			// Each of the three rounds runs test case 3 ten thousand times at verbosity 0.
			SpeedTest(10000);
		}

		/// <summary>
		/// Speed test the SmallTest
		/// </summary>
		/// <param name="m">Number of executions per round</param>
		private void SpeedTest(int m) 
		{
			Console.WriteLine( "Speed test 1 ..." );
			Stopwatch sw = Stopwatch.StartNew();
			for ( int i = 0; i < m; i++ )
			    SmallTest(0,3);

			sw.Stop();


			Console.WriteLine( "Speed test 1 ... DONE" );
			Console.WriteLine( "Speed test 2 ..." );
			Stopwatch sw2 = Stopwatch.StartNew();
			for ( int i = 0; i < m; i++ )
			    SmallTest(0,3);

			sw2.Stop();

			Console.WriteLine( "Speed test 2 ... DONE" );
			Console.WriteLine( "Speed test 3 ..." );
			Stopwatch sw3 = Stopwatch.StartNew();
			for ( int i = 0; i < m; i++ )
			    SmallTest(0,3);

			sw3.Stop();
			Console.WriteLine( "Speed test 3 ... DONE" );

			Console.WriteLine( "Total time: {0},{1},{2} (ms)", sw.ElapsedMilliseconds,
				                                                 sw2.ElapsedMilliseconds,
				                                                 sw3.ElapsedMilliseconds );
			// Milliseconds divided by m, times 1000, give microseconds per run: 2500 ms over 10000
			// runs gives 250.0 us. The float cast keeps the division from being integer division.
			Console.WriteLine( "Time per execution: {0:F1}, {1:F1}, {2:F1} (us)", (float)sw.ElapsedMilliseconds/m*1000,
				                                                                    (float)sw2.ElapsedMilliseconds/m*1000,
				                                                                    (float)sw3.ElapsedMilliseconds/m*1000 );
		}
	}
}
