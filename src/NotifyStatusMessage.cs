/*
 * Builds outgoing notify-status messages carrying one status code, optionally followed by an ASCII
 * text payload. Both builders write the same leading byte used by the publish-location header, the
 * notify-status type, the total length and the code; the constants below are the codes callers
 * pass in.
 */
using System;
using System.Text;

namespace LocationEngine
{
    internal class NotifyStatusMessage
    {
        /// <summary>
        /// Values are not contiguous: 1 to 5, then 16 to 22, then 32, with gaps between the groups.
        /// </summary>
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
            // The base length fits the header and code only; nothing follows the value field.
            byte[] new_message = new byte[ixmsg.length_NS_MSG_BASE_LENGTH]; // minimum length without a string value

            new_message[0] = 0x24;
            new_message[1] = ixmsg.msg_TYPE_NOTIFY_STATUS;
            ixmsg.SetUInt16(new_message, ixmsg.index_NS_MSG_LENGTH, ixmsg.length_NS_MSG_BASE_LENGTH);
            ixmsg.SetUInt16(new_message, ixmsg.index_NS_MSG_VALUE, ExceptionEnumeration);
            
            return new_message;
        }

        public static byte[] BuildNotifyStatusMessage(ushort ExceptionEnumeration, string StringPayload)
        {
            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("NotifyStatusMessage(w/string): {0}, {1}", ExceptionEnumeration, StringPayload);
            }
            // Encoding.ASCII turns each non-ASCII character into '?', so the payload byte count
            // equals the string length; e.g. "abc" makes a message of base length plus 3 whose
            // length field records that total.
            byte[] string_bytes = Encoding.ASCII.GetBytes(StringPayload);

            UInt16 length = (UInt16) string_bytes.Length;
            length += ixmsg.length_NS_MSG_BASE_LENGTH;
            byte[] new_message = new byte[length];

            new_message[0] = 0x24;
            new_message[1] = ixmsg.msg_TYPE_NOTIFY_STATUS;
            ixmsg.SetUInt16(new_message, ixmsg.index_NS_MSG_LENGTH, length);
            ixmsg.SetUInt16(new_message, ixmsg.index_NS_MSG_VALUE, ExceptionEnumeration);

            // The text fills the bytes from the optional-value offset to the end, with no
            // terminator or separate length field of its own.
            ix.CopyBytes(new_message, ixmsg.index_NS_MSG_OPTIONAL_VALUE, string_bytes, 0, string_bytes.Length);
            
            return new_message;
        }

    }
}
