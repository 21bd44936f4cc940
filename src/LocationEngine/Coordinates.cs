/*
 * Holds a 3D point as three doubles plus a tolerance for each axis. Every constructor goes through
 * Set, and Difference overwrites this point with a minus b. X, Y and Z give float copies of the
 * axes, and two methods format the point as text. Only the equality operators read the precision
 * fields. No constructor sets them, so they start at 0.0 and equality is exact until a caller
 * assigns them. GpsCoordinates only maps longitude, latitude and altitude onto x, y and z.
 */
using System;

namespace LocationEngine
{
    // A point in three dimensions: cartesian x, y, z, or GPS with longitude in x, latitude in y and altitude in z.
    // Two points are equal when each axis agrees within the larger of their precisions.
    class Coordinates
    {
        public double x;
        public double y;
        public double z;
        public double precision_x;
        public double precision_y;
        public double precision_z;

        public Coordinates()
        {
        }

        public Coordinates(double x, double y, double z)
        {
            Set(x, y, z);
        }

        public Coordinates(double[] coordinates)
        {
            // Reads indexes 0 to 2 only, so a shorter array throws IndexOutOfRangeException and
            // any extra elements are ignored.
            Set(coordinates[0], coordinates[1], coordinates[2]);
        }

        public Coordinates(Coordinates coordinates)
        {
            // Copies the position only, so the source's precisions are not carried over and stay
            // 0.0.
            Set(coordinates.x, coordinates.y, coordinates.z);
        }

        public void Set(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        // This becomes a - b
        public void Difference(Coordinates a, Coordinates b)
        {
            // a or b may be this object, because all three differences are computed before Set
            // writes.
            Set(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public double[] getCoordinates()
        {
            return new double[3] { x, y, z };
        }

        public float X()
        {
            // Narrowing to float keeps about seven significant digits.
            return (float)x;
        }

        public float Y()
        {
            return (float)y;
        }

        public float Z()
        {
            return (float)z;
        }

        public static bool operator ==(Coordinates a, Coordinates b)
        {
            // ReferenceEquals avoids calling == recursively, and two nulls count as equal.
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            // For example, x values 1.0 and 1.4 with precisions 0.5 and 0.2 give a difference of
            // 0.4, which is within max 0.5, so that axis matches.
            return Math.Abs(a.x - b.x) <= Math.Max(a.precision_x, b.precision_x) &&
                   Math.Abs(a.y - b.y) <= Math.Max(a.precision_y, b.precision_y) &&
                   Math.Abs(a.z - b.z) <= Math.Max(a.precision_z, b.precision_z);
        }

        public static bool operator !=(Coordinates a, Coordinates b)
        {
            return !(a == b);
        }

        public string ToStringCsv()
        {
            // Ends with a comma, for example "1,2,3,", and formats with the current culture.
            return String.Format("{0},{1},{2},", x, y, z);
        }

        public override string ToString()
        {
            return String.Format("({0}, {1}, {2})", x, y, z);
        }
    }

    class GpsCoordinates : Coordinates
    {
        public GpsCoordinates(double longitude, double latitude, double altitude)
            : base(longitude, latitude, altitude)
        {
        }
    }
}
