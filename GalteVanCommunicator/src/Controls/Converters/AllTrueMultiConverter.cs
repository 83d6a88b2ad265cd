using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
///     Convert list of boolean values to one common value.
///     It returns true if all values are true, else false.
/// </summary>
public class AllTrueMultiConverter : IMultiValueConverter
{
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
	{
		// Null values or a target that cannot hold a bool give false; an empty array gives true.
		if (values == null || !targetType.IsAssignableFrom(typeof(bool)))
		{
			return false;
		}

		foreach (object value in values)
		{
			// Non-bool entries, including null, count as false.
			bool isTrue = value is bool boolValue
				? boolValue
				: false;

			if (!isTrue)
			{
				return false;
			}
		}

		return true;
	}

	public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
	{
		if (value is not bool boolValue
			|| targetTypes.Any(t => !t.IsAssignableFrom(typeof(bool))))
		{
			return null;
		}

		// Only true can be split back; false gives null because it does not say which source was
		// false.
		if (boolValue)
		{
			return targetTypes.Select(_ => (object)true).ToArray();
		}

		return null;
	}
}
