using System;

namespace LocationEngine
{
	/// <summary>
	/// Summary description for LocationEstimator_BigTest.
	/// </summary>
	internal class LocationEstimator_BigTest
	{
		RssiDistanceMap rdm;
		AnchorManager am;
		AnchorDataManager adm;
		AnchorRssiSample[] ars_collection;
		private static double bounding_box_adder = 40;

		/// <summary>
		/// Unit test
		/// </summary>
		private Test.UnitTest test = new Test.UnitTest();

		/// <summary>
		/// Arbitrary received signal strengths
		/// </summary>
		sbyte [] test_rssi = new sbyte [] {-70, -60, -50, -40, -30, -20, -10, 0 };

		/// <summary>
		/// Arbitrary power received transmitter power
		/// </summary>
		sbyte tx_power = 20;

		public LocationEstimator_BigTest()
		{
			// Each anchor is sqrt(3 * 15^2), about 25.98, from the tag at (15,15,15). Equal RSSI
			// at all four anchors should therefore place the tag there.
			Coordinates [] anchorCoords = new Coordinates [] { new Coordinates(30.0,  0.0,  0.0),   
				                                                 new Coordinates( 0.0, 30.0,  0.0),
				                                                 new Coordinates( 0.0,  0.0, 30.0),
				                                                 new Coordinates(30.0, 30.0, 30.0) };
			rdm = RssiDistanceMap_Test.GetTestRssiDistanceMap();
			am = new AnchorManager();
			// Ids run 0..3 in insertion order. MakeLocationSample fetches anchors by GetAnchor(i)
			// for i below Count, so the ids must stay consecutive from 0.
			uint ii = 0;
			foreach ( Coordinates c in anchorCoords )
			{
				am.AddAnchor( new Anchor( ii, bounding_box_adder, c, rdm ) );
				ii++;
			}
			
			RunTest();

			test.PrintFails( "LocationEstimator_BigTest()" );
		}

		private void RunTest()
		{
			BigTest( 3 );
		}

		/// <summary>
		/// BigTest without verbosity.
		/// </summary>
		public void BigTest()
		{
			int verbosity = 0;
			BigTest( verbosity );
		}

		/// <summary>
		/// BigTest with a given verbosity.
		/// </summary>
		/// <param name="verbose">Verbosity level.</param>
		public void BigTest( int verbose )
		{
			LocationEstimator le = new LocationEstimator();
	
			// Random tag coordinates somewhere in the middle, equidistant to the anchors given the distances
			// in the test_rssi vector.  (Note that this works because the anchor locations above are selected to 
			// make the distance equal to the rssi.
			Coordinates tag_coords      = new Coordinates( 15.0, 15.0, 15.0 );

			// Make sure the samples differs from each other
			ulong  timestamp  = 14772900791844864000;   // a very large random number ;)

			// A fresh AnchorDataManager per rssi keeps each estimate independent of earlier
			// samples.
			foreach ( sbyte rssi in test_rssi )
			{
				timestamp += 120;   // add sample tick (1 second)
				// Make a location sample with this rssi value that we're iterating over
				LocationSample ls = MakeLocationSample( timestamp, rssi );

				// Add this to a data manager
				adm = new AnchorDataManager();
				adm.AddLocationSample( ls );
				// Every estimate starts from the origin.
				adm.SetTagLocation( new LocationEstimate( new Coordinates(0.0,0.0,0.0) ) );

				// Make an estimate on the tag coordinates
				Coordinates est_coords = le.EstimateLocation(adm).estimated_coordinates;
				
				// Test results with a resolution of 1.0.  Signals at -50 or weaker are not checked.
				if ( Test.NumericalTest.approximate( est_coords.getCoordinates(), tag_coords.getCoordinates(), 1.0 )
					|| rssi <= -50 )
				{
				   // Success!
				}
				else
				{
					// Things are bad...
					test.AddFail();
				}
			}
		}

		private LocationSample MakeLocationSample( ulong timestamp, sbyte rssi )
		{
			int numOfAnchors = am.Count();
			ars_collection = new AnchorRssiSample[numOfAnchors];
			for ( uint i = 0 ; i < numOfAnchors ;i++ )
			{
				// Every anchor gets the same rssi and tx_power, so the expected estimate is the
				// equidistant point.
				ars_collection[i] = new AnchorRssiSample( timestamp, rssi, tx_power, am.GetAnchor(i) );
			}

			return new LocationSample( ars_collection );
		}
	}
}
