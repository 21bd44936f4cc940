/*
 * Tests LocationSample entirely from its constructor. It builds a location from two samples using
 * the shared test AnchorManager, checks Get, Has and Remove, then prints any failures. The checks
 * share the field ls, so RunTest must keep this order: creation first, and Remove last because it
 * deletes a sample the earlier checks expect.
 */
using Test;

namespace LocationEngine
{
    class LocationSample_Test
    {
        AnchorManager am;
        LocationSample ls;
        Test.UnitTest test;

        public LocationSample_Test()
        {
            am = AnchorManager_Test.GetTestAnchorManager();
            test = new Test.UnitTest();
            RunTest();
            test.PrintFails("LocationSample_Test()");
        }

        private void RunTest()
        {
            Test_CreateSample();
            Test_Get();
            Test_Has();
            Test_Remove();
        }

        private void Test_CreateSample()
        {
            ls = new LocationSample(new AnchorRssiSample[] {
                                        new AnchorRssiSample(1, -70, 20, am.GetAnchor(1)),
                                        new AnchorRssiSample(1, -60, 20, am.GetAnchor(2)) },
                                    1, 0x112233445566, 7, 1, 2);
        }

        private void Test_Get()
        {
            if (ls.Get(1) == null || ls.Get(1).anchor != am.GetAnchor(1)) test.AddFail();
            if (ls.Get(2) == null || ls.Get(2).rssi != -60) test.AddFail();
            // No sample was built for anchor 3, so Get must return null rather than throw.
            if (ls.Get(3) != null) test.AddFail();
        }

        private void Test_Has()
        {
            if (!ls.Has(1)) test.AddFail();
            if (!ls.Has(2)) test.AddFail();
            if (ls.Has(3)) test.AddFail();
        }

        private void Test_Remove()
        {
            if (!ls.Remove(1)) test.AddFail();
            if (ls.Has(1)) test.AddFail();
            if (ls.Count != 1) test.AddFail();
            // A second Remove of the same anchor must report false.
            if (ls.Remove(1)) test.AddFail();
        }
    }
}
