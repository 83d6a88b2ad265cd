namespace GalteVan.Communicator.Controls.RichText
{
	using Microsoft.Maui.Platform;
	using Microsoft.UI.Xaml;
	using Microsoft.UI.Xaml.Controls;
	using Microsoft.UI.Xaml.Documents;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using GalteVan.Communicator.BusinessLogic.Logging;

	public partial class FragmentBlock : IDisposable
	{
		#region Fields
		private FragmentBlock m_avatarImageBlock;
		#endregion

		#region Private methods

		partial void AddFragmentInternal(IBaseInlineFragment fragment)
		{
			// If the text is not being rendered (eg. when last conversation-member is left) then don't try to render the block
			if (RichTextControl is null)
				return;

			try
			{
				switch (fragment)
				{
					case TextFragment textFragment:
						textFragment.AddToBlock(this);
						break;
					case InlineImage inlineImage:
						inlineImage.AddToBlock(this);
						break;
					case InlineBlock inlineBlock:
						inlineBlock.AddToBlock(this);
						break;
					case LineBreak lineBreak:
						lineBreak.AddToBlock(this);
						break;
				}
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, $"Failed to add FragmentBlock into RichTextBlock at {fragment}");
			}
		}

		/// <summary>
		/// Gets the fragment block height.
		/// </summary>
		/// <param name="height">Receives the paragraph height.</param>
		partial void GetRenderedHeightInternal(ref double height)
		{
			try
			{
				if (Paragraph is null || RichTextControl?.RichTextBlock is null)
					return;

				var paragraphStartRect = Paragraph.ElementStart.GetCharacterRect(LogicalDirection.Forward);
				var paragraphEndRect = Paragraph.ElementEnd.GetCharacterRect(LogicalDirection.Backward);
				double oneParagraphHeight = paragraphEndRect.Bottom - paragraphStartRect.Top;
				if (oneParagraphHeight <= 0)
					return;

				height = Math.Max(0, oneParagraphHeight + Paragraph.Margin.Top + Paragraph.Margin.Bottom);
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to get rendered height of FragmentBlock");
			}
		}

		/// <summary>
		/// Disposes the fragments and clears the paragraph contents.
		/// </summary>
		partial void ClearInternal()
		{
			try
			{
				foreach (var inlineFragment in m_inlineFragments)
					inlineFragment.Dispose();

				Paragraph?.Inlines.Clear();
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to clear FragmentBlock");
			}
		}

		/// <summary>
		/// Removes FragmentBlock from the RichTextBlock control.
		/// </summary>
		partial void RemoveInternal()
		{
			try
			{
				if (Paragraph is not null)
					RichTextControl?.RichTextBlock?.Blocks.Remove(Paragraph);

				m_avatarImageBlock?.RemoveInternal();

				ClearInternal();
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to remove FragmentBlock");
			}
		}
		#endregion

		#region Nested members
		public Paragraph Paragraph { get; private set; }
		#endregion

#if WINDOWS
		public void AddToRichTextControl(RichTextControl richTextControl)
		{
			try
			{
				if (richTextControl == null)
					return;

				AddToRichTextControlAt(richTextControl.RichTextBlock.Blocks.Count, richTextControl);
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to add FragmentBlock into RichTextBlock at the end");
			}
		}
#endif

#if WINDOWS
		public void AddToRichTextControlAt(int index, RichTextControl richTextControl)
		{
			try
			{
				if (richTextControl == null)
					return;

				RichTextControl = richTextControl;
				int addIndex = index;

				Paragraph = new Paragraph
				{
					Margin = Margin.ToPlatform(),
					LineHeight = LineHeight,
					LineStackingStrategy = LineStackingStrategy.MaxHeight,
				};

				if (AvatarImage is not null)
				{
					AvatarImage.IsAvatar = true;
					AvatarImage.Margin = new Microsoft.Maui.Thickness(AvatarImage.Margin.Left, AvatarImage.Margin.Top - 1, AvatarImage.Margin.Right, -AvatarImage.Margin.VerticalThickness - AvatarImage.Height + 1);
					m_avatarImageBlock = new FragmentBlock { LineHeight = Math.Max(0, Margin.Top - 1) };
					m_avatarImageBlock.AddToRichTextControlAt(addIndex, RichTextControl);
					m_avatarImageBlock.AddFragment(AvatarImage);
					addIndex++;

					double avatarOffset = AvatarImage.Margin.HorizontalThickness + AvatarImage.Width;
					Paragraph.Margin = new Thickness(Paragraph.Margin.Left + avatarOffset, 1, Paragraph.Margin.Right, Paragraph.Margin.Bottom);
				}

				if (FontSize.HasValue)
				{
					Paragraph.FontSize = FontSize.Value;
					if (!string.IsNullOrWhiteSpace(FontFamily))
					{
						var font = Microsoft.Maui.Font.OfSize(FontFamily, FontSize.Value);
						var fontFamily = RichTextControl.FontManager.GetFontFamily(font);
						Paragraph.FontFamily = fontFamily;
					}
				}
				if (TextColor is not null)
				{
					Paragraph.Foreground = TextColor.ToPlatform();
				}

				RichTextControl.RichTextBlock.Blocks.Insert(addIndex, Paragraph);

				foreach (var inlineFragment in InlineFragments)
					AddFragmentInternal(inlineFragment);

				if (HoverCommand is not null)
				{
					RichTextControl.RegisterHover(Paragraph, OnHoverCommand);
				}
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, $"Failed to add FragmentBlock into RichTextBlock at {index}");
			}
		}

		private void OnHoverCommand(Paragraph paragraph, bool hover)
		{
			HoverCommand?.Execute(hover);
		}
#endif
	}
}
