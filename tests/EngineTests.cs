using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Xml;
using LocationEngine;
using Xunit;

namespace LocationEngineTests
{
    // Each job of the engine, driven over UDP as the Location Manager drives it
    public class EngineTests
    {
        // RSSI read off the shipped calibration curve for a tag at (30, 40, 4) from the five shipped anchors
        static readonly string[] rssi_at_30_40_4 = { "00A0C9000001", "20", "-69", "00A0C9000002", "20", "-76",
            "00A0C9000003", "20", "-74", "00A0C9000004", "20", "-78", "00A0C9000005", "20", "-63" };

        static string[] Compute(string sequence, params string[] rest)
        {
            List<string> request = new List<string> { "compute", Engine.Tag, sequence, "1000" };
            request.AddRange(rest);
            return request.ToArray();
        }

        [Fact]
        public void HeartbeatIsAckedIdleWithItsValue()
        {
            using (Engine e = new Engine())
            {
                // 305419896 is 0x12345678, four distinct bytes, so the value read back only
                // matches if the ack carries them in the order they were sent.
                e.Send("heartbeat", "305419896");
                byte[] ack = e.Next();
                Assert.Equal(ixmsg.length_HB_MSG_ACK, ack.Length);
                // Byte 1 of the reply must carry the heartbeat type with the ack flag added.
                Assert.Equal(ixmsg.bit_MSG_ACK | ixmsg.msg_TYPE_HEARTBEAT, ack[1]);
                Assert.Equal(ixmsg.value_HB_STATUS_IDLE, ack[ixmsg.index_HB_MSG_STATUS]);
                Assert.Equal(305419896u, ixmsg.GetUInt32(ack, ixmsg.index_HB_MSG_VALUE));

                // Each reply's socket is closed once it is sent
                int open_files = Directory.GetFiles("/proc/self/fd").Length;
                // Each round waits for its reply, so the engine has finished that send before the
                // next round starts; twenty unclosed sockets would push the descriptor count well
                // past the allowance of five.
                for (int i = 0; i < 20; i++)
                {
                    e.Send("heartbeat", "1");
                    Assert.NotNull(e.Next());
                }
                // This reads /proc/self/fd, so the check can only run on Linux.
                Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, open_files + 5);
            }
        }

        [Fact]
        public void RssiPlacesTheTagInsideItsBoundingBoxWithGps()
        {
            using (Engine e = new Engine())
            {
                // These tuples hold five distinct anchors, and 0x13 is the method that the
                // RSSI-based estimate is expected to report.
                e.Send(Compute("2", rssi_at_30_40_4));
                byte[] plm = e.Next();
                Assert.Equal(ixmsg.length_PLM_MSG_LENGTH, plm.Length);
                Assert.Equal(0x13, plm[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD]);
                // Engine.Tag parsed as hex gives 0xAABBCCDD, and the reply must echo it in its
                // six-byte MAC field.
                Assert.Equal(0xAABBCCDDul, ixmsg.GetMacId(plm, ixmsg.index_PLM_MSG_MAC_ADDR));
                Assert.Equal(2u, ixmsg.GetUInt32(plm, ixmsg.index_PLM_MSG_SEQUENCE_NUMBER));

                // Triple 0 is the estimate, triples 1 and 2 are the low and high corners of its
                // box, and triple 3 is the GPS position; the estimate is accepted within 3 of (30,
                // 40, 4) on each axis.
                Coordinates at = Engine.Triple(plm, 0);
                Assert.Equal(30, at.x, 3.0);
                Assert.Equal(40, at.y, 3.0);
                Assert.Equal(4, at.z, 3.0);
                Coordinates low = Engine.Triple(plm, 1);
                Coordinates high = Engine.Triple(plm, 2);
                Assert.InRange(at.x, low.x, high.x);
                Assert.InRange(at.y, low.y, high.y);
                Assert.InRange(at.z, low.z, high.z);

                // GPS triples are latitude, longitude, altitude
                Coordinates gps = new CoordinateConversionGps(Engine.Shipped()).AToBCoord(at);
                Coordinates published = Engine.Triple(plm, 3);
                Assert.Equal(gps.y, published.x, 1e-5);
                Assert.Equal(gps.x, published.y, 1e-5);
                Assert.Equal(gps.z, published.z, 1e-3);
            }
        }

