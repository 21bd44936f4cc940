// Stand-in for the Location Manager, the outside program that drives the IX Location Engine over UDP.
// It sends one request to the engine's RxPort on 127.0.0.1, then prints, decoded, every message that
// reaches the TxPort for a few seconds.  Messages are laid out as the engine's ixmsg and
// ComputeLocationMessage read them: big-endian, type in the low five bits of byte 1, length in bytes 2-3.
//
//   LocationManager [-rx PORT] [-tx PORT] [-wait SECONDS] REQUEST
//     listen                                   send nothing, only print
//     config PATH                              configuration update
//     heartbeat VALUE                          heartbeat
//     compute TAG_MAC SEQ TIMESTAMP [gps LAT LON ALT] [ANCHOR_MAC TXPOWER RSSI]...
//     raw HEX                                  any bytes, such as a message cut short
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LocationManager
{
    public static class Program
    {
        static int Main(string[] args)
        {
            int rx_port = 50007;
            int tx_port = 50008;
            double wait_seconds = 3;
            int a = 0;
            for (; a + 1 < args.Length && args[a].StartsWith("-"); a += 2)
            {
                if (args[a] == "-rx") rx_port = int.Parse(args[a + 1]);
                else if (args[a] == "-tx") tx_port = int.Parse(args[a + 1]);
                else if (args[a] == "-wait") wait_seconds = double.Parse(args[a + 1], CultureInfo.InvariantCulture);
                else return Usage();
            }
            if (a >= args.Length)
            {
                return Usage();
            }

            byte[] request = Request(args, a);
            if (request == null && args[a] != "listen")
            {
                return Usage();
            }

            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, tx_port)))
            {
                if (request != null)
                {
                    Console.WriteLine("sent {0} bytes: {1}", request.Length, BitConverter.ToString(request));
                    using (UdpClient sender = new UdpClient())
                    {
                        sender.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, rx_port));
                    }
                }

                DateTime end = DateTime.Now.AddSeconds(wait_seconds);
                while (DateTime.Now < end)
                {
                    listener.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] message;
                    try
                    {
                        message = listener.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    Console.WriteLine(Decode(message));
                }
            }
            return 0;
        }

        static int Usage()
        {
            Console.Error.WriteLine("usage: LocationManager [-rx PORT] [-tx PORT] [-wait SECONDS] listen | config PATH | heartbeat VALUE" +
                " | compute TAG_MAC SEQ TIMESTAMP [gps LAT LON ALT] [ANCHOR_MAC TXPOWER RSSI]... | raw HEX");
            return 2;
        }

        // The request that args[a..] name; null for listen or an unknown request
        public static byte[] Request(string[] args, int a)
        {
            switch (args[a])
            {
                case "config": return ConfigurationUpdate(args[a + 1]);
                case "heartbeat": return Heartbeat(uint.Parse(args[a + 1]));
                case "compute": return ComputeLocation(args, a + 1);
                case "raw": return Hex(args[a + 1]);
                default: return null;
            }
        }

        static byte[] ConfigurationUpdate(string path)
        {
            List<byte> m = Header(5);
            m.Add(1);
            m.AddRange(Encoding.ASCII.GetBytes(path));
            return Finish(m);
        }

        static byte[] Heartbeat(uint value)
        {
            List<byte> m = Header(1);
            Put(m, value, 4);
            return Finish(m);
        }

        static byte[] ComputeLocation(string[] args, int a)
        {
            List<byte> m = Header(2);
            m.Add(1);                                       // version
            Put(m, Convert.ToUInt64(args[a], 16), 6);       // tag MAC
            Put(m, uint.Parse(args[a + 1]), 4);             // sequence number
            Put(m, ulong.Parse(args[a + 2]), 8);            // timestamp
            a += 3;
            bool gps = a < args.Length && args[a] == "gps";
            bool rssi = args.Length > a + (gps ? 4 : 0);
            m.Add((byte)((gps ? 0x01 : 0) | (rssi ? 0x02 : 0)));
            if (gps)
            {
                for (int i = 1; i <= 3; i++)                // latitude, longitude, altitude
                {
                    byte[] f = BitConverter.GetBytes(float.Parse(args[a + i], CultureInfo.InvariantCulture));
                    Array.Reverse(f);
                    m.AddRange(f);
                }
                a += 4;
            }
            if (rssi)
            {
                m.Add((byte)((args.Length - a) / 3));
                for (; a + 2 < args.Length; a += 3)
                {
                    Put(m, Convert.ToUInt64(args[a], 16), 6);   // anchor MAC
                    m.Add((byte)sbyte.Parse(args[a + 1]));      // tx power
                    m.Add((byte)sbyte.Parse(args[a + 2]));      // RSSI
                }
            }
            return Finish(m);
        }

        static byte[] Hex(string hex)
        {
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return b;
        }

        // Manager (4) to engine (2), the type, and room for the length
        static List<byte> Header(byte type)
        {
            return new List<byte> { 0x42, type, 0, 0 };
        }

        static byte[] Finish(List<byte> m)
        {
            m[2] = (byte)(m.Count >> 8);
            m[3] = (byte)m.Count;
            return m.ToArray();
        }

        static void Put(List<byte> m, ulong value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                m.Add((byte)(value >> (8 * i)));
            }
        }

        static ulong Get(byte[] m, int index, int count)
        {
            ulong value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | m[index + i];
            }
            return value;
        }

        static float GetFloat(byte[] m, int index)
        {
            byte[] f = new byte[4];
            Array.Copy(m, index, f, 0, 4);
            Array.Reverse(f);
            return BitConverter.ToSingle(f, 0);
        }

        static string Decode(byte[] m)
        {
            if (m.Length >= 6 && (m[1] & 0x1f) == 4)
            {
                return string.Format("notify status {0} '{1}'", Get(m, 4, 2), Encoding.ASCII.GetString(m, 6, m.Length - 6));
            }
            if (m.Length >= 11 && (m[1] & 0x1f) == 1)
            {
                return string.Format("heartbeat ack ({0} bytes): status {1}, value {2}, queue 0x{3:x4}", m.Length, m[8], Get(m, 4, 4), Get(m, 9, 2));
            }
            if (m.Length >= 25 && (m[1] & 0x1f) == 3)
            {
                StringBuilder s = new StringBuilder();
                s.AppendFormat(CultureInfo.InvariantCulture, "publish location ({0} bytes): tag {1:x12} seq {2} timestamp {3} method 0x{4:x2}",
                    m.Length, Get(m, 5, 6), Get(m, 11, 4), Get(m, 15, 8), m[24]);
                for (int i = 25; i + 12 <= m.Length; i += 12)
                {
                    s.AppendFormat(CultureInfo.InvariantCulture, "\n    ({0}, {1}, {2})", GetFloat(m, i), GetFloat(m, i + 4), GetFloat(m, i + 8));
                }
                return s.ToString();
            }
            return string.Format("other ({0} bytes): {1}", m.Length, BitConverter.ToString(m));
        }
    }
}
