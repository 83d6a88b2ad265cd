/*
 * Negates a boolean in both binding directions, so one bool can drive its opposite on a control.
 */
using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
///     The converter negates the passed boolean value.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
class BoolInvertConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// A null value, a non-bool value or a target that cannot hold a bool yields UnsetValue,
		// leaving the binding to its fallback or default.
		if (!targetType.IsAssignableFrom(typeof(bool))
			|| value == null
			|| !value.GetType().IsAssignableFrom(typeof(bool)))
		{
			return BindableProperty.UnsetValue;
		}

		return !(bool)value;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (!targetType.IsAssignableFrom(typeof(bool))
			|| value == null
			|| !value.GetType().IsAssignableFrom(typeof(bool)))
		{
			return BindableProperty.UnsetValue;
		}

		return !(bool)value;
	}
}
