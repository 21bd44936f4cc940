using System;
using LocationEngine;

namespace LocationEngine
{
	/// <summary>
	/// The anchor class. All needed anchor data is held togheter in this class.
	/// </summary>
	internal class Anchor
	{
		/// <summary>
		/// The anchor id.
		/// </summary>
		public readonly ulong anchor_id;

		/// <summary>
		/// The location of the anchor
		/// </summary>
		public readonly Coordinates coordinates;

        /// <summary>
        /// Holds 20 unless the five-argument constructor sets it; tx_power_bias is derived from it
        /// only in that constructor.
        /// </summary>
        public readonly double tx_power = default_tx_power;
		private const double default_tx_power = 20;

        /// <summary>
        /// Transmitter power bias from default
        /// </summary>
		public double tx_power_bias;

		/// <summary>
		/// The bounding boc adder for the anchor
		/// </summary>
		public readonly double bounding_box_adder;

		/// <summary>
		/// The underlying rssi to distance map.
		/// </summary>
		private RssiDistanceMap rssi_distance_map;

		/// <summary>
		/// The constructor
		/// </summary>
		/// <param name="anchor_id">ID of the anchor, like the mac address</param>
		/// <param name="coordinates">Location of the anchor</param>
		/// <param name="rssi_distance_map">Underlying map</param>
		public Anchor(ulong anchor_id, double bounding_box_adder, Coordinates coordinates, RssiDistanceMap rssi_distance_map) 
		{
			// This constructor leaves tx_power at the default 20, so tx_power_bias stays 0.
			this.anchor_id          = anchor_id;
			this.bounding_box_adder = bounding_box_adder;
			this.coordinates        = coordinates;
			this.rssi_distance_map = rssi_distance_map;
		}

		/// <summary>
		/// The constructor
		/// </summary>
		/// <param name="anchor_id">ID of the anchor, like the mac address</param>
		/// <param name="coordinates">Location of the anchor</param>
		/// <param name="rssi_distance_map">Underlying map</param>
		/// <param name="tx_power">The transmitter power of the anchor</param>
		public Anchor(ulong anchor_id, double bounding_box_adder, Coordinates coordinates, RssiDistanceMap rssi_distance_map, double tx_power) 
		{
			this.anchor_id          = anchor_id;
			this.coordinates        = coordinates;
			this.rssi_distance_map  = rssi_distance_map;
			this.bounding_box_adder = bounding_box_adder;
			this.tx_power           = tx_power;
			// Bias is default minus actual, so a weaker anchor gets a positive bias: tx_power 14
			// gives 20 - 14 = 6, and tx_power 26 gives -6.
			tx_power_bias           = default_tx_power - this.tx_power;

			if ( ix.DebugLevel>=ix.Verbocity.Full)
				Console.WriteLine( "Anchor: 0x{0:X}, Adding Bias: {1}", this.anchor_id, tx_power_bias );
		}

		/// <summary>
		/// Uses the txPower passed by the caller, not this anchor's tx_power field; the map itself
		/// is shared by every anchor built from the same configuration.
		/// </summary>
		public double GetDistance(int rssi, int txPower) 
		{
			return rssi_distance_map.GetDistance( rssi, txPower );
		}

		public double GetWeight( int rssi ) 
		{
			return rssi_distance_map.GetWeight( rssi );
		}

		public override string ToString()
		{
			string s = string.Format("Anchor(id={0:x12}, ...)", anchor_id);
			return s;
		}
	}
}
