using System;
using System.Collections;
using System.Xml;

namespace LocationEngine
{
	/// <summary>
	/// This class manages a number of anchors.
	/// </summary>
	internal class AnchorManager 
	{
		/// <summary>
		/// The list of anchors.
		/// </summary>
		private ArrayList anchor_list;

		/// <summary>
		/// The bounding box adder given to the anchors.
		/// </summary>
		private double bounding_box_adder;

		/// <summary>
		/// True if the anchor manager holds at least one anchor.
		/// </summary>
		public readonly bool anchor_manager_valid;

		/// <summary>
		/// True if the underlying RSSI-Distance map is valid.
		/// </summary>
		public readonly bool distance_map_valid;

		/// <summary>
		/// This constructor makes an empty anchor list.
		/// </summary>
		public AnchorManager()
		{
			anchor_list          = ArrayList.Synchronized( new ArrayList() );
			anchor_manager_valid = false;
		}

		/// <summary>
		/// This constructor makes an anchor list from the given XmlDocument
		/// </summary>
		/// <param name="xml_configuration">An XmlDocument with anchor data.</param>
		public AnchorManager( XmlDocument xml_configuration ) 
		{
			// On a null document anchor_list is never created and anchor_manager_valid stays
			// false.
			if (xml_configuration == null )
			{
				Notify.BadXml( "No configuration for rssi location engine" );
				return;
			}

			// Read once and handed to every anchor. It is NaN when the LocationConfig node or the
			// distance unit is unusable.
			bounding_box_adder = GetBoundingBoxAdder( xml_configuration );

			anchor_list         = ArrayList.Synchronized( new ArrayList() );
			string xpathString  = "/LocationConfigList/LocationConfig/AnchorList/Anchor";
			XmlNodeList anchors = xml_configuration.SelectNodes(xpathString);

			// One map is built from the calibration list and shared by all anchors.
			RssiDistanceMap rssiDistanceMap = new RssiDistanceMap( xml_configuration );
			distance_map_valid = rssiDistanceMap.distance_map_valid;
			
			try 
			{
				// Reading exponent forces the fit. An unusable calibration throws here, which
				// skips AddFromXml, so no anchors are added and the manager ends up invalid.
				double exponent = rssiDistanceMap.exponent;

				AddFromXml( anchors, rssiDistanceMap, bounding_box_adder );
				
			}
			catch ( NoSamplesException ) 
			{
				Notify.BadCalibration( "AnchorManager(): Insufficient calibration points" );

			}
			catch ( NotCalculatedException ) 
			{
				Notify.BadCalibration( "AnchorManager(): Invalid RSSI-Distance map" );

			}

			// Validity depends only on at least one anchor being added. A failed calibration
			// therefore also ends here and reports "No Anchor data".
			if (anchor_list.Count > 0)
			{
				anchor_manager_valid = true;
			}
			else
			{
				Notify.BadXml( "No Anchor data" );
				anchor_manager_valid = false;
			}
		}

		/// <summary>
		/// This method getst the anchor with the given id.  If there is no anchor with that id, null is returned.
		/// </summary>
		/// <param name="anchor_id">The id of the anchor to get.</param>
		/// <returns>The anchor with the given id.</returns>
		public Anchor GetAnchor(ulong anchor_id) 
		{
			// Linear search. AddAnchor refuses repeated ids, so at most one anchor can match.
			foreach ( Anchor a in anchor_list ) 
			{
				if ( a.anchor_id == anchor_id )
					return a;
			}

			return null;
		}

		/// <summary>
		/// This method is used to add an anchor to the anchor list.
		/// </summary>
		/// <param name="a">The anchor to add.</param>
		public void AddAnchor(Anchor a) 
		{
			// Ids must be unique. A repeat throws; AddFromXml catches and logs it, so the first
			// anchor with a given id is kept.
			if ( GetAnchor(a.anchor_id) != null) 
			{
				throw new AnchorExistsException (a);
			}
			
			anchor_list.Add( a );
		}

		/// <summary>
		///  A test for membership in the anchor list
		/// </summary>
		/// <param name="a_id">The anchor id to test for.</param>
		/// <returns>True or false</returns>
		public bool HasAnchor(ulong a_id) 
		{
			if ( GetAnchor( a_id ) != null )
				return true;

			return false;
		}

