/*
 * Reports as a bool whether a bound value is present; ConvertBack always returns null.
 */
using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

class NotNullValueConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (!targetType.IsAssignableFrom(typeof(bool)))
		{
			return BindableProperty.UnsetValue;
		}

		if (value == null)
		{
			return false;
		}

		// An empty string counts as absent too, but a whitespace string gives true.
		if (value is string stringValue)
		{
			return !string.IsNullOrEmpty(stringValue);
		}

		return true;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
