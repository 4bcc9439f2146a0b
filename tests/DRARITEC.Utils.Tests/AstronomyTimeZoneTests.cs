/*
 * Checks three astronomy and time-zone helpers against fixed values: sunrise and sunset from the
 * two calculators for one place and day, conversions between DateTime and Julian days, and the
 * time-zone table with its lookup, ordering and equality. The calculators return local times.
 * AssertUtc shifts them back to UTC with the machine's offset for the test day before comparing.
 */
using System;
using System.Collections.Generic;
using DRARITEC;
using DRARITEC.Astronomy;
using Xunit;

namespace DRARITEC.Tests
{
	public class AstronomyTimeZoneTests
	{
		static readonly DateTime Day = new DateTime(2010, 6, 21);

		// Paris on 2010-06-21: sunrise 03:47 UTC, sunset 19:58 UTC.
		static void AssertUtc(int hour, int minute, DateTime local)
		{
			// Uses the offset in force on Day itself, so the June offset applies whatever the
			// current date is. The result must land within three minutes of the expected UTC time.
			DateTime utc = local - TimeZone.CurrentTimeZone.GetUtcOffset(Day);
			Assert.InRange((utc - Day.AddHours(hour).AddMinutes(minute)).TotalMinutes, -3, 3);
		}

		[Fact]
		public void SunriseAndSunsetOfAKnownPlaceAndDay()
		{
			AssertUtc(3, 47, NOAA.Calculate(Mode.Sunrise, Day, 48.8566, 2.3522));
			AssertUtc(19, 58, NOAA.Calculate(Mode.Sunset, Day, 48.8566, 2.3522));
			AssertUtc(3, 47, Navy.Calculate(Mode.Sunrise, Day, 48.8566, 2.3522));
			AssertUtc(19, 58, Navy.Calculate(Mode.Sunset, Day, 48.8566, 2.3522));
			// At latitude 80 the sun stays below the horizon all day at the December solstice and
			// above it all day in June. The Navy calculator therefore throws instead of returning
			// a time.
			Assert.Contains("never rises", Assert.Throws<Exception>(() => Navy.Calculate(Mode.Sunrise, new DateTime(2010, 12, 21), 80, 0)).Message);
			Assert.Contains("never sets", Assert.Throws<Exception>(() => Navy.Calculate(Mode.Sunset, Day, 80, 0)).Message);
		}

		[Fact]
		public void JulianDays()
		{
			// Noon of 2000-01-01 is expected to give the same value as its midnight, 2451544.5, so
			// the time of day is dropped.
			Assert.Equal(2451544.5, JulianDay.FromDateTime(new DateTime(2000, 1, 1, 12, 0, 0)));
			Assert.Equal(2436115.5, JulianDay.FromDateTime(new DateTime(1957, 10, 4)));
			// 2436116.31 falls in the evening of 1957-10-04, yet the expected result is that date
			// at midnight. 2299159.5 maps to 1582-10-04, the day before the Gregorian calendar
			// took over, so earlier dates come back in the Julian calendar.
			Assert.Equal(new DateTime(1957, 10, 4), JulianDay.ToDateTime(2436116.31));
			Assert.Equal(new DateTime(1582, 10, 4), JulianDay.ToDateTime(2299159.5));
			Assert.Equal(1.0, JulianDay.ToJulianCentury(JulianDay.FromJulianCentury(1.0)));
		}

		[Fact]
		public void TimeZoneTable()
		{
			List<TimeZoneDetails> zones = TimeZoneUtils.GetTimeZones();
			Assert.Equal(75, zones.Count);
			// Index 3 is expected to be Alaska, with a bias of 540 minutes. Daylight time starts
			// in month 4 and standard time returns in month 10.
			TimeZoneInformation alaska = TimeZoneUtils.GetTimeZoneByIndex(3);
			Assert.Equal(new object[] { 540, "Alaskan Standard Time", 4, 10 },
				new object[] { alaska.bias, alaska.standardName, (int)alaska.daylightDate.month, (int)alaska.standardDate.month });
			// An unknown index returns an empty record rather than throwing, so its name is null.
			Assert.Null(TimeZoneUtils.GetTimeZoneByIndex(-1).standardName);
			Assert.Same(zones[0], TimeZoneUtils.CurrentTimeZoneDetails);

			var sorted = new List<TimeZoneDetails>(zones);
			sorted.Sort();
			// After Sort the first zone has bias 720 and the last has -780, so the comparison
			// orders zones from the largest bias to the smallest.
			Assert.Equal(new[] { 720, -780 }, new[] { sorted[0].TZI.bias, sorted[74].TZI.bias });
			// An instance carrying nothing but Index 3 equals the second listed zone, so equality
			// does not depend on the details held in TZI.
			Assert.True(zones[1].Equals(new TimeZoneDetails { Index = 3 }));
		}
	}
}
