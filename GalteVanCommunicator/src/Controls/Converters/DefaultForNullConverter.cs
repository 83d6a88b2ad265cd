using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
///     Returns the converter parameter as the default when the bound value is null, else the value.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
public class DefaultForNullConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value ?? parameter;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value;
	}
}
