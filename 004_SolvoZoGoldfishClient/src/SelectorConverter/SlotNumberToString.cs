/*
 * Converts a slot number from 1 to 5 into a tally string with that many "I" characters for
 * display.
 */
using System;
using System.Windows.Data;

namespace SolvoZo.Goldfish.Client.SelectorConverter
{
	class SlotNumberToString:IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is int)
			{
				switch ((int)value)
				{
					case 1: return "I";
					case 2: return "II";
					case 3: return "III";
					case 4: return "IIII";
					case 5: return "IIIII";
				}
			}
			// Non-int values and numbers outside 1–5 produce an empty string.
			return "";
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// One-way only.
			throw new NotSupportedException();
		}
	}
}
