/*
 * Defines the byte layout of the binary messages exchanged with the location manager, and the
 * static helpers that read and write them. Every message begins with a two-byte type word and a
 * 16-bit big-endian length. Byte 0 of the type word carries the source and destination IDs in its
 * high and low nibbles. Byte 1 carries a five-bit message type and the ACK bit. Callers pair the
 * index_ and length_ constants with the Get/Set helpers, which convert between host and network
 * byte order so both kinds of host produce the same bytes.
 */
using System;
using System.Text;

namespace LocationEngine
{
    /// <summary>
    /// Instances keep a reference to the buffer passed in. All codec and message-handling methods
    /// are static and take the buffer as an argument.
    /// </summary>
    class ixmsg
    {
        // Field Values - These are duplicated on the C# side
        public const byte msg_TYPE_HEARTBEAT              = 1;
        /// <summary>
        /// Message type codes must fit in the five low bits of header byte 1, because GetType and
        /// SetType mask with 0x1f.
        /// </summary>
        public const byte msg_TYPE_COMPUTE_LOCATION       = 2;
        public const byte msg_TYPE_PUBLISH_LOCATION       = 3;
        public const byte msg_TYPE_NOTIFY_STATUS          = 4;
        public const byte msg_TYPE_CONFIG_UPDATE          = 5;

        /// <summary>
        /// SetTypeAsAck packs each application ID into one nibble of header byte 0, so the IDs must
        /// stay below 16; engine 2 to manager 4 gives byte 0x24.
        /// </summary>
        public const byte app_ID_LOCATION_ENGINE          = 2;
        public const byte app_ID_LOCATION_MANAGER         = 4;

        // Message types - These are duplicated on the C# side
        public const int index_MSG_TYPE = 0;
        public const int index_MSG_LENGTH = 2;
        /// <summary>
        /// The ACK flag sits in header byte 1 directly above the five type bits, so a heartbeat
        /// acknowledgement has byte 1 equal to 0x21.
        /// </summary>
        public const byte bit_MSG_ACK = 0x20;

        public const int length_CLM_MSG_TYPE             = 2;
        public const int length_CLM_MSG_LENGTH           = 2;
        public const int length_CLM_MSG_ANCHOR_COUNT     = 1;
        public const int length_CLM_MSG_MAC_ADDR         = 6;
        public const int length_CLM_MSG_SEQUENCE_NUMBER  = 4;
        public const int length_CLM_MSG_FLOAT            = 4;
        public const int length_CLM_MSG_TIMESTAMP        = 8;
        public const int length_CLM_MSG_TYPE_SUBFIELD    = 1;
        /// <summary>
        /// Deprecated fields have zero length, so the offsets derived from them collapse onto the
        /// fields that follow; raising any of these shifts every later offset.
        /// </summary>
        public const int length_CLM_DEPRECATED_BYTES_1   = 0;
        public const int length_CLM_DEPRECATED_BYTES_2   = 0;
        public const int length_CLM_DEPRECATED_BYTES_3   = 0;

        public const int index_CLM_MSG_TYPE              = 0;
        /// <summary>
        /// Offsets chain from the field lengths: type at 0, length at 2, version at 4, MAC at 5,
        /// sequence number at 11, timestamp at 15 and subfield at 23.
        /// </summary>
        public const int index_CLM_MSG_LENGTH            = index_CLM_MSG_TYPE +
                                                           length_CLM_MSG_TYPE;
        public const int index_CLM_MSG_VERSION           = index_CLM_MSG_LENGTH +
                                                           length_CLM_MSG_LENGTH;
        /// <summary>
        /// The version field is one byte, which is why it has no matching length constant.
        /// </summary>
        public const int index_CLM_MSG_MAC_ADDR          = index_CLM_MSG_VERSION + 1;
        public const int index_CLM_MSG_SEQUENCE_NUMBER   = index_CLM_MSG_MAC_ADDR +
                                                           length_CLM_MSG_MAC_ADDR;
        public const int index_CLM_MSG_TIMESTAMP         = index_CLM_MSG_SEQUENCE_NUMBER +
                                                           length_CLM_MSG_SEQUENCE_NUMBER;
        public const int index_CLM_MSG_TYPE_SUBFIELD     = index_CLM_MSG_TIMESTAMP + 
                                                           length_CLM_MSG_TIMESTAMP;
        /// <summary>
        /// With the deprecated lengths at zero this evaluates to 24, the same offset as
        /// index_CLM_MSG_ANCHOR_COUNT below, so the GPS sample and the anchor count start at the
        /// same byte.
        /// </summary>
        public const int index_CLM_MSG_GPS_SAMPLE        = index_CLM_MSG_TYPE_SUBFIELD +
                                                           length_CLM_MSG_TYPE_SUBFIELD +
                                                           length_CLM_DEPRECATED_BYTES_1 +
                                                           length_CLM_DEPRECATED_BYTES_2;

