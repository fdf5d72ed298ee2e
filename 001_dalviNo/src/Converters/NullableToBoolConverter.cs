/*
 * Returns true for any non-null bound value and false for null; the parameter is ignored.
 */
using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class NullableToBoolConverter : ConverterMarkupExtension<NullableToBoolConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return !object.Equals(value, null);
	}
}
