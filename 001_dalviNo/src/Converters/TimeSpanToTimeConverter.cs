/*
 * Formats a TimeSpan as mm:ss, or hh:mm:ss when its Hours part is above zero, unless the parameter
 * supplies its own custom format.
 */
using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class TimeSpanToTimeConverter : ConverterMarkupExtension<TimeSpanToTimeConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		TimeSpan timeSpan = (TimeSpan)value;
		string format = string.Empty;
		if (parameter != null)
		{
			format = (string)parameter;
		}
		else
		{
			if (timeSpan.Hours > 0)
			{
				format = "hh";
			}

			// Colons are escaped, as custom TimeSpan formats require.
			format = format + ((format.Length > 0) ? "\\:" : "") + "mm\\:ss";
		}

		return timeSpan.ToString(format);
	}
}