        public const int index_CLM_MSG_ANCHOR_COUNT      = index_CLM_MSG_TYPE_SUBFIELD +
                                                           length_CLM_MSG_TYPE_SUBFIELD +
                                                           length_CLM_DEPRECATED_BYTES_1 +
                                                           length_CLM_DEPRECATED_BYTES_2 +
                                                           length_CLM_DEPRECATED_BYTES_3;
        /// <summary>
        /// Anchor samples start at 25 and repeat every length_CLM_ANCHOR_TUPLE bytes, so sample k
        /// starts at 25 + 8k.
        /// </summary>
        public const int index_CLM_MSG_ANCHOR_SAMPLES    = index_CLM_MSG_ANCHOR_COUNT+1;

        /// <summary>
        /// Twelve bytes, or three 4-byte floats. SetCoordinates and SetCoordinatesGps also use this
        /// value as their bounds check.
        /// </summary>
        public const int length_CLM_GPS_SAMPLE           = 12;

        public const int length_CLM_ANCHOR_MAC_ADDR      = 6;
        public const int length_CLM_ANCHOR_TX_POWER      = 1;
        public const int length_CLM_ANCHOR_RSSI          = 1;
        public const int length_CLM_ANCHOR_TUPLE         = length_CLM_ANCHOR_MAC_ADDR +
                                                           length_CLM_ANCHOR_TX_POWER +
                                                           length_CLM_ANCHOR_RSSI;

        /// <summary>
        /// Offsets within one 8-byte anchor tuple: MAC at 0, transmit power at 6, RSSI at 7.
        /// </summary>
        public const int index_CLM_ANCHOR_MAC_ADDR       = 0;
        public const int index_CLM_ANCHOR_TX_POWER       = index_CLM_ANCHOR_MAC_ADDR +
                                                           length_CLM_ANCHOR_MAC_ADDR;
        public const int index_CLM_ANCHOR_RSSI           = index_CLM_ANCHOR_TX_POWER +
                                                           length_CLM_ANCHOR_TX_POWER;

        /// <summary>
        /// These flags are distinct bits and can be combined; a value of 0x03 has both set.
        /// </summary>
        public const int bit_CLM_HAS_GPS_DATA            = 0x01;
        public const int bit_CLM_HAS_RSSI_DATA           = 0x02;

        // Message types - These are duplicated on the C# side
        public const int length_PLM_MSG_NOT_USEFUL_LENGTH = 25;  // No useful data
        /// <summary>
        /// Each step adds 36 bytes to the 25-byte header, room for three 12-byte coordinate blocks
        /// of the kind SetCoordinates writes: 25 + 36 = 61 and 25 + 72 = 97.
        /// </summary>
        public const int length_PLM_MSG_SINGLE_LENGTH = 61;  // One useful estimate
        public const int length_PLM_MSG_LENGTH = 97;  // Two useful estimates
        public const int length_PLM_MSG_FLOAT = 4;

        /// <summary>
        /// The first 23 bytes of this layout match the CLM offsets above. Byte 23 holds link
        /// strength here instead of the subfield, and the estimate-method byte moves to 24.
        /// </summary>
        public const int index_PLM_MSG_TYPE       = 0;
        public const int index_PLM_MSG_LENGTH     = 2;
        public const int index_PLM_MSG_VERSION    = 4;
        public const int index_PLM_MSG_MAC_ADDR   = 5;
        public const int index_PLM_MSG_SEQUENCE_NUMBER = 11;
        public const int index_PLM_MSG_TIMESTAMP  = 15; // Time sent to Tag, if known
        public const int index_PLM_MSG_LINK_STRENGTH = 23;
        public const int index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD = 24;
        /// <summary>
        /// Coordinate data starts at 25, which equals length_PLM_MSG_NOT_USEFUL_LENGTH, so a
        /// message carrying no estimate ends where the data would begin.
        /// </summary>
        public const int index_PLM_MSG_DATA = index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD + 1;

