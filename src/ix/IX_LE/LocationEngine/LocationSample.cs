/*
 * Represents one report from a tag: a list of per-anchor readings plus header fields (tag id,
 * version, sequence number, timestamp, type). Lookups by anchor id scan the list and act on the
 * first sample whose anchor has that id.
 */
using System;
using System.Collections.Generic;

namespace LocationEngine
{
    internal class LocationSample : List<AnchorRssiSample>
    {
        public ulong tag_id;
        public byte version;
        public uint sequence_number;
        public ulong timestamp;
        public byte type;

        /// <summary>
        /// This constructor and the next leave every header field at zero.
        /// </summary>
        public LocationSample() : base() { }
        public LocationSample(AnchorRssiSample[] sample_list) 
            : base(sample_list) { }

        public LocationSample(AnchorRssiSample[] sample_list, byte version,
            ulong tag_id, uint sequence_number, ulong timestamp, byte type) 
            : base(sample_list)
        {
            this.version = version;
            this.tag_id = tag_id;
            this.sequence_number = sequence_number;
            this.timestamp = timestamp;
            this.type = type;
        }

        public override string ToString()
        {
            string s = "";
            s += "LocationSample: " + this.tag_id + "  Version: " + 
                this.version + "\n";
            s += "    SequenceNumber: " + this.sequence_number + "\n";
            s += "    Timestamp:      " + this.timestamp + "\n";
            s += "    Type:           " + this.type + "\n";

            foreach (AnchorRssiSample sample in this)
            {
                s += "        " + sample + "\n";
            }
            return s;
        }

        /// <summary>
        /// Linear scan in list order; returns the first match, or null when no sample has that
        /// anchor id.
        /// </summary>
        public AnchorRssiSample Get(ulong anchor_id)
        {
            foreach (AnchorRssiSample sample in this)
            {
                if (sample.anchor.anchor_id == anchor_id)
                {
                    return sample;
                }
            }
            return null;
        }

        public bool Has(ulong a_id)
        {
            if (this.Get(a_id) != null) return true;
            return false;
        }

        /// <summary>
        /// Removes only the first sample for that anchor id, so any later duplicates stay. Returns
        /// false when none exists.
        /// </summary>
        public bool Remove(ulong a_id)
        {
            AnchorRssiSample sample = this.Get(a_id);
            if (sample == null) return false;
            base.Remove(sample);
            return true;
        }
    }
}
