/*
 * WPF binding converter that ignores the bound value and shows Localizer.Res of its
 * ConverterParameter string; converting back yields an empty string.
 */
using System;
using System.Windows.Data;

namespace GlobalStuff
{
	public class LocalizerConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo ci)
		{
			// A missing or non-string parameter becomes null, which Res turns into an empty
			// string.
			string param = parameter as string;
			return Localizer.Res(param);
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return "";
		}
	}

}
