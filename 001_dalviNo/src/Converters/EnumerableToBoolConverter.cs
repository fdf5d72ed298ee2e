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
			// The parameter is "min,max", and either bound may be blank. For example, "2," is true
			// for two or more items. Counting walks the whole sequence.
			if (parameter != null)
			{
				string[] array = ((string)parameter).Split(',');
				if (array.Length >= 1 && !string.IsNullOrWhiteSpace(array[0]))
				{
					minCount = int.Parse(array[0]);
				}

				if (array.Length >= 2 && !string.IsNullOrWhiteSpace(array[1]))
				{
					maxCount = int.Parse(array[1]);
				}

				IEnumerator enumerator = enumerable.GetEnumerator();
				int count = 0;
				while (enumerator.MoveNext())
				{
					count++;
				}

				return count >= minCount && count <= maxCount;
			}

			// With no parameter, the result is true when at least one item exists.
			IEnumerator enumerator2 = enumerable.GetEnumerator();
			return enumerator2.MoveNext();
		}

		return false;
	}
}
