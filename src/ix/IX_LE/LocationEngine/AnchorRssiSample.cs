/*
 * Holds one signal-strength reading taken by one anchor. The constructor derives, once, an RSSI
 * corrected by the anchor's tx_power_bias, then the distance and weight the anchor computes from
 * that corrected value. All fields are readonly, so a sample never changes after construction and
 * takes its coordinates from the anchor.
 */
using System;

namespace LocationEngine
{
    internal class AnchorRssiSample
    {
        private readonly double tx_power = -1e300;
        
        public readonly ulong timestamp = ulong.MaxValue;
        public readonly double rssi = -1e300;
        public readonly double rssi_adjusted_for_ap_fixed_txpower = -1e300;
        public readonly double estimated_distance = -1e300;
        public readonly double weight_factor = -1e300;
        
        public readonly Anchor anchor;
        public readonly Coordinates coordinates;
        
        public AnchorRssiSample(ulong timestamp, sbyte rssi, sbyte tx_power, 
            Anchor anchor)
        {
            // A null anchor is rejected first because every later step reads from it.
            if (anchor == null)
            {
                throw new ArgumentNullException("anchor");
            }
            this.anchor = anchor;

            this.timestamp = timestamp;
            this.rssi = rssi;
            this.tx_power = tx_power;
            // The bias is truncated toward zero before it is added. For example, rssi -70 with
            // bias 3.7 gives -67, and with bias -3.7 gives -73.
            this.rssi_adjusted_for_ap_fixed_txpower = rssi + (int)anchor.tx_power_bias;

            if (ix.DebugLevel >= ix.Verbocity.Full)
                System.Console.WriteLine("Adding Bias: {0}, old rssi: {1}, adjusted RSSI: {2}", anchor.tx_power_bias, rssi, rssi_adjusted_for_ap_fixed_txpower);

            // Distance and weight both use the corrected RSSI cast to int, while the raw tx_power
            // is passed through unchanged.
            this.estimated_distance = this.anchor.GetDistance((int)rssi_adjusted_for_ap_fixed_txpower, tx_power);
            this.weight_factor = this.anchor.GetWeight((int)rssi_adjusted_for_ap_fixed_txpower);

            this.coordinates = this.anchor.coordinates;
        }

        public override string ToString()
        {
            return String.Format("AnchorRssiSample({0}, rssi={1}(0x{2:x2}), adj_rssi={3}(0x{4:x2}), tx_pwr={5}, t={6})",
                this.anchor, this.rssi, (sbyte)this.rssi, this.rssi_adjusted_for_ap_fixed_txpower, (sbyte)this.rssi_adjusted_for_ap_fixed_txpower, this.tx_power, this.timestamp);
        }
    }
}
