/*
 * Tests RssiDistanceMap, which fits an offset and an exponent to added (RSSI, distance) pairs and
 * converts RSSI to distance, optionally corrected for transmit power. Most checks share the field
 * rdp and clear it before adding their own pairs. Test_TxPower replaces rdp with a map built with
 * a transmit power of -10, and Test_RealData, which runs after it, uses that map. Reading offset
 * or exponent with fewer than two samples is expected to throw NoSamplesException.
 */
using Test;

namespace LocationEngine
{
    internal class RssiDistanceMap_Test
    {
        /// <summary>
        /// Receives the offset and exponent read back from rdp; only Test_RealData compares these
        /// values.
        /// </summary>
        parameters param;
        RssiDistanceMap rdp;
        Test.UnitTest test;

        /// <summary>
        /// Five (RSSI, distance) pairs where distance grows as RSSI falls. They are used for the
        /// sample-count checks, not for value checks.
        /// </summary>
        double[,] samplePairs = new double[,] { { -50, 10 }, 
                                              { -60, 20 }, 
                                              { -70, 40 }, 
                                              { -80, 70 }, 
                                              { -90, 110 } };

        // Power for Anchors and Raw Data received - six Anchors - tag
        //
        private static double[,] samplePairsRealData = new double[,] {   //mean power
                                                                  {-43.2756010686, 5.0 },
                                                                  {-33.1829808165, 15.5241746963 },
                                                                  {-32.9702085402, 25 },
                                                                  {-37.6669428335, 27 },
                                                                  {-49.943231441, 28.7923600978 },
                                                                  {-39.0158730159, 33.6005952328 },
                                                                  {-56.0764388489, 40.3608721412 },
                                                                  {-51.8589018303, 40.3608721412 },
                                                                  {-59.0016542597, 48.2597140481 },
                                                                  {-57.6023809524, 56.8242905807 },
                                                                  {-56.4688, 65.7951365984 },
                                                                  {-56.8277467412, 75.0266619276 },
                                                                  {-66.4102316602, 84.4334057112 },
                                                                  {-64.0681622088, 93.9627585802 },
                                                                  {-69.6181402439, 103.580886268 },
                                                                  {-72.8166259169, 113.265175584 },
                                                                  {-74.646140503, 123 },
                                                                  {-74.6512524085, 132.77424449 },
                                                                  {-78.7049808429, 142.579802216 },
                                                                  {-80.6158245949, 142.579802216 },
                                                                  {-74.3103161398, 152.410629551 },
                                                                  {-75.4332514333, 162.262133599 },
                                                                  {-83.410483871, 172.130764246 } }; 
        
        /// <summary>
        /// Expected fit of samplePairsRealData; Test_RealData accepts an offset and exponent within
        /// 0.01 of these.
        /// </summary>
        parameters RealDataP = new parameters(-3.7927, 15.569);

                             //power  distance
        double[,] samplePairsTestData = new double[,] { {-10, 1 },
                                                        {-30, 2.72 },
                                                        {-50, 7.4 },
                                                        {-70, 20.09 },
                                                        {-90, 54.6 } }; // distance = e ^ (-(power + 10) / 20)

        /// <summary>
        /// Offset 10 and exponent 20 match the formula beside samplePairsTestData. Power -50 gives
        /// e^(-(-50 + 10) / 20) = e^2 ≈ 7.39, listed as 7.4; power -70 gives e^3 ≈ 20.09.
        /// </summary>
        parameters TestDataP = new parameters(10, 20);

        // constructor
        public RssiDistanceMap_Test()
        {
            rdp = new RssiDistanceMap();
            test = new Test.UnitTest();

            // Every check runs before the fails are printed.
            Run_Test();
            test.PrintFails("RssiDistanceMap_Test()");
        }
        
        public void Run_Test()
        {
            // constructor
            Test_AddInvalidSample(); 
            
            // add_sample and get_dist
            Test_GetFromEmpty();  
            Test_GetFromInsufficient();
            Test_GetFromJustSufficient();
            Test_GetFromAll();
            Test_TestData();

            // get_distance
            Test_GetDistance(); 
            // Test_TxPower replaces rdp, so any check placed after this call runs on the map built
            // with transmit power -10.
            Test_TxPower();

            // empherical/experimental data
            Test_RealData();
        }

