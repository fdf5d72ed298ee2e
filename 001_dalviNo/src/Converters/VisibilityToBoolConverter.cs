/*
 * Converts a Visibility to a bool: true only for Visible; both Hidden and Collapsed map to false.
 */
using System;
using System.Globalization;
using System.Windows;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class VisibilityToBoolConverter : ConverterMarkupExtension<VisibilityToBoolConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return (Visibility)value == Visibility.Visible;
	}
}
