using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
#if WINDOWS
using Microsoft.Maui.Platform;
#endif
using GalteVan.Communicator.BusinessLogic.Logging;
#if WINDOWS
using GalteVan.Communicator.Controls.Converters;
using GalteVan.Communicator.Platforms.Windows.Extensions;
using GalteVan.Communicator.Platforms.Windows.Images;
#endif
using MauiControls = Microsoft.Maui.Controls;
#if WINDOWS
using UIDocuments = Microsoft.UI.Xaml.Documents;
using UIMedia = Microsoft.UI.Xaml.Media;
using UIMediaImaging = Microsoft.UI.Xaml.Media.Imaging;
using UITasks = global::System.Threading.Tasks;
using UIXaml = Microsoft.UI.Xaml;
using UIXamlControls = Microsoft.UI.Xaml.Controls;
#endif

namespace GalteVan.Communicator.Controls.RichText;

/// <summary>
/// Represents an image inside a rich text fragment.
/// </summary>
public class InlineImage : IBaseInlineFragment
{
	private MauiControls.ImageSource? m_imageSource;
	private bool m_isVisible;
#if WINDOWS
	private bool m_cursorChanged;

    private UIDocuments.InlineUIContainer? m_inlineUIContainer;
    private UIXamlControls.Image? m_image;
    private UIXaml.FrameworkElement? m_imageContainer;
    private UIMediaImaging.BitmapImage? m_bitmapImage;
	private PhotoThumbnail? m_photoThumbnail;
#endif

	public InlineImage()
	{
		m_isVisible = true;
	}

	/// <summary>
	/// Gets or sets the image source.
	/// </summary>
	public MauiControls.ImageSource? ImageSource
	{
		get => m_imageSource;
		set
		{
			if (m_imageSource != value)
			{
				m_imageSource = value;
				UpdateImageSourceInternal();
			}
		}
	}

	/// <summary>
	/// Gets or sets whether the item is visible.
	/// </summary>
	public bool IsVisible
	{
		get => m_isVisible;
		set
		{
			if (m_isVisible != value)
			{
				m_isVisible = value;
				UpdateIsVisibleInternal();
			}
		}
	}

    /// <summary>
    /// Gets or sets a margin of the image.
    /// </summary>
    public Microsoft.Maui.Thickness Margin { get; set; }

    /// <summary>
    /// Gets a width of the image.
    /// </summary>
    public required double Width { get; init; }

    /// <summary>
    /// Gets a height of the image.
    /// </summary>
    public required double Height { get; init; }

    /// <summary>
    /// Gets a border radius of the image.
    /// </summary>
    public double BorderRadius { get; init; }

    /// <summary>
    /// Gets a border width of the image.
    /// </summary>
    public double BorderWidth { get; init; }

    /// <summary>
    /// Gets a border color of the image.
    /// </summary>
    public Microsoft.Maui.Graphics.Color BorderColor { get; init; }

    /// <summary>
    /// Gets a delegate that is called when the mouse pointer enters the item.
    /// </summary>
    public Action<InlineImage>? PointerEntered { get; init; }

    /// <summary>
    /// Gets a delegate that is called when the mouse pointer exits from the item.
    /// </summary>
    public Action<InlineImage>? PointerExited { get; init; }

    /// <summary>
    /// Gets a delegate that is called when the item is clicked.
    /// </summary>
    public Action<InlineImage>? Clicked { get; init; }

    public FragmentBlock? ParentBlock { get; private set; }

    internal bool IsAvatar { get; set; }

    public void Dispose()
	{
		DisposeInternal();
	}

	private void UpdateImageSourceInternal()
	{
#if WINDOWS
		try
		{
			// Setting ImageSource may happen on any thread, so the reload is moved to the main
			// thread where the UI elements live.
			Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(UpdateBitmapSource);
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed to update ImageSource for InlineImage");
		}
#endif
	}