        [Fact]
        public void GpsAloneIsPassedThroughWithItsCartesianPosition()
        {
            using (Engine e = new Engine())
            {
                // With no anchor tuples the engine must keep the GPS fix and also publish the
                // Cartesian point it maps to under the shipped corners, expected near (30, 40, 4).
                e.Send(Compute("4", "gps", "44.9798902", "-93.2698838", "834"));
                byte[] plm = e.Next();
                Assert.Equal(ixmsg.length_PLM_MSG_LENGTH, plm.Length);
                Assert.Equal(0x23, plm[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD]);
                Coordinates at = Engine.Triple(plm, 0);
                Assert.Equal(30, at.x, 3.0);
                Assert.Equal(40, at.y, 3.0);
                Assert.Equal(4, at.z, 0.01);
                Coordinates gps = Engine.Triple(plm, 3);
                Assert.Equal(44.9798902f, gps.x);
                Assert.Equal(-93.2698838f, gps.y);
                Assert.Equal(834f, gps.z);
            }
        }

        [Fact]
        public void NeitherGpsNorRssiGivesNoUsefulEstimate()
        {
            using (Engine e = new Engine())
            {
                e.Send(Compute("8"));
                byte[] plm = e.Next();
                Assert.Equal(ixmsg.length_PLM_MSG_NOT_USEFUL_LENGTH, plm.Length);
                Assert.Equal(ixmsg.bit_PLM_ESTIMATE_METHOD_NO_USEFUL_ESTIMATE, plm[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD]);
            }
        }

        [Theory]
        [InlineData(0x23, "00A0C9000001", "20", "-85", "00A0C9000002", "20", "-86", "00A0C9000003", "20", "-90")]  // none above the cutoff
        [InlineData(0x23, "00A0C9000001", "20", "-69", "00A0C9000005", "20", "-63", "00A0C9000001", "20", "-70")]  // two unique anchors
        [InlineData(0x13, "00A0C9000001", "20", "-69", "00A0C9000005", "20", "-63", "00A0C9000003", "20", "-74")]  // enough for RSSI
        public void GpsIsUsedWhenTheAnchorsAreTooFewOrTooWeak(byte method, params string[] tuples)
        {
            List<string> rest = new List<string> { "gps", "44.9798902", "-93.2698838", "834" };
            rest.AddRange(tuples);
            using (Engine e = new Engine())
            {
                e.Send(Compute("5", rest.ToArray()));
                Assert.Equal(method, e.Next()[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD]);
            }
        }

        [Fact]
        public void MessageShorterThanItsHeaderIsIgnoredAndTheEngineKeepsAnswering()
        {
            using (Engine e = new Engine())
            {
                // Bytes 2-3 declare a length of 0x0014, which is 20, yet only 16 bytes are sent;
                // "4205" stops before its length field.
                e.Send("raw", "4202001401000000AABBCCDD00000009");
                e.Send("raw", "4205");  // a configuration update cut short
                e.Send("heartbeat", "9");
                // The first reply must be the heartbeat ack, so neither cut-short message may
                // produce any reply.
                byte[] reply = e.Next();
                Assert.Equal(ixmsg.msg_TYPE_HEARTBEAT, ixmsg.GetType(reply));
                Assert.Equal(9u, ixmsg.GetUInt32(reply, ixmsg.index_HB_MSG_VALUE));
            }
        }

        [Fact]
        public void ConfigurationUpdateLoadsTheFileAndTheNextStartLoadsItAgain()
        {
            using (Engine e = new Engine())
            {
                // The update file is a new copy that uses this engine's ports, so its path is
                // different from the one loaded at start.
                string update = e.Configuration();
                e.Send("config", update);
                byte[] identity = e.Next();
                Assert.Equal(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_GPS_MAPPING_INFO, Engine.Status(identity));
                Assert.StartsWith("GeoDelta,OK,", Engine.Text(identity));
                byte[] loaded = e.Next();
                Assert.Equal(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_LOAD_SUCCESS, Engine.Status(loaded));
                Assert.Equal(update, Engine.Text(loaded));

                // The path was kept in the registry: a new engine loads it
                new LocationEngine.LocationEngine();
                Assert.Equal(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_GPS_MAPPING_INFO, Engine.Status(e.Next()));
                Assert.Equal(update, Engine.Text(e.Next()));
            }
        }

