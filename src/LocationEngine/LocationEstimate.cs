using System;

namespace LocationEngine
{
    // The purpose of this class is to "bundle" the location estimate and an estimate of the "accuracy" of the estimate.
    // accuracy_estimate_1 and accuracy_estimate_2 are "opposing" elements of a rectangular prism which were derived using the uncertaintities in the distance estimates.
    //      The estimated location will be the center of the rectangular prism defined by these two coordinates.
    class LocationEstimate
    {
        public Coordinates estimated_coordinates;
        public Coordinates accuracy_estimate_1; // A rectangular prism whose center is at min_coordinates gives a rough estimate of accuracy
        public Coordinates accuracy_estimate_2; // The rectangular prism is defined as all of the points in the "unit cube" in the 3 x 3 space defined by the coordinates

        // For debug
        public UInt64 tag_id = 0xffffffffffff;
        /// <summary>
        /// Defaults mark unset debug fields. The 48-bit all-ones tag id matches the 12 hex digits
        /// ToString prints, and the sequence number uses all 32 bits.
        /// </summary>
        public UInt32 sequence_number = 0xffffffff;
        public UInt64 timestamp = 0xffffffffffff;

        public LocationEstimate()
        {
        }

        /// <summary>
        /// Leaves both accuracy corners null, so ToString shows [-,-] until both are assigned.
        /// </summary>
        public LocationEstimate(Coordinates estimated_coordinates)
        {
            this.estimated_coordinates = estimated_coordinates;
        }

        /// <summary>
        /// Handles missing parts: null coordinates print as INVALID, and the accuracy box prints
        /// only when both corners are set.
        /// </summary>
        public override string ToString()
        {
            // Useful for testing
            string id_str = String.Format("ID {0:x12}", tag_id);

            string coord_str;
            if (this.estimated_coordinates != null)
            {
                coord_str = $"Coordinates={this.estimated_coordinates}";
            }
            else
            {
                coord_str = $"Coordinates INVALID";
            }
            string seq_str = String.Format("Seq {0}", sequence_number);

            string accuracy_str;
            if (this.accuracy_estimate_1 != null && this.accuracy_estimate_2 != null)
            {
                accuracy_str = $"[{this.accuracy_estimate_1}, {this.accuracy_estimate_2}]";
            }
            else
            {
                accuracy_str = $"[-,-]";
            }

            return $"{id_str}: {coord_str}, {seq_str}, {accuracy_str}";
        }
    }
}
