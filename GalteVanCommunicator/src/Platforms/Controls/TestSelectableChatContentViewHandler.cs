// WinUI handler: the Windows build alone compiles it (MauiProgram registers it under #if WINDOWS).
#if WINDOWS
using Microsoft.Maui.Handlers;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using WinUIButton = Microsoft.UI.Xaml.Controls.Button;
using TestSelectableChatContentView = GalteVan.Communicator.Controls.Chats.TestSelectableChatContentView;
using System.Diagnostics;
using Windows.Graphics;
using Windows.Foundation;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;

using RichTextBlock = Microsoft.UI.Xaml.Controls.RichTextBlock;
using Thickness = Microsoft.UI.Xaml.Thickness;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Font = Microsoft.Maui.Font;

namespace GalteVan.Communicator.Platforms.Controls;

/// <summary>
/// WinUI handler that renders sample chat messages into one RichTextBlock; each message is a header
/// paragraph with the avatar and an indented paragraph with name, status bar, time and body.
/// </summary>
class TestSelectableChatContentViewHandler : ViewHandler<TestSelectableChatContentView, RichTextBlock>
{
    private List<Header> m_headers = new List<Header>();
    private Microsoft.UI.Xaml.Documents.Run m_measureWidthRun;
    private Microsoft.UI.Xaml.Documents.Run m_showWidthRun;
    public TestSelectableChatContentViewHandler() : base(new PropertyMapper<TestSelectableChatContentView, TestSelectableChatContentViewHandler>())
    {
    }

    protected override RichTextBlock CreatePlatformView()
    {
        RichTextBlock richTextBlock = new RichTextBlock()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Every resize recomputes header bar widths and the measured run, since both depend on
        // where text wraps.
        richTextBlock.SizeChanged += OnPlatformViewSizeChanged;
        return richTextBlock;
    }

    protected override void ConnectHandler(RichTextBlock platformView)
    {
        Debug.WriteLine($"+TestSelectableChatContentViewHandler.ConnectHandler(platformView.GetCalculatedWidth()={platformView.GetCalculatedWidth()})");
        base.ConnectHandler(platformView);

        // Messages go first so the measuring paragraph always ends up last in Blocks.
        AddMessages();
        AddParagraphForMeasureWidth();
        Debug.WriteLine($"-TestSelectableChatContentViewHandler.ConnectHandler(platformView.GetCalculatedWidth()={platformView.GetCalculatedWidth()})");
    }

    private void OnPlatformViewSizeChanged(object sender, SizeChangedEventArgs args)
    {
        Debug.WriteLine($"TestSelectableChatContentViewHandler.OnPlatformViewSizeChanged(args.NewSize.Width={args.NewSize.Width})");
        UpdateWidthInHeaders(args);
        UpdateMeasuredWidth();
        // Feeds the native height back to the MAUI view so the layout grows with wrapped text.
        if (VirtualView is TestSelectableChatContentView contentView)
            contentView.HeightRequest = args.NewSize.Height;
    }

    private void PrintOffsets(TextElement textElement)
    {
        var start = textElement.ElementStart;
        var end = textElement.ElementEnd;

        // Runs to end inclusive, so a run of n offsets prints n + 1 positions.
        for (int i = 0; i <= end.Offset - start.Offset; i++)
        {
            TextPointer left = start.GetPositionAtOffset(i, LogicalDirection.Forward);
            Debug.WriteLine($"i={i}, Val={left.GetTextInRun(LogicalDirection.Forward)}");
        }
    }

