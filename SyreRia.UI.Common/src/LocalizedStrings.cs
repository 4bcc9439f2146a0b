using System;
using System.Globalization;

namespace SyreRia.UI.Common
{
	/// <summary>
	/// The culture the UI texts are shown in: the user's UI culture when the UI is written in its language,
	/// English otherwise.
	/// </summary>
	public static class LocalizedStrings
	{
		private static readonly string[] LanguageCodes = new string[] { "en", "fr" };

		public static CultureInfo Culture { get; } = Array.IndexOf(LanguageCodes, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) >= 0
			? CultureInfo.CurrentUICulture
			: new CultureInfo(LanguageCodes[0]);

		public static string GetLanguageCode()
		{
			return Culture.TwoLetterISOLanguageName;
		}
	}
}
