/*
 * Builds samples against anchor 1 of AnchorManager_Test's fixture and checks that each sample's
 * stored distance, weight and coordinates equal what the anchor returns directly. The constructor
 * runs the checks and prints the fails.
 */
using Test;

namespace LocationEngine
{
    class AnchorRssiSample_Test
    {
        AnchorManager am;
        AnchorRssiSample ars;
        Test.UnitTest test;

        public AnchorRssiSample_Test()
        {
            am = AnchorManager_Test.GetTestAnchorManager();
            test = new Test.UnitTest();
            RunTest();
            test.PrintFails("AnchorRssiSample_Test()");
        }

        private void RunTest()
        {
            Test_CreateSample();
            Test_Attributes();
        }

        private void Test_CreateSample()
        {
            ars = new AnchorRssiSample(1, 
                                       -70, 
                                       20, 
                                       am.GetAnchor(1));
        }

        private void Test_Attributes()                                                                        
        {
            ulong timestamp = 1;
            sbyte rssi = -70;
            sbyte power = 20;
            Anchor anchor = am.GetAnchor(1);

            // Sweeps every sbyte value from -128 to 127, each with its own timestamp 1e6 + i.
            for (int i = -128; i < 128; i++)
            {
                rssi = (sbyte)i;
                timestamp = (ulong)(1e6 + i);
                ars = new AnchorRssiSample(timestamp, rssi, power, anchor);

                // The expected values use the raw RSSI while the sample uses the bias-corrected
                // one, so these exact equality checks hold only when anchor 1's tx_power_bias
                // truncates to zero.
                if (anchor.GetDistance(rssi,power) != ars.estimated_distance) test.AddFail();
                if (anchor.GetWeight(rssi) != ars.weight_factor) test.AddFail();
                if (anchor.coordinates != ars.coordinates) test.AddFail();
            }
        }
    }
}
