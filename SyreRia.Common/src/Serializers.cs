using System;
using System.Collections.Generic;

namespace SyreRia.Common
{
	/// <summary>
	/// Utility class for RFC 2445 string serialization
	/// </summary>
	public class Serializers
	{
		/// <summary>
		/// Escapes an element, which can be a property name or value
		/// </summary>
		/// <param name="source">Element to escape</param>
		/// <returns>The escaped element</returns>
		public static string Escape(string source)
		{
			if (!string.IsNullOrEmpty(source))
			{
				return source.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;");
			}
			else
			{
				return source;
			}
		}

		/// <summary>
		/// Unescapes an escaped element, which can be a property name or value
		/// </summary>
		/// <param name="source">Escaped element to unescape</param>
		/// <returns>The unescaped element</returns>
		public static string Unescape(string source)
		{
			if (!string.IsNullOrEmpty(source))
			{
				return source.Replace("\\;", ";").Replace("\\,", ",").Replace("\\\\", "\\");
			}
			else
			{
				return source;
			}
		}

		/// <summary>
		/// Splits an escaped string at the given separator, which must be escaped
		/// </summary>
		/// <param name="input">Escaped string to split</param>
		/// <param name="separator">Escaped separator</param>
		/// <param name="escape_character">The escape character</param>
		/// <returns>A collection of split strings</returns>
		public static IEnumerable<string> Split(string input, string separator, char escape_character)
		{
			int start_index = 0;
			int index = 0;

			while (index < input.Length)
			{
				index = input.IndexOf(separator, index);
				// The separator is escaped when an odd number of escape characters stands before it
				int escapes = 0;
				while (index - escapes > 0 && input[index - escapes - 1] == escape_character)
					escapes++;
				if (escapes % 2 == 1)
				{
					index += separator.Length;
				}
				else if (index == -1)
				{
					break;
				}
				else
				{
					yield return input.Substring(start_index, index - start_index);
					index += separator.Length;
					start_index = index;
				}
			}
			yield return input.Substring(start_index);
		}
	}
}
