/*
 * Tests a collection's item count: with no parameter, true if it has any item; with a "min,max"
 * parameter, true if the count lies in that inclusive range. Null gives false.
 */
using System;
using System.Collections;
using System.Globalization;
using dalviNo.Extensions;

namespace dalviNo.Converters;

public class EnumerableToBoolConverter : ConverterMarkupExtension<EnumerableToBoolConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		IEnumerable enumerable = (IEnumerable)value;
		if (enumerable != null)
		{
			int minCount = 0;
			int maxCount = int.MaxValue;
			if (parameter != null)
			{
				string[] bounds = ((string)parameter).Split(',');
				// Either bound may be blank, so ",3" means at most three items and "2," at least
				// two.
				if (bounds.Length >= 1 && !string.IsNullOrWhiteSpace(bounds[0]))
				{
					minCount = int.Parse(bounds[0]);
				}

				if (bounds.Length >= 2 && !string.IsNullOrWhiteSpace(bounds[1]))
				{
					maxCount = int.Parse(bounds[1]);
				}

				IEnumerator enumerator = enumerable.GetEnumerator();
				int count = 0;
				while (enumerator.MoveNext())
				{
					count++;
				}

				return count >= minCount && count <= maxCount;
			}

			IEnumerator enumerator2 = enumerable.GetEnumerator();
			return enumerator2.MoveNext();
		}

		return false;
	}
}
