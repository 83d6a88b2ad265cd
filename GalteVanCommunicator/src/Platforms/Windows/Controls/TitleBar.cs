/*
 * Draws a Windows title bar as a horizontal row with an optional 16-pixel SVG icon and a title
 * text. The constructor sets defaults, and the final look is decided once, on the first
 * DataContextChanged. At that point the MAUI WindowPage is found by walking nested ContentControls
 * from the DataContext. Its settings control the icon's visibility, the title text and the weight.
 * The font family is then resolved through the MAUI font manager taken from the static Services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Colors = Microsoft.UI.Colors;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using ImageSource = Microsoft.UI.Xaml.Media.ImageSource;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Visibility = Microsoft.UI.Xaml.Visibility;
using System;
using System.IO;
using GalteVan.Communicator.Controls.Converters;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Platforms.Windows.Controls
{
	public class TitleBar : StackPanel
	{
		#region Private data

		private const Int32 ICON_SIZE = 16;
		private readonly Thickness ICON_MARGIN = new Thickness(8, 0, 4, 0);
		/// <summary>
		/// Must be assigned before any TitleBar receives a data context, because the font manager
		/// is fetched from it without a null check.
		/// </summary>
		public static IServiceProvider Services;

		private readonly ImageIcon m_icon;
		private readonly TextBlock m_titleBlock;

		#endregion Private data

		#region Public methods

		public TitleBar()
        {
			Orientation = Orientation.Horizontal;
			Opacity = 1.0;
			Background = new SolidColorBrush(Colors.White);

			m_icon = new ImageIcon
			{
				Width = ICON_SIZE, Height = ICON_SIZE,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = ICON_MARGIN
			};
			Children.Add(m_icon);

			m_titleBlock = new TextBlock
			{
				FontWeight = new global::Windows.UI.Text.FontWeight(400),
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 13,
				Text = "GalteVan"
			};
			Children.Add(m_titleBlock);

			DataContextChanged += OnDataContextChanged;
		}

		#endregion Public methods

		#region Private methods

		private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
		{
			// Unsubscribes first, so the configuration below runs only for the first data context.
			DataContextChanged -= OnDataContextChanged;

			WindowPage windowPage = GetWindowPage();
			if ((windowPage != null) && (windowPage.IsTitleBarIconVisible == false))
			{
				// With the icon collapsed, its width and margin are zeroed and a 13-pixel left
				// padding keeps the title off the window edge.
				Padding = new Thickness(13, 0, 0, 0);
				m_icon.Visibility = Visibility.Collapsed;
				m_icon.Width = 0;
				m_icon.Margin = new Thickness(0);
			}
			else
			{
				m_icon.Visibility = Visibility.Visible;
				m_icon.Width = ICON_SIZE;
				m_icon.Height = ICON_SIZE;
				m_icon.VerticalAlignment = VerticalAlignment.Center;
				// Sizes are set before the source is requested, because GetIconSource renders the
				// SVG at the icon's current width and height.
				m_icon.Source = GetIconSource();
				m_icon.Margin = ICON_MARGIN;
			}

			Boolean boldText = false;
			if (windowPage != null)
			{
				m_titleBlock.Text = windowPage.Title;
				if (windowPage.IsTitleBarBold)
				{
					boldText = true;
					m_titleBlock.FontWeight = new global::Windows.UI.Text.FontWeight(700);
				}
			}
			// The MAUI font weight mirrors the bold choice above, so the resolved family matches
			// the weight set on the TextBlock.
			Microsoft.Maui.Font mauiFont = Microsoft.Maui.Font.OfSize("RobotoRegular", m_titleBlock.FontSize, boldText ? Microsoft.Maui.FontWeight.Bold : Microsoft.Maui.FontWeight.Regular, Microsoft.Maui.FontSlant.Default, true);
			Microsoft.Maui.IFontManager fontManager = Services.GetService<Microsoft.Maui.IFontManager>();
			m_titleBlock.FontFamily = fontManager.GetFontFamily(mauiFont);
		}

		private WindowPage GetWindowPage()
        {
			// Each step descends into Content; a null DataContext, or a chain that ends before a
			// MauiPanel, returns null and leaves the defaults in place.
			for (ContentControl container = (ContentControl) DataContext; container != null; container = container.Content as ContentControl)
			{
				if (container.Content is MauiPanel platformContentView)
				{
					return platformContentView.CrossPlatformLayout as WindowPage;
				}
			}

			return null;
		}

		private ImageSource GetIconSource()
		{
			try
			{
				// Renders the SVG into bitmap bytes at 16 by 16 for the default icon size.
				Byte[] bytes = SvgConverter.GetBytes("galtevan.svg", m_icon.Width, m_icon.Height);
				BitmapImage bitmap = new BitmapImage();
				MemoryStream memoryStream = new MemoryStream(bytes);
				bitmap.SetSource(memoryStream.AsRandomAccessStream());
				return bitmap;
			}
			catch
			{
				// Any rendering failure leaves the icon without an image instead of breaking title
				// bar setup.
				return null;
			}
		}

		#endregion Private methods
	}
}
