/*
 * True when the bound enum value equals the enum passed as converter parameter.
 */
using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class EnumToBoolConverter : ConverterMarkupExtension<EnumToBoolConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return ((Enum)value).Equals((Enum)parameter);
	}
}
