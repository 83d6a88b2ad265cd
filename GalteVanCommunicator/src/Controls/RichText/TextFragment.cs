#if WINDOWS
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;
#endif
using GalteVan.Communicator.BusinessLogic.Logging;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.Extensions;
using Windows.Foundation;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;
using Run = Microsoft.UI.Xaml.Documents.Run;
using Thickness = Microsoft.UI.Xaml.Thickness;
#endif

namespace GalteVan.Communicator.Controls.RichText;

/// <summary>
/// A single text run inside a FragmentBlock. When right-aligned, a rectangle before the run is
/// sized to push the run to the right edge.
/// </summary>
public class TextFragment : IBaseInlineFragment, IDisposable
{
    private string m_text = null!;
    private Color m_textColor = null!;
#if WINDOWS
    private InlineUIContainer m_inlineUIContainer = null!;
    private Rectangle m_rectangle = null!;
    private Run m_run = null!;
    private TextElement? m_previousTextElement;
    private double m_richTextBlockWidth;
#endif

    public string Text
    {
        get => m_text;
        set
        {
            // A setter updates the platform Run only when the value changes. Color uses reference
            // equality.
            if (m_text != value)
            {
                m_text = value;
                UpdateInternal(nameof(Text));
            }
        }
    }

    public string? FontFamily { get; init; }

    public double? FontSize { get; init; }

    public TextFragmentHorizontalAlignment? HorizontalAlignment { get; init; }

    public TextFragment? PreviousTextFragment { get; set; }

    public FragmentBlock ParentBlock { get; private set; } = null!;

    public Color TextColor
    {
        get => m_textColor;
        set
        {
            if (!ReferenceEquals(m_textColor, value))
            {
                m_textColor = value;
                UpdateInternal(nameof(TextColor));
            }
        }
    }

    public Command<ClickArgs>? ClickCommand { get; set; }

    public bool IsLink
    {
        get;
        init;
    }

#if WINDOWS
    /// <summary>
    /// Font weight of the run; when not set, the run keeps the paragraph's weight.
    /// </summary>
    public Windows.UI.Text.FontWeight? FontWeight { get; init; }
#endif

    public void Dispose()
    {
        DisposeInternal();
    }

    private void UpdateInternal(string propertyName)
    {
#if WINDOWS
        try
        {
            if (m_run is not null)
            {
                m_run.Text = Text;
                m_run.Foreground = TextColor.ToPlatform();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to update a view for TextFragment");
        }
#endif
    }

    private void DisposeInternal()
    {
#if WINDOWS
        try
        {
            Microsoft.UI.Xaml.Controls.RichTextBlock? richTextBlock = ParentBlock?.RichTextControl?.RichTextBlock;
            if (richTextBlock is not null)
            {
                richTextBlock.SizeChanged -= OnRichTextBlockResized;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to dispose TextFragment");
        }
#endif
    }

#if WINDOWS
    public void AddToBlock(FragmentBlock fragmentBlock)
    {
        try
        {
            ParentBlock = fragmentBlock;
            m_run = new Run
            {
                Text = Text
            };

            Inline inline = m_run;
            if (ClickCommand is not null)
            {
                ParentBlock.RichTextControl.RegisterClick(m_run, OnClick, IsLink);
            }

            if (FontSize is not null)
            {
                inline.FontSize = FontSize.Value;
            }

            // A font family is applied only if a positive size is known, from this fragment or
            // from the paragraph, because the font lookup needs a size.
            if ((FontSize is not null && FontSize.Value > 0) || ParentBlock.Paragraph.FontSize > 0)
            {
                if (!string.IsNullOrWhiteSpace(FontFamily))
                {
                    FontFamily font = ParentBlock.RichTextControl.FontManager!.GetFontFamily(
                            Microsoft.Maui.Font.OfSize(FontFamily, FontSize ?? ParentBlock.Paragraph.FontSize));
                    inline.FontFamily = font;
                }
            }

            if (TextColor is not null)
            {
                inline.Foreground = TextColor.ToPlatform();
            }

            if (FontWeight is not null)
            {
                inline.FontWeight = FontWeight.Value;
            }

            // Right alignment puts a spacer rectangle in front of the run instead of aligning the
            // paragraph, so earlier text on the line stays left-aligned.
            if (HorizontalAlignment == TextFragmentHorizontalAlignment.Right)
            {
                AddRightAlignedRun(inline);
            }
            else
            {
                ParentBlock.Paragraph.Inlines.Add(inline);
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to add text TextFragment into the FragmentBlock");
        }
    }

    public void UpdateGapWidth()
    {
        try
        {
            int richTextBlockWidth = (int)(ParentBlock.RichTextControl?.RichTextBlock?.RenderSize.Width ?? 0);

            // With no preceding inline, the gap starts at the rectangle's own offset. Otherwise it
            // starts at the right edge of the previous element's content.
            double leftX = m_previousTextElement == null ? m_rectangle.ActualOffset.X : m_previousTextElement.ContentEnd.GetCharacterRect(LogicalDirection.Forward).Right;
            double runWidth = ParentBlock.RichTextControl!.CalculateWidth(m_run);
            Thickness thickness = ParentBlock.Paragraph.Margin;
            // Gap = view width − left edge − run width − paragraph right margin − 2. Example: 400
            // − 120 − 80 − 10 − 2 = 188. A negative result clamps to 0.
            double rectangleWidth = richTextBlockWidth - leftX - runWidth - thickness.Right - 2;
            m_rectangle.Width = rectangleWidth > 0 ? rectangleWidth : 0;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on RichTextBlock resized for TextFragment");
        }
    }

    private void AddRightAlignedRun(Inline run)
    {
        try
        {
            // The previous inline is captured before the spacer is added, so it refers to the text
            // before the gap.
            m_previousTextElement = ParentBlock.Paragraph.Inlines.LastOrDefault();

            m_rectangle = new Rectangle();
            // This subscription is removed in Dispose, so the fragment has to be disposed before
            // its RichTextBlock is replaced.
            ParentBlock.RichTextControl.RichTextBlock!.SizeChanged += OnRichTextBlockResized;
            m_inlineUIContainer = new InlineUIContainer
            {
                Child = m_rectangle
            };

            ParentBlock.Paragraph.Inlines.Add(m_inlineUIContainer);
            ParentBlock.Paragraph.Inlines.Add(run);
            UpdateGapWidth();
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to add right aligned for TextFragment");
        }
    }

    private void OnRichTextBlockResized(object sender, SizeChangedEventArgs args)
    {
        try
        {
            // The gap is recomputed only on width changes. Height-only resizes are ignored.
            if (args.NewSize.Width != m_richTextBlockWidth)
            {
                m_richTextBlockWidth = args.NewSize.Width;
                UpdateGapWidth();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on rich text control resized in text fragment");
        }
    }

    private void OnClick(Run run, Microsoft.Maui.Graphics.Point point)
    {
        try
        {
            ClickCommand?.Execute(new ClickArgs
            {
                Point = point,
                InlineFragment = this
            });
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed click in text fragment");
        }
    }
#endif
}
