using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace dalviNo.Extensions
{
	/// <summary>
	/// Base of the value converters that XAML uses directly as markup extension, e.g.
	/// {conv:CompareToConverter}, without declaring them as resources: every use gets the one shared
	/// instance of T. ConvertBack leaves the source unchanged unless a converter overrides it.
	/// </summary>
	public abstract class ConverterMarkupExtension<T> : MarkupExtension, IValueConverter where T : class, new()
	{
		private static T m_converter;

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return m_converter ??= new T();
		}

		public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

		public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
