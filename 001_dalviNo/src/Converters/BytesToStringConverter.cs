/*
 * Formats a signed byte count as text with a 1024-based unit and one decimal place, e.g. 1536
 * becomes "1.5KB".
 */
using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class BytesToStringConverter : ConverterMarkupExtension<BytesToStringConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		long bytes = (long)value;
		string[] units = new string[7] { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
		// Handled separately because the logarithm of zero is negative infinity.
		if (bytes == 0L)
		{
			return "0" + units[0];
		}
		long magnitude = Math.Abs(bytes);
		int unitIndex = (int)Math.Floor(Math.Log(magnitude, 1024.0));
		double scaled = Math.Round((double)magnitude / Math.Pow(1024.0, unitIndex), 1);
		return (Math.Sign(bytes) * scaled) + units[unitIndex];
	}
}
