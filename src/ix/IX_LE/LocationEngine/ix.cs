using System;
using System.IO;

using LocationEngine;

namespace LocationEngine
{
    /// <summary>
    /// Process-wide constants and static state. DebugLevel gates all console output in this class.
    /// </summary>
    class ix
    {
        #region Constant(s) and/or Read-Only(s)
        // external
        public const string ServiceName = "Honeywell-IX-LE";

        // internal
        public const byte ServiceFail = 0;
        public const byte ServiceStop = 1;
        public const byte ServiceStart = 2;
        public const byte ServiceRun = 3;
        public const byte ServicePause = 4;
        public const byte ServiceShutdown = 5;

        public const string UninitializedConfigFileName = ".";
        public const string RegistrySubKeyStr = @"SOFTWARE\Honeywell\IX";

        // DebugLevel values
        public class Verbocity
        {
            public const byte Minimal = 1;
            public const byte High = 4;
            public const byte Full = 5;
        }
        #endregion
        
        #region Static Variables
        /// <summary>
        /// The service starts in the stopped state.
        /// </summary>
        static public byte ServiceState = ix.ServiceStop;
        static public byte DebugLevel = 0;  // 0 - 5, 5 is most verbose; 2 is end-to-end; 3 is all
        #endregion
     
        public static void WriteServiceLogEntry(string log_str)
        {
            // EventLog.WriteEntry registers ServiceName as a source on first use if it is missing,
            // which needs administrative rights.
            System.Diagnostics.EventLog.WriteEntry(ServiceName, log_str);
        }

        /// <summary>
        ///     Reverses the order of count bytes in the buffer, starting at index.
        /// </summary>
        public static int InPlaceEndianConvert(byte[] buffer, int index, int count)
        {
            // Counts 1 and 2 are shortcuts. For larger counts, index i swaps with count-1-i, so 4
            // bytes swap 0↔3 and 1↔2, and an odd middle byte stays put. Indexes are not
            // bounds-checked, and count is always returned.
            if (count == 1)
            {
                // no need for conversion;
                return count;
            }
            else if (count == 2)
            {
                byte tmp = buffer[index];
                buffer[index] = buffer[index + 1];
                buffer[index + 1] = tmp;
                return count;
            }
            else
            {
                int count_half = count/2;
                int j = count-1;
                
                for (int i = 0; i < count_half; i++)
                {
                    byte tmp = buffer[index+i];
                    buffer[index+i] = buffer[index+j];
                    buffer[index+j] = tmp;
                    j--;                    
                }
                return count;
            }
        }

        /// <summary>
        ///     Prints the hex value of each element of the array in order.
        /// </summary>
        /// <param name="buffer">The array to be printed.</param>
        /// <returns>The number of bytes printed.</returns>
        public static int PrintHexBytes(byte[] buffer) 
        {
            return PrintHexBytes(buffer, 0, buffer.Length);
        }

        /// <summary>
        ///     Prints the hex value of an array of bytes from the given index and length.
        /// </summary>
        /// <param name="buffer">The array to be printed.</param>
        /// <param name="index">The start index in the given array.</param>
        /// <param name="count">The count of elements to be printed.</param>
        /// <returns>The number of bytes printed.</returns>
        public static int PrintHexBytes(byte[] buffer, int index, int count)  
        {
            // Returns 0 without printing when the range runs past the buffer. Below Full verbosity
            // nothing is printed, but count is still returned.
            if (buffer.Length < index + count)
            {
                return 0;
            }
            
            for (int i = index; i < index + count; i++)
            {
                // Values up to 0x0F get a leading zero, so 0x0a prints as "0a" and every byte
                // takes two digits.
                if (buffer[i] <= 0x0F && DebugLevel >= ix.Verbocity.Full)
                {
                    System.Console.Write("0{0:x}", buffer[i]);
                }
                else if (DebugLevel >= ix.Verbocity.Full) // > 0x0F
                {
                    System.Console.Write("{0:x}", buffer[i]);
                }
            }
            
            return count;
        }

        /// <summary>
        ///     Compares two arrays.
        /// </summary>
        /// <param name="buffer_1">The first array.</param>
        /// <param name="buffer_2">The second array</param>
        /// <returns></returns>
        public static bool CompareBuffers(byte[] buffer_1, byte[] buffer_2)
        {
            // Lengths are compared first; after that, only the first differing index is reported.
            if (buffer_1.Length != buffer_2.Length)
            {
                if (DebugLevel >= ix.Verbocity.Full)
                {
                    String error = String.Format(
                        "Different length: {0} != {1}.", 
                        buffer_1.Length, buffer_2.Length);
                    System.Console.WriteLine(error);
                }
                return false;
            }

            for (int i = 0; i < buffer_1.Length; i++)
            {
                if (buffer_1[i] != buffer_2[i])
                {
                    if (DebugLevel >= ix.Verbocity.Full)
                    {
                        String error = String.Format(
                            "Buffers are different starting at " +
                            "index {0}: {1:x2} != {2:x2}", 
                            i, buffer_1[i], buffer_2[i]);
                        System.Console.WriteLine(error);
                        ix.PrintHexBytes(buffer_1);
                        System.Console.WriteLine("");
                        ix.PrintHexBytes(buffer_2);
                        System.Console.WriteLine("");
                    }
                    return false;
                }
            }
            return true;
        }

        public static int CopyBytes(byte[] dest, int dest_index, byte[] src,
            int src_index, int count)
        {
            // Bounds check to prevent exceptions.
            if (src.Length < src_index + count)
            {
                return 0;
            }

            int j = dest_index;
            for (int i = src_index; i < src_index + count; i++)
            {
                dest[j] = src[i];
                j++;
            }
            return count;
        }

        /// <summary>
        /// Tries the absolute path first, then a path relative to the working directory. If neither
        /// exists, the FileNotFoundException from the second attempt reaches the caller.
        /// </summary>
        public static string ConfigurationFileName()
        {
            string filename;
            try
            {
                string filepath_1 = "C:\\zones1-6_Calib_new.xml";
                FileInfo fileinfo_1 = new FileInfo(filepath_1);
                fileinfo_1.Length.ToString();        // reading the length checks that the file exists

                filename = filepath_1;
            }
            catch (System.IO.FileNotFoundException)
            {
                string filepath_2 = "../../../../src/data/zones1-6_Calib_new.xml";
                FileInfo fileinfo_2 = new FileInfo(filepath_2);
                fileinfo_2.Length.ToString();

                filename = filepath_2;
            }
            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                Console.WriteLine("ConfigFile: '" + filename + "'");

            return filename;
        }

   }
}
