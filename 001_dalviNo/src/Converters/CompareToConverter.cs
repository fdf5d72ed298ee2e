/*
 * Compares an integer against a threshold named in an "operator,number" parameter string such as
 * "larger,5", returning false for any other input or unknown operator.
 */
using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class CompareToConverter : ConverterMarkupExtension<CompareToConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (parameter != null && value is int num)
		{
			if (parameter is string text)
			{
				string[] parts = text.Split(',');
				if (parts.Length == 2 && int.TryParse(parts[1], out var threshold))
				{
					// With "smallerOrEqual,3" and value 3, the second case returns true.
					switch (parts[0])
					{
					case "smaller":
						return num < threshold;
					case "smallerOrEqual":
						return num <= threshold;
					case "equal":
						return num == threshold;
					case "largerOrEqual":
						return num >= threshold;
					case "larger":
						return num > threshold;
					}
				}
			}
		}
		return false;
	}
}
