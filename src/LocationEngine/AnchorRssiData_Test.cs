namespace LocationEngine
{
    // class to test AnchorRssiData.cs
    internal class AnchorRssiData_Test
    {
        private Test.UnitTest test;
        AnchorRssiData ard;
        AnchorRssiSample[] test_ars_data;
        ulong most_recent;
        Anchor good_anchor;
        Anchor bad_anchor;

        public AnchorRssiData_Test()
        {
            // The bad-anchor test relies on these two anchors being different objects.
            AnchorManager am = AnchorManager_Test.GetTestAnchorManager();
            good_anchor = am.GetAnchor(1);
            bad_anchor = am.GetAnchor(2);
            // generate some data with timestamps from 10-30
            test_ars_data = new AnchorRssiSample[3];
            // The first argument is the timestamp, because the test later compares GetARSamples'
            // timestamp with most_recent.
            test_ars_data[0] = new AnchorRssiSample(10,-30,20,good_anchor);
            most_recent = 20;
            test_ars_data[1] = new AnchorRssiSample(most_recent,-40,20,good_anchor);
            test_ars_data[2] = new AnchorRssiSample(30,-50,20,bad_anchor);

            test = new Test.UnitTest();
            // Building this object runs the whole suite and prints any failures.
            RunTest();

            test.PrintFails("AnchorRssiData_Test()");
        } // end constructor

        // run all the tests
        void RunTest()
        {
            // Every test makes its own AnchorRssiData, so no state is carried from one test to the
            // next.
            Test_Constructor();
            Test_AddSample();
            Test_AddBadSample();
            Test_GetSamples();
            Test_Prune();
        } // end RunTest()

        // test that the constructor works
        void Test_Constructor()
        {
            ard = new AnchorRssiData(good_anchor);

            if ( ard.anchor_handle == null)
            {
                test.AddFail();
            }
        } // end Test_Constructor

        // add a sample and test that it doesn't crash
        void Test_AddSample()
        {
            ard = new AnchorRssiData(good_anchor);
            ard.Add(test_ars_data[0]);
        } // end Test_AddSample()

        // add a sample produced from a different anchor
        // we expect an exception here
        void Test_AddBadSample()
        {
            // The container belongs to bad_anchor but the sample is from good_anchor, so Add must
            // throw.
            ard = new AnchorRssiData(bad_anchor);

            bool good_pass = false;
            try
            {
                ard.Add(test_ars_data[0]);
            }
            catch (BadAnchorException)
            {
                // Only BadAnchorException counts as a pass; any other exception escapes the test.
                good_pass = true;
            } // end catch

            if ( good_pass == false )
            {
                test.AddFail();
            } // end if didnt throw exception that we expect
        } // end Test_AddBadSample()

        void Test_GetSamples()
        {
            ard = new AnchorRssiData(good_anchor);

            AnchorRssiSample[] samples;

            ulong recent = 0;
            // test a data request we know will fail because we dont have anything
            // on file yet
            samples = ard.GetARSamples(out recent);

            // An empty store must give null for the newest-sample request.
            if (samples != null)
            {
                test.AddFail();
            } // end if its producing data we didnt expect

            // add a few samples and test that it gets the right samples for the time asked
            ard.Add(test_ars_data[0]);
            // The timestamps are added as 10 then 20, so the newest should be 20.
            ard.Add(test_ars_data[1]);

            samples = ard.GetARSamples(out recent);
            // A zero timestamp is what the empty case returns, so it marks a failed lookup.
            if ( recent < 1 )
            {
                test.AddFail();
            } // end if didn't return a valid timestamp

            if (recent != most_recent)
            {
                test.AddFail();
            } // end if getting wrong data

            if ( samples == null )
            {
                test.AddFail();
            } // end if haven't got data

            // 10 are asked for but only 2 are stored, so the result should be clamped to 2.
            int nds = 10;
            samples = ard.GetARSamples(nds);
            if ( samples == null )
            {
                test.AddFail();
                return;
            } // end if no samples

            if ( samples.Length != 2 )
            {
                test.AddFail();
            } // end if wrong number of samples
        } // end Test_GetSamples()

        // test that pruning works
        void Test_Prune()
        {
            ard = new AnchorRssiData(good_anchor);

            // test trying to prune when not enough data
            // and with no samples on file
            if (ard.Prune() < 0)
            {
                test.AddFail();
            } // end if returned fail message

            // test adding enough samples to get to the max we want to
            // keep and then start appending data
            for ( int i = 0; i < AnchorRssiData.MaxSamples; ++i )
            {
                ard.Add(test_ars_data[0]);

                // test that we have the right number of samples
                if ( ard.GetCount() != i+1 )
                {
                    test.AddFail();
                } // end if wrong number of samples
            } // end for however many samples we want in total

            // keep adding more data to see if its actually pruning the data
            for ( int i = 0; i < 10; ++i )
            {
                // add some data to the full list
                // we expect that it has enough data so it will prune old data
                ard.Add(test_ars_data[0]);

                // test that we still have the right number of samples
                // even though we have just appended more
                if ( ard.GetCount() != AnchorRssiData.MaxSamples )
                {
                    test.AddFail();
                } // end if wrong number of samples
            } // end for some reasonable number to make sure we are not appending
        } // end Test_Prune()
    } // end class AnchorRssiData_Test
} // end namespace LocationEngine
