using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Clap.Core
{
	/// <summary>
	/// A date as people write it: built from the culture's <b>date patterns</b>, with a short month
	/// name and no leading zero on the day.
	/// </summary>
	public static class DateWords
	{
		public static string DayMonth(DateTime date, CultureInfo culture, bool withYear = false)
		{
			DateTimeFormatInfo f = culture.DateTimeFormat;
			string pattern;
			if (withYear)
			{
				// Drops the weekday and the year from the long pattern, then trims the stray
				// spaces and commas left at either end.
				pattern = Regex.Replace(f.LongDatePattern, "d{4}[,.]?\\s*", "").
					Trim(' ', ',');
			}
			else
			{
				pattern = f.MonthDayPattern;
			}

			pattern = pattern.Replace("MMMM", "MMM", StringComparison.Ordinal);
			// Only a lone "dd" becomes "d", so the day loses its leading zero without touching a
			// "ddd" or "dddd" weekday.
			pattern = Regex.Replace(pattern, "(?<!d)dd(?!d)", "d");
			return date.ToString(pattern, culture);
		}
	}
}
