/*
 * Converts calendar dates to Julian day numbers and back, and converts Julian days to centuries
 * counted from JD 2451545.0. FromDateTime ignores the time of day and always applies the Gregorian
 * correction. ToDateTime applies it only from JD 2299161 on and drops the day fraction.
 */
using System;

namespace DRARITEC.Astronomy
{
	public static class JulianDay
	{
		public static double ToJulianCentury (double jd)
		{
			return (jd - 2451545.0) / 36525.0;
		}

		public static double FromJulianCentury (double t)
		{
			return t * 36525.0 + 2451545.0;
		}

		public static double FromDateTime (DateTime dt)
		{
			double year = dt.Year;
			int month = dt.Month;
			int day = dt.Day;

			// Moving January and February to months 13 and 14 of the prior year puts any leap day
			// at the end of the counted year, so the 30.6001 month term needs no leap test.
			if (month <= 2)
			{
				year--;
				month += 12;
			}

			double a = Math.Floor (year / 100.0);
			double b = 2 - a + Math.Floor (a / 4);

			return Math.Floor (365.25 * (year + 4716.0)) + Math.Floor (30.6001 * (month + 1)) + day + b - 1524.5;
		}

		public static DateTime ToDateTime (double jd)
		{
			double z = Math.Floor (jd + 0.5);
			double fraction = (jd + 0.5) - z;
			double a = z;
			if (a >= 2299161)
			{
				double alpha = Math.Floor ((a - 1867216.25) / 36524.25);
				a += (1 + alpha) - Math.Floor (alpha / 4);
			}
			double b = a + 1524;
			double c = Math.Floor ((b - 122.1) / 365.25);
			double d = Math.Floor (365.25 * c);
			double e = Math.Floor ((b - d) / 30.6001);
			double day = ((b - d) - Math.Floor (30.6001 * e)) + fraction;
			double month = (e < 14) ? (e - 1) : (e - 13);
			return new DateTime ((int)((month > 2) ? (c - 4716) : (c - 4715)), (int)month, (int)day);
		}
	}
}
