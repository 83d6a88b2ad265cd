/*
 * Renders a system message as a single rich-text block holding one text fragment. AddAfter creates
 * a styled block, inserts it into the shared RichTextControl after a given block, and fills it
 * from the item's first text fragment. Remove and Dispose act on that block, so they depend on
 * AddAfter having run first.
 */
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Renders a system message inside a RichTextControl.
/// </summary>
public class ChatMessagesSystemMessageView : IChatMessagesBaseView, IDisposable
{
    private readonly RichTextControl m_richTextControl;
    private readonly StylesService m_stylesService;

    public ChatMessagesSystemMessageView(ChatMessagesItemViewModel chatMessagesItemViewModel, RichTextControl richTextControl, StylesService stylesService)
    {
        m_richTextControl = richTextControl;
        m_stylesService = stylesService;
        ChatMessagesItemViewModel = chatMessagesItemViewModel;
    }
    public ChatMessagesItemViewModel ChatMessagesItemViewModel { get; }
    public FragmentBlock? FragmentBlock { get; private set; }

    public void Remove()
    {
        FragmentBlock!.Remove();
    }

    public void AddAfter(FragmentBlock afterBlock, Thickness margin)
    {
        FragmentBlock = new FragmentBlock
        {
            FontFamily = m_stylesService.TextNormalFontFamily,
            TextColor = m_stylesService.MainBlack,
            FontSize = m_stylesService.TextNormalSize,
            LineHeight = m_stylesService.ChatLineHeight,
            Margin = margin
        };

        m_richTextControl.AddBlockAfter(afterBlock, FragmentBlock);

        FragmentBlock.BeginBatchAdd();
        try
        {
            // Only the first fragment of TextFragments is shown and any later ones are ignored.
            // The fragment sets its own medium font family and small size, which override the
            // block's normal font family and size.
            var textFragment = ChatMessagesItemViewModel.TextFragments.FirstOrDefault();
            FragmentBlock.AddFragment(new TextFragment
            {
                Text = textFragment!.Text,
                FontFamily = m_stylesService.TextMediumFontFamily,
                FontSize = m_stylesService.TextSmallSize
            });
        }
        finally
        {
            FragmentBlock.EndBatchAdd();
        }
    }

    public void Dispose()
    {
        FragmentBlock!.Dispose();
    }
}
