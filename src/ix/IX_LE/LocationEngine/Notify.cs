using System;

namespace LocationEngine
{
    // Reports a bad configuration to the operator: in the service log and, when debugging, on the console.
    class Notify
    {
        public static void BadXml(string message)
        {
            Report("Bad configuration: " + message);
        }

        public static void BadCalibration(string message)
        {
            Report("Bad calibration: " + message);
        }

        private static void Report(string message)
        {
            ix.WriteServiceLogEntry(message);
            if (ix.DebugLevel >= ix.Verbocity.Minimal)
            {
                Console.WriteLine(message);
            }
        }
    }
}