        /// <summary>
        /// The pair RSSI 0, distance -1 must be rejected with InvalidSampleException.
        /// </summary>
        private void Test_AddInvalidSample()
        {
             bool failure = false;
             rdp.ClearSamples();
             try
             {
                rdp.AddSample(0, -1);
             }
             catch (InvalidSampleException)
             {
                failure = true;
             }
             
             if(!failure)
             {
                test.AddFail();
             }
        }

        private void Test_GetFromEmpty()
        {
            bool failure = false;
             rdp.ClearSamples();
             try
             {
                // With no samples, reading offset must throw before the assignment happens.
                param.offset = rdp.offset;
                param.exponent = rdp.exponent;
             }
             catch (NoSamplesException)
             {
                failure = true;
             }
             
             if(!failure)
             {
                test.AddFail();
             }
        }

        private void Test_GetFromInsufficient()
        {
            bool failure = false;
             rdp.ClearSamples();
             // A single sample is still too few for a fit, so reading the parameters must throw.
             rdp.AddSample(samplePairs[3, 0], samplePairs[3, 1]);
             try
             {
                param.offset = rdp.offset;
                param.exponent = rdp.offset;
             }
             catch (NoSamplesException)
             {
                failure = true;
             }
             
             if(!failure)
             {
                test.AddFail();
             }
        }

        private void Test_GetFromJustSufficient()
        {
            bool failure = true;
            rdp.ClearSamples();
            // Two pairs are the minimum expected to produce a fit without NoSamplesException.
            rdp.AddSample(samplePairs[3, 0], samplePairs[3, 1]);
            rdp.AddSample(samplePairs[4, 0], samplePairs[4, 1]);
            try
            {
               param.offset = rdp.offset;
               param.exponent = rdp.exponent;
               failure = false;
            }
            catch (NoSamplesException)
            {
               failure = true;
            }
            
            if(failure)
            {
               test.AddFail();
            }
        }

        private void Test_GetFromAll()
        {
            bool failure = true;
            rdp.ClearSamples();
            // All five pairs must also produce a fit; only the absence of an exception is checked.
            for (int i = 0; i < samplePairs.GetLength(0); i++)
            {
                rdp.AddSample(samplePairs[i,0], samplePairs[i,1]);
            }
            
            try
            {
                param.offset = rdp.offset;
                param.exponent = rdp.exponent;
                failure = false;
            }
            catch (NoSamplesException)
            {
                failure = true;
            }

            if (failure)
            {
                test.AddFail();
            }
        }

        private void Test_ClearSamples()
        {
            double ONE_HUNDRED_MILLION = 5e7;
            for(ulong i = 0; i < ONE_HUNDRED_MILLION; i++)
            {
                rdp.ClearSamples();
                if(i % 1e7 == 0 && i % 1e8 == 0)
                {
                    double percent = i / ONE_HUNDRED_MILLION;
                }
            }
        }

        private void Test_TestData()
        {
            rdp.ClearSamples();
            for (int i = 0; i < this.samplePairsTestData.GetLength(0); i++)
            {
                this.rdp.AddSample(this.samplePairsTestData[i, 0], this.samplePairsTestData[i, 1]);
                // From the second pair on, the fit is checked after each addition. Fits from 2, 3,
                // 4 and 5 points must each give an offset within 0.02 of 10 and an exponent within
                // 0.1 of 20, which works because the table lies on the curve up to rounding.
                if (i >= 1)
                {
                    if (!NumericalTest.approximate(rdp.offset,
                                                   this.TestDataP.offset,
                                                   0.02) ||
                    !NumericalTest.approximate(rdp.exponent,
                                               this.TestDataP.exponent,
                                               0.1))
                    {
                        test.AddFail();
                    }
                }
            }
        }

