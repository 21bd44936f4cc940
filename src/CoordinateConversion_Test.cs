/*
 * Checks that the GPS coordinate converter built from the configuration file round-trips points in
 * both directions. The constructor loads the configuration XML, creates the converter, runs the
 * checks and prints any failures.
 */
using System.Xml;
using Test;

namespace LocationEngine
{
    class CoordinateConversion_Test
    {

        private CoordinateConversionGps cc;
        private UnitTest test;

        public CoordinateConversion_Test()
        {
            System.Xml.XmlDocument doc = Setup();
            this.cc = new CoordinateConversionGps(doc);
            this.test = new UnitTest();
            RunTest();
            this.test.PrintFails("CoordinateConversion_Test()");
        }

        private System.Xml.XmlDocument Setup()
        {
            System.Xml.XmlDocument xml = new XmlDocument();
            // Reads the whole configuration file as text and parses it with LoadXml; a missing
            // file stops the test with an exception from OpenText.
            System.IO.FileInfo f = new System.IO.FileInfo(ix.ConfigurationFileName());
            System.IO.StreamReader sr = f.OpenText();
            string default_values_file = sr.ReadToEnd();
            sr.Close();

            xml.LoadXml(default_values_file);
            return xml;
        }

        private void RunTest()
        {
            GpsCoordinates g = new GpsCoordinates(45, 100, 5);
            Coordinates c = new Coordinates(1, 2, 3);

            Coordinates g2 = this.cc.AToBCoord(c);
            Coordinates c2 = this.cc.BToACoord(g);

            // Converting A to B and back must reproduce each coordinate within 1e-15; the same
            // tolerance applies to the reverse trip below.
            c2 = this.cc.BToACoord(this.cc.AToBCoord(c));

            if (!NumericalTest.approximate(c.getCoordinates(), c2.getCoordinates(), 0.000000000000001))
            {
                this.test.AddFail();
            }

            g2 = this.cc.AToBCoord(this.cc.BToACoord(g));

            if (!NumericalTest.approximate(g.getCoordinates(), g2.getCoordinates(), 0.000000000000001))
            {
                this.test.AddFail();
            }
        }
    }
}