        /// <summary>
        /// Single-bit flags for the estimate-method byte at offset 24; they are distinct bits and
        /// can be ORed together.
        /// </summary>
        public const byte bit_PLM_ESTIMATE_METHOD_NO_USEFUL_ESTIMATE = 0x80;
        public const byte bit_PLM_ESTIMATE_METHOD_BLENDED_GPS_RSSI   = 0x40;
        public const byte bit_PLM_ESTIMATE_METHOD_GPS                = 0x20;
        public const byte bit_PLM_ESTIMATE_METHOD_RSSI               = 0x10;
        public const byte bit_PLM_ESTIMATE_METHOD_ENG_UNITS_CARTESIAN= 0x02;
        public const byte bit_PLM_ESTIMATE_METHOD_ENG_UNITS_GPS      = 0x01;

        // Offsets in heartbeat message.
        // Message format -- Header || Value
        public const int length_HB_MSG_VALUE = 4;
        /// <summary>
        /// Sizes include the 4-byte header (type word plus length). A request is the header plus a
        /// 4-byte value; an acknowledgement adds a 1-byte status and a 2-byte queue field, for 11
        /// bytes.
        /// </summary>
        public const int length_HB_MSG_REQUEST = 4 + 4;
        public const int length_HB_MSG_ACK = 4 + 4 + 3;

        /// <summary>
        /// The value field follows the header at 4, status follows the 4-byte value at 8, and the
        /// queue field occupies bytes 9 and 10.
        /// </summary>
        public const int index_HB_MSG_VALUE = 4;  // 1 byte enumeration
        public const int index_HB_MSG_STATUS = 4 + 4;  // 1 byte enumeration
        public const int index_HB_MSG_QUEUE = 4 + 4 + 1;  // 2 byte unsigned int

        // Values
        public const int value_HB_STATUS_IDLE      = 1;
        /// <summary>
        /// Of these values, ProcessHeartBeatMessage only ever writes value_HB_STATUS_IDLE.
        /// </summary>
        public const int value_HB_STATUS_COMPUTING = 2;
        public const int value_HB_STATUS_FAULT     = 3;

        // Field sizes - duplicated on C# side
        public const int length_NS_MSG_TYPE = 2;
        public const int length_NS_MSG_LENGTH = 2;
        public const int length_NS_MSG_COMMON_VALUE = 2;
        /// <summary>
        /// Six bytes in total: the type word, the length and one 2-byte value.
        /// </summary>
        public const int length_NS_MSG_BASE_LENGTH = length_NS_MSG_TYPE +
                                                     length_NS_MSG_LENGTH +
                                                     length_NS_MSG_COMMON_VALUE;

        // Field offsets - duplicated on C# side
        public const int index_NS_MSG_TYPE = 0;
        public const int index_NS_MSG_LENGTH = index_NS_MSG_TYPE +
                                               length_NS_MSG_TYPE;
        public const int index_NS_MSG_VALUE = index_NS_MSG_LENGTH +
                                              length_NS_MSG_LENGTH;
        /// <summary>
        /// The optional value begins at 6, immediately after the base message.
        /// </summary>
        public const int index_NS_MSG_OPTIONAL_VALUE = index_NS_MSG_VALUE +
                                              length_NS_MSG_COMMON_VALUE;

        private byte[] message;

        /// <summary>
        /// Stores the array reference itself, so later changes to the caller's buffer are visible
        /// through message.
        /// </summary>
        public ixmsg(byte[] buffer)
        {
            message = buffer;
        }

        /// <summary>
        /// Returns 0 for buffers shorter than two bytes; no message type uses 0, so both Process
        /// methods reject such buffers.
        /// </summary>
        public static byte GetType(byte[] message)
        {
            if (message.Length < length_NS_MSG_TYPE)
            {
                return 0;
            }

            // Only the low five bits are the type. Masking drops the ACK bit and the other high
            // bits, so a byte 1 of 0x21 yields 1.
            byte type = (byte)(message[index_NS_MSG_TYPE + 1] & 0x1f);
            return type;
        }

        // Clears the ACK bit
        public static byte SetType(byte[] message, byte type)
        {
            // Replaces only the five type bits of byte 1 and leaves its upper three bits and byte
            // 0 as they were. A type above 31 is truncated, so 0x25 is stored as 5.
            message[index_NS_MSG_TYPE + 1] &= 0xe0;
            type &= 0x1f;
            message[index_NS_MSG_TYPE + 1] |= type;
            return type;
        }

