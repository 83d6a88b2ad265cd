namespace GalteVan.Communicator.Controls.RichText
{
	using System;
	using Microsoft.Maui.Platform;
	using Microsoft.UI.Xaml;
	using Microsoft.UI.Xaml.Controls;
	using Microsoft.UI.Xaml.Documents;
	using GalteVan.Communicator.BusinessLogic.Logging;
	using GalteVan.Communicator.Platforms.Windows.Extensions;

	public partial class InlineBlock : IBaseInlineFragment, IDisposable
	{
		#region Fields
		private InlineUIContainer m_inlineUIContainer;
		private Border m_border;
		private TextBlock m_textBlock;
		private bool m_cursorChanged;
		#endregion

		#region Private methods
		/// <summary>
		/// Updates the IsVisible property for WinUI.InlineBlock.
		/// </summary>
		partial void UpdateIsVisibleInternal()
		{
			try
			{
				if (m_border is not null)
					m_border.Visibility = IsVisible ? Visibility.Visible : Visibility.Collapsed;
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to update IsVisible for InlineBlock");
			}
		}

		/// <summary>
		/// Updates the Text property for WinUI.InlineBlock.
		/// </summary>
		partial void UpdateTextInternal()
		{
			try
			{
				if (m_textBlock is not null)
					m_textBlock.Text = Text;
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to update IsVisible for InlineBlock");
			}
		}

		/// <summary>
		/// Disposes the control.
		/// </summary>
		partial void DisposeInternal()
		{
			try
			{
				var border = m_border;
				if (border is not null)
				{
					border.PointerPressed -= OnPointerPressed;
					border.PointerEntered -= OnPointerEntered;
					border.PointerExited -= OnPointerExited;
				}
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to dispose InlineBlock");
			}
		}
		#endregion

#if WINDOWS
		public void AddToBlock(FragmentBlock fragmentBlock)
		{
			try
			{
				ParentBlock = fragmentBlock;

				m_border = new Border
				{
					Padding = Padding.ToPlatform(),
					HorizontalAlignment = ToHorizontalAlignment(HorizontalAlignment),
					Background = BackgroundColor?.ToPlatform(),
					BorderBrush = BorderColor?.ToPlatform(),
					BorderThickness = new Thickness(1),
					CornerRadius = new Microsoft.UI.Xaml.CornerRadius(CornerRadius.TopLeft, CornerRadius.TopRight, CornerRadius.BottomRight, CornerRadius.BottomLeft),
					Height = Height,
					VerticalAlignment = ToVerticalAlignment(VerticalAlignment),
					Width = Width,
					Margin = Margin.ToPlatform(),
				};

				StackPanel stackPanel = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					VerticalAlignment = ToVerticalAlignment(VerticalAlignment),
					HorizontalAlignment = ToHorizontalAlignment(HorizontalAlignment),
				};

				if (IsGlyph)
				{
					FontIcon fontIcon = new FontIcon
					{
						Glyph = Text,
						Foreground = TextColor?.ToPlatform(),
						FontSize = FontSize,
						VerticalAlignment = ToVerticalAlignment(VerticalAlignment),
						HorizontalAlignment = ToHorizontalAlignment(HorizontalAlignment),
					};
					if (!string.IsNullOrEmpty(FontFamily) && FontSize > 0)
					{
						var font = Microsoft.Maui.Font.OfSize(FontFamily, FontSize);
						var fontFamily = ParentBlock.RichTextControl.FontManager.GetFontFamily(font);
						fontIcon.FontFamily = fontFamily;
					}

					stackPanel.Children.Add(fontIcon);
				}
				else
				{
					m_textBlock = new TextBlock
					{
						Text = Text,
						Foreground = TextColor?.ToPlatform(),
						FontSize = FontSize,
						FontWeight = Microsoft.UI.Text.FontWeights.Normal,
						VerticalAlignment = ToVerticalAlignment(VerticalAlignment),
						HorizontalAlignment = ToHorizontalAlignment(HorizontalAlignment),
					};
					if (!string.IsNullOrEmpty(FontFamily) && FontSize > 0)
					{
						var font = Microsoft.Maui.Font.OfSize(FontFamily, FontSize);
						var fontFamily = ParentBlock.RichTextControl.FontManager.GetFontFamily(font);
						m_textBlock.FontFamily = fontFamily;
					}

					stackPanel.Children.Add(m_textBlock);
				}

				m_border.Child = stackPanel;

				m_inlineUIContainer = new InlineUIContainer
				{
					Child = m_border,
				};

				if (Clicked is not null)
				{
					m_border.PointerPressed += OnPointerPressed;
				}
				if (PointerEntered is not null || Clicked is not null)
				{
					m_border.PointerEntered += OnPointerEntered;
				}
				if (PointerExited is not null || Clicked is not null)
				{
					m_border.PointerExited += OnPointerExited;
				}
				ParentBlock.Paragraph.Inlines.Add(m_inlineUIContainer);
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to add InlineBlock to the FragmentBlock");
			}
			UpdateIsVisibleInternal();
		}

		private void OnPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
		{
			try
			{
				if (!m_cursorChanged && sender is UIElement element)
				{
					element.SetHandCursor();
					m_cursorChanged = true;
				}

				PointerEntered?.Invoke(this);
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed on pointer entered for InlineBlock");
			}
		}

		private void OnPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
		{
			try
			{
				PointerExited?.Invoke(this);
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed on pointer exited for InlineBlock");
			}
		}

		private void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
		{
			try
			{
				var bounds = Microsoft.UI.Xaml.Controls.Primitives.LayoutInformation.GetLayoutSlot(m_border);

				// set absolute bounds (m_border.TransformToVisual(null) returns exception when running modal pages in MAUI)
				var transform = m_border.TransformToVisual(ParentBlock.RichTextControl.RichTextBlock);
				var point = transform.TransformPoint(new Windows.Foundation.Point(0, 0));

				Clicked?.Invoke(new ClickArgs { Point = new Microsoft.Maui.Graphics.Point(point.X, point.Y), Bounds = new Microsoft.Maui.Graphics.Rect(new Microsoft.Maui.Graphics.Point(bounds.Left, bounds.Top), new Microsoft.Maui.Graphics.Size(bounds.Width, bounds.Height)), InlineFragment = this });
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed on pointer pressed for InlineBlock");
			}
		}

		private Microsoft.UI.Xaml.HorizontalAlignment ToHorizontalAlignment(Microsoft.Maui.Primitives.LayoutAlignment layoutAlignment)
		{
			switch (layoutAlignment)
			{
				case Microsoft.Maui.Primitives.LayoutAlignment.Start: return Microsoft.UI.Xaml.HorizontalAlignment.Left;
				case Microsoft.Maui.Primitives.LayoutAlignment.End: return Microsoft.UI.Xaml.HorizontalAlignment.Right;
				case Microsoft.Maui.Primitives.LayoutAlignment.Center: return Microsoft.UI.Xaml.HorizontalAlignment.Center;
				case Microsoft.Maui.Primitives.LayoutAlignment.Fill: return Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
				default:
					return Microsoft.UI.Xaml.HorizontalAlignment.Center;
			}
		}

		private Microsoft.UI.Xaml.VerticalAlignment ToVerticalAlignment(Microsoft.Maui.Primitives.LayoutAlignment layoutAlignment)
		{
			switch (layoutAlignment)
			{
				case Microsoft.Maui.Primitives.LayoutAlignment.Start: return Microsoft.UI.Xaml.VerticalAlignment.Top;
				case Microsoft.Maui.Primitives.LayoutAlignment.End: return Microsoft.UI.Xaml.VerticalAlignment.Bottom;
				case Microsoft.Maui.Primitives.LayoutAlignment.Center: return Microsoft.UI.Xaml.VerticalAlignment.Center;
				case Microsoft.Maui.Primitives.LayoutAlignment.Fill: return Microsoft.UI.Xaml.VerticalAlignment.Stretch;
				default:
					return Microsoft.UI.Xaml.VerticalAlignment.Center;
			}
		}
#endif
	}
}
