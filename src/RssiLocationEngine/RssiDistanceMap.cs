using System;
using System.Collections;
using System.Xml;
using Linfit;

namespace LocationEngine
{
	/// <summary>
	/// Holds parameters in the RSSI to Distance model
	/// </summary>
	public struct parameters
	{
		/// <summary>
		///  The offset.
		/// </summary>
		public double offset;

		/// <summary>
		/// The exponent.
		/// </summary>
		public double exponent;

		/// <summary>
		/// The constructor.
		/// </summary>
		public parameters(double offset, double exponent)
		{
			this.offset   = offset;
			this.exponent = exponent;
		}
	}

	/// <summary>
	/// Class to map from RSSI value to distance in the supported scenarios (e.g. indoor/outdoor,Normal/Low/Medium/High) 
	/// and vice versa.
	/// </summary>
	internal class RssiDistanceMap 
	{
		/// <summary>
		/// Constants
		/// </summary>
		private const double illegal_offset    = -1e20;
		/// <summary>
		/// A fitted exponent of exactly 0 is treated as not calculated, so GetDistance returns -1
		/// instead of dividing by zero.
		/// </summary>
		private const double illegal_exponent  = 0;
		private const int    txPower_default   = 20;

		/// <summary>
		/// Two Fields
		/// </summary>
		private double _offset;
		private double _exponent;

		/// <summary>
		/// A flag signalling changes in the distances samples.
		/// </summary>
		private bool data_has_changed;

		/// <summary>
		/// Collection of samples (rssi, distance) for the actual environment
		/// </summary>
		private ArrayList sample_data;

		public readonly bool distance_map_valid;

		private double dist_scale = 1.0;

		private int txPower = txPower_default;

		/// <summary>
		/// Constructor
		/// </summary>
		public RssiDistanceMap()
		{
		   // ClearSamples creates sample_data; AddSample needs it.
		   ClearSamples();
		 }

		public RssiDistanceMap(int inTxPower)
		{
			this.txPower = inTxPower;
			ClearSamples();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public RssiDistanceMap(XmlDocument xml_configuration) 
		{
			ClearSamples();
			string xpathString = "/LocationConfigList/LocationConfig/CalibrationList/Calibration/CalibrationPoint";
			XmlNodeList l = xml_configuration.SelectNodes(xpathString);

			// The scale must be known before parsing, because each calibration distance is
			// multiplied by it.
			dist_scale = GetDistanceScale( xml_configuration );
			if ( double.IsNaN( dist_scale ) )
				dist_scale = 1.0;
						
			// On failure both parameters and samples are cleared, so no partial calibration
			// survives and later reads throw NoSamplesException.
			if ( !ParseCalibrationPoints(l) ) 
			{
				distance_map_valid = false;
				if ( ix.DebugLevel>=ix.Verbocity.Minimal) Notify.BadXml( "RssiDistanceMap() -- bad calibration data" );
				ResetParameters();
				ClearSamples();
			}
			else
				distance_map_valid = true;
		}

		/// <summary>
		/// XML List of samples are parsed for calibration
		/// </summary>
		/// <param name="calibration_points">XmlNode with calibration points</param>
		/// <returns>True or false for success or failure</returns>
		private bool ParseCalibrationPoints(XmlNodeList calibration_points) 
		{
			bool success = true;

			// A line fit needs at least two points.
			if ( calibration_points.Count < 2 )
				return false;    // A configuration with a single calibration point is bad

			foreach (XmlElement cp in calibration_points) 
			{
				string dist_string = cp.GetAttribute( "distance" );
				string rssi_string = cp.GetAttribute( "rssi" );

				double distance, rssi;

				if ( !double.TryParse( dist_string, out distance ) ) 
				{
					if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "dist_string = {0} is not a number.", dist_string );
					success = false;
					continue;
				}

				if ( !double.TryParse( rssi_string, out rssi ) ) 
				{
					if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "rssi_string = {0} is not a number.", rssi_string );
					success = false;
					continue;
				}

				distance *= dist_scale;

				if ( ix.DebugLevel>=ix.Verbocity.Full) Console.WriteLine( "d= {0}, r= {1}", distance, rssi );
				
				try
				{	
 					// One non-finite point aborts the whole parse, whereas an unparsable point
 					// only marks failure and continues.
 					AddSample( rssi, distance );
				}
				catch ( InvalidSampleException ) 
				{
					if ( ix.DebugLevel>=ix.Verbocity.Minimal) Notify.BadXml( "ParseCalibrationPoints() -- Invalid calibration point in the XML config file.  No valid RSSI Distance Map.");
					return false;
				}
			}
			return success;
		}

		private double GetDistanceScale(XmlDocument xml_configuration)
		{
			string xpathString = "/LocationConfigList/LocationConfig";
			XmlElement root_config = xml_configuration.SelectSingleNode( xpathString ) as XmlElement;
			if (root_config == null)
			{
				Notify.BadXml("Configuration file malformed -- no LocationConfig node.");
				return double.NaN;
			}

			string distance_scale_string = root_config.GetAttribute( "distance_scale" );
			double distance_scale;
			if ( !Double.TryParse(distance_scale_string, out distance_scale ) )
			{
				if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "distance_scale_string = {0} is not a number.", distance_scale_string );
				Notify.BadXml( string.Format( "GetDistanceScale(): not a number '{0}'.  Scale = 1.0 used.", distance_scale_string ) );
				distance_scale = 1.0;
			}

