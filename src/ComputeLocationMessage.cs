/*
 * Parses an incoming compute-location message into header fields, an optional GPS position and a
 * filtered list of anchor RSSI samples, then builds outgoing publish-location messages from them.
 * The constructor does all parsing; when the buffer is too short it returns early, leaving the
 * anchor list empty and gps null so valid_rssi and valid_gps report false. The caller then picks a
 * builder: the GPS one reports the tag's own fix, the RSSI one runs the samples through the tag
 * manager's estimator, and the no-estimate one sends only a header. Each builder writes a shared
 * header through BuildLocationMessage_Init, echoing dev_id, sequence number and timestamp from the
 * parsed message.
 */
using System;
using System.Collections.Generic;

namespace LocationEngine
{
    class ComputeLocationMessage
    {
        private const ushort ix_type = 0x2202;

        /// <summary>
        /// Kept samples stronger than this, e.g. -79, count toward n_anchors_rssi_above_cutoff; -80
        /// or weaker, down to the -100 floor, are kept but not counted.
        /// </summary>
        private const Int32 rssi_cutoff = -80;
        /// <summary>
        /// Accepted RSSI is the inclusive range -100 to -10; anything outside, such as -5 or -101,
        /// is dropped and tallied in rssi_out_of_range_counter.
        /// </summary>
        private const Int32 rssi_minimum_acceptable_value = -100;
        private const Int32 rssi_maximum_acceptable_value = -10;
        /// <summary>
        /// Static, so the tally keeps growing across every message parsed in the process rather
        /// than per instance.
        /// </summary>
        private static Int32 rssi_out_of_range_counter = 0;

        private UInt16 length;
        private byte version;

        public readonly ulong dev_id;
        public readonly UInt32 sequence_number;
        public readonly ulong timestamp;

        private readonly byte clm_type;
        private readonly Coordinates gps;
        /// <summary>
        /// Initialized to an empty array so valid_rssi stays false when the constructor returns
        /// before RSSI parsing.
        /// </summary>
        private readonly AnchorRssiSample[] anchor_list = new AnchorRssiSample[0];

        private readonly Int32 n_anchors_rssi_above_cutoff;
        /// <summary>
        /// Number of distinct anchors among the kept samples; repeats of one anchor in a message
        /// count once here but all stay in anchor_list.
        /// </summary>
        public readonly Int32 anchors_rssi_unique_count;
        public bool anchors_rssi_above_cutoff { get { return (n_anchors_rssi_above_cutoff > 0); } }

        public bool valid_rssi { get { return (anchor_list.Length > 0); } }
        public bool valid_gps { get { return (gps != null); } }

        /// <summary>
        /// Both flags start true and decide which coordinate blocks the builders write.
        /// </summary>
        private bool publish_cartesian = true;
        private bool publish_gps = true;

        public ComputeLocationMessage(byte[] message, AnchorManager anchor_manager)
        {
            // The buffer must reach at least the anchor-count offset before any header field is
            // read; a shorter one leaves the object with no GPS and no samples.
            if (message.Length < ixmsg.index_CLM_MSG_ANCHOR_COUNT)
            {
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine("ComputeLocationMessage(), FAIL, msg too short");
                }
                return;
            }

            this.length = ixmsg.GetLength(message);
            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("ComputeLocationMessage(): length {0} ", length);
            }
            // A declared length that differs from the actual buffer length is only reported, and
            // parsing continues on the real buffer.
            if ((message.Length != this.length) && (ix.DebugLevel >= ix.Verbocity.Full))
            {
                Console.WriteLine("ComputeLocationMessage(): CLM length {0} not matching message length {1}", this.length, message.Length);
            }

            this.version = message[ixmsg.index_CLM_MSG_VERSION];
            this.dev_id = ixmsg.GetMacId(message, ixmsg.index_CLM_MSG_MAC_ADDR);
            this.sequence_number = ixmsg.GetUInt32(message, ixmsg.index_CLM_MSG_SEQUENCE_NUMBER);
            this.timestamp = ixmsg.GetUInt64(message, ixmsg.index_CLM_MSG_TIMESTAMP);

            this.clm_type = message[ixmsg.index_CLM_MSG_TYPE_SUBFIELD];
            // The type byte is a bit set: GPS and RSSI data may each be present independently, and
            // their presence decides the offsets used below.
            bool gps_present = ((this.clm_type & ixmsg.bit_CLM_HAS_GPS_DATA) == ixmsg.bit_CLM_HAS_GPS_DATA);
            bool ssr_present = ((this.clm_type & ixmsg.bit_CLM_HAS_RSSI_DATA) == ixmsg.bit_CLM_HAS_RSSI_DATA);