        private void Test_GetDistance()
        {
            rdp.ClearSamples();
            double new_value;
            
            // distance
            for (int i = 0; i < samplePairsTestData.GetLength(0); i++)
            {
                this.rdp.AddSample(samplePairsTestData[i, 0], samplePairsTestData[i, 1]);
            }
            for (int i = 0; i < this.samplePairsTestData.GetLength(0); i++)
            {
                // With a map built without a transmit power, GetDistance(rssi) should reproduce
                // each table distance within 0.1.
                new_value = rdp.GetDistance(samplePairsTestData[i, 0]);
                if (!NumericalTest.approximate(samplePairsTestData[i, 1],
                                               new_value,
                                               0.1))
                {
                    test.AddFail();
                }
            }

            // sample rssi & power
            for (int i = 0; i < this.samplePairsTestData.GetLength(0); i++)
            {
                // Passing transmit power 20 must give the same results as passing none, so the
                // test expects the default to behave like 20.
                new_value = rdp.GetDistance(samplePairsTestData[i, 0], 20);
                if (!NumericalTest.approximate(samplePairsTestData[i, 1],
                                               new_value,
                                               0.1))
                {
                    test.AddFail();
                }
            }

            // sample rssi & power with dtp shift
            for (int i = 0; i < this.samplePairsTestData.GetLength(0); i++)
            {
                // Lowering both RSSI and transmit power by 10 must leave the distance unchanged,
                // e.g. RSSI -60 at power 10 must map like -50 at power 20.
                new_value = rdp.GetDistance(samplePairsTestData[i, 0]-10, 10);
                if (!NumericalTest.approximate(samplePairsTestData[i, 1],
                                               new_value,
                                                0.1))
                {
                    test.AddFail();
                }
            }

            // sample rssi & power with dtp shift
            for (int i = 0; i < this.samplePairsTestData.GetLength(0); i++)
            {
                // Same idea with a shift of 30: RSSI -80 at power -10 must give the distance of
                // -50 at power 20, since RSSI minus power is -70 in both cases.
                new_value = rdp.GetDistance(samplePairsTestData[i, 0]-30, -10);
                if (!NumericalTest.approximate(samplePairsTestData[i, 1],
                                               new_value,
                                               0.1))
                {
                    test.AddFail();
                }
            }
        }

        private void Test_RealData()
        {
            rdp.ClearSamples();
            for (int i = 0; i < samplePairsRealData.GetLength(0); i++)
            {
                this.rdp.AddSample(samplePairsRealData[i, 0], samplePairsRealData[i, 1]);
            }
                
            // Uses all 23 measured pairs; no exception is expected here.
            param.offset = rdp.offset;
            param.exponent = rdp.exponent;

            if (!NumericalTest.approximate(param.offset, RealDataP.offset, 0.01))
            {
                test.AddFail();
            }

            if (!NumericalTest.approximate(param.exponent, RealDataP.exponent, 0.01))
            {
                test.AddFail();
            }

        }

        private void Test_TxPower()
        {
            // The constructor argument sets this map's transmit power to -10.
            rdp = new RssiDistanceMap(-10); // tx_power = -10

            double new_value;
            
            // distance
            for (int i = 0; i < samplePairsTestData.GetLength(0); i++)
            {
                this.rdp.AddSample(samplePairsTestData[i, 0], samplePairsTestData[i, 1]);
            }
            for (int i = 0; i < this.samplePairsTestData.GetLength(0); i++)
            {
                new_value = rdp.GetDistance(samplePairsTestData[i, 0]);
                if (!NumericalTest.approximate(samplePairsTestData[i, 1],
                                               new_value,
                                               0.1))
                {
                    test.AddFail();
                }
            }

            // sample rssi
            for (int i = 0; i < this.samplePairsTestData.GetLength(0); i++)
            {
                // Passing -10 explicitly must match what this map does by default.
                new_value = rdp.GetDistance(samplePairsTestData[i, 0], -10);
                if (!NumericalTest.approximate(samplePairsTestData[i, 1],
                                               new_value,
                                               0.1))
                {
                    test.AddFail();
                }
            }

            // sample rssi with dtp shift
            for (int i = 0; i < this.samplePairsTestData.GetLength(0); i++)
            {
                // Raising RSSI by 30 while passing power 20 keeps RSSI minus power the same. For
                // example, -20 at 20 and -50 at -10 both give -40, so the table distance must come
                // back.
                new_value = rdp.GetDistance(samplePairsTestData[i, 0] + 30, 20);
                if (!NumericalTest.approximate(samplePairsTestData[i, 1],
                                               new_value,
                                               0.1))
                {
                    test.AddFail();
                }
            }
        }

        /// <summary>
        /// Builds a new map from the 23 measured pairs. It is static so callers such as
        /// AnchorManager_Test need no test instance, and they share the result across their fixture
        /// anchors.
        /// </summary>
        public static RssiDistanceMap GetTestRssiDistanceMap()
        {
            RssiDistanceMap d = new RssiDistanceMap();
            for (int i = 0; i < samplePairsRealData.GetLength(0); i++)
            {
                d.AddSample(samplePairsRealData[i, 0], samplePairsRealData[i, 1]);
            }
            return d;
        }
    }
}
