using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
/// Converter that gives true on mobile platforms only, so false on this desktop application,
/// whatever the bound value.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
public class TrueForMobileConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return false;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
