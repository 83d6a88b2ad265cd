using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
/// Converter that gives true on desktop platforms (Windows, Mac, Linux, Tizen), whatever the bound value.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
public class TrueForDesktopConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return true;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