        [Theory]
        [InlineData(null, NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_NOT_FOUND, 0)]
        [InlineData("<LocationConfigList><LocationConfig>", NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_LOAD_FAIL, 0)]
        [InlineData("AnchorList", NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_WARNING_NO_ANCHOR_DATA, 1)]
        [InlineData("CalibrationList", NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_WARNING_BAD_DISTANCE_MAP, 1)]
        [InlineData("Corners", NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_WARNING_BAD_GPS_MAPPING, 1)]
        public void ConfigurationProblemsAreNotified(string problem, ushort status, byte loaded)
        {
            using (Engine e = new Engine())
            {
                string file = Path.GetTempFileName();
                if (problem == null)
                {
                    File.Delete(file);
                }
                else if (problem.StartsWith("<"))
                {
                    File.WriteAllText(file, problem);
                }
                else
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(e.Configuration());
                    // This removes the first element with that name anywhere in the document, and
                    // it needs the shipped configuration to contain it.
                    XmlNode node = doc.SelectSingleNode("//" + problem);
                    node.ParentNode.RemoveChild(node);
                    doc.Save(file);
                }
                e.Send("config", file);
                byte[] notify = e.Next();
                Assert.Equal(status, Engine.Status(notify));
                // Every configuration notify checked here carries the file path as its text.
                Assert.Equal(file, Engine.Text(notify));

                // Once the update is over (16, 17 or 18 comes last), a load of the file tells whether it loaded
                while (Engine.Status(notify) > NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_NOT_FOUND)
                {
                    notify = e.Next();
                }
                // The file is loaded directly on the engine, bypassing UDP, and the return value
                // is compared with the expected 0 or 1.
                Assert.Equal(loaded, e.engine.LoadConfiguration(file));
            }
        }

        [Fact]
        public void StartedEngineIgnoresRequestsWhilePaused()
        {
            using (Engine e = new Engine())
            {
                // The Engine constructor collects these notifies, from the load and the start,
                // until the first heartbeat ack arrives, and they must come in this order.
                Assert.Equal(new ushort[] { NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_GPS_MAPPING_INFO, NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_LOAD_SUCCESS,
                    NotifyStatusMessage.NSM_STATUS_DEBUG_STRING, NotifyStatusMessage.NSM_STATUS_STARTED }, e.at_start);
                e.engine.Pause();
                Assert.Equal(NotifyStatusMessage.NSM_STATUS_PAUSED, Engine.Status(e.Next()));
                e.Send("heartbeat", "1");
                // No reply within 500 ms shows that the heartbeat sent while paused is ignored.
                Assert.Null(e.Next(500));

                e.engine.Continue();
                Assert.Equal(NotifyStatusMessage.NSM_STATUS_RESUMED, Engine.Status(e.Next()));
                e.Send("heartbeat", "2");
                // Had the paused heartbeat been queued and answered later, this reply would carry
                // 1 instead of 2.
                Assert.Equal(2u, ixmsg.GetUInt32(e.Next(), ixmsg.index_HB_MSG_VALUE));

                e.engine.Stop();
                Assert.Equal(NotifyStatusMessage.NSM_STATUS_STOPPED, Engine.Status(e.Next()));
            }
        }

        [Fact]
        public void ShutdownReleasesTheListeningPort()
        {
            // No using block here, because rx_port is read after Dispose; the port is released
            // only if Shutdown closes the receive socket.
            Engine e = new Engine();
            e.Dispose();
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners(), listener => listener.Port == e.rx_port);
        }

        [Theory]
        [InlineData("LogAll", "2,3")]
        [InlineData("LogCLM", "2")]
        [InlineData("LogPLM", "3")]
        public void DebugCopiesGoToTheLogPort(string flag, string message_types)
        {
            // This sets the flag attribute to 1 on LocationConfigList in this engine's
            // configuration file.
            using (Engine e = new Engine(flag, "1"))
            {
                e.Send(Compute("6"));
                Assert.NotNull(e.Next());
                List<byte> types = new List<byte>();
                // The first copy gets the full default wait, then each further copy 500 ms; the
                // loop ends when none arrives in time.
                for (byte[] copy = e.NextLogged(); copy != null; copy = e.NextLogged(500))
                {
                    // Copies of other types are skipped, so only compute (2) and publish (3) are
                    // counted.
                    if (ixmsg.GetType(copy) == ixmsg.msg_TYPE_COMPUTE_LOCATION || ixmsg.GetType(copy) == ixmsg.msg_TYPE_PUBLISH_LOCATION)
                    {
                        types.Add(ixmsg.GetType(copy));
                    }
                }
                // Sorting makes the check independent of the order in which the copies arrive.
                types.Sort();
                Assert.Equal(message_types, string.Join(",", types));
            }
        }
    }
}
