/*
 * Turns a color into true when it equals the converter parameter; converting back yields that
 * parameter on true and null on false.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class ColorToBoolConverter : ConverterMarkupExtension<ColorToBoolConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return Color.Equals((Color)value,(Color)parameter);
	}

	public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (!(bool)value)
		{
			return null;
		}
		return parameter;
	}
}
