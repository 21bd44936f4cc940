/*
 * Builds a two-way mapping between a local cartesian frame and GPS longitude/latitude/altitude
 * from three reference points known in both systems. The XML constructor reads the three point
 * pairs through SetParameters, GetCartesian and GetGps. CalculateTransformationScalars then turns
 * the GPS degrees into feet around the first GPS point, negates the cartesian y values, and
 * derives a z rotation, a per-axis scale and a translation for each direction. AToBCoord and
 * BToACoord apply those stored values to single points, and TestIdentitySuccess pushes the
 * reference points through both and reports the errors. The static helpers compute angles,
 * rotations, scales and translations and can also be called on their own.
 */
using System;
using System.Xml;

namespace LocationEngine {
  class CoordinateConversionGps {    

    public const string GeoDeltaString = "GeoDelta";
    /// <summary>
    /// Fraction of a reference chord delta kept as the matching component of PrecisionA or
    /// PrecisionB; with 0.01, a chord delta of 50 units gives a precision of 0.5.
    /// </summary>
    public const double ConversionPrecision = 0.01;

    /// <summary>
    /// Radius used by TestIdentitySuccess to express each reference point's error in meters through
    /// GPSGetLocalDistanceFromLatLong.
    /// </summary>
    public const double EarthRadiusMeters = 6.371e6;
    public const double EarthRadiusFeet   = 20924640.0;
    // the following two constants assume no change in latitude
    public const double EarthMetersPerDegreeLat = 111.2e3;
    /// <summary>
    /// Feet per degree of latitude. Every degree-to-feet conversion in this class uses it for y
    /// and, multiplied by the cosine of the origin latitude, for x, so changing it changes both
    /// directions of the mapping together.
    /// </summary>
    public const double EarthFeetPerDegreeLat = 364568.16;

    // The three reference points given in cartesian coordinates,
    // these are stored in order with the x,y,z elements of each
    // Coordinate set up in standard cartesian configuration with
    // components called, x,y and z.
    private Coordinates PointA1;
    private Coordinates PointA2;
    private Coordinates PointA3;
    // the corresponding three reference points given in GPS
    // coordinates, again ordered x,y,z.  Here we will store
    // longitude as x, latitude as y, and altitude as z.
    private Coordinates PointB1;
    private Coordinates PointB2;
    private Coordinates PointB3;
    /// <summary>
    /// Built from the first GPS reference point in degrees; only its latitude is read, and it sets
    /// how many feet one degree of longitude spans in CalculateTransformationScalars, AToBCoord and
    /// BToACoord.
    /// </summary>
    private Coordinates GpsLocalOrigin;
    /// <summary>
    /// Transform that takes feet-scaled GPS points to cartesian with y negated: rotate about z by
    /// Rotation_B2A_Radians.z, multiply per axis by Scale_B2A, then add Translation_B2A. BToACoord
    /// applies them in that order.
    /// </summary>
    private Coordinates Scale_B2A;
    private Coordinates Rotation_B2A_Radians;
    private Coordinates Translation_B2A;
    /// <summary>
    /// Reverse transform, from y-negated cartesian to feet-scaled GPS, applied by AToBCoord in the
    /// same rotate, scale, translate order.
    /// </summary>
    private Coordinates Scale_A2B;
    private Coordinates Rotation_A2B_Radians;
    private Coordinates Translation_A2B;
    /// <summary>
    /// Per-axis tolerances written by CalculateScaleXYRadiansAlt as 1% of the rotated chord delta
    /// it divided by. PrecisionA comes from the cartesian chord and PrecisionB from the feet-scaled
    /// GPS chord. A component stays 0 when its scale could not be computed, and z is never written.
    /// </summary>
    private Coordinates PrecisionA;
    private Coordinates PrecisionB;
    



    /// <summary>
    /// Set true only by the XML constructor after all six reference points parsed; while it is
    /// false, AToBCoord and BToACoord return null and TestIdentitySuccess returns its failure
    /// string.
    /// </summary>
    public bool initialized_ok;
    /// <summary>
    /// Report from TestIdentitySuccess, filled at the end of the XML constructor; it stays null if
    /// construction stopped early.
    /// </summary>
    public string IdentityTestResultStr;

    /// <summary>
    /// Turns a longitude/latitude/altitude difference in degrees into local distances. x is scaled
    /// by the length of one degree of longitude at the given latitude, y by one degree of latitude,
    /// and z passes through. Units follow the radius given: with EarthRadiusMeters, one degree of
    /// latitude is 2π·6.371e6/360 ≈ 111195 m, and at 60° latitude one degree of longitude is half
    /// that. A new Coordinates is returned each call.
    /// </summary>
    public Coordinates GPSGetLocalDistanceFromLatLong(Coordinates InValue, double DegreesLatitude, double EarthRadiusInEngineeringUnits) {
      Coordinates output = new Coordinates(0, 0, 0);
      output.x = InValue.x * ((System.Math.PI / 180) * EarthRadiusInEngineeringUnits * System.Math.Cos((System.Math.PI / 180) * DegreesLatitude));
      output.y = (2 * System.Math.PI * EarthRadiusInEngineeringUnits) / 360 * InValue.y;
      output.z = InValue.z;
      return output;
    }
    /// <summary>
    /// Concatenates the CSV forms of all twelve stored coordinate sets with no labels. The order is
    /// A1–A3, B1–B3, then scale, rotation and translation for B to A, then the same three for A to
    /// B. All twelve fields must be set before calling; Test prints it after each constructor call.
    /// </summary>
    public string ToStringCsv() {
      string s = string.Format(
            PointA1.ToStringCsv() +
            PointA2.ToStringCsv() +
            PointA3.ToStringCsv() +
            PointB1.ToStringCsv() +
            PointB2.ToStringCsv() +
            PointB3.ToStringCsv() +
            Scale_B2A.ToStringCsv() +
            Rotation_B2A_Radians.ToStringCsv() +
            Translation_B2A.ToStringCsv() +
            Scale_A2B.ToStringCsv() +
            Rotation_A2B_Radians.ToStringCsv() +
            Translation_A2B.ToStringCsv()
        );
      return s;
    }

    /// <summary>
    /// Same order as ToStringCsv, with a name label before each set; rotations stay in radians.
    /// </summary>
    public override string ToString() {
      string s = string.Format(
            "A1," + PointA1.ToStringCsv() +
            "A2," + PointA2.ToStringCsv() +
            "A3," + PointA3.ToStringCsv() +
            "B1," + PointB1.ToStringCsv() +
            "B2," + PointB2.ToStringCsv() +
            "B3," + PointB3.ToStringCsv() +
            "Scale_B2A," + Scale_B2A.ToStringCsv() +
            "Rotation_B2A," + Rotation_B2A_Radians.ToStringCsv() +
            "Translation_B2A," + Translation_B2A.ToStringCsv() +
            "Scale_A2B," + Scale_A2B.ToStringCsv() +
            "Rotation_A2B," + Rotation_A2B_Radians.ToStringCsv() +
            "Translation_A2B," + Translation_A2B.ToStringCsv()
        );      
      return s;
    }


    /// <summary>
    /// Multi-line form for console diagnostics that also shows Rotation_A2B's z angle in degrees.
    /// The XML constructor calls it only after CoordinatesBad has returned false.
    /// </summary>
    public string ToPrettyString() {
      string s = string.Format(            
            "A1,"  + PointA1.ToStringCsv() +
            "A2,"  + PointA2.ToStringCsv() +
            "A3,"  + PointA3.ToStringCsv() +
            "\nB1,"  + PointB1.ToStringCsv() +
            "B2,"  + PointB2.ToStringCsv() +
            "B3,"  + PointB3.ToStringCsv() +
            "\nScale_B2A," + Scale_B2A.ToStringCsv() +
            "\nRotation_B2A,"    + Rotation_B2A_Radians.ToStringCsv() +
            "\nTranslation_B2A,"    + Translation_B2A.ToStringCsv() +
            "Scale_A2B,"  + Scale_A2B.ToStringCsv() +
            "\nRotation_A2B,"    + Rotation_A2B_Radians.ToStringCsv() +
            "\nRotation_A2B(deg),"    + RadiansToDegrees(Rotation_A2B_Radians.z) +
            "\nTranslation_A2B,"    + Translation_A2B.ToStringCsv()
        );
      return s;
    }

