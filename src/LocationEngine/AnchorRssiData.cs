using System;
using System.Collections.Generic;

namespace LocationEngine
{
    // class to contain RSSI data from a single anchor
    // we will store this data in a list, pruned so that
    // it never holds more than MaxSamples samples;
    // the oldest data is dropped off
    internal class AnchorRssiData
    {
        // this is the maximum number of samples
        // we want to keep track of. it should store
        // 100sec of data at 10Hz
        public const int MaxSamples = 1000;

        // a pointer to the anchor which this object
        // contains data for
        public readonly Anchor anchor_handle;

        // list of the AnchorRssiSamples
        // for the anchor which we are going to include
        // this will be all of the RSSI data.
        private List<AnchorRssiSample> anchor_samples;

        // constructor
        public AnchorRssiData(Anchor anchor)
        {
            if ( anchor == null )
                throw new System.ArgumentNullException("Anchor");

            anchor_handle = anchor;
            anchor_samples = new List<AnchorRssiSample>();
            // Preallocate the full window so appends never make the list grow.
            anchor_samples.Capacity = AnchorRssiData.MaxSamples;
        } // end constructor

        // add a sample to this anchor
        public void Add(AnchorRssiSample ars)
        {
            if ( ars == null )
                throw new ArgumentNullException("AnchorRssiSample");

            // The sample must carry this object's own anchor, compared with the != operator.
            if ( ars.anchor != anchor_handle )
            {
                // The sample's anchor goes first, this object's anchor second.
                throw new BadAnchorException(ars.anchor, this.anchor_handle);
            } // end if bad anchor
            
            // Prune runs before the append, so the count never rises above MaxSamples. At 1000
            // samples, one is dropped and the new one brings the count back to 1000.
            Prune();

            this.anchor_samples.Add(ars);
        } // end Add()

        public AnchorRssiSample[] GetARSamples()
        {
            if ( anchor_samples.Count < 1 )
            {
                return null;
            } // end if no samples on file

            AnchorRssiSample[] data = null;

            return data;
        } // end GetARSamples()

        // get the most recent sample
        public AnchorRssiSample[] GetARSamples(out ulong timestamp)
        {
            // With nothing stored, the result is null and the timestamp is 0.
            if ( anchor_samples.Count < 1 )
            {
                timestamp = 0;
                return null;
            } // end if no samples on file

            // Add always appends, so the last element is the newest.
            int idx = anchor_samples.Count - 1;

            AnchorRssiSample[] data = new AnchorRssiSample[1] { anchor_samples[idx] };

            timestamp = data[0].timestamp;

            return data;
        } // end GetARSamples()

        // get the number of samples specified
        public AnchorRssiSample[] GetARSamples(int n_samples)
        {
            // A request for zero or fewer samples is rejected, not answered with an empty array.
            if ( n_samples < 1 )
                throw new System.ArgumentOutOfRangeException("n_samples", n_samples, "The number of samples you ask for must be larger than 0");

            // Unlike the other overloads, an empty store gives an empty array here, not null.
            if ( anchor_samples.Count < 1 )
            {
                AnchorRssiSample[] datas = new AnchorRssiSample[0];
                return datas;
            } // end if no samples on file

            // If more samples are asked for than are stored, return all of them.
            if ( n_samples > anchor_samples.Count)
            {
                n_samples = anchor_samples.Count;
            } // end if not enough data on file

            AnchorRssiSample[] data = new AnchorRssiSample[n_samples];

            for ( int i = 0; i < n_samples; ++i )
            {
                // Copy from the end so the result runs oldest to newest. With 5 stored and 3 asked
                // for, data[2] = samples[4] and data[0] = samples[2].
                data[n_samples - 1 - i] = anchor_samples[anchor_samples.Count - 1 - i];
            } // end for all data to append to list

            return data;
        } // end GetARSamples()

        public AnchorRssiSample[] GetARSamples(ulong timestamp, uint age)
        {
            if ( anchor_samples.Count < 1 )
            {
                return null;
            } // end if no samples on file

            AnchorRssiSample[] data = null;

            return data;
        } // end GetARSamples()

        // remove the oldest samples so that there is room for one more
        // without going over MaxSamples
        public int Prune()
        {
            // The return value is the number of samples removed; below the limit, nothing is
            // removed.
            if ( anchor_samples.Count < AnchorRssiData.MaxSamples )
                return 0;

            if ( anchor_samples.Count == AnchorRssiData.MaxSamples )
            {
                // add space for the new sample we want to add
                anchor_samples.RemoveAt(0);
                return 1;
            } // end if just enough

            if ( anchor_samples.Count > AnchorRssiData.MaxSamples )
            {
                // theres too much data, thats not suppposed to happen but lets deal with it
                // anyways
                int n_rm = anchor_samples.Count - AnchorRssiData.MaxSamples + 1;
                anchor_samples.RemoveRange(0,n_rm);
                // Shrink the list and then restore the fixed capacity used by the constructor.
                anchor_samples.TrimExcess();
                anchor_samples.Capacity = AnchorRssiData.MaxSamples;

                return n_rm;
            } // end if too much data

            return -1;
        } // end Prune()

        // return the number of elements
        public int GetCount()
        {
            return anchor_samples.Count;
        } // end GetCount()
    } // end public class AnchorRssiData
} // end public namespace LocationEngine