		/// <summary>
		/// Remove an anchor from the anchor list
		/// </summary>
		/// <param name="a_id">The anchor id.</param>
		/// <returns>True or false for success or failure</returns>
		public bool RemoveAnchor(ulong a_id) 
		{
			Anchor a = GetAnchor( a_id);
			if ( a == null ) 
				return false;
			anchor_list.Remove( a );
			return true;
		}

		/// <summary>
		/// Gets the number of anchors in the anchor list.
		/// </summary>
		/// <returns>The number of anchors</returns>
		public int Count() 
		{
			return anchor_list.Count;
		}

		/// <summary>
		/// This function builds up anchor list given an array of XmlNodes that have anchor data.
		/// </summary>
		/// <param name="anchor_list_xml">The XmlNodes with the anchor data.</param>
		/// <param name="rssi_distance_map">The RSSI-Distance map.</param>
		public void AddFromXml(XmlNodeList anchor_list_xml, RssiDistanceMap rssi_distance_map, double bounding_box_adder) 
		{
			// An entry with a missing or unparsable field is skipped and logged, never fatal. The
			// log level differs by field.
			foreach ( XmlNode n in anchor_list_xml ) 
			{
				if ( n.SelectSingleNode( "MacAddr" ) == null || n.SelectSingleNode( "TxPower" ) == null || n.SelectSingleNode( "CartesianCoordinate" ) == null )
				{
					if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "Anchor {0} lacks a MacAddr, TxPower or CartesianCoordinate.", n.InnerXml );
					continue;
				}

				string  mac_string = n.SelectSingleNode( "MacAddr" ).InnerXml;

				ulong anchor_id;
				try 
				{
					// MacAddr is read as hexadecimal, so "1A" becomes 26. A value beyond 64 bits
					// throws OverflowException, which is not caught here.
					anchor_id = Convert.ToUInt64( mac_string, 16);
				}
				catch ( FormatException ) 
				{
					if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "mac_string = {0} is not a number.", mac_string );
					continue;
				}

				string tx_power_string = n.SelectSingleNode( "TxPower" ).InnerXml;
				double  txPower;
				if ( !Double.TryParse(tx_power_string, out txPower ) )
				{
					if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "tx_power_string = {0} is not a number.", tx_power_string );
					continue;
				}
				
				// The node is known to exist from the check above. A missing x, y or z attribute
				// gives a string that fails to parse, which skips the anchor.
				XmlElement coordElmt = n.SelectSingleNode("CartesianCoordinate") as XmlElement;
				
