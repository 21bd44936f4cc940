using System;
using System.Text;

namespace LocationEngine
{
    internal class NotifyStatusMessage
    {
        public const ushort NSM_STATUS_UNDEFINED_ERROR = 1;
        public const ushort NSM_STATUS_STARTED = 2;
        public const ushort NSM_STATUS_STOPPED = 3;
        public const ushort NSM_STATUS_PAUSED = 4;
        public const ushort NSM_STATUS_RESUMED = 5;
        public const ushort NSM_STATUS_CONFIG_FILE_LOAD_SUCCESS = 16;
        public const ushort NSM_STATUS_CONFIG_FILE_LOAD_FAIL = 17;
        public const ushort NSM_STATUS_CONFIG_FILE_NOT_FOUND = 18;
        public const ushort NSM_STATUS_CONFIG_FILE_WARNING_BAD_DISTANCE_MAP = 19;
        public const ushort NSM_STATUS_CONFIG_FILE_WARNING_NO_ANCHOR_DATA = 20;
        public const ushort NSM_STATUS_CONFIG_FILE_WARNING_BAD_GPS_MAPPING = 21;
        public const ushort NSM_STATUS_CONFIG_FILE_GPS_MAPPING_INFO = 22;
        public const ushort NSM_STATUS_DEBUG_STRING = 32;

        public static byte[] BuildNotifyStatusMessage(ushort ExceptionEnumeration)
        {
            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("NotifyStatusMessage: {0}", ExceptionEnumeration);
            }
            byte[] new_message = new byte[6]; // minimum length without a string value

            new_message[0] = 0x24;
            new_message[1] = 0x04;
            ixmsg.SetUInt16(new_message, 2, 6);
            ixmsg.SetUInt16(new_message, 4, ExceptionEnumeration);
            
            return new_message;
        }

        public static byte[] BuildNotifyStatusMessage(ushort ExceptionEnumeration, string StringPayload)
        {
            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("NotifyStatusMessage(w/string): {0}, {1}", ExceptionEnumeration, StringPayload);
            }
            byte[] string_bytes = Encoding.ASCII.GetBytes(StringPayload);

            UInt16 length = (UInt16) string_bytes.Length;
            length += 6;
            byte[] new_message = new byte[length];

            new_message[0] = 0x24;
            new_message[1] = 0x04;
            ixmsg.SetUInt16(new_message, 2, length);
            ixmsg.SetUInt16(new_message, 4, ExceptionEnumeration);

            ix.CopyBytes(new_message, 6, string_bytes, 0, string_bytes.Length);
            
            return new_message;
        }

    }
}
