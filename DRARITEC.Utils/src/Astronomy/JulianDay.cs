using System;

namespace DRARITEC.Astronomy
{
	public static class JulianDay
	{
		/// <summary>
		/// Centuries from J2000.0 (JD 2451545.0); e.g. JD 2488070.0 gives 1.0.
		/// </summary>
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

			// January and February count as months 13 and 14 of the previous year.
			if (month <= 2)
			{
				year--;
				month += 12;
			}

			double a = Math.Floor (year / 100.0);
			// The Gregorian correction; e.g. year 2000 gives a = 20, b = -13.
			double b = 2 - a + Math.Floor (a / 4);

			// Time of day is dropped, so the result is always the preceding midnight, ending in
			// .5.
			return Math.Floor (365.25 * (year + 4716.0)) + Math.Floor (30.6001 * (month + 1)) + day + b - 1524.5;
		}

		public static DateTime ToDateTime (double jd)
		{
			double num = Math.Floor (jd + 0.5);
			double num1 = (jd + 0.5) - num;
			double num2 = num;
			// 2299161 is the Gregorian switch day; earlier days skip the century correction.
			if (num2 >= 2299161)
			{
				double num3 = Math.Floor ((double)((num2 - 1867216.25) / 36524.25));
				num2 += (1 + num3) - Math.Floor ((double)(num3 / 4));
			}
			double num4 = num2 + 1524;
			double num5 = Math.Floor ((double)((num4 - 122.1) / 365.25));
			double num6 = Math.Floor ((double)(365.25 * num5));
			double num7 = Math.Floor ((double)((num4 - num6) / 30.6001));
			double num8 = ((num4 - num6) - Math.Floor ((double)(30.6001 * num7))) + num1;
			double num9 = (num7 < 14) ? (num7 - 1) : (num7 - 13);
			// The day fraction is truncated away by the int cast, so the result is at midnight.
			return new DateTime ((int)((num9 > 2) ? (num5 - 4716) : (num5 - 4715)), (int)num9, (int)num8);
		}
	}
}