    /// <summary>
    /// True when any of the six reference points is null, which is how GetCartesian and GetGps
    /// report an absent node or a non-numeric attribute. Both SetParameters and the XML constructor
    /// check it before using the points.
    /// </summary>
    private bool CoordinatesBad() {
      if (PointA1 == null || PointA2 == null || PointA3 == null ||
          PointB1 == null || PointB2 == null || PointB3 == null) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Order matters here. SetParameters must run first because it fills the points and the
    /// transforms. initialized_ok must be true before TestIdentitySuccess, because that test and
    /// the conversions it calls return early otherwise. On a null document or a bad point set,
    /// initialized_ok stays false and IdentityTestResultStr stays null.
    /// </summary>
    public CoordinateConversionGps(XmlDocument configuration) {
      if (configuration == null) {
        Notify.BadXml("No configuration for coordinate conversion");
        initialized_ok = false;
        return;
      }
      this.SetParameters(configuration);
      // SetParameters has already set initialized_ok false and NaN transforms in this case;
      // returning here keeps the object uninitialized.
      if (CoordinatesBad()) {
        Notify.BadXml("GPS/Cartesian conversion broken.");
        return;
      }
      this.initialized_ok = true;
      
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("Loading GPSReferences 1,2 and 3 for GPS/Cartesian conversion\n");
        Console.WriteLine(this.ToPrettyString());
      }

      this.IdentityTestResultStr = this.TestIdentitySuccess();
      
    }

    /// <summary>
    /// Builds the transforms directly from the given points. Unlike CalculateTransformationScalars,
    /// it applies no y negation or degree-to-feet scaling, takes the rotation from the
    /// four-argument overload on the A1–A3 and B1–B3 chords, and does not set GpsLocalOrigin.
    /// initialized_ok keeps its default false, so the conversion methods return null on such an
    /// instance; Test reads its fields through ToStringCsv.
    /// </summary>
    public CoordinateConversionGps(
        Coordinates A1,
        Coordinates A2,
        Coordinates A3,
        Coordinates B1,
        Coordinates B2,
        Coordinates B3

    )
    {
      PointA1 = A1;
      PointA2 = A2;
      PointA3 = A3;
      PointB1 = B1;
      PointB2 = B2;
      PointB3 = B3;

      // x represents aircraft roll,  Realistically this should be zero.
      // y represents aircraft pitch,  Realistically this should be zero.
      // z represents heading or yaw,  Realistically this should be the only angle
      // we work with.
      Rotation_B2A_Radians = new Coordinates(0, 0, 0);
      Rotation_B2A_Radians.x = 0;
      Rotation_B2A_Radians.y = 0;
      // The B-to-A rotation is the A1→A3 chord angle minus the B1→B3 chord angle, so rotating B's
      // chord by it lines it up with A's.
      Rotation_B2A_Radians.z = CalculateRotationZRadians(A1, A3, B1, B3);      

      Scale_B2A = new Coordinates(0, 0, 0);
      PrecisionB = new Coordinates(0, 0, 0);
      // Scale must follow the rotation because CalculateScaleXYRadiansAlt rotates the B chord by
      // that angle before dividing; PrecisionB is filled as a side effect.
      Scale_B2A = CalculateScaleXYRadiansAlt(A1, A2, A3, B1, B2, B3, Rotation_B2A_Radians.z, PrecisionB);

      // Translation needs both rotation and scale, since it is whatever remains after rotating and
      // scaling B1 onto A1.
      Translation_B2A = CalculateTranslationRadians(
          A1, A3,
          B1, B3,
          Rotation_B2A_Radians,
          Scale_B2A
          );

      Rotation_A2B_Radians = new Coordinates(0, 0, 0);
      Rotation_A2B_Radians.x = 0;
      Rotation_A2B_Radians.y = 0;
      // The reverse direction swaps the roles of the two point sets and is computed on its own
      // rather than by inverting the B-to-A values.
      Rotation_A2B_Radians.z = CalculateRotationZRadians(B1, B3, A1, A3);

      Scale_A2B = new Coordinates(0, 0, 0);
      PrecisionA = new Coordinates(0, 0, 0);
      Scale_A2B = CalculateScaleXYRadiansAlt(B1, B2, B3, A1, A2, A3, Rotation_A2B_Radians.z, PrecisionA);
      Translation_A2B = CalculateTranslationRadians(
          B1, B3,
          A1, A3,
          Rotation_A2B_Radians,
          Scale_A2B
          );

    }

    /// <summary>
    /// Leaves every point and transform field null and initialized_ok false, so AToBCoord,
    /// BToACoord and TestIdentitySuccess return their not-initialized results.
    /// </summary>
    public CoordinateConversionGps() {
      initialized_ok = false;
    }

    /// <summary>
    /// Replaces y with ln(tan y + 1/cos y) and keeps x and z. System.Math.Tan and Cos take radians,
    /// so y must already be in radians; y = 0 gives 0.
    /// </summary>
    public static Coordinates CalculateMercatorFromGps(Coordinates in_coord) {
      Coordinates output = new Coordinates(in_coord);

      // http://en.wikipedia.org/wiki/Mercator_projection
      output.y = System.Math.Log(System.Math.Tan(in_coord.y) + 1 / System.Math.Cos(in_coord.y));

      return output;

    }

    // Purpose: calculate values required to translate from Geo to 
    // Cartesian and back again.
    public void CalculateTransformationScalars(
        Coordinates A1,
        Coordinates A2,
        Coordinates A3,
        Coordinates B1,
        Coordinates B2,
        Coordinates B3
        )
    {
      // GPSReference1–3 are built from the cartesian points A1–A3, and LocalReferencePoint1–3 from
      // the GPS points B1–B3. The sign flip and feet scaling below act on these locals, not on the
      // stored points.
      Coordinates GPSReference1 = new Coordinates(A1);
      Coordinates GPSReference2 = new Coordinates(A2);
      Coordinates GPSReference3 = new Coordinates(A3);

      GpsLocalOrigin = new Coordinates(B1);
      Coordinates LocalReferencePoint1 = new Coordinates(B1);
      Coordinates LocalReferencePoint2 = new Coordinates(B2);
      Coordinates LocalReferencePoint3 = new Coordinates(B3);

      // need to negate sign on lat value, since the Y axis is inverted 
      // on most all GPS coordinates.  The northern hemisphere has 
      // increasing values (depending on projection) as you go from
      // south to north.  In mathematics, we assume y values 
      // increasing as we go from south to north.
      GPSReference1.y *= -1;
      GPSReference2.y *= -1;
      GPSReference3.y *= -1;

      // this conversion yields a value in feet.
      // The actual number of feet per degree varies from about 363000 to 365000
      // in the U.S.
      LocalReferencePoint1.x *= Math.Cos(DegreesToRadians(GpsLocalOrigin.y)) * EarthFeetPerDegreeLat;
      LocalReferencePoint1.y *= EarthFeetPerDegreeLat;

      LocalReferencePoint2.x *= Math.Cos(DegreesToRadians(GpsLocalOrigin.y)) * EarthFeetPerDegreeLat;
      LocalReferencePoint2.y *= EarthFeetPerDegreeLat;

      LocalReferencePoint3.x *= Math.Cos(DegreesToRadians(GpsLocalOrigin.y)) * EarthFeetPerDegreeLat;
      LocalReferencePoint3.y *= EarthFeetPerDegreeLat;

      if (ix.DebugLevel >= ix.Verbocity.Full){
        Console.WriteLine("b1 feet, coords: " + LocalReferencePoint1.ToStringCsv());
        Console.WriteLine("b2 feet, coords: " + LocalReferencePoint2.ToStringCsv());
        Console.WriteLine("b3 feet, coords: " + LocalReferencePoint3.ToStringCsv());
      }

      Rotation_B2A_Radians = new Coordinates(0, 0, 0);
      Rotation_B2A_Radians.x = 0;
      Rotation_B2A_Radians.y = 0;
      // The six-point overload picks the longest of the three cartesian chords and subtracts the
      // angle of the matching GPS chord. The result is the angle that turns feet-scaled GPS
      // directions onto cartesian ones.
      Rotation_B2A_Radians.z = CalculateRotationZRadians(GPSReference1, GPSReference2, GPSReference3, 
          LocalReferencePoint1, LocalReferencePoint2, LocalReferencePoint3);

      PrecisionB = new Coordinates(0, 0, 0);
      Scale_B2A = new Coordinates(0, 0, 0);
      
      // Scale follows rotation because the GPS chord is rotated before the ratio is taken; a chord
      // parallel to an axis leaves that axis's scale NaN.
      Scale_B2A = CalculateScaleXYRadiansAlt(GPSReference1, GPSReference2, GPSReference3,
          LocalReferencePoint1, LocalReferencePoint2, LocalReferencePoint3, Rotation_B2A_Radians.z, PrecisionB);
      

      // Anchored on the first pair: B1 rotated, scaled and shifted by Translation_B2A lands
      // exactly on the y-negated A1. The other two points fit only as far as rotation and scale
      // allow.
      Translation_B2A = CalculateTranslationRadians(
          GPSReference1, GPSReference3,
          LocalReferencePoint1, LocalReferencePoint3,
          Rotation_B2A_Radians,
          Scale_B2A
          );

      Rotation_A2B_Radians = new Coordinates(0, 0, 0);
      Rotation_A2B_Radians.x = 0;
      Rotation_A2B_Radians.y = 0;

      // Swapping the argument sets gives the opposite direction; when both calls pick the same
      // chord, the result is the negative of Rotation_B2A_Radians.z.
      Rotation_A2B_Radians.z = CalculateRotationZRadians(LocalReferencePoint1, LocalReferencePoint2, LocalReferencePoint3,
          GPSReference1, GPSReference2, GPSReference3);

      PrecisionA = new Coordinates(0, 0, 0);
      Scale_A2B = new Coordinates(0, 0, 0);
      
      // Here the ratios are GPS feet over cartesian units, and PrecisionA is filled from the
      // rotated cartesian chord.
      Scale_A2B = CalculateScaleXYRadiansAlt(LocalReferencePoint1, LocalReferencePoint2, LocalReferencePoint3,
        GPSReference1, GPSReference2, GPSReference3, Rotation_A2B_Radians.z, PrecisionA);

      // Anchored on the first pair like Translation_B2A: the y-negated A1, rotated and scaled,
      // plus this value lands exactly on B1 in feet.
      Translation_A2B = CalculateTranslationRadians(
          LocalReferencePoint1, LocalReferencePoint3,
          GPSReference1, GPSReference3,          
          Rotation_A2B_Radians,
          Scale_A2B
          );

    }


