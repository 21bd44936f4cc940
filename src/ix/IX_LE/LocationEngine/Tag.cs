/*
 * Keeps the per-tag history of location samples. Each sample addressed to this tag is added to the
 * tag's own AnchorDataManager, and the estimator then works on all data accumulated so far. The
 * resulting estimate is stamped with the sample's tag id, sequence number and timestamp.
 */
using System;

namespace LocationEngine
{
    class Tag
    {
        public readonly ulong tag_id = 0xFFFFFFFFFFFF;
        private AnchorDataManager anchor_data_manager = new AnchorDataManager();

        public Tag(ulong tag_id)
        {
            this.tag_id = tag_id;
        }

        public LocationEstimate EstimateLocation(LocationSample location_sample, 
                                                 LocationEstimator location_estimator)
        {
            // A sample for another tag throws ArgumentException before anything is stored; both
            // ids are shown as 12-digit hex.
            if (location_sample.tag_id != this.tag_id)
            {
                throw new System.ArgumentException(String.Format(
                    "This is tag {0:x12}, got location sample intended for tag {1:x12}", 
                    this.tag_id, location_sample.tag_id), 
                    "location_sample");
            }
            // The sample is stored before estimating, so the estimator sees it along with earlier
            // samples.
            this.anchor_data_manager.AddLocationSample(location_sample);
            LocationEstimate le = location_estimator.EstimateLocation(anchor_data_manager);
            le.tag_id = location_sample.tag_id;
            le.sequence_number = location_sample.sequence_number;
            le.timestamp = location_sample.timestamp;
            return le;
        }

        public override string ToString()
        {
            return String.Format("Tag ID: {0:x12}", this.tag_id);
        }
    }
}
