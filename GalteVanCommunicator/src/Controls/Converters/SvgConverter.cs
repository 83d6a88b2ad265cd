using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using SkiaSharp;
using Svg.Skia;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using DisplayInfo = GalteVan.Communicator.BusinessLogic.Helpers.DisplayInfo;

namespace GalteVan.Communicator.Controls.Converters;

/// <summary>
///     Converts an SVG file from resource into ImageSource.
///     Converter properties = WIDTH, HEIGHT. You can write them separated by a comma in the property ConverterParameter.
///     It is also supported to call static methods Get().
///     For optimization purposes, SVG-to-PNG conversion results are cached.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
class SvgConverter : IValueConverter
{
	/// <summary>
	///     The cache containing icons that have already been loaded and rendered.
	/// </summary>
	private static readonly ConcurrentDictionary<(string, double, double, double), byte[]> m_cache = new(2, 100);

	/// <summary>
	///     The resources assembly.
	/// </summary>
	private static readonly Assembly m_assembly = typeof(SvgConverter).Assembly;

	/// <summary>
	///     The current screen DPI.
	/// </summary>
	private static readonly float m_density = GetDensity();

	/// <summary>
	///    Gets the SVG bytes.
	/// </summary>
	/// <param name="fileName">The file name.</param>
	/// <param name="width">The width.</param>
	/// <param name="height">The height.</param>
	/// <param name="scale">The scale.</param>
	/// <returns>The SVG file bytes. <c>NULL</c> if resource image not found.</returns>
	public static byte[] GetBytes(string fileName, double width, double height, double scale)
	{
		if (fileName == null)
		{
			return null;
		}

		// The key includes scale, so the same icon at different densities is rendered and cached
		// separately.
		if (m_cache.TryGetValue((fileName, width, height, scale), out byte[] bytes))
		{
			return bytes;
		}

		try
		{
			// Load the stream with the SVG file.
			byte[] result;
			Stream stream;

			try
			{
				// A desktop-specific resource is tried first, falling back to the shared images
				// folder.
				stream = m_assembly.GetManifestResourceStream("GalteVan.Communicator.Resources.Images.desktop." + fileName);

				if (stream == null)
				{
					stream = m_assembly.GetManifestResourceStream("GalteVan.Communicator.Resources.Images." + fileName);
				}
			}
			catch
			{
				// A null entry caches the failure, so later calls return null without reloading
				// the resource.
				m_cache[(fileName, width, height, scale)] = null;

				return null;
			}

			if (stream == null)
			{
				m_cache[(fileName, width, height, scale)] = null;
				return null;
			}
			using (stream)
			using (SKSvg svg = new())
			{
				svg.Load(stream);

				double imageWidth = width;
				double imageHeight = height;

				// A zero or negative size falls back to the SVG's own bounds, e.g. width 0 on a
				// 24-wide icon at scale 2 renders 48 pixels.
				if (imageWidth <= 0)
				{
					imageWidth = svg.Picture.CullRect.Width;
				}

				if (imageHeight <= 0)
				{
					imageHeight = svg.Picture.CullRect.Height;
				}

				// Scale is applied after the fallback so both given and intrinsic sizes are
				// converted to pixels.
				imageWidth *= scale;
				imageHeight *= scale;

				// Create the bitmap and canvas.
				using (SKBitmap skBitmap = new((int)imageWidth, (int)imageHeight))
				using (SKCanvas skCanvas = new(skBitmap))
				{
					// Draw the vector image on the canvas.
					svg.Picture.Draw(SKColors.Transparent, (float)(imageWidth / svg.Picture.CullRect.Width),
						(float)(imageHeight / svg.Picture.CullRect.Height), skCanvas);

					skCanvas.Flush();
					skCanvas.Save();

					// For .NET MAUI to read this as a raster image, convert it to .PNG
					using (SKImage skImage = SKImage.FromBitmap(skBitmap))
					using (SKData skData = skImage.Encode(SKEncodedImageFormat.Png, 100))
					{
						result = skData.ToArray();

						m_cache[(fileName, width, height, scale)] = result;
					}
				}
			}

			return result;
		}
		catch
		{
			m_cache[(fileName, width, height, scale)] = null;

			return null;
		}
	}

	/// <summary>
	///    Gets the SVG bytes.
	/// </summary>
	/// <param name="fileName">The file name.</param>
	/// <param name="width">The width.</param>
	/// <param name="height">The height.</param>
	/// <returns>The SVG file bytes. <c>NULL</c> if resource image not found.</returns>
	public static byte[] GetBytes(string fileName, double width, double height)
	{
		return GetBytes(fileName, width, height, m_density);
	}

