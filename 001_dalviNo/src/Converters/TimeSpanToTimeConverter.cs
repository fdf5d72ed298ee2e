using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class TimeSpanToTimeConverter : ConverterMarkupExtension<TimeSpanToTimeConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		TimeSpan timeSpan = (TimeSpan)value;
		string text = string.Empty;
		if (parameter != null)
		{
			text = (string)parameter;
		}
		else
		{
			// The default format shows hours only when there is an hour component. For example, 65
			// seconds gives "01:05", and 1h5m3s gives "01:05:03".
			if (timeSpan.Hours > 0)
			{
				text = "hh";
			}

			// Colons are escaped because custom TimeSpan formats treat them as literals only when
			// escaped.
			text = text + ((text.Length > 0) ? "\\:" : "") + "mm\\:ss";
		}

		return timeSpan.ToString(text);
	}
}