    /// <returns>Total line width.</returns>
    private double GetTotalWidth(TextElement textElement)
    {
        var start = textElement.ElementStart;
        int textLength = textElement.ElementEnd.Offset - start.Offset;

        var previousRect = start.GetPositionAtOffset(0, LogicalDirection.Forward).GetCharacterRect(LogicalDirection.Forward);
        double width = 0;
        for (int i = 0; i <= textLength; i++)
        {
            var currentPosition = start.GetPositionAtOffset(i, LogicalDirection.Forward);
            var currentRect = currentPosition.GetCharacterRect(LogicalDirection.Forward);
            // Same bottom edge means same visual line, so the difference of right edges is one
            // character's advance.
            if (previousRect.Bottom == currentRect.Bottom)
            {
                width += currentRect.Right - previousRect.Right;
            }
            else
            {
                Debug.WriteLine($"i={i}, char={currentPosition.GetTextInRun(LogicalDirection.Forward)}, BEFORE={currentRect.Right - previousRect.Right}");
                // Backward at a wrap point gives the rect at the end of the upper row, not the
                // start of the next.
                var currentRectAtPrevRow = currentPosition.GetCharacterRect(LogicalDirection.Backward);
                width += currentRectAtPrevRow.Right - previousRect.Right;
            }
            // The new row starts from this rect, so its first advance is measured from the wrapped
            // position.
            previousRect = currentRect;
        }
        return width;
    }

    private void AddMessages()
    {
        if (PlatformView is RichTextBlock platformView && VirtualView is TestSelectableChatContentView)
        {
            // Twenty sample messages, numbered from 1.
            for (int i = 1; i <= 20; i++)
                AddMessageBlock(i);
        }
    }

    private void UpdateWidthInHeaders(SizeChangedEventArgs args)
    {
        Debug.WriteLine($"+UpdateWidthInHeaders(args.NewSize.Width={args.NewSize.Width})");
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        foreach (Header header in m_headers)
        {
            double viewWidth = args.NewSize.Width;
            Microsoft.UI.Xaml.Documents.Paragraph platformParagraph = header.Paragraph;
            double nameWidth = GetTotalWidth(header.NameRun);
            double dateWidth = GetTotalWidth(header.DateRun);
            // Bar fills what is left of the line: view width minus name, time and paragraph
            // margins, minus 1 for rounding. Example: 400 - 90 - 30 - 32 - 0 - 1 = 247.
            double rectangleWidth = viewWidth - nameWidth - dateWidth - platformParagraph.Margin.Left - platformParagraph.Margin.Right - 1.0;
            // Negative widths are clamped to 0 when name and time alone fill the line.
            header.Rectangle.Width = rectangleWidth > 0 ? rectangleWidth : 0;
            Debug.WriteLine($"viewWidth={viewWidth}, nameWidth={nameWidth}, dateWidth (include space symbol)={dateWidth}, XamlRoundingOffset=1.0,platformParagraph.Margin.Left={platformParagraph.Margin.Left}, platformParagraph.Margin.Right={platformParagraph.Margin.Right}, rectangleWidth={rectangleWidth}");
        }
        stopwatch.Stop();
        Debug.WriteLine($"-UpdateWidthInHeaders(), stopwatch.Elapsed.TotalMilliseconds={stopwatch.Elapsed.TotalMilliseconds}");
    }

    private void AddMessageBlock(int index)
    {
        var fontManager = IPlatformApplication.Current.Services.GetService<IFontManager>();
        // Name uses RobotoMedium through the MAUI font manager; the time run keeps the default
        // family.
        var font = fontManager.GetFontFamily(Font.OfSize("RobotoMedium", 13, FontWeight.Regular, FontSlant.Default, true));

        var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph();
        // The 12 top margin separates messages.
        paragraph.Margin = new Thickness(0, 12, 0, 0);

        if (PlatformView is not RichTextBlock platformView)
            return;

        platformView.Blocks.Add(paragraph);

        const int size = 32;
        var avatar = new Microsoft.UI.Xaml.Controls.Image
        {
            Source = new BitmapImage(new Uri("https://www.vendor.example/favicon.ico")),
            Margin = new Thickness(0, 0, 0, (double)(-size)),
            Width = size,
            Height = size
        };

        paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.InlineUIContainer { Child = avatar });

        var nameRun = new Microsoft.UI.Xaml.Documents.Run { FontSize = 13, Text = $"Alex Turner {index}", FontFamily = font };

        var sendingState = new Microsoft.UI.Xaml.Shapes.Rectangle()
        {
            Fill = new SolidColorBrush(Microsoft.UI.Colors.Blue),
            Height = 5,
        };

