using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class BytesToStringConverter : ConverterMarkupExtension<BytesToStringConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		long num = (long)value;
		string[] array = new string[7] { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
		if (num == 0L)
		{
			return "0" + array[0];
		}
		long num2 = Math.Abs(num);
		// The unit index is the base-1024 exponent of the magnitude. For example, 1536 gives index
		// 1, so 1536 / 1024 = 1.5 and the result is "1.5KB".
		int num3 = (int)Math.Floor(Math.Log(num2, 1024.0));
		double num4 = Math.Round((double)num2 / Math.Pow(1024.0, num3), 1);
		// The sign is restored here because the scaling used the absolute value.
		return (Math.Sign(num) * num4) + array[num3];
	}
}
