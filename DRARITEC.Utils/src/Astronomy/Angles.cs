/*
 * Static helpers convert degree/minute/second triples to decimal degrees and convert angles
 * between radians and degrees.
 */
using System;

namespace DRARITEC.Astronomy
{
    public static class Angles
    {
        /// <summary>
        /// For example, 10, 30, 36 gives 10 + 0.5 + 0.01 = 10.51 degrees.
        /// </summary>
        public static double FromDMS(double degrees, double minutes, double seconds)
        {
            return degrees + minutes / 60.0 + seconds / 3600.0;
        }

        public static double RadToDeg(double angle)
        {
            return 180.0 * angle / Math.PI;
        }

        public static double DegToRad(double angle)
        {
            return Math.PI * angle / 180.0;
        }
    }
}