    private void UpdateIsVisibleInternal()
    {
#if WINDOWS
        try
        {
            // Before AddToBlock there is no container yet; AddToBlock applies the stored value
            // when it builds one.
            if (m_imageContainer != null)
                m_imageContainer.Visibility = IsVisible ? UIXaml.Visibility.Visible : UIXaml.Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update IsVisible for InlineImage");
        }
#endif
    }

    private void DisposeInternal()
	{
#if WINDOWS
		try
		{
			UIXaml.FrameworkElement? imageContainer = m_imageContainer;
			// Nothing was built or subscribed before AddToBlock, so there is nothing to release.
			if (imageContainer != null)
			{
				m_photoThumbnail?.Dispose();
				m_photoThumbnail = null;

				imageContainer.PointerPressed -= OnPointerPressed;
				imageContainer.PointerEntered -= OnPointerEntered;
				imageContainer.PointerExited -= OnPointerExited;
			}
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed to dispose InlineImage");
		}
#endif
	}

#if WINDOWS
    public void AddToBlock(FragmentBlock fragmentBlock)
    {
        try
        {
            ParentBlock = fragmentBlock;

            //create image
            m_bitmapImage = new UIMediaImaging.BitmapImage();
            m_image = new UIXamlControls.Image()
            {
                Source = m_bitmapImage,
                Width = Width,
                Height = Height,
                Margin = Margin.ToPlatform()
            };

            //create image container
            m_imageContainer = m_image;
            if (BorderWidth > 0 || BorderRadius > 0)
            {
                // Negative border widths are clamped to zero so the Border thickness and the size
                // arithmetic below never go negative.
                double borderWidth = Math.Max(0, BorderWidth);
                // Only avatars shrink the picture by the border on both sides, so the bordered
                // avatar keeps the requested outer size; e.g. 40x40 with border 2 gives a 36x36
                // picture inside a 40x40 Border. Other pictures grow by the border instead.
                double additionalSize = IsAvatar ? borderWidth * 2 : 0;

                //update size for the image
                m_image.Width = Math.Max(0, Width - additionalSize);
                m_image.Height = Math.Max(0, Height - additionalSize);
                // The margin moves to the Border so it is not applied twice.
                m_image.Margin = new UIXaml.Thickness(0);

                //update container
                m_imageContainer = new UIXamlControls.Border()
                {
                    Child = m_image,
                    Width = m_image.Width + borderWidth * 2,
                    Height = m_image.Height + borderWidth * 2,
                    Margin = Margin.ToPlatform(),
                    BorderBrush = BorderColor?.ToPlatform(),
                    BorderThickness = new UIXaml.Thickness(borderWidth),
                    CornerRadius = new UIXaml.CornerRadius(Math.Max(0, BorderRadius))
                };
            }

            //create photo thumbnail for the avatar
            if (IsAvatar)
            {
                // Avatars load through a thumbnail sized to the inner picture, which can call
                // ReloadPhoto to fetch the picture again.
                m_photoThumbnail = new PhotoThumbnail(m_image, ParentBlock.RichTextControl, ReloadPhoto);
            }
            // Runs directly rather than through the main-thread dispatch used by the ImageSource
            // setter, so loading starts as soon as the picture is built.
            UpdateBitmapSource();

            //subscribe events as needed
            if (Clicked != null)
                m_imageContainer.PointerPressed += OnPointerPressed;
            if (PointerEntered != null)
                m_imageContainer.PointerEntered += OnPointerEntered;
            if (PointerExited != null)
                m_imageContainer.PointerExited += OnPointerExited;

			// Hidden pictures are still built and added, only collapsed, so IsVisible can show
			// them later without rebuilding.
			if (!IsVisible)
				m_imageContainer.Visibility = UIXaml.Visibility.Collapsed;

            m_inlineUIContainer = new UIDocuments.InlineUIContainer { Child = m_imageContainer };
            // The picture is wrapped in an InlineUIContainer because paragraph inlines can hold UI
            // elements only that way.
            ParentBlock.Paragraph.Inlines.Add(m_inlineUIContainer);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to add InlineImage to the FragmentBlock");
        }
    }
	
