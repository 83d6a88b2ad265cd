using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
///     Returns true if the bound value equals the converter parameter, else false.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
public class IsEqualValueConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return Equals(value, parameter);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
