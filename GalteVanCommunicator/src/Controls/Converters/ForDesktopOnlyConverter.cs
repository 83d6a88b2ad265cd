using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
/// Converter to keep property only on desktop platforms (Windows, Mac, Linux, Tizen).
/// This desktop application passes the bound value through unchanged.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
public class ForDesktopOnlyConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value;
	}
}
