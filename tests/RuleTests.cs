/*
 * Checks the location engine's rules with xUnit: parsing of compute requests against the anchors
 * of the shipped XML configuration, skipping of bad anchor entries, and conversion between site
 * and GPS coordinates. It also covers the location estimator and its solver, RSSI-to-distance
 * calibration and the linear fit beneath it. Each test builds its own inputs, either from a fresh
 * Engine.Shipped() document or from hand-made numbers, so no state passes between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LocationEngine;
using Linfit;
using Xunit;

namespace LocationEngineTests
{
    // The rules that the jobs rest on
    public class RuleTests
    {
        [Fact]
        public void TuplesOutOfRangeFromUnknownAnchorsOrCutShortAreDropped()
        {
            AnchorManager anchors = new AnchorManager(Engine.Shipped());
            // Each anchor tuple is a MAC, a field of 20 and an RSSI; -9 and -101 fall just outside
            // the kept range of -100 to -10, and 00A0C9000099 is not a known anchor.
            string[] request = { "compute", Engine.Tag, "1", "1000",
                "00A0C9000001", "20", "-9", "00A0C9000002", "20", "-101", "00A0C9000099", "20", "-60",  // dropped
                "00A0C9000003", "20", "-100", "00A0C9000004", "20", "-10" };                          // the limits, kept
            byte[] message = LocationManager.Program.Request(request, 0);
            // Of the five tuples only the two at the limits survive.
            Assert.Equal(2, new ComputeLocationMessage(message, anchors).anchors_rssi_unique_count);

            // A message announcing more tuples than it holds keeps the whole ones
            byte[] cut = message.Take(message.Length - 1).ToArray();
            // Removing the final byte leaves the last tuple incomplete, so only the -100 tuple
            // remains whole.
            Assert.Equal(1, new ComputeLocationMessage(cut, anchors).anchors_rssi_unique_count);

            // Nothing kept: no RSSI
            byte[] dropped = LocationManager.Program.Request(request.Take(13).ToArray(), 0);
            // Thirteen strings are the four header values plus the first three tuples of three
            // strings each, all of which are dropped.
            Assert.False(new ComputeLocationMessage(dropped, anchors).valid_rssi);
        }

        [Fact]
        public void DuplicateOrIncompleteAnchorsAreSkipped()
        {
            // A copy of the first anchor and a copy of the last, given a fresh MAC and no TxPower,
            // are inserted after the first entry.
            XmlDocument doc = Engine.Shipped();
            XmlNode list = doc.SelectSingleNode("//AnchorList");
            XmlNode duplicate = list.FirstChild.CloneNode(true);
            XmlNode incomplete = list.LastChild.CloneNode(true);
            incomplete.RemoveChild(incomplete.SelectSingleNode("TxPower"));
            incomplete.SelectSingleNode("MacAddr").InnerText = "00A0C9000009";
            list.InsertAfter(duplicate, list.FirstChild);
            list.InsertAfter(incomplete, duplicate);

            AnchorManager anchors = new AnchorManager(doc);
            Assert.True(anchors.anchor_manager_valid);
            // Neither inserted entry counts, yet the manager stays valid, keeping the count the
            // shipped list gives.
            Assert.Equal(5, anchors.Count());
            // The MAC is looked up as a number, so 00A0C9000009 becomes 0xA0C9000009.
            Assert.False(anchors.HasAnchor(0xA0C9000009));
        }

        [Theory]
        [InlineData(0, 0, 44.980000, -93.270000)]
        [InlineData(100, 0, 44.980000, -93.269612)]
        [InlineData(0, 100, 44.979726, -93.270000)]  // the site's y axis runs south
        public void ReferencePointsMapOntoTheirGpsPoints(double x, double y, double latitude, double longitude)
        {
            // Moving 100 along x raises longitude by 0.000388 degrees; moving 100 along y lowers
            // latitude by 0.000274 degrees, since y points south.
            Coordinates gps = new CoordinateConversionGps(Engine.Shipped()).AToBCoord(new Coordinates(x, y, 0));
            Assert.Equal(longitude, gps.x, 1e-6);
            Assert.Equal(latitude, gps.y, 1e-6);
            // The z of every reference point comes out as 830.
            Assert.Equal(830, gps.z, 1e-9);
        }

        [Fact]
        public void PointSurvivesCartesianToGpsToCartesian()
        {
            CoordinateConversionGps conversion = new CoordinateConversionGps(Engine.Shipped());
            // The point goes to GPS and back, so all three axes must return within 1e-6.
            Coordinates back = conversion.BToACoord(conversion.AToBCoord(new Coordinates(30, 40, 4)));
            Assert.Equal(30, back.x, 1e-6);
            Assert.Equal(40, back.y, 1e-6);
            Assert.Equal(4, back.z, 1e-6);
        }

        [Fact]
        public void ReferencePointsOffTheirGpsPointsFailTheIdentityTest()
        {
            XmlDocument doc = Engine.Shipped();
            ((XmlElement)doc.SelectSingleNode("//GPSReference2/CartesianCoordinate")).SetAttribute("y", "40");
            // Shifting the second reference point's Cartesian y away from its GPS point makes the
            // identity check report FAIL.
            Assert.StartsWith("GeoDelta,FAIL,", new CoordinateConversionGps(doc).IdentityTestResultStr);
        }

        [Fact]
        public void RotationBetweenParallelLinesIsNone()
        {
            Coordinates origin = new Coordinates(0, 0, 0);
            Coordinates diagonal = new Coordinates(1, 1, 0);
            // Both lines run from the origin along the same diagonal, so no rotation about z
            // separates them.
            Assert.Equal(0, CoordinateConversionGps.CalculateRotationZ(origin, diagonal, origin, diagonal), 1e-9);
        }

        [Fact]
        public void GreatCircleDistanceOfDegreesIsInRadians()
        {
            // (longitude, latitude) in degrees: a degree along a meridian, a quarter of the equator
            Assert.Equal(System.Math.PI / 180, CoordinateConversionGps.CalculateRadiansDistance(new Coordinates(-93.27, 44.98, 0), new Coordinates(-93.27, 45.98, 0)), 1e-9);
            // Points at longitudes 0 and 90 on the equator are a quarter of a great circle apart.
            Assert.Equal(System.Math.PI / 2, CoordinateConversionGps.CalculateRadiansDistance(new Coordinates(0, 0, 0), new Coordinates(90, 0, 0)), 1e-9);
        }

        [Fact]
        public void EstimatorPlacesTheTagFromFourTwoOrOneAnchors()
        {
            // A map where distance = 10 ^ ((-rssi - 20) / 20), and anchors in four directions from the tag
            // at the distances that their RSSI gives
            RssiDistanceMap map = new RssiDistanceMap();
            map.AddSample(-40, 10);
            // The two samples fix 20 dB per tenfold distance: -40 gives 10^((40-20)/20) = 10 and
            // -46 gives about 19.95.
            map.AddSample(-60, 100);
            Coordinates tag = new Coordinates(5, 5, 5);
            double[,] directions = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 }, { -1, 0, 0 } };
            sbyte[] rssi = { -40, -46, -52, -58 };
            AnchorRssiSample[] samples = new AnchorRssiSample[4];
            for (int i = 0; i < 4; i++)
            {
                double d = map.GetDistance(rssi[i]);
                // Each anchor lies along its own direction from the tag at the distance its RSSI
                // maps to, so the distances agree exactly.
                Coordinates at = new Coordinates(tag.x + d * directions[i, 0], tag.y + d * directions[i, 1], tag.z + d * directions[i, 2]);
                samples[i] = new AnchorRssiSample(1, rssi[i], 20, new Anchor((ulong)i + 1, 40, at, map));
            }

            Coordinates four = Estimate(samples);
            Assert.Equal(tag.x, four.x, 1e-4);
            Assert.Equal(tag.y, four.y, 1e-4);
            Assert.Equal(tag.z, four.z, 1e-4);

            // Two: the anchors' average, weighted by 91 + rssi
            Coordinates two = Estimate(samples.Take(2).ToArray());
            // The weights are 91 - 40 = 51 and 91 - 46 = 45, which sum to 96.
            Assert.Equal((51 * samples[0].coordinates.x + 45 * samples[1].coordinates.x) / 96, two.x, 1e-9);
            Assert.Equal((51 * samples[0].coordinates.y + 45 * samples[1].coordinates.y) / 96, two.y, 1e-9);

            // One: the anchor itself
            Assert.True(samples[0].coordinates == Estimate(samples.Take(1).ToArray()));
        }

        /// <summary>
        /// Wraps the samples into one LocationSample inside a fresh AnchorDataManager and returns
        /// only the estimated coordinates.
        /// </summary>
        static Coordinates Estimate(AnchorRssiSample[] samples)
        {
            AnchorDataManager adm = new AnchorDataManager();
            adm.AddLocationSample(new LocationSample(samples));
            return new LocationEstimator().EstimateLocation(adm).estimated_coordinates;
        }

        [Fact]
        public void SolverStartingOnAnAnchorStillFindsTheTag()
        {
            // The solver starts at the anchors' centroid, here the first anchor itself
            double[,] anchors = { { 0, 0, 0 }, { 10, 0, 0 }, { -10, 0, 0 }, { 0, 10, 0 }, { 0, -10, 0 }, { 0, 0, 10 }, { 0, 0, -10 } };
            double[] tag = { 1, 2, 3 };
            double[] distances = new double[7];
            double[] weights = new double[7];
            for (int i = 0; i < 7; i++)
            {
                // Euclidean distance from the tag to anchor i.
                distances[i] = System.Math.Sqrt(Enumerable.Range(0, 3).Sum(j => AP.Math.Sqr(tag[j] - anchors[i, j])));
                // Equal weights, so no anchor outweighs another.
                weights[i] = 1;
            }
            double[] found = null;
            // found is passed as null and filled through the ref argument.
            new LocationEstimator().EstimateLocation_Test(anchors, distances, weights, ref found, 0);
            Assert.Equal(tag[0], found[0], 1e-4);
            Assert.Equal(tag[1], found[1], 1e-4);
            Assert.Equal(tag[2], found[2], 1e-4);

            // Fewer than three anchors are refused, naming the argument
            ArgumentException refused = Assert.Throws<ArgumentException>(() => new LocationEstimator().EstimateLocation_Test(new double[,] { { 0, 0, 0 }, { 10, 0, 0 } }, distances, weights, ref found, 0));
            // The refused call names anchorCoordinates as the failing parameter.
            Assert.Equal("anchorCoordinates", refused.ParamName);
        }

        [Fact]
        public void CalibratedMapGivesTheDistancesBack()
        {
            // distance = e ^ (-(rssi + 10) / 20), as in RssiDistanceMap_Test
            double[,] points = { { -10, 1 }, { -30, 2.72 }, { -50, 7.4 }, { -70, 20.09 }, { -90, 54.6 } };
            // The five points follow e^(-(rssi+10)/20), so a fit should give each distance back
            // within 0.1.
            RssiDistanceMap map = new RssiDistanceMap();
            for (int i = 0; i < 5; i++)
            {
                map.AddSample(points[i, 0], points[i, 1]);
            }
            for (int i = 0; i < 5; i++)
            {
                // GetDistance with one argument maps the RSSI through the fitted curve; the
                // two-argument call below adds a power of 10 and gets the same distance 10 dB
                // lower.
                Assert.Equal(points[i, 1], map.GetDistance(points[i, 0]), 0.1);
                // A transmitter 10 dB under the default power is heard 10 dB lower at the same distance
                Assert.Equal(points[i, 1], map.GetDistance(points[i, 0] - 10, 10), 0.1);
            }

            // The measured data of RssiDistanceMap_Test
            RssiDistanceMap real = RssiDistanceMap_Test.GetTestRssiDistanceMap();
            // Offset and exponent fitted from the measured data of RssiDistanceMap_Test.
            Assert.Equal(-3.7927, real.offset, 0.01);
            Assert.Equal(15.569, real.exponent, 0.01);
        }

        [Fact]
        public void MapWithFewerThanTwoSamplesGivesNoDistanceAndItsParametersThrow()
        {
            RssiDistanceMap map = new RssiDistanceMap();
            map.AddSample(-50, 10);
            // With a single sample no curve can be fitted, so GetDistance returns -1 rather than a
            // distance.
            Assert.Equal(-1, map.GetDistance(-50));
            Assert.Equal("Invalid RSSI-Distance map", map.ToString());
            // The exponent getter throws instead of returning a value.
            Assert.Throws<NoSamplesException>(() => map.exponent);
        }

        [Fact]
        public void LinFitFindsTheLine()
        {
            double[] p = new LinFit().linfit(new double[] { 1, 2, 3 }, new double[] { 3, 2, 1 });
            // Points (1,3), (2,2) and (3,1) lie on y = -x + 4, so p[0] is the slope and p[1] the
            // intercept.
            Assert.Equal(-1, p[0], 1e-12);
            Assert.Equal(4, p[1], 1e-12);
        }

        [Theory]
        [InlineData(2, 2, 1, 2)]  // all x equal
        [InlineData(0, 0, 0, 0)]  // all zero
        public void LinFitOfIndeterminateDataGivesABestFit(double x0, double x1, double y0, double y1)
        {
            double[] p = new LinFit().linfit(new double[] { x0, x1 }, new double[] { y0, y1 });
            // Even when every x is the same, the fit must pass through the mean y: for (2,1) and
            // (2,2) it gives 1.5 at x = 2.
            Assert.Equal((y0 + y1) / 2, p[0] * x0 + p[1], 1e-6);
        }
    }
}