        // Leading space keeps the time apart from the bar; it is included in the measured time
        // width.
        var dateRun = new Microsoft.UI.Xaml.Documents.Run { FontSize = 11, Text = " 17:20", Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray) };

        var someButton = new WinUIButton()
        {
            Content = "Click me!",
            Margin = new Thickness(5),
        };
        someButton.Click += Button_Click;

        var innerContentParagraph = new Microsoft.UI.Xaml.Documents.Paragraph
        {
            Inlines = { nameRun }
        };

        innerContentParagraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.InlineUIContainer { Child = sendingState });

        innerContentParagraph.Inlines.Add(dateRun);

        // Line break keeps name, bar and time on one header line and starts the body below.
        innerContentParagraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.LineBreak());

        innerContentParagraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "asflkj;alskdfj ;asdkfj a;slkdfj as;ldkfj s;adlfkj sa;dlfk jsad;lkj asd;lkdasfj ;lkasdfj ;laksdfj asd;lfk jsad;flk jsdaf;lk asdf;laksdjf;alsdkjfwepoijwpoierjwerml;AMKM;L AIWERJasflkj;alskdfj ;asdkfj a;slkdfj as;ldkfj s;adlfkj sa;dlfk jsad;lkj asd;lkdasfj ;lkasdfj ;laksdfj asd;lfk jsad;flk jsdaf;lk asdf;laksdjf;alsdkjfwepoijwpoierjwerml;AMKM;L AIWERJasflkj;alskdfj ;asdkfj a;slkdfj as;ldkfj s;adlfkj sa;dlfk jsad;lkj asd;lkdasfj ;lkasdfj ;laksdfj asd;lfk jsad;flk jsdaf;lk asdf;laksdjf;alsdkjfwepoijwpoierjwerml;AMKM;L AIWERJasflkj;alskdfj ;asdkfj a;slkdfj as;ldkfj s;adlfkj sa;dlfk jsad;lkj asd;lkdasfj ;lkasdfj ;laksdfj asd;lfk jsad;flk jsdaf;lk asdf;laksdjf;alsdkjfwepoijwpoierjwerml;AMKM;L AIWERJ" });

        innerContentParagraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.InlineUIContainer { Child = someButton });

        // Left indent equals the avatar size so the content clears the avatar column.
        innerContentParagraph.Margin = new Thickness((double)size, 0, 0, 0);

        // Kept so later resizes can resize this message's bar.
        m_headers.Add(new Header { NameRun = nameRun, Rectangle = sendingState, DateRun = dateRun, Paragraph = innerContentParagraph });

        platformView.Blocks.Add(innerContentParagraph);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        if (PlatformView is RichTextBlock platformView)
        {
            // Blocks.Count only serves as the number in the sender name; each message adds two
            // blocks, so numbers grow by two.
            AddMessageBlock(platformView.Blocks.Count);
        }
    }

    private void AddParagraphForMeasureWidth()
    {
        var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph();
        if (PlatformView is not RichTextBlock platformView)
            return;

        platformView.Blocks.Add(paragraph);

        m_measureWidthRun = new Microsoft.UI.Xaml.Documents.Run { Text = "Measure width text: 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16 17 18 19 20" };
        paragraph.Inlines.Add(m_measureWidthRun);
        paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.LineBreak());
        paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.InlineUIContainer
        {
            Child = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 100 * 4 + 32,
                Fill = new SolidColorBrush(Microsoft.UI.Colors.Blue),
                Height = 5,
            }
        });
        paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Width: " });
        m_showWidthRun = new Microsoft.UI.Xaml.Documents.Run { Text = "not measured" };
        paragraph.Inlines.Add(m_showWidthRun);
    }

    private void UpdateMeasuredWidth()
    {
        PrintOffsets(m_measureWidthRun);
        // Shows the measured width of the sample run, including wrap segments.
        m_showWidthRun.Text = GetTotalWidth(m_measureWidthRun).ToString();
    }
}

/// <summary>
/// Links the header inlines of one message so its bar width can be recomputed.
/// </summary>
public class Header
{
    public required Microsoft.UI.Xaml.Documents.Run NameRun { get; init; }
    public required Microsoft.UI.Xaml.Shapes.Rectangle Rectangle { get; init; }
    public required Microsoft.UI.Xaml.Documents.Run DateRun { get; init; }
    public required Microsoft.UI.Xaml.Documents.Paragraph Paragraph { get; init; }
}
#endif
