using Microsoft.UI.Xaml;
using SkiaSharp;
using UIImage = Microsoft.UI.Xaml.Controls.Image;

namespace GalteVan.Communicator.Platforms.Windows.Images;

/// <summary>
/// Makes a photo's picture at the size its WinUI image shows it, in the pixels of the display the image is on,
/// so a large photo is not kept whole for each small avatar. A photo smaller than that stays as it is. When the
/// image moves to a display of another scale, the reload action gets the picture again.
/// </summary>
public sealed class PhotoThumbnail : IDisposable
{
	private readonly UIImage m_image;
	private readonly Action m_reload;
	private XamlRoot? m_xamlRoot;
	/// <summary>
	/// The display scale, read on the UI thread: GetStreamAsync may run on any thread.
	/// </summary>
	private double m_scale;

	/// <param name="owner">The view that shows the image, whose window gives the scale until the image is loaded.</param>
	public PhotoThumbnail(UIImage image, VisualElement owner, Action reload)
	{
		m_image = image;
		m_reload = reload;
		m_scale = image.XamlRoot?.RasterizationScale ?? owner?.Window?.DisplayDensity ?? 1;
		m_image.Loaded += OnImageLoaded;
		m_image.Unloaded += OnImageUnloaded;
		if (m_image.XamlRoot != null)
			OnImageLoaded(m_image, null);
	}

	/// <summary>
	/// The photo of the source scaled down, keeping its proportions, to cover width x height at the display's
	/// scale, as PNG; null when the source gives no photo or one that can't be decoded.
	/// </summary>
	public async Task<Stream?> GetStreamAsync(Microsoft.Maui.IStreamImageSource source, double width, double height, CancellationToken cancellationToken = default)
	{
		using Stream? photo = await source.GetStreamAsync(cancellationToken).ConfigureAwait(false);
		if (photo == null)
			return null;

		double scale = m_scale;
		return await Task.Run(() =>
		{
			using SKBitmap? bitmap = SKBitmap.Decode(photo);
			if (bitmap == null || bitmap.Width == 0 || bitmap.Height == 0)
				return null;

			cancellationToken.ThrowIfCancellationRequested();
			// An image with no size set keeps the photo's size.
			double factor = Math.Max(IsSize(width) ? width * scale / bitmap.Width : 1, IsSize(height) ? height * scale / bitmap.Height : 1);
			if (factor >= 1)
				return Encode(bitmap);

			var info = new SKImageInfo(Math.Max(1, (int)Math.Ceiling(bitmap.Width * factor)), Math.Max(1, (int)Math.Ceiling(bitmap.Height * factor)));
			using SKBitmap resized = bitmap.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
			return Encode(resized);
		}, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// A transparent picture of one pixel, for an image that has no photo to show.
	/// </summary>
	public static Stream CreateEmptyPhotoStream()
	{
		using SKBitmap bitmap = new(1, 1, SKColorType.Bgra8888, SKAlphaType.Premul);
		bitmap.Erase(SKColors.Transparent);
		return Encode(bitmap);
	}

	public void Dispose()
	{
		m_image.Loaded -= OnImageLoaded;
		m_image.Unloaded -= OnImageUnloaded;
		OnImageUnloaded(m_image, null);
	}

	private static bool IsSize(double size)
	{
		return double.IsFinite(size) && size > 0;
	}

	private static Stream Encode(SKBitmap bitmap)
	{
		using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
		return new MemoryStream(data.ToArray());
	}

	private void OnImageLoaded(object sender, RoutedEventArgs? e)
	{
		if (m_xamlRoot == m_image.XamlRoot)
			return;

		OnImageUnloaded(sender, e);
		m_xamlRoot = m_image.XamlRoot;
		if (m_xamlRoot == null)
			return;

		m_xamlRoot.Changed += OnXamlRootChanged;
		OnXamlRootChanged(m_xamlRoot, null);
	}

	private void OnImageUnloaded(object sender, RoutedEventArgs? e)
	{
		if (m_xamlRoot != null)
			m_xamlRoot.Changed -= OnXamlRootChanged;
		m_xamlRoot = null;
	}

	private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs? args)
	{
		if (sender.RasterizationScale == m_scale)
			return;

		m_scale = sender.RasterizationScale;
		m_reload?.Invoke();
	}
}
