/*
 * Builds one rich-text block for a message about participants being added or removed. AddAfter
 * creates a styled block, inserts it into the shared RichTextControl after a given block, and
 * fills it. Added participants appear as an add icon followed by their names, separated by commas;
 * removed participants appear as a trash icon followed by their names. Remove and Dispose act on
 * the block that AddAfter creates, so AddAfter must run first.
 */
using System.Linq;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Renders a participant add/remove message (names with add/remove icons)
/// inside a RichTextControl.
/// </summary>
class ChatMessagesParticipantActionsView : IChatMessagesBaseView, IDisposable
{
    private readonly StylesService m_stylesService;
    private readonly RichTextControl m_richTextControl;

    public ChatMessagesParticipantActionsView(ChatMessagesItemViewModel chatMessagesItemViewModel, RichTextControl richTextControl, StylesService stylesService)
    {
        m_richTextControl = richTextControl;
        m_stylesService = stylesService;
        ChatMessagesItemViewModel = chatMessagesItemViewModel;
    }

    public ChatMessagesItemViewModel ChatMessagesItemViewModel { get; }
    public FragmentBlock? FragmentBlock { get; private set; }

    public void AddAfter(FragmentBlock afterBlock, Thickness margin)
    {
        // The item's HoverCommand is passed to the block unchanged and may be null.
        FragmentBlock = new FragmentBlock
        {
            FontFamily = m_stylesService.TextNormalFontFamily,
            FontSize = m_stylesService.ChatTextSize,
            HoverCommand = ChatMessagesItemViewModel.HoverCommand,
            LineHeight = m_stylesService.ChatLineHeight,
            Margin = margin,
            TextColor = m_stylesService.MainBlack
        };

        // The block is inserted into the control before it is filled, so fragments are added to a
        // block that is already in the document.
        m_richTextControl.AddBlockAfter(afterBlock, FragmentBlock);

        // The finally makes EndBatchAdd run even when adding a fragment throws, so the block is
        // not left in batch mode.
        FragmentBlock.BeginBatchAdd();
        try
        {
            // Where is lazy, so Any and string.Join each enumerate ParticipantActions again; if no
            // entry is added, no icon or text is written for this section.
            var addedParticipant = ChatMessagesItemViewModel.ParticipantActions.Where(p => p.IsAdded);
            if (addedParticipant.Any())
            {
                FragmentBlock.AddFragment(
                    new InlineImage
                    {
                        ImageSource = "add.svg",
                        Height = 16,
                        Width = 16,
                        Margin = m_stylesService.ChatInlineIconMargin
                    });

                // For added participants named A and B, the text fragment after the 16×16 add icon
                // is "A, B".
                var participantsString = string.Join(", ", addedParticipant.Select(p => p.Name));
                FragmentBlock.AddFragment(new TextFragment { Text = participantsString });
            }

            var removedParticipant = ChatMessagesItemViewModel.ParticipantActions.Where(p => !p.IsAdded);
            if (removedParticipant.Any())
            {
                // A line break is added only when the added section already wrote fragments. With
                // both kinds, the removed names start on a new line; with only removals, the block
                // starts with the trash icon.
                if (FragmentBlock.InlineFragments.Any())
                    FragmentBlock.AddFragment(new LineBreak());

                FragmentBlock.AddFragment(
                    new InlineImage
                    {
                        ImageSource = "trash_red.svg",
                        Height = 16,
                        Width = 16,
                        Margin = m_stylesService.ChatInlineIconMargin
                    });

                var participantsString = string.Join(", ", removedParticipant.Select(p => p.Name));
                FragmentBlock.AddFragment(new TextFragment { Text = participantsString });
            }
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

    /// <summary>
    /// Removes the block from the control; FragmentBlock is set only by AddAfter.
    /// </summary>
    public void Remove()
    {
        FragmentBlock!.Remove();
    }
}