				double x, y, z;
				if ( !Double.TryParse(coordElmt.GetAttribute( "x" ), out x ) )
				{
					if ( ix.DebugLevel>=ix.Verbocity.Full) Console.WriteLine( "Illegal x coordinate {0}",
						                                        coordElmt.GetAttribute( "x" ) );
					continue;
				}
				if ( !Double.TryParse(coordElmt.GetAttribute( "y" ), out y ) )
				{
					if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "Illegal y coordinate {0}",
						                                        coordElmt.GetAttribute( "y" ) );
					continue;
				}
				if ( !Double.TryParse(coordElmt.GetAttribute( "z" ), out z ) )
				{
					if ( ix.DebugLevel>=ix.Verbocity.Full) Console.WriteLine( "Illegal z coordinate {0}",
						                                        coordElmt.GetAttribute( "z" ) );
					continue;
				}
				
				Coordinates  coords = new Coordinates(x,y,z);

				// The anchors may be assigned tx powers that are different than the standard 20.
				if ( ix.DebugLevel>=ix.Verbocity.Full)
					Console.WriteLine( "ID {0:x12}: {1},  pwr= {2}", anchor_id, coords, txPower );
					
				try 
				{
					AddAnchor( new Anchor(anchor_id, bounding_box_adder, coords, rssi_distance_map, txPower ) );
				}
				catch ( AnchorExistsException e ) 
				{
					if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( e.Message );
				}
			}
		}
		private double GetBoundingBoxAdder(XmlDocument xml_configuration)
		{
			double _FEET_PER_SQ_METER = 65;
			double _METERS_PER_SQ_METER = 20;

			// NaN marks "no bounding box" for a missing LocationConfig node or an unknown unit.
			double _default_bounding_box_adder = double.NaN;
			double _rssi_variance_per_sq_meter = 5;  // RSSI variance (db) per square meter

			double rssi_variance_per_sq_meter;
			double sq_meter_per_distance;
			double bounding_box_adder;

			string xpathString = "/LocationConfigList/LocationConfig";
			XmlElement root_config = xml_configuration.SelectSingleNode( xpathString ) as XmlElement;
			if (root_config == null)
			{
				Notify.BadXml("Configuration file malformed -- no LocationConfig node.");
				return _default_bounding_box_adder;
			}

			string distance_scale_string = root_config.GetAttribute( "distance_scale" );
			double distance_scale;
			if ( !Double.TryParse(distance_scale_string, out distance_scale ) )
			{
				if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "distance_scale_string = {0} is not a number.", distance_scale_string );
				Notify.BadXml( string.Format( "GetBoundingBoxAdder(): not a number '{0}'.  Scale = 1.0 used.", distance_scale_string ) );
				distance_scale = 1.0;
			}

			if ( ix.DebugLevel>=ix.Verbocity.Full) Console.WriteLine( "Found distance_scale = " + distance_scale);

			string rssi_variance_string = root_config.GetAttribute( "rssi_variance" );
			if ( !Double.TryParse(rssi_variance_string, out rssi_variance_per_sq_meter ) )
			{
				if ( ix.DebugLevel>=ix.Verbocity.Minimal) Console.WriteLine( "rssi_variance_string = {0} is not a number.", rssi_variance_string );
				Notify.BadXml( string.Format( "GetBoundingBoxAdder(): not a number '{0}'.  Rssi variance = {1} used.",
					                            rssi_variance_string, _rssi_variance_per_sq_meter ) );
				rssi_variance_per_sq_meter = _rssi_variance_per_sq_meter;
			}

			if ( ix.DebugLevel>=ix.Verbocity.Full) Console.WriteLine( "Found rssi_variance = " + rssi_variance_per_sq_meter);

			string distance_units_string = root_config.GetAttribute( "distance_units" );

			// Prefix match ignoring case, so "Feet" and "meters" are both accepted.
			if ( distance_units_string.StartsWith( "feet", StringComparison.CurrentCultureIgnoreCase )) 
			{
				sq_meter_per_distance = _FEET_PER_SQ_METER;
			}
			else if ( distance_units_string.StartsWith( "meter", StringComparison.CurrentCultureIgnoreCase ) )
			{
				sq_meter_per_distance = _METERS_PER_SQ_METER;
			}
			else
			{
				Notify.BadXml( string.Format( "GetBoundingBoxAdder(): unexpected engineering units '{0}'.  No Bounding box provided.",
					                            distance_units_string ) );
				sq_meter_per_distance = _default_bounding_box_adder;
			}

			if ( sq_meter_per_distance != _default_bounding_box_adder)
			{
				// Each 5 units of rssi_variance double the adder. For meters with scale 1:
				// variance 5 gives 20 * 2^0 = 20, and variance 10 gives 40. For feet with variance
				// 5 it gives 65.
				bounding_box_adder = sq_meter_per_distance * distance_scale * ( Math.Pow( 2.0, (rssi_variance_per_sq_meter / 5.0 ) - 1.0 ) );
			}
			else
			{
				bounding_box_adder = sq_meter_per_distance;
			}

		   	if ( ix.DebugLevel>=ix.Verbocity.Full) 
				 Console.WriteLine( "Found bounding_box_adder = {0}", bounding_box_adder);
			return bounding_box_adder;
		}
	}

	/// <summary>
	/// An exception to report that a newly added anchor already exists.
	/// </summary>
	internal class AnchorExistsException : ArgumentException
	{
		public AnchorExistsException( Anchor a ) : base( string.Format( "Trying to add anchor {0}, when anchor with same id {1} already exists",
			                                                              a, a.anchor_id ) ) {}
	}
}