    private void UpdateBitmapSource()
	{
		try
		{
			// Sources that are neither stream nor file sources are ignored and leave the current
			// picture unchanged.
			if (ImageSource is Microsoft.Maui.IStreamImageSource)
			{
				// Does nothing until AddToBlock has set ParentBlock; a source assigned earlier is
				// loaded by the UpdateBitmapSource call in AddToBlock.
				ParentBlock?.RichTextControl?.Jobs.Add("UpdateBitmapFromStreamAsync", UpdateBitmapFromStreamAsync());
			}
			else if (ImageSource is Microsoft.Maui.IFileImageSource)
			{
				ParentBlock?.RichTextControl?.Jobs.Add("UpdateBitmapFromFileAsync", UpdateBitmapFromFileAsync());
			}
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed to update bitmap for InlineImage");
		}
	}

    private async UITasks.Task UpdateBitmapFromStreamAsync()
    {
        try
        {
            if (ImageSource is Microsoft.Maui.IStreamImageSource imageSource)
            {
                using Stream? stream = m_photoThumbnail != null
                    ? await m_photoThumbnail.GetStreamAsync(imageSource, m_image!.Width, m_image.Height)
                    : await imageSource.GetStreamAsync();
                if (stream != null)
                {
                    // The source is reattached because an earlier empty result may have cleared
                    // it.
                    m_image!.Source = m_bitmapImage;
                    using var readStream = stream.AsRandomAccessStream();
                    // After ConfigureAwait(false) the rest of this method may run off the UI
                    // thread, so nothing that touches UI elements should follow.
                    await m_bitmapImage!.SetSourceAsync(readStream).AsTask().ConfigureAwait(false);
                }
                else
                {
                    // An empty stream clears the picture instead of keeping a stale one.
                    m_image!.Source = null;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update bitmap from stream for InlineImage");
        }
    }

    private async UITasks.Task UpdateBitmapFromFileAsync()
    {
        try
        {
            if (ImageSource is Microsoft.Maui.IFileImageSource imageSource)
            {
                //try to read as svg
                var svgBytes = SvgConverter.GetBytes(imageSource.File, m_image!.Width, m_image.Height);
                if (svgBytes != null)
                {
                    using var stream = new MemoryStream(svgBytes);
                    
                    m_image!.Source = m_bitmapImage;
                    using var readStream = stream.AsRandomAccessStream();
                    await m_bitmapImage!.SetSourceAsync(readStream).AsTask().ConfigureAwait(false);
                }
                else
                {
                    m_image!.Source = null;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update bitmap from stream on MainThread for InlineImage");
        }
    }

	private void ReloadPhoto()
	{
		// Only stream sources are reloaded, since thumbnails are used only for stream pictures.
		if (ImageSource is Microsoft.Maui.IStreamImageSource)
			UpdateBitmapSource();
	}
	
    private void OnPointerEntered(object sender, UIXaml.Input.PointerRoutedEventArgs e)
    {
        try
        {
            //change cursor to pointer
            if (!m_cursorChanged)
            {
                if (sender is UIXaml.UIElement element)
                {
                    element.SetHandCursor();
                    m_cursorChanged = true;
                }
            }

            PointerEntered!(this);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on pointer entered for InlineImage");
        }
    }

    private void OnPointerExited(object sender, UIXaml.Input.PointerRoutedEventArgs e)
    {
        try
        {
            PointerExited!(this);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on pointer exited for InlineImage");
        }
    }

    private void OnPointerPressed(object sender, UIXaml.Input.PointerRoutedEventArgs e)
    {
        try
        {
            Clicked!(this);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on pointer pressed for InlineImage");
        }
    }
#endif
}
