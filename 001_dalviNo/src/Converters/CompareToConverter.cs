using System;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class CompareToConverter : ConverterMarkupExtension<CompareToConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// The parameter is "operator,number"; for example, "larger,3" returns true for 4. Non-int
		// values, malformed parameters and unknown operators all return false.
		if (parameter != null && value is int num)
		{
			if (parameter is string text)
			{
				string[] array = text.Split(',');
				if (array.Length == 2 && int.TryParse(array[1], out var result))
				{
					switch (array[0])
					{
					case "smaller":
						return num < result;
					case "smallerOrEqual":
						return num <= result;
					case "equal":
						return num == result;
					case "largerOrEqual":
						return num >= result;
					case "larger":
						return num > result;
					}
				}
			}
		}
		return false;
	}
}
