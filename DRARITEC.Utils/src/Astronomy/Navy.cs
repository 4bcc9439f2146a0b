using System;

namespace DRARITEC.Astronomy
{
	/// <summary>
	/// Sunrise and sunset by the almanac approximation, giving local time from the machine's time
	/// zone.
	/// </summary>
	public static class Navy
	{
		/// <summary>
		/// Zenith angles for the official, civil, nautical and astronomical events; only Offical is
		/// used below.
		/// </summary>
		static readonly double Offical = DRARITEC.Astronomy.Angles.FromDMS (90, 50, 0);
		static readonly double Civil = DRARITEC.Astronomy.Angles.FromDMS (96, 0, 0);
		static readonly double Nautical = DRARITEC.Astronomy.Angles.FromDMS (102, 0, 0);
		static readonly double Astronomical = DRARITEC.Astronomy.Angles.FromDMS (108, 0, 0);

		/// <summary>
		/// Wraps a value into [lower, upper] by whole steps; an exact upper bound is kept
		/// unchanged.
		/// </summary>
		static double Adjust (double value, double lower, double upper, double step)
		{
			while (value < lower)
				value += step;
			while (value > upper)
				value -= step;
			return value;
		}

		public static DateTime Calculate (Mode mode, DateTime date, double latitude, double longitude)
		{
			var rise_altitude = Offical; // 90°50' from the zenith
			var year_day = date.Date.DayOfYear;

			// convert the longitude to hours and calculate an approximate time

			var lon_hour = longitude / 15.0;
			// Rough event time as a day of the year, assuming 6h for rise or 18h for set at the
			// local meridian.
			var rise_time = year_day + ((mode == Mode.Sunrise ? 6.0 : 18.0) - lon_hour) / 24.0;

			// calculate the suns mean anomaly

			var sun_mean_anomaly_deg = 0.9856 * rise_time - 3.289;
			var sun_mean_anomaly_rad = DRARITEC.Astronomy.Angles.DegToRad (sun_mean_anomaly_deg);

			// calculate the sun's true longitude

			var sun_true_longitude = sun_mean_anomaly_deg + 1.916 * Math.Sin (sun_mean_anomaly_rad) 
				+ 0.020 * Math.Sin (2 * sun_mean_anomaly_rad) 
				+ 282.634;

			// The sum can leave 0..360 and must be wrapped before the quadrant step.
			sun_true_longitude = Adjust (sun_true_longitude, 0, 360, 360);
			var sun_true_longitude_rad = DRARITEC.Astronomy.Angles.DegToRad (sun_true_longitude);

			// calculate the suns right ascension

			var sun_right_ascension = DRARITEC.Astronomy.Angles.RadToDeg (Math.Atan (0.91764 * Math.Tan (sun_true_longitude_rad)));

			sun_right_ascension = Adjust (sun_right_ascension, 0, 360, 360);

			// move the right ascension into the same quadrant as the true longitude

			var first_ascend = Math.Floor (sun_true_longitude / 90.0) * 90.0;
			var second_ascend = Math.Floor (sun_right_ascension / 90.0) * 90.0;

			sun_right_ascension += first_ascend - second_ascend;

			// convert right ascension to hours

			sun_right_ascension /= 15.0;

			// calculate the suns declination

			var sun_declination_sin = 0.39782 * Math.Sin (sun_true_longitude_rad);
			var sun_declination_cos = Math.Cos (Math.Asin (sun_declination_sin));

			// calculate the suns local hour angle

			var zenith_rad = DRARITEC.Astronomy.Angles.DegToRad (rise_altitude);
			var latitude_rad = DRARITEC.Astronomy.Angles.DegToRad (latitude);
			var cos_local_hour = (Math.Cos (zenith_rad) - sun_declination_sin * Math.Sin (latitude_rad)) 
				/ (sun_declination_cos * Math.Cos (latitude_rad));

			// A cosine outside -1..1 means no rise or set that day, and Acos would return NaN.
			if (cos_local_hour > 1.0)
				throw new Exception ("The sun never rises on this location on the specified date");

			if (cos_local_hour < -1.0)
				throw new Exception ("The sun never sets on this location on the specified date");

			var local_hour = DRARITEC.Astronomy.Angles.RadToDeg (Math.Acos (cos_local_hour));

			// finish calculating H and convert into hours

			if (mode == Mode.Sunrise)
				local_hour = 360 - local_hour;

			// mean rise time in hours

			var mean_time = local_hour / 15.0 + sun_right_ascension
				- 0.06571 * rise_time - 6.622 - lon_hour;

			// adjust into the range of a day and convert to local time
	
			var utc_time = Adjust (mean_time, 0, 24, 24) + TimeZone.CurrentTimeZone.GetUtcOffset (date).TotalHours;

			// The hour offset is added to midnight of the given date; offsets past 24h roll into
			// the next day.
			return date.Date.AddHours (utc_time);		
		}
	}
}
