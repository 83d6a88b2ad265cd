using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
/// Converter to turn off property for all non mobile platforms (Windows, Mac, Linux, Tizen).
/// It returns a default value for the specified type.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
public class ForMobileOnlyConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Reference targets get null; among value types only bool is handled, and any other value
		// type throws.
		if (!targetType.IsValueType)
		{
			return null;
		}

		if (targetType == typeof(bool))
		{
			// The bound value is ignored; bool targets always get false.
			return false;
		}

		throw new NotImplementedException("Incorrect type " + targetType.Name);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
