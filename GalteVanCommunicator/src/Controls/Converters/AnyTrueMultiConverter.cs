using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
///     Convert list of boolean values to one common value.
///     It returns true if any value is true, else false.
/// </summary>
public class AnyTrueMultiConverter : IMultiValueConverter
{
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
	{
		if (values == null || !targetType.IsAssignableFrom(typeof(bool)))
		{
			return false;
		}

		// Non-bool entries, including null, count as false.
		return values.Any(value => value is bool boolValue && boolValue);
	}

	public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
	{
		return null;
	}
}
