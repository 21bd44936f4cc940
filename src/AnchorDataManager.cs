/*
 * Groups the anchor RSSI samples of one location sample by anchor and hands back one sample per
 * anchor, while also holding a tag location estimate. AddLocationSample discards any earlier
 * grouping and rebuilds the list, so GetAnchorData reflects only the most recent call.
 * GetAnchorData asks each anchor's group for n_samples_history samples and reduces them to one
 * through ConsolidateSamples. The tag location is separate state that SetTagLocation replaces and
 * GetTagLocationGuess returns.
 */
using System;
using System.Collections.Generic;

namespace LocationEngine
{
    class AnchorDataManager
    {
        /// <summary>
        /// Number of samples requested per anchor; ConsolidateSamples throws when more than one
        /// comes back, so raising this needs a consolidation step first.
        /// </summary>
        private const Int32 n_samples_history = 1;
        private List<AnchorRssiData> anchor_rssi_data_list;
        /// <summary>
        /// Starts as a default estimate rather than null; the tests expect its
        /// estimated_coordinates to be null until a location is set.
        /// </summary>
        private LocationEstimate tag_location = new LocationEstimate();

        public AnchorDataManager()
        {
            this.anchor_rssi_data_list = new List<AnchorRssiData>();
        }

        public Int32 AddLocationSample(LocationSample location_sample)
        {
            if (location_sample == null)
            {
                throw new ArgumentNullException("location_sample");
            }

            if (location_sample.Count >= Int32.MaxValue)
            {
                return -1;
            }

            UInt32 sample_count = 0;

            //initialize anchor_rssi_data_list cleanly
            anchor_rssi_data_list = new List<AnchorRssiData>();

            AnchorRssiData ar_data = null;
            foreach (AnchorRssiSample ar_sample in location_sample)
            {
                if (ar_sample != null)
                {
                    // Samples join an existing group when their anchors compare equal with ==; two
                    // samples for anchor 1 and one for anchor 2 build two groups and return 3.
                    ar_data = GetAnchorRssiData(ar_sample.anchor);
                    if (ar_data == null)
                    {
                        ar_data = new AnchorRssiData(ar_sample.anchor);
                        anchor_rssi_data_list.Add(ar_data);
                    }

                    // Null entries are skipped and not counted, so an array of ten nulls returns 0
                    // and leaves the list empty.
                    sample_count += 1;
                    ar_data.Add(ar_sample);
                }
            }

            return (Int32) sample_count;
        }

        public List<AnchorRssiSample> GetAnchorData()
        {
            List<AnchorRssiSample> rssi_samples = new List<AnchorRssiSample>();
            AnchorRssiSample[] ar_sample_list;
            AnchorRssiSample samples;
            foreach (AnchorRssiData ar_data in this.anchor_rssi_data_list)
            {
                ar_sample_list = ar_data.GetARSamples(n_samples_history);
                samples = ConsolidateSamples(ar_sample_list);
                // A group that yields no sample is left out, so the result can hold fewer entries
                // than there are anchors.
                if (samples != null)
                {
                    rssi_samples.Add(samples);
                }
            }
            return rssi_samples;
        }

        public LocationEstimate GetTagLocationGuess()
        {
            return this.tag_location;
        }

        public void SetTagLocation(LocationEstimate loc)
        {
            this.tag_location = loc;
            return;
        }        
        

       
        //
        // Private members
        //
            
        private AnchorRssiData GetAnchorRssiData(Anchor a)
        {
            foreach (AnchorRssiData ar_data in this.anchor_rssi_data_list)
            {
                if (ar_data.anchor_handle == a)
                {
                    return ar_data;
                }
            }
            return null;
        }        

        private AnchorRssiSample ConsolidateSamples(AnchorRssiSample[] sample_list)
        {
            if (sample_list.Length > Int32.MaxValue)
            {
                return null;
            }

            if (sample_list.Length == 0)
            {
                return null;
            } 
            else if (sample_list.Length == 1)
            {
                return sample_list[0];
            }
            else if (sample_list.Length > 1)
            {
                throw new NotImplementedException("for now, we don't have a good way of handling more than one sample.");
            }
            throw new NotImplementedException("this should never happen");            
        }

    }
}