        // Sets the ACK bit
        public static byte SetTypeAsAck(byte[] message, byte type, byte src_id, byte dest_id)
        {
            // Byte 0 is rebuilt from scratch, with the source in the high nibble and the
            // destination in the low nibble. The shift and byte cast drop any source bits above
            // the fourth.
            message [index_NS_MSG_TYPE] = 0x00;
            message [index_NS_MSG_TYPE] |= (byte)(src_id << 4);
            message [index_NS_MSG_TYPE] |= (byte)(dest_id & 0x0f);
            message [index_NS_MSG_TYPE + 1] = 0;
            type &= 0x1f;
            message [index_NS_MSG_TYPE + 1] |= type;
            // Byte 1 is also rebuilt, so it ends up holding exactly the masked type plus the ACK
            // bit, whatever the buffer held before.
            message [index_NS_MSG_TYPE + 1] |= bit_MSG_ACK;
            return type;
        }

        /// <summary>
        /// The length is the big-endian 16-bit field at bytes 2 and 3 and counts the whole message
        /// including the header, which is how ProcessHeartBeatMessage writes it and
        /// ProcessConfigurationUpdateMessage reads it.
        /// </summary>
        public static ushort GetLength(byte[] message)
        {
            return GetUInt16(message, index_MSG_LENGTH);
        }

        public static ushort SetLength(byte[] message, ushort value)
        {
            return SetUInt16(message, index_MSG_LENGTH, value);
        }

        /// <summary>
        /// Returns null for any other message type. Otherwise it returns a new 11-byte
        /// acknowledgement and does not modify the request.
        /// </summary>
        public static byte[] ProcessHeartBeatMessage(byte[] message)
        {
            if (GetType(message) != ixmsg.msg_TYPE_HEARTBEAT)
            {
                return null;
            }

            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("ProcessHeartBeatMessage()\n");
            }

            // A new byte array is zero-filled, so any byte not set below stays 0.
            byte[] hb_response = new byte[length_HB_MSG_ACK];

            // Header byte 0 becomes 0x24 (engine to manager) and byte 1 becomes 0x21 (heartbeat
            // with ACK).
            SetTypeAsAck(hb_response, ixmsg.msg_TYPE_HEARTBEAT, app_ID_LOCATION_ENGINE, app_ID_LOCATION_MANAGER);
            SetLength(hb_response, length_HB_MSG_ACK );
            // Status is always reported as idle and the queue field as FF FF, whatever the request
            // contains.
            hb_response[index_HB_MSG_STATUS] = value_HB_STATUS_IDLE;

            SetUInt16(hb_response, index_HB_MSG_QUEUE, 0xffff);

            // Copy value of heartbeat message into response
            ix.CopyBytes(hb_response, index_HB_MSG_VALUE, message, index_HB_MSG_VALUE, length_HB_MSG_VALUE);

            return hb_response;
        }

        /// <summary>
        /// Returns null unless the type is CONFIG_UPDATE and the byte at offset 4 equals 1. In that
        /// case the bytes after that flag, up to the declared length, are decoded as ASCII.
        /// </summary>
        public static String ProcessConfigurationUpdateMessage(byte[] message)
        {
            if (GetType(message) != ixmsg.msg_TYPE_CONFIG_UPDATE)
            {
                return null;
            }

            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("ProcessConfigurationUpdateMessage()\n");
            }

            if (message[index_HB_MSG_VALUE] == 1)
            {
                // The length comes from the message itself: for a declared length of 20 the text
                // is bytes 5 to 19, 15 characters. A declared length below 5, or one beyond the
                // buffer, makes GetString throw ArgumentOutOfRangeException.
                ushort msg_len = GetUInt16(message, index_NS_MSG_LENGTH); 
                System.Text.ASCIIEncoding asen = new System.Text.ASCIIEncoding();
                // ASCIIEncoding decodes bytes above 0x7F as '?'.
                String new_content = asen.GetString(message, index_HB_MSG_VALUE+1, msg_len - index_HB_MSG_VALUE - 1);

                return new_content;
            }

