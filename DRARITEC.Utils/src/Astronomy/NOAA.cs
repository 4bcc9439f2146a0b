/*
 * Computes sunrise or sunset for a date and position with the NOAA solar formulas. Calculate
 * converts the date to a Julian day. GetSunUTC then finds solar noon and refines the event time in
 * two passes, each working in Julian centuries and evaluating the sun's declination and the
 * equation of time. The resulting minutes after UTC midnight are added to the date and shifted by
 * the machine's UTC offset. Callers pass longitude positive east, and it is negated for the
 * formulas' west-positive form.
 */
using System;
using DRARITEC.Astronomy;

namespace DRARITEC.Astronomy
{
	public static class NOAA
	{
		static double GeometricMeanLongitudeSun (double t)
		{
			// Normalized to [0, 360]; the other angle helpers return unwrapped degrees, which only
			// feed sin, cos and tan.
			var l0 = 280.46646 + t * (36000.76983 + 0.0003032 * t);
			while (l0 > 360.0)
				l0 -= 360.0;
			while (l0 < 0.0)
				l0 += 360.0;
			return l0;
		}

		static double GeometricMeanAnomalySun (double t)
		{
			return 357.52911+t*(35999.05029 - 0.0001537*t);
		}

		static double EccentricityEarthOrbit (double t)
		{
			return 0.016708634-t*(0.000042037+0.0000001267*t);
		}

		static double SunEquationOfCenter (double t)
		{
			var m = Angles.DegToRad (GeometricMeanAnomalySun (t));
			var sin_m = Math.Sin (m);
			var sin_2m = Math.Sin (m + m);
			var sin_3m = Math.Sin (m + m + m);
			return sin_m*(1.914602 - t*(0.004817+0.000014*t)) + sin_2m*(0.019993-0.000101*t)+sin_3m*0.000289;
		}

		static double SunTrueLongitude (double t)
		{
			var l0 = GeometricMeanLongitudeSun (t);
			var c = SunEquationOfCenter (t);
			return l0 + c;
		}

		static double SunTrueAnomaly (double t)
		{
			var m = GeometricMeanAnomalySun (t);
			var c = SunEquationOfCenter (t);
			return m + c;
		}

		static double SunRadiusVector (double t)
		{
			var v = SunTrueAnomaly (t);
			var e = EccentricityEarthOrbit (t);
			return 1.000001018*(1-e*e)/(1+e*Math.Cos (Angles.DegToRad (v)));
		}

		static double SunApparentLongitude (double t)
		{
			var lon = SunTrueLongitude (t);
			var omega = 125.04-1934.136*t;
			return lon - 0.00569 - 0.00478 * Math.Sin (Angles.DegToRad (omega));
		}

		static double MeanObliquityOfEcliptic (double t)
		{
			var seconds = 21.448-t*(46.815+t*(0.00059-t*(0.001813)));
			return 23 + (26 + seconds / 60.0) / 60.0;
		}

		static double ObliquityCorrectionOfEcliptic (double t)
		{
			var e0 = MeanObliquityOfEcliptic (t);
			var omega = 125.04 - 1934.136 * t;
			// Omega adds a small periodic correction to the mean obliquity.
			var e = e0 + 0.00256 * Math.Cos (Angles.DegToRad (omega));
			return e;
		}

		static double SunRightAscension (double t)
		{
			var e = ObliquityCorrectionOfEcliptic (t);
			var lambda = SunApparentLongitude (t);

			var tananum = (Math.Cos (Angles.DegToRad (e)) * Math.Sin (Angles.DegToRad (lambda)));
			var tanadenom = (Math.Cos (Angles.DegToRad (lambda)));
			// Atan2 keeps the right ascension in the same quadrant as the longitude, giving a
			// value in (-180, 180].
			return Angles.RadToDeg (Math.Atan2 (tananum, tanadenom));
		}

		static double SunDeclination (double t)
		{
			var e = ObliquityCorrectionOfEcliptic (t);
			var lambda = SunApparentLongitude (t);
			return Angles.RadToDeg (Math.Asin (Math.Sin (Angles.DegToRad (e)) * Math.Sin (Angles.DegToRad (lambda))));
		}

		static double EquationOfTime (double t)
		{
			var epsilon = ObliquityCorrectionOfEcliptic (t);
			var l0 = GeometricMeanLongitudeSun (t);
			var e = EccentricityEarthOrbit (t);
			var m = GeometricMeanAnomalySun (t);

			var vary = Math.Tan (Angles.DegToRad (epsilon) / 2.0);
			vary *= vary;

			var sin2l0 = Math.Sin (2.0 * Angles.DegToRad (l0));
			var sinm = Math.Sin (Angles.DegToRad (m));
			var cos2l0 = Math.Cos (2.0 * Angles.DegToRad (l0));
			var sin4l0 = Math.Sin (4.0 * Angles.DegToRad (l0));
			var sin2m = Math.Sin (2.0 * Angles.DegToRad (m));

			var Etime = vary * sin2l0 - 2.0 * e * sinm + 4.0 * e * vary * sinm * cos2l0
				- 0.5 * vary * vary * sin4l0 - 1.25 * e * e * sin2m;

			// Converts radians to degrees, then counts 4 minutes of time per degree of Earth
			// rotation.
			return Angles.RadToDeg (Etime) * 4.0; // in minutes of time

		}

