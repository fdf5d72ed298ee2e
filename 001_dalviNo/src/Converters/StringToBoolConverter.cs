/*
 * True when the bound string is neither null nor empty; whitespace-only text still counts as true.
 */
using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class StringToBoolConverter : ConverterMarkupExtension<StringToBoolConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
	    return !string.IsNullOrEmpty((string)value);
    }
}
