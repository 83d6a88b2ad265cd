/*
 * Renders a user message's text fragments into one rich-text block and keeps the block in step
 * with the item. AddAfter inserts a styled block into the shared RichTextControl and fills it.
 * Whenever the item raises PropertyChanged for TextFragments, because a translation is set or
 * cancelled, the block is cleared and refilled on the main thread. Link fragments become clickable
 * blue text. Dispose detaches the view from the item and stops further redraws.
 */
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Renders user message content inside a RichTextControl.
/// </summary>
/// <remarks>
/// Subscribes to the item's <see cref="ChatMessagesItemViewModel.PropertyChanged"/>
/// to re-render when TextFragments is replaced, possibly off the UI thread.
/// </remarks>
class ChatMessagesTextView : IChatMessagesBaseView, IDisposable
{
    private readonly RichTextControl m_richTextControl;
    private readonly StylesService m_stylesService;
    /// <summary>
    /// Set once by Dispose and checked by both the event handler and the queued redraw, so no
    /// rendering happens after disposal.
    /// </summary>
    private bool m_disposed;

    public ChatMessagesTextView(ChatMessagesItemViewModel chatMessagesItemViewModel, RichTextControl richTextControl, StylesService stylesService)
    {
        m_richTextControl = richTextControl;
        m_stylesService = stylesService;
        ChatMessagesItemViewModel = chatMessagesItemViewModel;
        // The subscription is removed only in Dispose, so the item's event keeps a reference to
        // this view until then.
        ChatMessagesItemViewModel.PropertyChanged += OnPropertyChanged;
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
            FontSize = m_stylesService.ChatTextSize,
            LineHeight = m_stylesService.ChatLineHeight,
            HoverCommand = ChatMessagesItemViewModel.HoverCommand, // tie message hover with border
            Margin = margin
        };

        m_richTextControl.AddBlockAfter(afterBlock, FragmentBlock);

        AddMessages();
    }

    private void AddMessages()
    {
        FragmentBlock!.BeginBatchAdd();
        try
        {
            foreach (var textFragment in ChatMessagesItemViewModel.TextFragments)
            {
                // Link fragments keep their own ClickCommand and are drawn in MainBlue; other
                // fragments carry only their text and use the block's styles.
                if (textFragment.IsLink)
                {
                    FragmentBlock.AddFragment(
                        new TextFragment
                        {
                            ClickCommand = textFragment.ClickCommand,
                            Text = textFragment.Text,
                            TextColor = m_stylesService.MainBlue,
                            IsLink = true
                        });
                }
                else
                {
                    FragmentBlock.AddFragment(
                        new TextFragment
                        {
                            Text = textFragment.Text
                        });
                }
            }

            // When the last fragment is a link, a plain space is appended so the block does not
            // end on the link. For fragments "see " and a link, the block holds "see ", the link,
            // then " ". An empty list adds nothing.
            if (ChatMessagesItemViewModel.TextFragments.LastOrDefault()?.IsLink ?? false)
            {
                FragmentBlock.AddFragment(new TextFragment { Text = " " });
            }
        }
        finally
        {
            FragmentBlock!.EndBatchAdd();
        }
    }

    public void Dispose()
    {
        if (m_disposed)
            return;

        m_disposed = true;

        // Unsubscribing stops the item from calling back into this view; FragmentBlock is null if
        // AddAfter never ran, hence the null-conditional call.
        ChatMessagesItemViewModel.PropertyChanged -= OnPropertyChanged;
        FragmentBlock?.Dispose();
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (m_disposed)
            return;

        // Only TextFragments changes trigger a redraw, and it is posted to the main thread to run
        // later rather than inside the setter that raised the event.
        if (e.PropertyName == nameof(ChatMessagesItemViewModel.TextFragments))
        {
            // called when non-ui thread sets TextFragments to translated
            MainThread.BeginInvokeOnMainThread(ClearAndAddMessages);
        }
    }

    private void ClearAndAddMessages()
    {
        try
        {
            // Dispose can run between posting and execution, so the flag is checked again before
            // the block is touched.
            if (m_disposed) return;
            FragmentBlock!.Clear();
            AddMessages();
        }
        catch (Exception e)
        {
            // Errors are logged rather than rethrown, because this runs as a main-thread callback
            // with no caller to handle them.
            UILogger.LogError(e, "Failed to clear and add messages in chat messages text view");
        }
    }
}
