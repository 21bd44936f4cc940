using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using LocationEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocationEngineTests
{
    // A LocationEngine loaded and started as the service does it, on ports of its own, with the Location
    // Manager's end of the UDP link: requests go to its RxPort, replies are read at its TxPort and LogPort.
    sealed class Engine : IDisposable
    {
        public const string Tag = "0000AABBCCDD";

        /// <summary>
        /// The static constructor runs once per test process, so every engine in one run shares
        /// this fresh registry and none reads a path kept by an earlier run.
        /// </summary>
        static Engine()
        {
            // Leave the machine's registry alone
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "ix-le-tests-" + Guid.NewGuid()));
        }

        public readonly LocationEngine.LocationEngine engine;
        public readonly string config_file;
        public readonly int rx_port;
        /// <summary>
        /// Field initializers run before the constructor body, so both ports are bound before
        /// Configuration writes their numbers.
        /// </summary>
        readonly UdpClient tx = Listener();
        readonly UdpClient log = Listener();
        public readonly List<ushort> at_start = new List<ushort>();  // notify status sent by the load and the start

        // attributes: name, value pairs set on LocationConfigList
        public Engine(params string[] attributes)
        {
            // Only the port number is kept; this socket closes before the engine binds the same
            // port as its RxPort.
            using (UdpClient rx = Listener())
            {
                rx_port = ((IPEndPoint)rx.Client.LocalEndPoint).Port;
            }
            // This must follow the line above, since Configuration writes rx_port into the file.
            config_file = Configuration(attributes);
            engine = new LocationEngine.LocationEngine();
            engine.LoadConfiguration(config_file);
            engine.Start();

            // The receive thread binds RxPort a moment after Start: wait for a heartbeat's ack
            for (uint i = 1; ; i++)
            {
                // The limit is 49 heartbeats, each followed by reads that wait 100 ms, so a silent
                // engine fails after about five seconds.
                Assert.True(i < 50, "The engine does not answer");
                Send("heartbeat", i.ToString());
                for (byte[] m = Next(100); m != null; m = Next(100))
                {
                    if (ixmsg.GetType(m) == ixmsg.msg_TYPE_HEARTBEAT)
                    {
                        // An ack carrying an older value is skipped, because it answers an earlier
                        // attempt.
                        if (ixmsg.GetUInt32(m, ixmsg.index_HB_MSG_VALUE) == i)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Anything other than an ack here must be a notify status from the load or
                        // the start; Status fails the test on any other type.
                        at_start.Add(Status(m));
                    }
                }
            }
        }

        public static XmlDocument Shipped()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ix.ConfigurationFileName());
            return doc;
        }

        // The shipped configuration on this engine's ports, written to a new file
        public string Configuration(params string[] attributes)
        {
            XmlDocument doc = Shipped();
            doc.DocumentElement.SetAttribute("RxPort", rx_port.ToString());
            doc.DocumentElement.SetAttribute("TxPort", ((IPEndPoint)tx.Client.LocalEndPoint).Port.ToString());
            doc.DocumentElement.SetAttribute("LogPort", ((IPEndPoint)log.Client.LocalEndPoint).Port.ToString());
            // A trailing name without a value is ignored.
            for (int i = 0; i + 1 < attributes.Length; i += 2)
            {
                doc.DocumentElement.SetAttribute(attributes[i], attributes[i + 1]);
            }
            string file = Path.GetTempFileName();
            doc.Save(file);
            return file;
        }

        // Sends a request as the Location Manager stand-in lays it out, e.g. Send("heartbeat", "7")
        public void Send(params string[] request)
        {
            // Only config, heartbeat, compute and raw build a message; any other first word gives
            // null.
            byte[] message = LocationManager.Program.Request(request, 0);
            using (UdpClient udp = new UdpClient())
            {
                udp.Send(message, message.Length, new IPEndPoint(IPAddress.Loopback, rx_port));
            }
        }

        // The next message at the TxPort, or null when none comes in time
        public byte[] Next(int milliseconds = 3000)
        {
            return Receive(tx, milliseconds);
        }

        public byte[] NextLogged(int milliseconds = 3000)
        {
            return Receive(log, milliseconds);
        }

        public static ushort Status(byte[] notify_status)
        {
            Assert.NotNull(notify_status);
            Assert.Equal(ixmsg.msg_TYPE_NOTIFY_STATUS, ixmsg.GetType(notify_status));
            return ixmsg.GetUInt16(notify_status, ixmsg.index_NS_MSG_VALUE);
        }

        public static string Text(byte[] notify_status)
        {
            return Encoding.ASCII.GetString(notify_status, ixmsg.index_NS_MSG_OPTIONAL_VALUE, notify_status.Length - ixmsg.index_NS_MSG_OPTIONAL_VALUE);
        }

        // The n-th float triple of a publish location message
        public static Coordinates Triple(byte[] publish_location, int n)
        {
            // Each triple is three 4-byte floats, so n = 2 starts at index_PLM_MSG_DATA + 24.
            int i = ixmsg.index_PLM_MSG_DATA + 12 * n;
            return new Coordinates(ixmsg.GetFloat(publish_location, i), ixmsg.GetFloat(publish_location, i + 4), ixmsg.GetFloat(publish_location, i + 8));
        }

        public void Dispose()
        {
            engine.Shutdown();
            tx.Close();
            log.Close();
        }

        static UdpClient Listener()
        {
            return new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        }

        static byte[] Receive(UdpClient udp, int milliseconds)
        {
            // A timeout surfaces as a SocketException, and any socket error gives null, the same
            // as silence.
            udp.Client.ReceiveTimeout = milliseconds;
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                return udp.Receive(ref from);
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
