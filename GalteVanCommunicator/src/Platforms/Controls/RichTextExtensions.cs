// WinUI: the Windows build alone compiles it, for TestSelectableChatContentViewHandler.
#if WINDOWS
using Microsoft.UI.Xaml.Documents;
using RichTextBlock = Microsoft.UI.Xaml.Controls.RichTextBlock;

namespace GalteVan.Communicator.Platforms.Controls;

static class RichTextExtensions
{
    /// <summary>
    /// The width that the block's laid-out text takes: the rightmost edge of its characters, 0 with no text or
    /// before layout.
    /// </summary>
    public static double GetCalculatedWidth(this RichTextBlock richTextBlock)
    {
        TextPointer start = richTextBlock.ContentStart;
        int length = richTextBlock.ContentEnd.Offset - start.Offset;
        double width = 0;
        for (int i = 0; i <= length; i++)
        {
            TextPointer pointer = start.GetPositionAtOffset(i, LogicalDirection.Forward);
            if (pointer != null)
                width = Math.Max(width, pointer.GetCharacterRect(LogicalDirection.Forward).Right);
        }
        return width;
    }

    /// <summary>
    /// The text of the run that the pointer is in, from the pointer on in the direction given; empty outside a run.
    /// </summary>
    public static string GetTextInRun(this TextPointer pointer, LogicalDirection direction)
    {
        if (pointer.Parent is not Run run || run.Text == null)
            return string.Empty;

        int offset = Math.Clamp(pointer.Offset - run.ContentStart.Offset, 0, run.Text.Length);
        return direction == LogicalDirection.Forward ? run.Text.Substring(offset) : run.Text.Substring(0, offset);
    }
}
#endif
