/*
 * Fills a printf-style pattern from the converter parameter with the values of a MultiBinding.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace dalviNo.Converters;

public class StringFormatConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        string text = (string)parameter;
        return PrintF(text, values);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    private string PrintF(string text, params object[] parameters)
    {
        // No values means empty text, pattern included.
        if (parameters == null || parameters.Length == 0)
        {
            return string.Empty;
        }

        int count = 0;
        // Markers take values in order regardless of letter, and null becomes empty; surplus
        // markers stay literal and %% becomes %. E.g. "%d of %d" with 3 and 7 gives "3 of 7".
        return Regex.Replace(text, "%[sdi%]", (Match match) =>
        {
            if (match.Value != "%%")
            {
                return count >= parameters.Length ? match.Value : parameters[count++]?.ToString() ?? string.Empty;
            }

            return "%";
        });
    }
}