	/// <summary>
	///     Gets the SVG image source.
	/// </summary>
	/// <param name="fileName">The file name.</param>
	/// <param name="width">The width.</param>
	/// <param name="height">The height.</param>
	/// <param name="scale">The scale.</param>
	/// <returns>The SVG file. <c>NULL</c> if resource image not found.</returns>
	public static ImageSource Get(string fileName, double width, double height, double scale)
	{
		if (fileName == null)
		{
			return null;
		}

		if (m_cache.TryGetValue((fileName, width, height, scale), out byte[] bytes))
		{
			// A cached null returns null at once instead of a source whose stream factory would
			// fail.
			return bytes != null
				? ImageSource.FromStream(() => new MemoryStream(bytes, false))
				: null;
		}

		// Rendering is deferred into the stream factory, so it happens when the image is loaded,
		// not when the source is created.
		return ImageSource.FromStream(() =>
		{
			byte[] bytes=GetBytes(fileName, width, height, scale) ;
			if (bytes == null)
			{
				UILogger.LogError("Error: image not found " + fileName);
				return null;
			}

			return new MemoryStream(bytes, false);
		});
	}

	/// <summary>
	///     Gets the SVG bytes.
	/// </summary>
	/// <param name="fileName">The file name.</param>
	/// <param name="width">The width.</param>
	/// <param name="height">The height.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>The SVG file bytes. <c>NULL</c> if resource image not found.</returns>
	public static async Task<byte[]> GetBytesAsync(string fileName, double width, double height,
		CancellationToken cancellationToken)
	{
		byte[] bytes;
		if (fileName == null)
		{
			return null;
		}

		if (!m_cache.TryGetValue((fileName, width, height, m_density), out bytes))
		{
			// Off the main thread rendering runs inline; on it, it moves to the thread pool to
			// keep the UI responsive.
			if (MainThread.IsMainThread)
			{
				await Task.Run(() => { bytes = GetBytes(fileName, width, height, m_density); }, cancellationToken)
					.ConfigureAwait(false);
			}
			else
			{
				bytes = GetBytes(fileName, width, height, m_density);
			}
		}
		else
		{
			if (bytes == null)
			{
				return null;
			}
		}

		return bytes;
	}

	/// <summary>
	///     Gets the SVG image source.
	/// </summary>
	/// <param name="fileName">The file name.</param>
	/// <param name="width">The width.</param>
	/// <param name="height">The height.</param>
	/// <returns>The SVG file. <c>NULL</c> if resource image not found.</returns>
	public static ImageSource Get(string fileName, double width, double height)
	{
		return Get(fileName, width, height, m_density);
	}

	/// <summary>
	///     Converts the <see cref="string" /> into <see cref="ImageSource" />.
	/// </summary>
	/// <param name="value">The file name.</param>
	/// <param name="targetType">Type of the target.</param>
	/// <param name="parameter">The parameter which consist of width, height of the icon.</param>
	/// <param name="culture">The culture.</param>
	/// <returns>The <see cref="ImageSource" />. <c>NULL</c> if resource image not found.</returns>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		(string fileName, double width, double height) = GetParameters(value, parameter);

		return Get(fileName, width, height, m_density);
	}

	/// <summary>
	///     Back conversion not supported.
	/// </summary>
	/// <param name="value">The value.</param>
	/// <param name="targetType">Type of the target.</param>
	/// <param name="parameter">The parameter.</param>
	/// <param name="culture">The culture.</param>
	/// <returns><c>NULL</c></returns>
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}

	/// <summary>
	///     Gets the parameters.
	/// </summary>
	/// <param name="value">The value (file name).</param>
	/// <param name="parameters">The parameters: width,height or fileName,width,height.</param>
	/// <returns>The tuple with three parameters: file name, width and height.</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static (string fileName, double width, double height) GetParameters(object value, object parameters)
	{
		string stringValue = value as string;
		string stringParameters = parameters as string;

		if (string.IsNullOrWhiteSpace(stringParameters))
		{
			return (null, 0, 0);
		}

		string[] properties = stringParameters.Split(',');

		// Two parts mean width,height with the bound value as file name; three parts mean
		// fileName,width,height and the bound value is ignored.
		switch (properties.Length)
		{
			case 2:
			{
				if (string.IsNullOrWhiteSpace(stringValue))
				{
					return (null, 0, 0);
				}

				// TryParse uses the current culture, so decimal separators follow the user's
				// locale.
				if (!double.TryParse(properties[0], out double width))
				{
					return (null, 0, 0);
				}

				if (!double.TryParse(properties[1], out double height))
				{
					return (null, 0, 0);
				}

				return (stringValue, width, height);
			}
			case 3:
			{
				if (!double.TryParse(properties[1], out double width))
				{
					return (null, 0, 0);
				}

				if (!double.TryParse(properties[2], out double height))
				{
					return (null, 0, 0);
				}

				return (properties[0], width, height);
			}
			default:
			{
				return (null, 0, 0);
			}
		}
	}

	/// <summary>
	///     Gets  DPI of the current device.
	/// </summary>
	/// <returns>The current device DPI.</returns>
	private static float GetDensity()
	{
		// Read once into a static field, so a later change of display scale is not picked up.
		DisplayInfo mainDisplayInfo = DisplayHelper.GetInfo();

		return (float)mainDisplayInfo.MainMonitor.Scale;
	}
}
