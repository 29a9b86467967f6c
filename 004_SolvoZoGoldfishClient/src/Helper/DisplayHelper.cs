/*
 * Formats a TimeSpan as a readable duration from localized unit templates. It picks days, hours,
 * minutes and seconds by size and leaves out parts that are zero.
 */
using SolvoZo.Goldfish.Languages;
using System;
using System.Text;

namespace SolvoZo.Goldfish.Client.Helper
{
	static class DisplayHelper
	{

		public static string TimeSpanToString(TimeSpan timeSpan)
		{
			if (timeSpan.TotalSeconds == 0)
			{
				return string.Format(Language.XSeconds, 0);
			}
			var resString = new StringBuilder();
			// From 48 hours up, days and leftover hours are shown. Below that, days fold into
			// hours, so 1 day 5 hours prints as 29 hours.
			if (timeSpan.TotalHours >= 48)
			{
				resString.Append(string.Format(Language.XDays, timeSpan.Days));
				resString.Append(" ");
				if (timeSpan.Hours > 0)
				{
					resString.Append(string.Format(Language.XHours, timeSpan.Hours));
					resString.Append(" ");
				}
			}
			else if (timeSpan.Hours > 0 || timeSpan.Days > 0)
			{
				resString.Append(string.Format(Language.XHours, (int)timeSpan.TotalHours));
				resString.Append(" ");
			}

			if (timeSpan.Minutes > 0)
			{
				resString.Append(string.Format(Language.XMinutes, timeSpan.Minutes));
				resString.Append(" ");
			}

			if (timeSpan.Seconds > 0)
			{
				// Fractional seconds come from the float division: 3 s 250 ms gives 3.25.
				if (timeSpan.Milliseconds > 0)
				{
					resString.Append(string.Format(Language.XSeconds, (timeSpan.Seconds + timeSpan.Milliseconds / 1000f)));
				}
				else
				{
					resString.Append(string.Format(Language.XSeconds, timeSpan.Seconds));
				}
			}
			else if (timeSpan.TotalSeconds < 1 && timeSpan.Milliseconds > 0)
			{
				resString.Append(timeSpan.Milliseconds + " ms");
			}

			// Trim removes the space left after the last unit.
			return resString.ToString().Trim();
		}

	}
}