            if (gps_present)
            {
                // With GPS present the buffer must hold at least 36 bytes, or the constructor
                // returns with neither GPS nor samples.
                if (message.Length < 36)
                {
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("ComputeLocationMessage(), FAIL, msg too short for gps");
                    }
                    return;
                }
                this.gps = ExtractGps(message);
            }
            else
            {
                this.gps = null;
            }

            if (ssr_present)
            {
                int index_of_anchor_ssr_count; // index of the number of anchor id set
                int index_of_anchor_id_set;     // index of the anchor id set

                // When GPS data is present the anchor count sits at the fixed offset 36 with the
                // tuples starting right after it at 37; otherwise the message's own count and
                // sample offsets are used.
                if (gps_present)
                {
                    index_of_anchor_ssr_count = 36;
                    index_of_anchor_id_set = 37;
                }
                else
                {
                    index_of_anchor_ssr_count = ixmsg.index_CLM_MSG_ANCHOR_COUNT;
                    index_of_anchor_id_set = ixmsg.index_CLM_MSG_ANCHOR_SAMPLES;
                }

                // The count byte itself must lie inside the buffer; the tuples after it are
                // checked against the buffer length in ExtractRSSISamples.
                if (message.Length <= index_of_anchor_ssr_count)
                {
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("ComputeLocationMessage(), FAIL, msg too short for anchor count");
                    }
                    return;
                }

                byte n = message[index_of_anchor_ssr_count];

                if ((anchor_manager == null) && (ix.DebugLevel >= ix.Verbocity.Full))
                {
                    Console.WriteLine("WARNING: NULL AnchorManager");
                }

                // Out parameters may target readonly fields here because the assignment happens
                // inside the constructor; a null anchor_manager yields no samples.
                this.anchors_rssi_unique_count = ExtractRSSISamples(message, index_of_anchor_id_set, n, anchor_manager, out this.anchor_list, out this.n_anchors_rssi_above_cutoff);

                // The list can be shorter than the announced count because unknown anchors,
                // out-of-range RSSI values and tuples past the buffer end are all dropped.
                if (n > this.anchor_list.Length)
                {
                    if (ix.DebugLevel >= ix.Verbocity.High)
                    {
                        Console.WriteLine("Dropped {0} out of {1} RSSI tuples, returning {2}.", n - this.anchor_list.Length, n, this.anchor_list.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a header-only reply of the not-useful length whose method byte marks no estimate;
        /// it carries no coordinates and does not pass through BuildLocationMessage_Finalize.
        /// </summary>
        public byte[] BuildPublishLocationMessageNoUsefulEstimate()
        {
            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("WARNING: No Useful Estimate");
            }

            byte[] new_message = BuildLocationMessage_CommonNoUsefulEstimate();

            new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] = ixmsg.bit_PLM_ESTIMATE_METHOD_NO_USEFUL_ESTIMATE;

            return new_message;
        }

        /// <summary>
        /// Reports the tag's own GPS fix, returning null when the message carried none. With an
        /// initialized converter it first writes the position converted to Cartesian plus zero
        /// accuracy and validity triples, then the raw GPS triple plus two zero triples; without a
        /// usable converter only the GPS block is written.
        /// </summary>
        public byte[] BuildPublishLocationMessageUsingGps(CoordinateConversionGps coord_converter)
        {
            bool coord_conv_ok = false;

            if (!this.valid_gps)
            {
                return null;
            }

            // A converter that exists but is not initialized disables the Cartesian block while
            // still allowing the GPS block.
            if (coord_converter != null)
            {
                coord_conv_ok = coord_converter.initialized_ok;
            }
            else if (this.publish_gps == false)
            {
                return null;
            }

            byte[] new_message = BuildLocationMessage_Common();

            new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] = ixmsg.bit_PLM_ESTIMATE_METHOD_GPS; //Type

            Coordinates zero = new Coordinates();

            int index = ixmsg.index_PLM_MSG_DATA; // Skip 1 byte, N

            int count = 0;

            if (this.publish_cartesian)
            {
                if (coord_conv_ok)
                {

                    Coordinates cv_gps = coord_converter.BToACoord(this.gps);

                    new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] |= (ixmsg.bit_PLM_ESTIMATE_METHOD_GPS | ixmsg.bit_PLM_ESTIMATE_METHOD_ENG_UNITS_CARTESIAN);

                    count = ixmsg.SetCoordinates(new_message, index, cv_gps);
                    // A non-positive count means the coordinates could not be written, and the
                    // whole message is abandoned with null.
                    if (count <= 0)
                    {
                        return null;
                    }
                    index = index + count;  // n_xyz_location

                    count = ixmsg.SetCoordinates(new_message, index, zero);
                    if (count <= 0)
                    {
                        return null;
                    }
                    index = index + count;  // n_xyz_accuracy

                    count = ixmsg.SetCoordinates(new_message, index, zero);
                    if (count <= 0)
                    {
                        return null;
                    }
                    index = index + count;  // n_xyz_validity
                }
            }

            if (this.publish_gps)
            {
                new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] |= (ixmsg.bit_PLM_ESTIMATE_METHOD_GPS | ixmsg.bit_PLM_ESTIMATE_METHOD_ENG_UNITS_GPS);

                count = ixmsg.SetCoordinatesGps(new_message, index, gps);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_location

                count = ixmsg.SetCoordinatesGps(new_message, index, zero);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_accuracy

                count = ixmsg.SetCoordinatesGps(new_message, index, zero);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_validity
            }

            // The buffer was allocated at full length; BuildLocationMessage_Finalize keeps it
            // unchanged only when the written fields end exactly at that length.
            return BuildLocationMessage_Finalize(new_message, index);
        }


        /// <summary>
        /// Estimates the tag position from the parsed RSSI samples and publishes it, returning null
        /// when no sample survived parsing. tag_manager is dereferenced unconditionally, so it must
        /// not be null.
        /// </summary>
        public byte[] BuildPublishLocationMessageUsingRSSI(LocationEstimator location_estimator, TagManager tag_manager, CoordinateConversionGps coord_converter)
        {
            bool coord_conv_ok = false;

            if (!this.valid_rssi)
            {
                return null;
            }

            if (coord_converter != null)
            {
                coord_conv_ok = coord_converter.initialized_ok;
            }

            byte[] new_message = BuildLocationMessage_Common();

            // The estimator receives the kept samples together with the parsed header fields, so
            // repeated anchors are passed through as they are.
            LocationSample location_sample = new LocationSample(anchor_list, this.version, this.dev_id, this.sequence_number, this.timestamp, this.clm_type);
            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.Write(location_sample);
            }

            LocationEstimate le = tag_manager.EstimateLocation(location_sample, location_estimator);

            // The method byte starts as RSSI and gains a unit flag for each coordinate block
            // written.
            new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] = ixmsg.bit_PLM_ESTIMATE_METHOD_RSSI; //Type

            Int32 index = ixmsg.index_PLM_MSG_DATA;  // Skip 1 byte, N

            Int32 count = 0;

            if (this.publish_cartesian)
            {
                new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] |= (ixmsg.bit_PLM_ESTIMATE_METHOD_RSSI | ixmsg.bit_PLM_ESTIMATE_METHOD_ENG_UNITS_CARTESIAN);

                // The estimate's two accuracy values fill the accuracy and validity slots in the
                // same order in both the Cartesian and the GPS block.
                count = ixmsg.SetCoordinates(new_message, index, le.estimated_coordinates);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // n_xyz_location

                count = ixmsg.SetCoordinates(new_message, index, le.accuracy_estimate_1);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // n_xyz_accuracy

                count = ixmsg.SetCoordinates(new_message, index, le.accuracy_estimate_2);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // n_xyz_validity
            }

            // GPS output has three cases: with a usable converter the RSSI estimate is converted
            // to GPS; otherwise, if the message had its own fix, that fix is written with zero
            // accuracy and validity and flagged as blended; with neither, only the Cartesian block
            // goes out.
            if (this.publish_gps && coord_conv_ok == true)
            {
                new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] |= (ixmsg.bit_PLM_ESTIMATE_METHOD_RSSI | ixmsg.bit_PLM_ESTIMATE_METHOD_ENG_UNITS_GPS);

                Coordinates cv_g;

                // Each of the three values, the accuracy values included, is converted separately
                // through AToBCoord.
                cv_g = coord_converter.AToBCoord(le.estimated_coordinates);
                count = ixmsg.SetCoordinatesGps(new_message, index, cv_g);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_location

                cv_g = coord_converter.AToBCoord(le.accuracy_estimate_1);
                count = ixmsg.SetCoordinatesGps(new_message, index, cv_g);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_accuracy

                cv_g = coord_converter.AToBCoord(le.accuracy_estimate_2);
                count = ixmsg.SetCoordinatesGps(new_message, index, cv_g);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_validity
            }
            else if (this.publish_gps && this.valid_gps)
            {
                Coordinates zero = new Coordinates();

                new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] |= (ixmsg.bit_PLM_ESTIMATE_METHOD_RSSI | ixmsg.bit_PLM_ESTIMATE_METHOD_ENG_UNITS_GPS);
                byte erase_0x10 = 0x10;
                new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] &= (byte)~erase_0x10; // remove 0x10 from the type, ugly kluge
                new_message[ixmsg.index_PLM_MSG_ESTIMATE_METHOD_SUBFIELD] |= ixmsg.bit_PLM_ESTIMATE_METHOD_BLENDED_GPS_RSSI; // indicate that gps is auxiliary

                count = ixmsg.SetCoordinatesGps(new_message, index, gps);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_location

                count = ixmsg.SetCoordinatesGps(new_message, index, zero);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_accuracy

                count = ixmsg.SetCoordinatesGps(new_message, index, zero);
                if (count <= 0)
                {
                    return null;
                }
                index = index + count;  // gps_validity
            }

            return BuildLocationMessage_Finalize(new_message, index);
        }

        /// <summary>
        /// Reads three consecutive floats from the GPS sample offset in the order north, east,
        /// altitude, and builds Coordinates with east first, so the field order differs between the
        /// wire and the object.
        /// </summary>
        private Coordinates ExtractGps(byte[] message)
        {
            Coordinates g;
            Int32 i = ixmsg.index_CLM_MSG_GPS_SAMPLE;

            float n = ixmsg.GetFloat(message, i);
            i += sizeof(float);
            float e = ixmsg.GetFloat(message, i);
            i += sizeof(float);
            float alt = ixmsg.GetFloat(message, i);

            g = new Coordinates(e, n, alt);

            return g;
        }

        /// <summary>
        /// Walks the anchor tuples from anchor_index, keeping those whose anchor the manager knows
        /// and whose RSSI is in range, and returns the number of distinct kept anchors. A zero
        /// count or a null manager returns 0 with an empty list.
        /// </summary>
        private Int32 ExtractRSSISamples(byte[] message, Int32 anchor_index, Int32 tuple_count, AnchorManager anchor_manager, out AnchorRssiSample[] anchor_list, out Int32 rssi_above_cutoff)
        {
            rssi_above_cutoff = 0;

            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("ComputeLocationMessage(): {0} anchors", tuple_count);
                ix.PrintHexBytes(message);
            }

            if ((tuple_count == 0) || (anchor_manager == null))
            {
                anchor_list = new AnchorRssiSample[0];
                return 0;
            }

            // Caps the announced count to the whole tuples actually in the buffer, ignoring a
            // partial trailing tuple; a start past the end gives a negative quotient that Math.Max
            // clamps to 0.
            Int32 available_tuples = Math.Max(0, (message.Length - anchor_index) / ixmsg.length_CLM_ANCHOR_TUPLE);
            if (tuple_count > available_tuples)
            {
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine("ComputeLocationMessage(): {0} anchors announced, only {1} present", tuple_count, available_tuples);
                }
                tuple_count = available_tuples;
            }

            List<AnchorRssiSample> anchor_rssi_sample_list = new List<AnchorRssiSample>();
            List<Anchor> unique_anchor_ids = new List<Anchor>();
            for (Int32 i = 0; i < tuple_count; i++)
            {
                UInt64 anchor_id = ixmsg.GetMacId(message, anchor_index);
                // The casts make RSSI and TX power signed, so the range test below works on
                // negative values.
                SByte rssi = (SByte)ixmsg.GetByte(message, anchor_index + ixmsg.index_CLM_ANCHOR_RSSI);
                SByte tx_power = (SByte)ixmsg.GetByte(message, anchor_index + ixmsg.index_CLM_ANCHOR_TX_POWER);
                // The index advances before the anchor lookup, so rejected tuples are still
                // stepped over.
                anchor_index += ixmsg.length_CLM_ANCHOR_TUPLE;

                // Tuples from anchors the manager does not know are skipped without being counted
                // anywhere.
                Anchor anchor = anchor_manager.GetAnchor(anchor_id);

                if (anchor != null)
                {
                    if ((rssi > rssi_maximum_acceptable_value) || (rssi < rssi_minimum_acceptable_value))
                    {
                        rssi_out_of_range_counter++;
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("*** WARNING: RSSI {0} too high or too low for 0x{1:x12}", rssi, anchor_id);
                            Console.WriteLine("*** WARNING: RSSI out of range count = {0}", rssi_out_of_range_counter);
                        }
                    }
                    else
                    {
                        // Every kept sample is stamped with the message timestamp, not a per-tuple
                        // time.
                        AnchorRssiSample anchor_rssi_data = new AnchorRssiSample(this.timestamp, rssi, tx_power, anchor);
                        anchor_rssi_sample_list.Add(anchor_rssi_data);
                        if (rssi > rssi_cutoff)
                        {
                            rssi_above_cutoff = rssi_above_cutoff + 1;
                        }

                        // check for uniqueness of id
                        if (!unique_anchor_ids.Contains(anchor))
                        {
                            unique_anchor_ids.Add(anchor);
                        }
                        else if (ix.DebugLevel >= ix.Verbocity.Full)
                        {
                            Console.WriteLine("Already saw anchor {0}", anchor);
                        }

                    } // rssi good

                } // found anchor
                else if (ix.DebugLevel >= ix.Verbocity.Full)
                {
                    Console.Write(".");
                }

            }
            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("");
            }

            // create simple array out of the anchor_rssi_sample_list and pass it back
            anchor_list = new AnchorRssiSample[anchor_rssi_sample_list.Count];
            anchor_rssi_sample_list.CopyTo(anchor_list);

            return unique_anchor_ids.Count;
        }

        /// <summary>
        /// Returns the buffer as is when the written data ends exactly at the full length; any
        /// other end index yields a new buffer of the single length holding the leading bytes of
        /// in_msg, with its length field set to that index. in_msg must be at least the single
        /// length for the copy.
        /// </summary>
        private byte[] BuildLocationMessage_Finalize(byte[] in_msg, int length)
        {
            if (length == ixmsg.length_PLM_MSG_LENGTH)
            {
                return in_msg;
            }
            else
            {
                byte[] new_msg = BuildLocationMessage_CommonSingle();

                // copy all common values
                for (int i = 0; i < new_msg.Length; i++)
                {
                    new_msg[i] = in_msg[i];
                }

                // fill in the length
                ixmsg.SetUInt16(new_msg, ixmsg.index_PLM_MSG_LENGTH, (UInt16)length);

                return new_msg;
            }
        }

        private byte[] BuildLocationMessage_CommonSingle()
        {
            byte[] new_message = new byte[ixmsg.length_PLM_MSG_SINGLE_LENGTH];  // this minimum length without gps

            ixmsg.SetUInt16(new_message, ixmsg.index_PLM_MSG_LENGTH, ixmsg.length_PLM_MSG_SINGLE_LENGTH);

            return BuildLocationMessage_Init(new_message);
        }

        private byte[] BuildLocationMessage_CommonNoUsefulEstimate()
        {
            byte[] new_message = new byte[ixmsg.length_PLM_MSG_NOT_USEFUL_LENGTH];  // this minimum length without gps

            ixmsg.SetUInt16(new_message, ixmsg.index_PLM_MSG_LENGTH, ixmsg.length_PLM_MSG_NOT_USEFUL_LENGTH);

            return BuildLocationMessage_Init(new_message);
        }

        /// <summary>
        /// The three allocators differ only in buffer size and the length they record; each then
        /// fills the same header through BuildLocationMessage_Init.
        /// </summary>
        private byte[] BuildLocationMessage_Common()
        {
            byte[] new_message = new byte[ixmsg.length_PLM_MSG_LENGTH];

            ixmsg.SetUInt16(new_message, ixmsg.index_PLM_MSG_LENGTH, ixmsg.length_PLM_MSG_LENGTH);

            return BuildLocationMessage_Init(new_message);
        }

        /// <summary>
        /// Writes the header shared by all outgoing publish messages: a fixed leading byte, the
        /// message type, version 1, a fixed link-strength byte, and the device id, sequence number
        /// and timestamp taken from the parsed message.
        /// </summary>
        private byte[] BuildLocationMessage_Init(byte[] message)
        {
            message[0] = 0x24;
            message[1] = ixmsg.msg_TYPE_PUBLISH_LOCATION;
            message[ixmsg.index_PLM_MSG_VERSION] = 1;
            message[ixmsg.index_PLM_MSG_LINK_STRENGTH] = 0x14;

            ixmsg.SetMacId(message, dev_id, ixmsg.index_PLM_MSG_MAC_ADDR);
            ixmsg.SetUInt32(message, ixmsg.index_PLM_MSG_SEQUENCE_NUMBER, sequence_number);
            ixmsg.SetUInt64(message, ixmsg.index_PLM_MSG_TIMESTAMP, timestamp);

            return message;
        }
    }
}