		static double SolarNoonUTC (double t, double longitude)
		{
			// first pass uses approximate solar noon to calculate eqtime

			var newt = JulianDay.ToJulianCentury ((JulianDay.FromJulianCentury (t) + longitude / 360.0));
			var eqTime = EquationOfTime (newt);
			// Example: a caller longitude of 15° east arrives here as -15, giving 720 - 60 = 660
			// minutes, which is 11:00 UTC before the equation of time is applied.
			var solarNoonUTC = 720.0 + (longitude * 4.0) - eqTime;

			// The second pass re-evaluates the equation of time at a Julian time shifted by the
			// first estimate.
			newt = JulianDay.ToJulianCentury ((JulianDay.FromJulianCentury (t) - 0.5
				+ solarNoonUTC / 1440.0));

			eqTime = EquationOfTime (newt);
			return 720.0 + (longitude * 4.0) - eqTime;
		}

		static double GetHourAngle (Mode mode, double latitude, double solar_declination)
		{
			var latitude_rad = Angles.DegToRad (latitude);
			var solar_declination_rad = Angles.DegToRad (solar_declination);

			// 90.833° is the zenith distance of the sun's centre at rise or set, which allows for
			// refraction and the solar disc. Math.Acos yields NaN when its argument leaves [-1,
			// 1], as where the sun stays up or down all day, and that NaN carries on into the
			// minutes.
			var hourAngle = Math.Acos (Math.Cos (Angles.DegToRad (90.833)) / (
				Math.Cos (latitude_rad) * Math.Cos (solar_declination_rad)) - 
				Math.Tan (latitude_rad) * Math.Tan (solar_declination_rad));

			// A negative hour angle places the event after solar noon in GetSunUTC.
			if (mode == Mode.Sunset)
				hourAngle = -hourAngle;

			return hourAngle;
		}

		static double GetSunUTC (Mode mode, double julian_day, double latitude, double longitude)
		{
			var t = JulianDay.ToJulianCentury (julian_day);

			// first calculate the solar noon for this day - an iterative calculation

			var solarNoonUTC = SolarNoonUTC (t, -longitude);

			// second pass includes fractional jday in gamma calc

			var newt = JulianDay.ToJulianCentury (julian_day + solarNoonUTC / 1440.0);

			var equationOfTime = EquationOfTime (newt);
			var solarDeclination = SunDeclination (newt);

			var hourAngle = GetHourAngle (mode, latitude, solarDeclination);
		
			// duration of sunlight in radians

		    var delta = -longitude - Angles.RadToDeg (hourAngle);
			var timeDiff = 4.0 * delta; // in minutes of time
		
			// rise time in minutes from solar noon

			var timeUTC = 720.0 + timeDiff - equationOfTime;

			// The second pass re-evaluates declination and equation of time at the first rise or
			// set estimate, since both drift during the day.
			var newt1 = JulianDay.ToJulianCentury (JulianDay.FromJulianCentury (t) + timeUTC / 1440.0);
			equationOfTime = EquationOfTime (newt1);
			solarDeclination = SunDeclination (newt1);

			hourAngle = GetHourAngle (mode, latitude, solarDeclination);

			delta = -longitude - Angles.RadToDeg (hourAngle);
			timeDiff = 4.0 * delta;
			timeUTC = 720.0 + timeDiff - equationOfTime;

			// Minutes after UTC midnight of the date; the value can fall below 0 or above 1440,
			// and AddMinutes then rolls into the adjacent day.
			return timeUTC;
		}

		static DateTime CalculateUTC (Mode mode, DateTime date, double latitude, double longitude)
		{
			var julian_day = JulianDay.FromDateTime (date);
			var rise_min = GetSunUTC (mode, julian_day, latitude, longitude);
			// Only the date part is kept, so any time of day in the input is ignored.
			return date.Date.AddMinutes (rise_min);
		}

		public static DateTime Calculate (Mode mode, DateTime date, double latitude, double longitude)
		{
			// The offset is the machine's local time zone at this date, not the zone of the given
			// position.
			return CalculateUTC (mode, date, latitude, longitude) + TimeZone.CurrentTimeZone.GetUtcOffset (date);
		}
	}
}