    /// <summary>
    /// Example: 180 gives π.
    /// </summary>
    private static double DegreesToRadians(double angle) {
      return System.Math.PI * angle / 180.0;
    }

    /// <summary>
    /// Example: π/2 gives 90; CalculateAngle, ToPrettyString and the scale debug output use it.
    /// </summary>
    private static double RadiansToDegrees(double angle) {
      return angle * (180.0 / System.Math.PI);
    }
    /// <summary>
    /// Checks the stored transforms in two passes. First each cartesian reference point goes
    /// through AToBCoord and is compared with its GPS point; then each GPS point goes through
    /// BToACoord and is compared with its cartesian point. The counter successes rises once per
    /// mismatch, so the verdict reads OK only when all six comparisons match. The three GPS
    /// differences are also turned into meters, and the returned CSV line holds the verdict, those
    /// errors, the inputs and the six converted points.
    /// </summary>
    public string TestIdentitySuccess() {
      Coordinates distance = new Coordinates(0, 0, 0);
      int successes = 0;
      // Without this check AToBCoord would return null and the first dereference below would
      // throw.
      if (!this.initialized_ok) {
        return string.Format("GeoPositionDelta,FAIL,uninitialized", distance.x);
      }
      Coordinates pointC;
      Coordinates pointF;
      Coordinates pointP;
      Coordinates pointR;
      Coordinates pointS;
      Coordinates pointT;
      Coordinates deltaPoint = new Coordinates(0, 0, 0);
      if (ix.DebugLevel >= ix.Verbocity.Full){
        Console.WriteLine("PrecisionA:" + PrecisionA.ToStringCsv());
        Console.WriteLine("PrecisionB:" + PrecisionB.ToStringCsv());
      }
      pointC = AToBCoord(this.PointA1);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("A1:B1:C:###########################");
        Console.WriteLine(this.PointA1.ToStringCsv());
        Console.WriteLine(this.PointB1.ToStringCsv());
        Console.WriteLine(pointC.ToStringCsv());
      }
      // PrecisionB's components are placed on the converted point before it is compared with
      // PointB1. The other two GPS checks do the same, and the cartesian checks use PrecisionA.
      pointC.precision_x = this.PrecisionB.x;
      pointC.precision_y = this.PrecisionB.y;
      pointC.precision_z = this.PrecisionB.z;
      if (pointC != this.PointB1) {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("WARNING");
        }
        successes += 1;
      }
      else {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("OK");
        }
      }

      // Difference in degrees, given minus converted. deltaPoint is reused for all three points,
      // and each ErrorMeters value stays intact because GPSGetLocalDistanceFromLatLong returns a
      // new object.
      deltaPoint.x = PointB1.x - pointC.x;
      deltaPoint.y = PointB1.y - pointC.y;
      deltaPoint.z = PointB1.z - pointC.z;
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("B1 Delta in Degrees, given - translated");
        Console.WriteLine(deltaPoint.ToStringCsv());
      }
      // The reference point's own latitude sets the longitude scale; an x error of 0.00001° at 60°
      // latitude comes to about 0.56 m.
      Coordinates ErrorMeters1 = this.GPSGetLocalDistanceFromLatLong(
        deltaPoint,
        this.PointB1.y /* lat */, 
        EarthRadiusMeters 
      ); 
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("AbsoluteGPSTranslationError in Meters(1):###########################");
        Console.WriteLine(ErrorMeters1.ToStringCsv());
      }

      pointT = this.AToBCoord(this.PointA2);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("A2:B2:C:###########################");
        Console.WriteLine(this.PointA2.ToStringCsv());
        Console.WriteLine(this.PointB2.ToStringCsv());
        Console.WriteLine(pointT.ToStringCsv());
      }
      pointT.precision_x = this.PrecisionB.x;
      pointT.precision_y = this.PrecisionB.y;
      pointT.precision_z = this.PrecisionB.z;
      if (pointT != this.PointB2) {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("WARNING");
        }
        successes += 1;
      }
      else {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("OK");
        }
      }
      deltaPoint.x = PointB2.x - pointT.x;
      deltaPoint.y = PointB2.y - pointT.y;
      deltaPoint.z = PointB2.z - pointT.z;
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("B2 Delta in Degrees, given - translated");
        Console.WriteLine(deltaPoint.ToStringCsv());
      }
      Coordinates ErrorMeters2 = this.GPSGetLocalDistanceFromLatLong(
        deltaPoint,
        this.PointB2.y /* lat */,
        EarthRadiusMeters
      );
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("AbsoluteGPSTranslationError in Meters(2):###########################");
        Console.WriteLine(ErrorMeters2.ToStringCsv());
      }

      pointP = this.AToBCoord(this.PointA3);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("A3:B3:C:###########################");
        Console.WriteLine(this.PointA3.ToStringCsv());
        Console.WriteLine(this.PointB3.ToStringCsv());
        Console.WriteLine(pointP.ToStringCsv());
      }
      pointP.precision_x = this.PrecisionB.x;
      pointP.precision_y = this.PrecisionB.y;
      pointP.precision_z = this.PrecisionB.z;
      if (pointP != this.PointB3) {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("WARNING");
        }
        successes += 1;
      }
      else {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("OK");
        }
      }
      deltaPoint.x = PointB3.x - pointP.x;
      deltaPoint.y = PointB3.y - pointP.y;
      deltaPoint.z = PointB3.z - pointP.z;
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("B3 Delta in Degrees, given - translated");
        Console.WriteLine(deltaPoint.ToStringCsv());
      }
      Coordinates ErrorMeters3 = this.GPSGetLocalDistanceFromLatLong(
        deltaPoint,
        this.PointB3.y /* lat */,
        EarthRadiusMeters
      );
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("AbsoluteGPSTranslationError in Meters(3):###########################");
        Console.WriteLine(ErrorMeters3.ToStringCsv());
      }



      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("B1:A1:C:###########################");
        Console.WriteLine(this.PointB1.ToStringCsv());
        Console.WriteLine(this.PointA1.ToStringCsv());
      }
      // The reverse checks run after all forward checks. distance is filled through Difference for
      // the debug output only; it affects neither the verdict nor the returned string.
      pointS = this.BToACoord(this.PointB1);
      distance.Difference(PointA1, pointS);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine(pointS.ToStringCsv());
        Console.WriteLine(distance.ToStringCsv());
      }
      pointS.precision_x = this.PrecisionA.x;
      pointS.precision_y = this.PrecisionA.y;
      pointS.precision_z = this.PrecisionA.z;
      if (pointS != this.PointA1) {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("WARNING");
        }
        successes += 1;
      }
      else {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("OK");
        }
      }
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("B2:A2:C:###########################");
        Console.WriteLine(this.PointB2.ToStringCsv());
        Console.WriteLine(this.PointA2.ToStringCsv());
      }
      pointR = this.BToACoord(this.PointB2);
      distance.Difference(PointA2, pointR);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine(pointR.ToStringCsv());
        Console.WriteLine(distance.ToStringCsv());
      }
      pointR.precision_x = this.PrecisionA.x;
      pointR.precision_y = this.PrecisionA.y;
      pointR.precision_z = this.PrecisionA.z;
      if (pointR != this.PointA2) {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("WARNING");
        }
        successes += 1;
      }
      else {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("OK");
        }
      }
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("B3:A3:C:###########################");
        Console.WriteLine(this.PointB3.ToStringCsv());
        Console.WriteLine(this.PointA3.ToStringCsv());
      }
      pointF = this.BToACoord(this.PointB3);
      distance.Difference(PointA3, pointF);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine(pointF.ToStringCsv());
        Console.WriteLine(distance.ToStringCsv());
      }
      pointF.precision_x = this.PrecisionA.x;
      pointF.precision_y = this.PrecisionA.y;
      pointF.precision_z = this.PrecisionA.z;
      if (pointF != this.PointA3) {       
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("WARNING");
        }
        successes += 1;
      }
      else {
        if (ix.DebugLevel >= ix.Verbocity.Full) {
          Console.WriteLine("OK");
        }
      }
      // Any nonzero count gives FAIL; for example, one mismatched reverse point makes the line
      // start "GeoDelta,FAIL,meters,".
      string IdentityTestResultStr1 = string.Format("GeoDelta,{0},meters,", successes == 0 ? "OK" : "FAIL");
      // Each output group pairs two results for the same reference: the forward one as Lon/Lat/Alt
      // with six decimals, then the reverse one as x/y/z with one decimal.
      IdentityTestResultStr1 +=
            string.Format("Geo1,x,{0:F1},y,{1:F1},z,{2:F1},",ErrorMeters1.x, ErrorMeters1.y, ErrorMeters1.z) +
            string.Format("Geo2,x,{0:F1},y,{1:F1},z,{2:F1},",ErrorMeters2.x, ErrorMeters2.y, ErrorMeters2.z) +
            string.Format("Geo3,x,{0:F1},y,{1:F1},z,{2:F1},",ErrorMeters3.x, ErrorMeters3.y, ErrorMeters3.z) +
            string.Format("input,") +
            string.Format("Geo1,Lon,{0:F6},Lat,{1:F6},Alt,{2:F1},",PointB1.x, PointB1.y, PointB1.z) +
            string.Format("x,{0:F1},y,{1:F1},z,{2:F1},", PointA1.x, PointA1.y, PointA1.z) +
            string.Format("Geo2,Lon,{0:F6},Lat,{1:F6},Alt,{2:F1},",PointB2.x, PointB2.y, PointB2.z) +
            string.Format("x,{0:F1},y,{1:F1},z,{2:F1},", PointA2.x, PointA2.y, PointA2.z) +
            string.Format("Geo3,Lon,{0:F6},Lat,{1:F6},Alt,{2:F1},",PointB3.x, PointB3.y, PointB3.z) +
            string.Format("x,{0:F1},y,{1:F1},z,{2:F1},", PointA3.x, PointA3.y, PointA3.z) +
            string.Format("output,") +
            string.Format("Geo1,Lon,{0:F6},Lat,{1:F6},Alt,{2:F1},",pointC.x, pointC.y, pointC.z) +
            string.Format("x,{0:F1},y,{1:F1},z,{2:F1},", pointS.x, pointS.y, pointS.z) +
            string.Format("Geo2,Lon,{0:F6},Lat,{1:F6},Alt,{2:F1},",pointT.x, pointT.y, pointT.z) +
            string.Format("x,{0:F1},y,{1:F1},z,{2:F1},", pointR.x, pointR.y, pointR.z) +
            string.Format("Geo3,Lon,{0:F6},Lat,{1:F6},Alt,{2:F1},",pointP.x, pointP.y, pointP.z) +
            string.Format("x,{0:F1},y,{1:F1},z,{2:F1},", pointF.x, pointF.y, pointF.z) 
        ;
      return IdentityTestResultStr1;
    }


    /// <summary>
    /// Reads the x, y and z attributes of the CartesianCoordinate child of one reference node. A
    /// missing node, a missing child or an unparseable attribute returns null, which CoordinatesBad
    /// then treats as a failed configuration. A missing attribute reads as an empty string and
    /// fails TryParse, and parsing follows the current culture's number format.
    /// </summary>
    private Coordinates GetCartesian(XmlNode corner_node) {
      if (corner_node == null) {
        Notify.BadXml("GPS Reference missing");
        return null;
      }
      XmlElement node_element = corner_node.SelectSingleNode(
              "CartesianCoordinate") as XmlElement;
      if (node_element == null) {
        Notify.BadXml("XML 'CartesianCoordinate' Element not found.");
        return null;
      }
      string strx = node_element.GetAttribute("x");
      string stry = node_element.GetAttribute("y");
      string strz = node_element.GetAttribute("z");
      double x;
      double y = 0;
      double z = 0;
      // Parse failures are reported only above a debug-level threshold, but null is returned
      // either way.
      if (!double.TryParse(strx, out x)) {
        if (ix.DebugLevel >= ix.Verbocity.Minimal)
        {
          Notify.BadXml(string.Format("Cartesian Coordinate 'x={0}' is not a number",strx));
        }
        return null;
      }
      if (!double.TryParse(stry, out y)) {
        if (ix.DebugLevel >= ix.Verbocity.Minimal)
        {
          Notify.BadXml(string.Format("Cartesian Coordinate 'y={0}' is not a number", stry));
        }
        return null;
      }
      if (!double.TryParse(strz, out z)) {
        if (ix.DebugLevel >= ix.Verbocity.Minimal)
        {
          Notify.BadXml(string.Format("Cartesian Coordinate 'z={0}' is not a number", strz));
        }
        return null;
      }
      return new Coordinates(x, y, z);
    }

    /// <summary>
    /// Same pattern as GetCartesian, applied to the GPSCoordinate child's latitude, longitude and
    /// altitude attributes.
    /// </summary>
    private Coordinates GetGps(XmlNode corner_node) {
      if (corner_node == null) {
        Notify.BadXml("GPS Reference nonexistent.");
        return null;
      }
      XmlElement node_element = corner_node.SelectSingleNode(
              "GPSCoordinate") as XmlElement;
      if (node_element == null) {
        Notify.BadXml("GPS Reference  nonexistent.");
        return null;
      }
      string strlat = node_element.GetAttribute("latitude");
      string strlon = node_element.GetAttribute("longitude");
      string stralt = node_element.GetAttribute("altitude");
      double lat;
      double lon = 0;
      double alt = 0;
      if (!double.TryParse(strlat, out lat)) {
        if (ix.DebugLevel >= ix.Verbocity.Minimal)
        {
          Notify.BadXml(string.Format("GPS Coordinate 'lat={0}' is not a number", strlat));
        }
        return null;
      }
      if (!double.TryParse(strlon, out lon)) {
        if (ix.DebugLevel >= ix.Verbocity.Minimal)
        {
          Notify.BadXml(string.Format("GPS Coordinate 'lon={0}' is not a number", strlon));
        }
        return null;
      }
      if (!double.TryParse(stralt, out alt)) {
        if (ix.DebugLevel >= ix.Verbocity.Minimal)
        {
          Notify.BadXml(string.Format("GPS Coordinate 'alt={0}' is not a number", stralt));
        }
        return null;
      }
      // Stored as x = longitude, y = latitude, z = altitude, the order every conversion in this
      // class expects.
      return new Coordinates(lon, lat, alt);
    }

    /// <summary>
    /// Reads only the first Corners node matched by the path. Each of GPSReference1–3 beneath it
    /// must hold both a CartesianCoordinate and a GPSCoordinate child. If Corners is missing, the
    /// points stay null.
    /// </summary>
    private void SetParameters(XmlDocument configuration) {
      string xpath = "/LocationConfigList/LocationConfig/Corners";
      XmlNode node = configuration.SelectSingleNode(xpath);
      if (node != null) {
        PointA1 = this.GetCartesian(node.SelectSingleNode("GPSReference1"));
        PointA2 = this.GetCartesian(node.SelectSingleNode("GPSReference2"));
        PointA3 = this.GetCartesian(node.SelectSingleNode("GPSReference3"));
        PointB1 = this.GetGps(node.SelectSingleNode("GPSReference1"));
        PointB2 = this.GetGps(node.SelectSingleNode("GPSReference2"));
        PointB3 = this.GetGps(node.SelectSingleNode("GPSReference3"));
      }
      else {
        Notify.BadXml("No specification of conversion between GPS and Cartesian ('Corners' XML node missing.)");
      }
      // When any point is missing, the six transform fields become NaN, initialized_ok becomes
      // false, and no transform is computed.
      if (CoordinatesBad()) {
        this.initialized_ok = false;
        Rotation_B2A_Radians = new Coordinates(double.NaN, double.NaN, double.NaN);
        Scale_B2A = new Coordinates(double.NaN, double.NaN, double.NaN);
        Translation_B2A = new Coordinates(double.NaN, double.NaN, double.NaN);
        Rotation_A2B_Radians = new Coordinates(double.NaN, double.NaN, double.NaN);
        Scale_A2B = new Coordinates(double.NaN, double.NaN, double.NaN);
        Translation_A2B = new Coordinates(double.NaN, double.NaN, double.NaN);
        return;
      }
      // Reached only with all six points present; the transforms are computed here, before the
      // constructor sets initialized_ok.
      this.CalculateTransformationScalars(
          PointA1, PointA2, PointA3, PointB1, PointB2, PointB3);
    }

    /// <summary>
    /// Converts cartesian coordinates to Map coordinates
    /// </summary>
    /// <param name="in_value">cartesian coordinates</param>
    /// <returns>Map coordinates</returns>
    public Coordinates AToBCoord(Coordinates in_value) {
      // Returns null when not initialized, so callers must check the result.
      if (!initialized_ok) {
        return null;
      }
      Coordinates output = new Coordinates(0, 0, 0);      
      double theta = this.Rotation_A2B_Radians.z;
      Coordinates in_valueTemp = new Coordinates(in_value);
      // Cartesian y is flipped to match the sign used when the transforms were built.
      in_valueTemp.y *= -1;
      output.x = (in_valueTemp.x * Math.Cos(theta)) - (in_valueTemp.y * Math.Sin(theta));
      output.y = (in_valueTemp.x * Math.Sin(theta)) + (in_valueTemp.y * Math.Cos(theta));
      // CalculateScaleXYRadiansAlt sets Scale_A2B.z to 1, so altitude is only shifted by
      // Translation_A2B.z.
      output.x *= Scale_A2B.x;
      output.y *= Scale_A2B.y;
      output.z = in_valueTemp.z * Scale_A2B.z;
      output.x += Translation_A2B.x;
      output.y += Translation_A2B.y;
      output.z += Translation_A2B.z;

      // Converts feet back to degrees by undoing the factors of CalculateTransformationScalars. At
      // an origin latitude of 60°, x = 182284.08 feet becomes 1° of longitude and y = 364568.16
      // feet becomes 1° of latitude.
      output.x *= 1 / (Math.Cos(DegreesToRadians(GpsLocalOrigin.y)) * EarthFeetPerDegreeLat);
      output.y *= 1 / EarthFeetPerDegreeLat;


      return output;

    }

    /// <summary>
    /// Converts given Map coordinates to local Cartesian coordinates
    /// </summary>
    /// <param name="in_value">Map coordinates</param>
    /// <returns>Local cartesian coordinates</returns>
    public Coordinates BToACoord(Coordinates in_value) {
      // Returns null when not initialized, as AToBCoord does.
      if (!initialized_ok) {
        return null;
      }
      Coordinates int_coord = new Coordinates(in_value);
      Coordinates output = new Coordinates(0, 0, 0);
      // Converts degrees to feet with the same origin-latitude factor used when Rotation_B2A,
      // Scale_B2A and Translation_B2A were built, so the stored transform applies to these values.
      int_coord.x *= Math.Cos(DegreesToRadians(GpsLocalOrigin.y)) * EarthFeetPerDegreeLat;
      int_coord.y *= EarthFeetPerDegreeLat;

      double theta = this.Rotation_B2A_Radians.z;
      output.x = (int_coord.x * Math.Cos(theta)) - (int_coord.y * Math.Sin(theta));
      output.y = (int_coord.x * Math.Sin(theta)) + (int_coord.y * Math.Cos(theta));
      output.x *= Scale_B2A.x;
      output.y *= Scale_B2A.y;
      // Only x and y are rotated; z is scaled by Scale_B2A.z and shifted like the others.
      output.z = int_coord.z * Scale_B2A.z;
      output.x += Translation_B2A.x;
      output.y += Translation_B2A.y;
      output.z += Translation_B2A.z;
      output.y *= -1; // negate Y back to GPS convention, north is positive from root call.
      return output;
    }

    /// <summary>
    /// Moves cartesian coordinates to Gps coordinates
    /// </summary>
    /// <param name="cartesian"></param>
    /// <param name="ScaleX"></param>
    /// <param name="ScaleY"></param>
    /// <param name="ScaleZ"></param>
    /// <param name="TranslateX"></param>
    /// <param name="TranslateY"></param>
    /// <param name="TranslateZ"></param>
    /// <param name="ThetaDegrees"></param>
    /// <returns></returns>
    public GpsCoordinates ToGps(Coordinates cartesian,
        double ScaleX, double ScaleY, double ScaleZ,
        double TranslateX, double TranslateY, double TranslateZ,
        double ThetaDegrees)
    {
      // Rotates (x, y) counterclockwise by ThetaDegrees, scales the two results by ScaleX and
      // ScaleY, adds the translations, and replaces any NaN component with 0.0. The first rotated
      // component, held in lat, becomes the second GpsCoordinates argument, and the second, held
      // in lon, becomes the first. Example: with theta 0, unit scales and zero translation,
      // cartesian (3, 4, 5) becomes GpsCoordinates(4, 3, 5).
      double ThetaRadians = CoordinateConversionGps.DegreesToRadians(ThetaDegrees);
      double x = cartesian.x;
      double y = cartesian.y;
      double lat = (x * Math.Cos(ThetaRadians)) - (y * Math.Sin(ThetaRadians));
      double lon = (x * Math.Sin(ThetaRadians)) + (y * Math.Cos(ThetaRadians));
      lat *= ScaleX;
      lon *= ScaleY;
      double alt = cartesian.z * ScaleZ;
      lat += TranslateX;
      lon += TranslateY;
      alt += TranslateZ;
      // A NaN scale, translation or input component comes out here as 0.0 instead of NaN.
      if (double.IsNaN(lon)) {
        lon = 0.0;
      }
      if (double.IsNaN(lat)) {
        lat = 0.0;
      }
      if (double.IsNaN(alt)) {
        alt = 0.0;
      }
      return new GpsCoordinates(lon, lat, alt);
    }
    /// <summary>
    /// Determines the angle made by two points and the x axis.
    /// </summary>
    /// <param name="P1"></param>
    /// <param name="P2"></param>
    /// <returns></returns>
    public static double CalculateAngle(Coordinates P1, Coordinates P2) {
      // Returns the direction from P1 to P2 in degrees in [0, 360), or NaN when the points
      // coincide. Math.Atan alone covers only −90° to 90°, so the quadrant is restored from the
      // signs: for P2 − P1 = (−1, 1), atan gives −45 and DeltaX < 0 adds 180 for 135; for (1, −1),
      // 360 is added for 315. A vertical step divides by zero, giving ±infinity and hence 90 or
      // 270.
      double DeltaX = P2.x - P1.x;
      double DeltaY = P2.y - P1.y;
      if (DeltaX == 0 && DeltaY == 0) {
        return double.NaN;
      }
      double Angle = Math.Atan(DeltaY / DeltaX);
      // atan returns a number theta s.t. -PI/2 <= theta <= PI/2
      // so we need to know which other quadrant, and adjust.
      Angle = RadiansToDegrees(Angle);
      if (DeltaX >= 0) { // first or fourth quadrant
        if (DeltaY >= 0) { // first quadrant
          return Angle;
        }
        else {
          return 360 + Angle;
        }
      }
      else { // second or third quadrant.
        return 180 + Angle;
      }
    }

    /// <summary>
    /// Same as CalculateAngle but in radians and without the quadrant step. The result lies in
    /// [−π/2, π/2], so a direction and its opposite give the same value: (1, 1) and (−1, −1) both
    /// yield π/4. NaN when the points coincide.
    /// </summary>
    public static double CalculateAngleRadians(Coordinates P1, Coordinates P2) {
      double DeltaX = P2.x - P1.x;
      double DeltaY = P2.y - P1.y;
      if (DeltaX == 0 && DeltaY == 0) {
        return double.NaN;
      }
      double Angle = Math.Atan(DeltaY / DeltaX);
      // atan returns a number theta s.t. -PI/2 <= theta <= PI/2
      return Angle;
    }

    /// <summary>
    /// Angle of the vector from the origin to P1, by the same atan rule as CalculateAngleRadians;
    /// NaN when P1 is the origin.
    /// </summary>
    public static double CalculateAngleRadiansAlt(Coordinates P1) {
      if (P1.x == 0 && P1.y == 0) {
        return double.NaN;
      }
      double Angle;
      double ang = P1.y / P1.x;
      Angle = Math.Atan(ang);
      return Angle;
    }




    /// <summary>
    /// Returns the great-circle angular distance between points R and S.
    /// </summary>
    /// <param name="R"></param>
    /// <param name="S"></param>
    /// <returns></returns>
    public static double CalculateRadiansDistance(Coordinates R, Coordinates S) {
      // http://en.wikipedia.org/wiki/Great-circle_distance
      // ignores Z
      double nDistance;
      // Takes longitudes in x and latitudes in y, both in degrees, and returns the central angle
      // in radians; multiplying by an earth radius gives a distance. Two equator points 90° of
      // longitude apart give acos(0) = π/2.
      double DeltaLongitude;
      double nColatitudeR;
      double nColatitudeS;

      DeltaLongitude = DegreesToRadians(System.Math.Abs(R.x-S.x));
      
      // For latitudes in [−90, 90], the colatitude 90 − lat already lies in [0, 180], so Abs
      // leaves it unchanged.
      nColatitudeS = DegreesToRadians(System.Math.Abs(90.0 - S.y));
      nColatitudeR = DegreesToRadians(System.Math.Abs(90.0 - R.y));
      nDistance = System.Math.Acos(
        (System.Math.Cos(nColatitudeS)*System.Math.Cos(nColatitudeR)) +
        (System.Math.Sin(nColatitudeS)*System.Math.Sin(nColatitudeR)*System.Math.Cos(DeltaLongitude))
      );

      return nDistance;
    }
    /// <summary>
    /// Difference of the two chord directions in degrees, first pair minus second. Each direction
    /// is in [0, 360), so the result lies strictly between −360 and 360, with −180 mapped to 180.
    /// Example: an A chord toward (−1, 1) at 135° against a B chord along +x at 0° gives 135.
    /// </summary>
    public static double CalculateRotationZ(Coordinates A1, Coordinates A2, Coordinates B1, Coordinates B2) {
      double Angle1 = CalculateAngle(A1, A2);
      double Angle2 = CalculateAngle(B1, B2);
      if (Angle1 == double.NaN || Angle2 == double.NaN) {
        return double.NaN;
      }
      double Angle = (Angle1-Angle2);
      if (Angle == -180) {
        Angle = 180;
      }
      return Angle;
    }

    /// <summary>
    /// Radian version built on CalculateAngleRadians: first chord angle minus second, or NaN if
    /// either pair coincides. Both angles are folded into [−π/2, π/2], so the result lies in [−π,
    /// π] and does not tell a chord from its reverse.
    /// </summary>
    public static double CalculateRotationZRadians(Coordinates A1, Coordinates A2, Coordinates B1, Coordinates B2) {
      double Angle1 = CalculateAngleRadians(A1, A2);
      double Angle2 = CalculateAngleRadians(B1, B2);
      if (double.IsNaN(Angle1) || double.IsNaN(Angle2)) {
        return double.NaN;
      }
      double Angle = (Angle1 - Angle2);
      return Angle;
    }
    /// <summary>
    /// Picks the longest of the three A chords by Manhattan length |dx| + |dy| and subtracts the
    /// angle of the matching B chord from its angle. Ties prefer A1–A2, then A2–A3. Example: A1 (0,
    /// 0), A2 (3, 0), A3 (0, 10) give 3, 10 and 13 for A1–A2, A1–A3 and A2–A3, so the A2–A3 chord
    /// is used.
    /// </summary>
    public static double CalculateRotationZRadians(
      Coordinates A1, Coordinates A2, Coordinates A3,
      Coordinates B1, Coordinates B2, Coordinates B3
      ) {
      double Angle1;
      double Angle2;
      double Angle;
      double deltaB1;
      double deltaB2;
      double deltaB3;

      double DeltaX = A2.x - A1.x;
      double DeltaY = A2.y - A1.y;
      deltaB1 = Math.Abs(DeltaX) + Math.Abs(DeltaY);
      double DeltaX2 = A3.x - A1.x;
      double DeltaY2 = A3.y - A1.y;
      deltaB3 = Math.Abs(DeltaX2) + Math.Abs(DeltaY2);
      double DeltaX3 = A3.x - A2.x;
      double DeltaY3 = A3.y - A2.y;
      deltaB2 = Math.Abs(DeltaX3) + Math.Abs(DeltaY3);
      if (deltaB1 >= deltaB2 && deltaB1 >= deltaB3) {
        Angle1 = CalculateAngleRadians(A1, A2);
        Angle2 = CalculateAngleRadians(B1, B2);
      }
      else if (deltaB2 >= deltaB1 && deltaB2 >= deltaB3) {
        Angle1 = CalculateAngleRadians(A2, A3);
        Angle2 = CalculateAngleRadians(B2, B3);
      }
      else {
        Angle1 = CalculateAngleRadians(A1, A3);
        Angle2 = CalculateAngleRadians(B1, B3);
      }
      if (double.IsNaN(Angle1) || double.IsNaN(Angle2)) {
        return double.NaN;
      }
      Angle = (Angle1 - Angle2);
      return Angle;
    }

    /// <summary>
    /// Returns Point by rotating a point around the z axis about
    /// origin
    /// </summary>
    /// <param name="Point"></param>
    /// <param name="CCWRotationAngle"></param>
    /// <returns></returns>
    public static Coordinates Rotate(Coordinates Point, double CCWRotationAngle) {
      // rotation in degrees -> rotation in radians
      double Radians = DegreesToRadians(CCWRotationAngle);
      // Counterclockwise rotation about the origin with the angle in degrees; x and y change and z
      // keeps the value given to the constructor. Example: (1, 0, 0) turned by 90 gives (≈0, 1,
      // 0). Test applies it repeatedly, so after i calls of 1 degree a point is turned by i
      // degrees.
      Coordinates output = new Coordinates(Point.x, Point.y, Point.z);
      output.x = Point.x * Math.Cos(Radians) - Point.y * Math.Sin(Radians);
      output.y = Point.x * Math.Sin(Radians) + Point.y * Math.Cos(Radians);

      return output;
    }

    /// <summary>
    /// Radian form of Rotate; z is carried over unchanged, and a new object is returned each time,
    /// which the scale calculations rely on to leave their inputs untouched.
    /// </summary>
    public static Coordinates RotateRadians(Coordinates Point, double CCWRotationAngle) {
      Coordinates output = new Coordinates(Point.x, Point.y, Point.z);
      output.x = Point.x * Math.Cos(CCWRotationAngle) - Point.y * Math.Sin(CCWRotationAngle);
      output.y = Point.x * Math.Sin(CCWRotationAngle) + Point.y * Math.Cos(CCWRotationAngle);
      output.z = Point.z;
      return output;
    }
    

    /// <summary>
    /// Calculates the change in scale required to normalize cartesian
    /// distance to gps distance
    /// </summary>
    /// <param name="A1"></param>
    /// <param name="A2"></param>
    /// <param name="A3"></param>
    /// <param name="B1"></param>
    /// <param name="B2"></param>
    /// <param name="B3"></param>
    /// <param name="CCWRotationAngle"></param>
    /// <param name="Precision"></param>
    /// <returns></returns>
    public static Coordinates CalculateScaleXYRadians(
      Coordinates A1, Coordinates A2, Coordinates A3,
      Coordinates B1, Coordinates B2, Coordinates B3,
      double CCWRotationAngle, Coordinates Precision
      )
    {
      // Works per axis over all three chords A1→A2, A2→A3 and A3→A1. It starts from the first
      // chord when both its deltas are nonzero. It then moves to a later chord whose cartesian
      // delta is nonzero and whose rotated GPS delta is larger in magnitude, or to any later chord
      // while no scale exists yet. The scale is cartesian delta over rotated GPS delta, Precision
      // gets 1% of that GPS delta, and Scale.z stays 1.
      Coordinates Scale = new Coordinates(1, 1, 1);
      Coordinates B1R;
      Coordinates B2R;
      Coordinates B3R;
      double CartDeltaX;
      double CartDeltaY;
      double CartDeltaX2;
      double CartDeltaY2;
      double CartDeltaX3;
      double CartDeltaY3;

      double BigDeltaXCart;
      double BigDeltaYCart;

     // compute cartesian differences
      CartDeltaX = A2.x - A1.x;
      CartDeltaY = A2.y - A1.y;
      CartDeltaX2 = A3.x - A2.x;
      CartDeltaY2 = A3.y - A2.y;
      CartDeltaX3 = A1.x - A3.x;
      CartDeltaY3 = A1.y - A3.y;
      
      // rotate before computing Gps distances
     B1R = RotateRadians(B1, CCWRotationAngle);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("Rotate prior to scale calc\n"+B1R.ToStringCsv());
      }
      B2R = RotateRadians(B2, CCWRotationAngle);
     if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine(B2R.ToStringCsv());
      }
      B3R = RotateRadians(B3, CCWRotationAngle);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine(B3R.ToStringCsv());
      }

      // calculate GPS scale values
      double GpsDeltaX = B2R.x - B1R.x;
      double GpsDeltaY = B2R.y - B1R.y;
      // Rotated deltas under 1e-7 are snapped to zero, so sin and cos rounding left on a chord
      // parallel to an axis counts as zero.
      if (Math.Abs(GpsDeltaX)<.0000001) {
        GpsDeltaX = 0;
      }
      if (Math.Abs(GpsDeltaY) < .0000001) {
        GpsDeltaY = 0;
      }
      double GpsDeltaX2 = B3R.x - B2R.x;
      double GpsDeltaY2 = B3R.y - B2R.y;
      if (Math.Abs(GpsDeltaX2) < .0000001) {
        GpsDeltaX2 = 0;
      }
      if (Math.Abs(GpsDeltaY2) < .0000001) {
        GpsDeltaY2 = 0;
      }
      double GpsDeltaX3 = B1R.x - B3R.x;
      double GpsDeltaY3 = B1R.y - B3R.y;
      if (Math.Abs(GpsDeltaX3) < .0000001) {
        GpsDeltaX3 = 0;
      }
      if (Math.Abs(GpsDeltaY3) < .0000001) {
        GpsDeltaY3 = 0;
      }

      // NaN marks that no scale has been found yet, and it is returned if no chord qualifies on
      // this axis.
      Scale.x = double.NaN;
      BigDeltaXCart = GpsDeltaX;
      if (BigDeltaXCart != 0 && CartDeltaX != 0) {
        Precision.x = Math.Abs(BigDeltaXCart * CoordinateConversionGps.ConversionPrecision);
        Scale.x = CartDeltaX / BigDeltaXCart;
      }
      if (CartDeltaX2 != 0 ) {        
        if (Math.Abs(BigDeltaXCart) < Math.Abs(GpsDeltaX2)|| double.IsNaN(Scale.x)) {
          BigDeltaXCart = GpsDeltaX2;
          Precision.x = Math.Abs(BigDeltaXCart * CoordinateConversionGps.ConversionPrecision);
          Scale.x = CartDeltaX2 / BigDeltaXCart;
        }
      }
      if (CartDeltaX3 != 0) {
        if (Math.Abs(BigDeltaXCart) < Math.Abs(GpsDeltaX3)|| double.IsNaN(Scale.x)) {
          BigDeltaXCart = GpsDeltaX3;
          Precision.x = Math.Abs(BigDeltaXCart * CoordinateConversionGps.ConversionPrecision);
          Scale.x = CartDeltaX3 / BigDeltaXCart;
        }
      }

      Scale.y = double.NaN;
      BigDeltaYCart = GpsDeltaY;
      if (BigDeltaYCart != 0 && CartDeltaY != 0) {
        Precision.y = Math.Abs(BigDeltaYCart * CoordinateConversionGps.ConversionPrecision);
        Scale.y = CartDeltaY / BigDeltaYCart;
      }
      if (CartDeltaY2 != 0) {        
        if (Math.Abs(BigDeltaYCart) < Math.Abs(GpsDeltaY2)|| double.IsNaN(Scale.y)) {
          BigDeltaYCart = GpsDeltaY2;
          Precision.y = Math.Abs(BigDeltaYCart * CoordinateConversionGps.ConversionPrecision);
          Scale.y = CartDeltaY2 / BigDeltaYCart;
        }
      }
      if (CartDeltaY3 != 0) {
        if (Math.Abs(BigDeltaYCart) < Math.Abs(GpsDeltaY3) || double.IsNaN(Scale.y)) {
          BigDeltaYCart = GpsDeltaY3;
          Precision.y = Math.Abs(BigDeltaYCart * CoordinateConversionGps.ConversionPrecision);
          Scale.y = CartDeltaY3 / BigDeltaYCart;
        }
      }

      return Scale;
    }

    public static Coordinates CalculateScaleXYRadiansAlt(
      Coordinates A1, Coordinates A2, Coordinates A3,
      Coordinates B1, Coordinates B2, Coordinates B3,
      double CCWRotationAngle, Coordinates Precision
      ) {
      // Uses only the longest A chord, chosen by Manhattan length, with the matching B endpoints
      // rotated by CCWRotationAngle. Each axis scale is A delta over rotated B delta, with
      // Precision set to 1% of that B delta. If either delta is zero, the scale is NaN and that
      // Precision component is left as passed in. Example: an A delta x of 100 and a rotated B
      // delta x of 50 give Scale.x 2 and Precision.x 0.5.
      Coordinates Scale = new Coordinates(1, 1, 1);
      Coordinates ha;
      Coordinates hb;
      Coordinates qb;
      Coordinates qa;
      double hbArcLength;
      double qbArcLength;
      double haArcLength;

      // compute gps differences
      double DeltaXA = A2.x - A1.x;
      double DeltaYA = A2.y - A1.y;
      haArcLength = Math.Abs(DeltaXA) + Math.Abs(DeltaYA);

      double DeltaX2A = A3.x - A1.x;
      double DeltaY2A = A3.y - A1.y;
      qbArcLength = Math.Abs(DeltaX2A) + Math.Abs(DeltaY2A);
      double DeltaX3A = A3.x - A2.x;
      double DeltaY3A = A3.y - A2.y;
      hbArcLength = Math.Abs(DeltaX3A) + Math.Abs(DeltaY3A);

      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine(
          "GPS Scale Rank(A1-A2({0:F8}),A1-A3({1:F8}),A2-A3({2:F8})",
          haArcLength, qbArcLength, hbArcLength);
        Console.WriteLine(A1.ToStringCsv());
        Console.WriteLine(A2.ToStringCsv());
        Console.WriteLine(A3.ToStringCsv());
      }

      // find greatest distance pair
      if (haArcLength >= hbArcLength && haArcLength >= qbArcLength) {
        ha = A1;
        hb = A2;
        qb = B1;
        qa = B2;
      }
      else if (hbArcLength >= haArcLength && hbArcLength >= qbArcLength) {
        ha = A2;
        hb = A3;
        qb = B2;
        qa = B3;
      }
      else {
        ha = A1;
        hb = A3;
        qb = B1;
        qa = B3;
      }

      // compute longest difference
      DeltaXA = hb.x - ha.x;
      DeltaYA = hb.y - ha.y;
            
     // rotate, then compute scale pair
      qb = RotateRadians(qb, CCWRotationAngle);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("Rotate prior to scale calc\n" + qb.ToStringCsv());
        Console.WriteLine("\nAngle:"+RadiansToDegrees(CCWRotationAngle));
      }

      qa = RotateRadians(qa, CCWRotationAngle);
      if (ix.DebugLevel >= ix.Verbocity.Full) {
        Console.WriteLine("\nRotate prior to scale calc\n" + qa.ToStringCsv());
        Console.WriteLine("\nAngle:" + RadiansToDegrees(CCWRotationAngle));
      }
      // compute scales
      double DeltaXQ = qa.x - qb.x;
      double DeltaYQ = qa.y - qb.y;
      // Deltas under 1e-7 count as zero, so a B chord that is axis-aligned after rotation gives
      // NaN on the other axis.
      if (Math.Abs(DeltaXQ) < .0000001) {
        DeltaXQ = 0;
      }
      if (Math.Abs(DeltaYQ) < .0000001) {
        DeltaYQ = 0;
      }

      Scale.x = double.NaN;      
      // Both deltas must be nonzero; otherwise Scale.x stays NaN and every later conversion on x
      // yields NaN.
      if (DeltaXQ != 0 && DeltaXA != 0) {        
        Precision.x = Math.Abs(DeltaXQ * CoordinateConversionGps.ConversionPrecision);
        Scale.x = DeltaXA / DeltaXQ;
      }

      Scale.y = double.NaN;
      if (DeltaYQ != 0 && DeltaYA != 0) {        
        Precision.y = Math.Abs(DeltaYQ * CoordinateConversionGps.ConversionPrecision);
        Scale.y = DeltaYA / DeltaYQ;
      }

      // Altitude is never scaled; only translation adjusts z.
      Scale.z = 1;
      
      return Scale;
    }

    /// <summary>
    /// Solves for Translation in B1 rotated by RotationFactor.z, scaled per axis by ScaleFactor,
    /// plus Translation, equals A1; only the z rotation is used. Example: B1 (1, 0, 0), rotation
    /// π/2, scale (2, 2, 1) and A1 (10, 10, 5) give a rotated and scaled B1 of (0, 2, 0) and a
    /// translation of (10, 8, 5).
    /// </summary>
    public static Coordinates CalculateTranslationRadians(
      Coordinates A1,
      Coordinates A2,
      Coordinates B1,
      Coordinates B2,
      Coordinates RotationFactor,
      Coordinates ScaleFactor
      )
    {

      // We are assuming:
      // B1 * Rotation of Theta * Scale + Translation = A1
      // and the translation is taken from the first point pair.

      Coordinates Translation = new Coordinates(0, 0, 0);
      Coordinates B1RotateScale1 = new Coordinates(0, 0, 0);

      // B1 * Rotation

      B1RotateScale1.x = (B1.x * Math.Cos(RotationFactor.z)) - (B1.y * Math.Sin(RotationFactor.z));
      B1RotateScale1.y = (B1.x * Math.Sin(RotationFactor.z)) + (B1.y * Math.Cos(RotationFactor.z));

      // Scale Rotate(B1) * ScaleFactor
      B1RotateScale1.x = B1RotateScale1.x * ScaleFactor.x;
      B1RotateScale1.y = B1RotateScale1.y * ScaleFactor.y;
      B1RotateScale1.z = B1.z * ScaleFactor.z;

      // B1 * Rotation * Scale + Translation = A1 = X
      // Translation = X - (B1 * Rotation * Scale)
      Translation.x = A1.x - B1RotateScale1.x;
      Translation.y = A1.y - B1RotateScale1.y;
      Translation.z = A1.z - B1RotateScale1.z;

      return Translation;
    }

    /// <summary>
    /// Exercises the six-point constructor. Starting from identical A and B triangles, it turns the
    /// B points by 1° per step for 360 steps and prints each resulting conversion. It then calls
    /// CalculateRotationZ with a basis along +x and navigation chords at 0°, 0°, 0°, 90°, 135°,
    /// 180°, 225°, 270° and 315°; the first call uses two identical basis points.
    /// </summary>
    public static void Test(
      double X,
      double Y,
      double Z)
    {
      int i;
      double rotation = 0;
      Coordinates A = new Coordinates(0, 0, 0);
      Coordinates B = new Coordinates(1, 0, 0);
      Coordinates C = new Coordinates(0, 1, 0);

      Coordinates TranslatedA = new Coordinates(0, 0, 0);
      Coordinates TranslatedB = new Coordinates(1, 0, 0);
      Coordinates TranslatedC = new Coordinates(0, 1, 0);
      CoordinateConversionGps conversion = new CoordinateConversionGps(A, B, C, TranslatedA, TranslatedB, TranslatedC);
      Console.WriteLine("CoordinateConversion:");
      Console.WriteLine(conversion.ToStringCsv());

      rotation = 1;
      for (i = 1; i <= 360; i++) {
        TranslatedB = CoordinateConversionGps.Rotate(TranslatedB, rotation);
        TranslatedC = CoordinateConversionGps.Rotate(TranslatedC, rotation);
        // A, B, C and TranslatedA stay fixed and only TranslatedB and TranslatedC move, so step i
        // compares the fixed triangle with one turned by i degrees.
        conversion = new CoordinateConversionGps(A, B, C, TranslatedA, TranslatedB, TranslatedC);
        Console.Write(i + ": ");
        Console.WriteLine(conversion.ToStringCsv());
      }

      Coordinates Basis1 = new Coordinates(0, 0, 0);
      Coordinates Basis2 = new Coordinates(0, 0, 0);

      Coordinates Nav1 = new Coordinates(0, 0, 0);
      Coordinates Nav2 = new Coordinates(1, 0, 0);

      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
      Basis1.Set(0, 0, 0);
      Basis2.Set(1, 0, 0);
      Nav1.Set(10, 10, 0);
      Nav2.Set(11, 10, 0);
      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
      Basis1.Set(0, 0, 0);
      Basis2.Set(1, 0, 0);
      Nav1.Set(0.001, 0.001, 0);
      Nav2.Set(0.002, 0.001, 0);
      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
      Basis1.Set(0, 0, 0);
      Basis2.Set(1, 0, 0);
      Nav1.Set(0, 0, 0);
      Nav2.Set(0, 1, 0);
      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
      Basis1.Set(0, 0, 0);
      Basis2.Set(1, 0, 0);
      Nav1.Set(0, 0, 0);
      Nav2.Set(-1, 1, 0);
      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
      Basis1.Set(0, 0, 0);
      Basis2.Set(1, 0, 0);
      Nav1.Set(0, 0, 0);
      Nav2.Set(-1, 0, 0);
      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
      Basis1.Set(0, 0, 0);
      Basis2.Set(1, 0, 0);
      Nav1.Set(0, 0, 0);
      Nav2.Set(-1, -1, 0);
      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
      Basis1.Set(0, 0, 0);
      Basis2.Set(1, 0, 0);
      Nav1.Set(0, 0, 0);
      Nav2.Set(0, -1, 0);
      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
      Basis1.Set(0, 0, 0);
      Basis2.Set(1, 0, 0);
      Nav1.Set(0, 0, 0);
      Nav2.Set(1, -1, 0);
      CalculateRotationZ(Nav1, Nav2, Basis1, Basis2);
    } // Test
  } // class CoordinateConversionGps
} // namespace LocationEngine
