/*
 * Builds a Uri from the bound string, first inserting it at {0} of a format string given as
 * parameter, if any.
 */
using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class StringToUriConverter : ConverterMarkupExtension<StringToUriConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		string text = (string)value;
		if (parameter != null)
		{
			text = string.Format((string)parameter, text);
		}

		return new Uri(text);
	}
}
