/*
 * Exercises AnchorDataManager through checks that each record a failure on the shared UnitTest
 * instance instead of throwing, then prints the failures once all have run. The constructor does
 * the whole job: it builds three fixed samples, runs every check through RunTest and reports, so
 * creating the object is what runs the test. Each check makes its own fresh AnchorDataManager, so
 * no state carries over between checks apart from the shared fixture array.
 */
using System;
using System.Collections.Generic;
using Test;

namespace LocationEngine
{
    class AnchorDataManager_Test
    {
        AnchorRssiSample[] test_ars_data;



        UnitTest test = new UnitTest();

        public AnchorDataManager_Test()
        {
          
            // Anchors come from the test anchor manager, so GetAnchor(1) and GetAnchor(2) must
            // resolve there for the grouping checks to mean anything.
            AnchorManager am = AnchorManager_Test.GetTestAnchorManager();

            // Fixture shared by the checks: two samples for anchor 1 and one for anchor 2, so
            // adding them counts 3 samples and grouping gives 2 anchors.
            this.test_ars_data = new AnchorRssiSample[3];
                this.test_ars_data[0] = new AnchorRssiSample(10ul, -30, 20, am.GetAnchor(1));
                this.test_ars_data[1] = new AnchorRssiSample(20ul, -40, 20, am.GetAnchor(1));
                this.test_ars_data[2] = new AnchorRssiSample(30ul, -50, 20, am.GetAnchor(2));            

            RunTest();
            this.test.PrintFails("AnchorDataManager_Test()");
        }

        private void RunTest()
        {
            Test_Constructor();
            Test_AddLocationSample();
            Test_AddLocationSample_Null();
            Test_AddLocationSample_EmptySamples();
            Test_GetAnchorData();
            Test_GetAnchorDataFromEmpty();
            Test_TagLocation();
        }

         
        /// <summary>
        /// Only checks that construction does not throw.
        /// </summary>
        private void Test_Constructor()
        {
            new AnchorDataManager();            
        }

        private void Test_AddLocationSample()
        {
            AnchorDataManager adm = new AnchorDataManager();
            LocationSample ar_data = new LocationSample(this.test_ars_data);
            if (adm.AddLocationSample(ar_data) != 3)
            {
                test.AddFail();
            }
        }

        private void Test_AddLocationSample_Null()
        {
            AnchorDataManager adm = new AnchorDataManager();
            LocationSample ar_data = null;
            bool okay = false;
            try
            {
                adm.AddLocationSample(ar_data);
            }
            catch (ArgumentNullException)
            {
                okay = true;
            }
            if (!okay)
            {
                test.AddFail();
            }
        }

        private void Test_AddLocationSample_EmptySamples()
        {
            AnchorDataManager adm = new AnchorDataManager();
            UInt32 nsamples = 10;
            // A new array of ten elements holds only nulls; AddLocationSample skips null entries,
            // so the expected count is 0.
            AnchorRssiSample[] ar_samples = new AnchorRssiSample[nsamples];
            LocationSample ar_data = new LocationSample(ar_samples);
            if (adm.AddLocationSample(ar_data) != 0)
            {
                test.AddFail();
            }
        }

        private void Test_GetAnchorData()
        {
            AnchorDataManager adm = new AnchorDataManager();
            LocationSample ar_data = new LocationSample(this.test_ars_data);
            if (adm.AddLocationSample(ar_data) != 3)
            {
                test.AddFail();
            }
            List<AnchorRssiSample> ars = adm.GetAnchorData();
            if (ars == null)
            {
                test.AddFail();
                return;
            }
            // The three fixture samples cover two distinct anchors, and GetAnchorData returns one
            // consolidated sample per anchor, so 2 is expected.
            if (ars.Count != 2)
            {
                test.AddFail();
            }
        }

        private void Test_GetAnchorDataFromEmpty()
        {
            AnchorDataManager adm = new AnchorDataManager();
            // A zero-length array checks both that nothing is counted and that GetAnchorData
            // returns an empty list rather than null.
            LocationSample ar_data = new LocationSample(new AnchorRssiSample[0]);
            if (adm.AddLocationSample(ar_data) != 0)
            {
                test.AddFail();
            }
            List<AnchorRssiSample> ars = adm.GetAnchorData();
            if (ars == null)
            {
                test.AddFail();
                return;
            }
            if (ars.Count != 0)
            {
                test.AddFail();
            }
        }
        private void Test_TagLocation()
        {
            AnchorDataManager adm = new AnchorDataManager();
            // A new manager holds a default estimate, not null, so the coordinates inside it are
            // what is checked here.
            if (adm.GetTagLocationGuess().estimated_coordinates != null)
            {
                this.test.AddFail();
            }
            LocationEstimate loc1 = new LocationEstimate(new Coordinates(1, 2, 3));
            adm.SetTagLocation(loc1);
            // Compares with != to confirm the getter hands back the object just set.
            if (adm.GetTagLocationGuess() != loc1)
            {
                this.test.AddFail();
            }
            loc1 = new LocationEstimate(new Coordinates(0, 0, 0));
            adm.SetTagLocation(loc1);
            if (adm.GetTagLocationGuess() != loc1)
            {
                this.test.AddFail();
            }
            // Null is accepted as a location and must come back as null.
            adm.SetTagLocation(null);
            if (adm.GetTagLocationGuess() != null)
            {
                this.test.AddFail();
            }
        }
    }
}
