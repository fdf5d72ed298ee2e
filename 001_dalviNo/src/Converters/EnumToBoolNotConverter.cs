/*
 * Returns true when the bound enum value differs from the parameter enum, the inverse of
 * EnumToBoolConverter.
 */
using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class EnumToBoolNotConverter : ConverterMarkupExtension<EnumToBoolNotConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return !((Enum)value).Equals((Enum)parameter);
	}
}