            return null;
        }

    //
    // Utility functions for converting mac addrs and other ints.
    // Note that the mac addr is converted a bit different from the other ints
    // since the input is in network byte order and therefore the leading
    // two bytes must be removed/appended.
    //

        public static UInt64 SetMacId(byte[] message, UInt64 Id, int msg_index)
        {
            // Only the low 48 bits are written. For example, Id 0x0000112233445566 in network
            // order is 00 00 11 22 33 44 55 66, and bytes 2 to 7 place 11 22 33 44 55 66 in the
            // message.
            byte[] id_bytes = BitConverter.GetBytes(Id);

            // Convert to network byte order
            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(id_bytes, 0, 8);
            }

            // Strip off last two bytes, since we're only storing 48 bits of it
            ix.CopyBytes(message, msg_index, id_bytes, 2, 6);

            // Returns the Id as passed, including any bits above 48 that were not written.
            return Id;
        }

        // Note that this method handles endian issues
        public static UInt64 GetMacId(byte[] message, int index)
        {
            // Builds the host-order image of a 64-bit value whose top two bytes are zero, so the
            // result is always below 2^48 and reads back what SetMacId wrote.
            byte[] s_byte_array = new byte[8];

            // Add two bytes to make it a 64 bit integer in network byte order, then
            // convert the enitire 8 bytes to local byte order
            if (BitConverter.IsLittleEndian)
            {
                s_byte_array[7] = 0;
                s_byte_array[6] = 0;

                int saIdx = 0;
                // Reverses the six message bytes into positions 5 down to 0. Message bytes 11 22
                // 33 44 55 66 become array 66 55 44 33 22 11 00 00, read as 0x112233445566.
                for (int ii = 5; ii >= 0; ii--)
                {
                    s_byte_array[ii] = message[index + saIdx];
                    saIdx++;
                }
            }
            else
            {
                // On a big-endian host the two zero bytes go first and the message bytes are
                // copied in order.
                s_byte_array[0] = 0;
                s_byte_array[1] = 0;
                for (int ii = 0; ii < 6; ii++)
                {
                    s_byte_array[ii+2] = message[index+ii];
                }
            }

            // There is no bounds check here, so the six bytes from index must lie inside the
            // message or the indexing throws IndexOutOfRangeException.
            return BitConverter.ToUInt64(s_byte_array, 0);
        }

        /// <summary>
        /// Writes all eight bytes most significant first, so the message needs eight bytes starting
        /// at msg_index.
        /// </summary>
        public static UInt64 SetUInt64(byte[] msg, int msg_index, UInt64 value)
        {
            byte[] longval_byte_array = BitConverter.GetBytes(value);

            // Convert to network byte order first
            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(longval_byte_array, 0, 8);
            }

            ix.CopyBytes(msg, msg_index, longval_byte_array, 0, 8);

            return value;
        }

        /// <summary>
        /// Returns 0 when msg_index is greater than msg.Length. Otherwise it reads eight bytes from
        /// msg_index in network order and converts them to host order.
        /// </summary>
        public static UInt64 GetUInt64(byte[] msg, int msg_index)
        {
            if (msg_index > msg.Length)
            {
                return 0;
            }

            byte[] lval_byte_array = new byte[8];
            ix.CopyBytes(lval_byte_array, 0, msg, msg_index, 8);
            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(lval_byte_array, 0, 8);
            }

            return BitConverter.ToUInt64(lval_byte_array, 0);
        }

        /// <summary>
        /// Same scheme as SetUInt64 with four bytes: 0x01020304 is written as 01 02 03 04.
        /// </summary>
        public static uint SetUInt32(byte[] msg, int msg_index, uint value)
        {
            byte[] intval_byte_array = BitConverter.GetBytes(value);

            // Convert to network byte order first
            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(intval_byte_array, 0, 4);
            }

            ix.CopyBytes(msg, msg_index, intval_byte_array, 0, 4);

            return value;
        }

        /// <summary>
        /// Mirror of SetUInt32; the index guard returns 0 only when msg_index is greater than
        /// msg.Length.
        /// </summary>
        public static uint GetUInt32(byte[] msg, int msg_index)
        {
            if (msg_index > msg.Length)
            {
                return 0;
            }

            byte[] int_byte_array = new byte[4];

            ix.CopyBytes(int_byte_array, 0, msg, msg_index, 4);

            // Convert to local byte order now
            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(int_byte_array, 0, 4);
            }
            return BitConverter.ToUInt32(int_byte_array, 0);
        }

        // Note that this method handles endian issues
        public static ushort SetUInt16(byte[] msg, int msg_index, ushort value)
        {
            // Two-byte big-endian write, so a length of 11 lands as 00 0B.
            byte[] shortval_byte_array = BitConverter.GetBytes(value);

            // Convert to network byte order first
            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(shortval_byte_array, 0, 2);
            }

            ix.CopyBytes(msg, msg_index, shortval_byte_array, 0, 2);

            return value;
        }

        // Note that this method handles endian issues
        public static ushort GetUInt16(byte[] msg, int msg_index)
        {
            // Reads two bytes in network order; bytes 00 0B return 11.
            if (msg_index > msg.Length)
            {
                return 0;
            }

            byte[] short_byte_array = new byte[2];

            ix.CopyBytes(short_byte_array, 0, msg, msg_index, 2);

            // Convert to local byte order now
            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(short_byte_array, 0, 2);
            }
            return BitConverter.ToUInt16(short_byte_array, 0);
        }

        // Note that this method ignores endian issues
        public static byte SetByte(byte[] msg, int msg_index, byte value)
        {
            // A single byte has no byte order, so the value is stored as is.
            msg[msg_index] = value;
            return value;
        }

        // Note that this method ignores endian issues
        public static byte GetByte(byte[] msg, int msg_index)
        {
            // Returns 0 only when msg_index exceeds msg.Length.
            if (msg_index > msg.Length)
            {
                return 0;
            }
            return msg[msg_index];
        }

        /// <summary>
        /// Writes the IEEE 754 single-precision bit pattern most significant byte first, so 1.0f
        /// appears as 3F 80 00 00.
        /// </summary>
        public static float SetFloat(byte[] msg, int msg_index, float value)
        {
            // Make sure value will fit in our message format
            byte[] floatval_byte_array = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(floatval_byte_array, 0, 4);
            }

            ix.CopyBytes(msg, msg_index, floatval_byte_array, 0, 4);

            return value;
        }

        /// <summary>
        /// Inverse of SetFloat: bytes 3F 80 00 00 read back as 1.0f. Returns 0.0f when msg_index
        /// exceeds msg.Length.
        /// </summary>
        public static float GetFloat(byte[] msg, int msg_index)
        {
            if (msg_index > msg.Length)
            {
                return 0.0F;
            }

            byte[] float_byte_array = new byte[4];

            ix.CopyBytes(float_byte_array, 0, msg, msg_index, 4);

            if (BitConverter.IsLittleEndian)
            {
                ix.InPlaceEndianConvert(float_byte_array, 0, 4);
            }
            return BitConverter.ToSingle(float_byte_array, 0);
        }

        // Note that this method re-orders the coordinates (for compatibilty
        // with the Tag and the 3D Visualizer, which use x = same direction as GPS
        // longitude, Y = same direction as GPS latitude).
        public static int SetCoordinates(byte[] msg, int msg_index, Coordinates coordinates)
        {
            // Check array bounds first
            if (msg_index + length_CLM_GPS_SAMPLE > msg.Length)
            {
                // Writes nothing and returns 0 when the twelve bytes do not fit, so callers can
                // tell from the return value. In a 97-byte buffer, index 85 fits and index 86 does
                // not.
                return 0;
            }

            // Writes X, Y and Z in that order as three big-endian floats and returns the number of
            // bytes written, 12.
            int index = 0;
            SetFloat(msg, msg_index + index, coordinates.X());
            index += 4;
            SetFloat(msg, msg_index + index, coordinates.Y());
            index += 4;
            SetFloat(msg, msg_index + index, coordinates.Z());
            index += 4;

            return index;
        }

        /// <summary>
        /// Same bounds rule and 12-byte result as SetCoordinates.
        /// </summary>
        public static int SetCoordinatesGps(byte[] msg, int msg_index, Coordinates coordinates)
        {
            // Check array bounds first
            if (msg_index + length_CLM_GPS_SAMPLE > msg.Length)
            {
                return 0;
            }

            int index = 0;
            // Y is written first and X second, the reverse of SetCoordinates; Z stays last.
            SetFloat(msg, msg_index + index, coordinates.Y());
            index += 4;
            SetFloat(msg, msg_index + index, coordinates.X());
            index += 4;
            SetFloat(msg, msg_index + index, coordinates.Z());
            index += 4;

            return index;
        }
    }
}