			if ( ix.DebugLevel>=ix.Verbocity.Full) Console.WriteLine( "Found distance_scale = " + distance_scale);
			return distance_scale;
		}

		/// <summary>
		/// Return calibration offset
		/// </summary>
		public double offset 
		{
			get 
			{
				// Lazy refit. With fewer than 2 samples this throws NoSamplesException rather than
				// returning.
				if (data_has_changed)
					CalculateParameters();
				if (_offset==illegal_offset)
					throw new NotCalculatedException();
				return _offset;
			}
		}

		/// <summary>
		/// Return the calibrated exponent
		/// </summary>
		public double exponent 
		{
			get 
			{
				if (data_has_changed)
					CalculateParameters();
				if (_exponent==illegal_exponent)
					throw new NotCalculatedException();
				return _exponent;
			}
		}

		/// <summary>
		/// Add a sample to the current rssi distance map
		/// </summary>
		/// <param name="rssi">Received signal strength indicator value in dBm</param>
		/// <param name="distance">distance = e^((offset-rssi)/exponent)</param>
		public void AddSample(double rssi, double distance) 
		{
			// Every new sample invalidates the fit; the next read of offset or exponent refits.
			ResetParameters();

			// Samples are stored as (-rssi, ln distance). A distance of 0 or less gives an
			// infinite or NaN log and is refused below.
			double rssi_stored     = -1.0 * rssi;
			double log_distance_stored = Math.Log(distance);
			if ( double.IsInfinity( rssi_stored ) || double.IsNaN( rssi_stored ) )
				throw new InvalidSampleException( rssi_stored );

			if ( double.IsInfinity( log_distance_stored ) || double.IsNaN( log_distance_stored ) )
				throw new InvalidSampleException( log_distance_stored );

			sample_data.Add( new double [2] {rssi_stored, log_distance_stored} );
			
		}

		/// <summary>
		/// Remove all samples from the sample database.
		/// </summary>
		public void ClearSamples() 
		{
			ResetParameters();
			sample_data = ArrayList.Synchronized( new ArrayList() );
		}

		/// <summary>
		/// Convert an rssi to a distance assuming default transmitter power.  Returns -1 if the model hasn't been calibrated yet.
		/// </summary>
		/// <param name="rssi">The received signal strength.</param>
		/// <returns>The distance in question.</returns>
		public double GetDistance( double rssi ) 
		{
			return GetDistance( rssi, txPower );
		}

		public double GetDistance( double rssi, int actualTxPower ) 
		{	
			double dist;
			try 
			{
				// The RSSI is shifted by the default minus the actual transmitter power before
				// inverting the fit. Example: rssi -60 from a 14 dBm anchor is treated as -54.
				// With offset 40 and exponent 10, rssi -60 at equal power gives exp((60 - 40) /
				// 10), about 7.39. Either exception from offset or exponent yields -1.
				dist = Math.Exp( (-(rssi + txPower - actualTxPower) - offset)/exponent );
			}
			catch (NotCalculatedException)
			{
				return -1;
			}
			catch (NoSamplesException)
			{
				return -1;
			}

            return dist;
		}

		/// <summary>
		/// Get the associated weight.
		/// </summary>
		/// <param name="rssi">The received signal.</param>
		/// <returns>The weight.</returns>
		public double GetWeight( double rssi ) 
		{	
			//	Lower than -81 gives a weight of 10
			// 	Otherwise the weight is 91 - abs(rssi)
			double weight;
			// Weight falls to 10 at -81 and below and rises by 1 per dB above that, for example 31
			// at -60. The two branches meet at -81, so there is no jump.
			if ( rssi < -81)
			{
				weight = 10;
			}
			else
			{
				weight = 91 + rssi;
			}
			return weight;
		}

		/// <summary>
		/// Reset parameters to "magic" values to indicate that these values needs to be calculated
		/// </summary>
		private void ResetParameters() 
		{
			_offset   = illegal_offset;
			_exponent = illegal_exponent;
			data_has_changed = true;
		}


		/// <summary>
		/// Calculate all parameters
		/// </summary>
		private void CalculateParameters() 
		{
			// ResetParameters keeps data_has_changed true, so every later read retries the fit and
			// throws again.
			if ( sample_data == null || sample_data.Count < 2  ) 
			{
				ResetParameters();
				throw new NoSamplesException( sample_data.Count );
			}

			int n = sample_data.Count;

			double [] x_data = new double[n];
			double [] y_data = new double[n];
			
			int i = 0;
			foreach ( double [] a in sample_data ) 
			{
				x_data[i] = a[0];
				y_data[i] = a[1];
				i++;
			}

			LinFit classLinFit = new LinFit() ;

			// Calculate a Linfit from the sample_data
			double [] result = classLinFit.linfit(y_data, x_data);

			// result[0] becomes the exponent and result[1] the offset; GetDistance depends on this
			// order.
			this._exponent = result[0];
			this._offset   = result[1];
			data_has_changed = false;
		}
		
		public override string ToString() {
			try {
				return string.Format( "offset= {0:G4}, exponent= {1:G4}", offset, exponent );
			} catch ( NotCalculatedException ){
				return string.Format("Invalid RSSI-Distance map");
			} catch ( NoSamplesException ){
				return string.Format("Invalid RSSI-Distance map");
			}
		}
	}
	/// <summary>
	/// An exception reporting lack of samples
	/// </summary>
	public class NoSamplesException : ArgumentException
	{
		public NoSamplesException( int n ) : base( "Insufficient samples in the sample database, need at least 2, have " + n + "" ) {}
	}
	/// <summary>
	/// An exception reporting that the calibration hasn't been performed yet on a RssiDistanceMap
	/// </summary>
	public class NotCalculatedException : InvalidOperationException 
	{
		public NotCalculatedException() : base( "Parameter hasn't been calculated yet" ) {}
	}
	/// <summary>
	/// An exception due to invalid sample data points
	/// </summary>
	public class InvalidSampleException : NotFiniteNumberException
	{
		public InvalidSampleException( double x ) : base ( x ) {}
	}
}
