/*
 * Maps a one-character string to its char and back, so char properties can be bound to text.
 */
using System.Globalization;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
/// Converts string to char.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
public class StringToCharConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is string stringValue && stringValue.Length == 1)
		{
			return stringValue[0];
		}
		else
		{
			// Null, empty or longer strings all give the null char '\0'; for example, "ab" yields
			// '\0'.
			return '\0';
		}
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is char charValue)
		{
			return charValue.ToString();
		}
		else
		{
			return null;
		}
	}
}
