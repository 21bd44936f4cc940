/*
 * Checks an AnchorManager's add, lookup, presence and removal operations against ten anchors with
 * ids 0 to 9, placed at (i, i, i). Each unexpected outcome is recorded as a fail, and the fails
 * are printed when the constructor ends. All checks share one manager and run in a fixed order, so
 * removal must come last: the lookup and presence checks expect id 5 to still be there. The static
 * GetTestAnchorManager builds a separate eight-anchor manager that other tests use as a fixture.
 */
using System.Collections;

using Test;

namespace LocationEngine
{
    class AnchorManager_Test
    {
        /// <summary>
        /// Passed as the second constructor argument of every anchor built in this class, by both
        /// the instance checks and the static factory, so it has to be static.
        /// </summary>
        static double bounding_box_adder = 40;

        private AnchorManager am = new AnchorManager();
        /// <summary>
        /// Filled by the constructor before any check runs; index i holds the anchor with id i.
        /// </summary>
        private ArrayList anchors = new ArrayList();
        private Test.UnitTest test = new Test.UnitTest();

        public AnchorManager_Test()
        {
            // create test anchors
            RssiDistanceMap rdp = new RssiDistanceMap();
            for (uint i = 0; i < 10; i++)
            {
                Coordinates coordinates = new Coordinates(new double[] { i,
                                                                         i,
                                                                         i });
                // All ten anchors share one RssiDistanceMap, and no samples are ever added to it.
                anchors.Add(new Anchor((ulong)i, 
                                       bounding_box_adder, 
                                       coordinates,
                                       rdp));
            }

            RunTest();
            // The returned manager is discarded. The call only shows that the fixture can be
            // built, since a duplicate id there would throw out of this constructor.
            AnchorManager_Test.GetTestAnchorManager();

            // print results
            test.PrintFails("AnchorManager_Test()");          
        }

        private void RunTest()
        {
            Test_AddAnchor();
            Test_GetAnchor();
            Test_HasAnchor();
            Test_RemoveAnchor();
        }

        private void Test_AddAnchor()
        {
            foreach (Anchor a in anchors)
            {
                try{
                    // Any AnchorExistsException while adding the ten distinct ids counts as a
                    // fail.
                    this.am.AddAnchor(a);
                }
                catch (AnchorExistsException) { this.test.AddFail(); }
            }

            // dup anchor
            bool failure = false;

            try {
                // Adding the same object again (id 2) must throw AnchorExistsException; completing
                // normally is a fail.
                this.am.AddAnchor((Anchor)anchors[2]);
            }
            catch (AnchorExistsException) { failure = true; }

            if (!failure)
            {
                this.test.AddFail();
            }

            // new anchor with an existing id
            failure = false;

            try
            {
                // A different object that reuses id 3 must also throw, so duplicates are expected
                // to be detected by id rather than by object identity.
                this.am.AddAnchor(new Anchor(3, 
                                             AnchorManager_Test.bounding_box_adder, 
                                             new Coordinates(0,0,0),
                                             new RssiDistanceMap()));
            }
            catch (AnchorExistsException) { failure = true; }

            if (!failure)
            {
                this.test.AddFail();
            }

        }

        private void Test_HasAnchor()
        {
            for (uint i = 0; i < 10; i++)
            {
                if (!this.am.HasAnchor(i))
                {
                    this.test.AddFail();
                }
            }

            // Ids 10 to 14 were never added, so any of them reporting present is a fail.
            for (uint i = 10; i < 15; i++)
            {
                if (this.am.HasAnchor(i))
                {
                   this.test.AddFail();
                }
            }
        }

        private void Test_GetAnchor()
        {
            if (am.GetAnchor(5) == null)
            {
                this.test.AddFail();
            }

            // A missing id must come back as null rather than throwing.
            if (am.GetAnchor(10) != null)
            {
                this.test.AddFail();
            }
        }

        private void Test_RemoveAnchor()
        {
            bool result = am.RemoveAnchor(5);
            if (!result)
            {
                this.test.AddFail();
            }
            if (am.HasAnchor(5))
            {
                this.test.AddFail();
            }

            // Id 10 was never added, so removing it must return false.
            result = am.RemoveAnchor(10);
            if (result)
            {
                this.test.AddFail();
            }
        }

        /// <summary>
        /// Builds a fresh manager with eight anchors, ids 1 to 8, at the corners of the unit cube.
        /// Other tests such as AnchorRssiSample_Test use it as a fixture.
        /// </summary>
        static public AnchorManager GetTestAnchorManager()
        {
            AnchorManager anchor_manager = new AnchorManager();
            // One map fitted from the measured sample pairs is shared by all eight anchors.
            RssiDistanceMap d = RssiDistanceMap_Test.GetTestRssiDistanceMap();

            anchor_manager.AddAnchor(new Anchor(1, 
                                                bounding_box_adder, 
                                                new Coordinates(1,0,0),
                                                d));
            anchor_manager.AddAnchor(new Anchor(2, 
                                                bounding_box_adder, 
                                                new Coordinates(0,1,0),
                                                d));
            anchor_manager.AddAnchor(new Anchor(3, 
                                                bounding_box_adder, 
                                                new Coordinates(0,0,1),
                                                d));
            anchor_manager.AddAnchor(new Anchor(4, 
                                                bounding_box_adder, 
                                                new Coordinates(1,1,1),
                                                d));
            anchor_manager.AddAnchor(new Anchor(5, 
                                                bounding_box_adder, 
                                                new Coordinates(0,1,1),
                                                d));
            anchor_manager.AddAnchor(new Anchor(6, 
                                                bounding_box_adder, 
                                                new Coordinates(1,0,1),
                                                d));
            anchor_manager.AddAnchor(new Anchor(7, 
                                                bounding_box_adder, 
                                                new Coordinates(1,1,0),
                                                d));
            anchor_manager.AddAnchor(new Anchor(8, 
                                                bounding_box_adder, 
                                                new Coordinates(0,0,0),
                                                d));
            return anchor_manager;
        }
    }
}
