#nullable enable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
#endif
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Logging;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.Extensions;
using Paragraph = Microsoft.UI.Xaml.Documents.Paragraph;
#endif
using Point = Microsoft.Maui.Graphics.Point;
#if WINDOWS
using Run = Microsoft.UI.Xaml.Documents.Run;
#endif

namespace GalteVan.Communicator.Controls.RichText;

/// <summary>
/// Hosts a WinUI RichTextBlock and keeps its own ordered list of fragment blocks, so the content
/// can be re-added whenever the platform view changes.
/// </summary>
public class RichTextControl : ContentView
{
    private readonly List<FragmentBlock> m_fragmentBlocks;
#if WINDOWS
    private Dictionary<Run, (Action<Run, Point> action, bool isLink)>? m_runToClickHandlerMap;
    private Dictionary<Paragraph, Action<Paragraph, bool>>? m_paragraphToHoverHandlerMap;
    private Windows.Foundation.Point? m_clickPosition;
    private Paragraph? m_hoverParagraph;
    private bool m_cursorChanged;
#endif

    public IFontManager? FontManager { get; set; }

    public Jobs? Jobs { get; set; }

    public bool IsInitialized { get; private set; }

    public event Action? Initialized;

    public RichTextControl()
    {
        m_fragmentBlocks = new List<FragmentBlock>();
    }

    public void Initialize(bool isInitialized = true)
    {
        try
        {
            IsInitialized = isInitialized;
            if (IsInitialized)
            {
                Initialized?.Invoke();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to initialize RichTextControl");
        }
    }

    public void AddBlock(FragmentBlock fragmentBlock)
    {
        AddBlockInternal(fragmentBlock);
        m_fragmentBlocks.Add(fragmentBlock);
    }

    public void AddBlockAfter(FragmentBlock afterBlock, FragmentBlock addingBlock)
    {
        AddBlockAfterInternal(afterBlock, addingBlock);
        int index = m_fragmentBlocks.IndexOf(afterBlock);
        // The new block is placed after afterBlock in the list, or appended if afterBlock is not
        // in the list.
        if (index == -1)
        {
            m_fragmentBlocks.Add(addingBlock);
        }
        else
        {
            m_fragmentBlocks.Insert(index + 1, addingBlock);
        }
    }

    public bool AddBlockBefore(FragmentBlock beforeBlock, FragmentBlock addingBlock)
    {
        if (addingBlock is null)
        {
            return false;
        }

        if (beforeBlock is null)
        {
            AddBlock(addingBlock);
            return true;
        }

        int index = m_fragmentBlocks.IndexOf(beforeBlock);
        // Returns false, and adds nothing, when beforeBlock is not tracked.
        if (index < 0)
        {
            return false;
        }

        InsertBlockAt(index, addingBlock);
        return true;
    }

    public void AddBlockToStart(FragmentBlock fragmentBlock)
    {
        InsertBlockAt(0, fragmentBlock);
    }

    public void InsertBlockAt(int index, FragmentBlock fragmentBlock)
    {
        if (index <= 0)
        {
            // A non-positive index inserts at the front. An index at or past the end appends. Any
            // other index inserts after the block at index - 1.
            InsertBlockAtInternal(0, fragmentBlock);
            m_fragmentBlocks.Insert(0, fragmentBlock);
        }
        else if (index >= m_fragmentBlocks.Count)
        {
            AddBlock(fragmentBlock);
        }
        else
        {
            FragmentBlock targetBlock = m_fragmentBlocks[index - 1];
            AddBlockAfter(targetBlock, fragmentBlock);
        }
    }

    public void RemoveBlock(FragmentBlock fragmentBlock)
    {
        if (fragmentBlock is null)
        {
            return;
        }

        m_fragmentBlocks.Remove(fragmentBlock);
        fragmentBlock.RemoveFromRichTextControl();
    }

    public void Clear()
    {
        ClearInternal();
        m_fragmentBlocks.Clear();
    }

    public void RefreshLayout()
    {
        RefreshLayoutInternal();
        InvalidateMeasure();
    }

    public void BatchEdit(Action action, bool rebuild = false)
    {
        try
        {
            action();
        }
        finally
        {
        }
    }

    protected override void OnHandlerChanged()
    {
        try
        {
            OnHandlerChangedInternal();
            base.OnHandlerChanged();
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on handler change in RichTextControl");
        }
    }

    private void AddBlockInternal(FragmentBlock fragmentBlock)
    {
#if WINDOWS
        if (RichTextBlock is null)
        {
            return;
        }

        fragmentBlock.AddToRichTextControl(this);
#endif
    }

    private void AddBlockAfterInternal(FragmentBlock afterBlock, FragmentBlock addingBlock)
    {
#if WINDOWS
        if (RichTextBlock is null)
        {
            return;
        }

        int targetIndex = RichTextBlock.Blocks.IndexOf(afterBlock.Paragraph);
        if (targetIndex >= 0)
        {
            addingBlock.AddToRichTextControlAt(targetIndex + 1, this);
        }
        else
        {
            addingBlock.AddToRichTextControl(this);
        }
#endif
    }

    private void InsertBlockAtInternal(int index, FragmentBlock fragmentBlock)
    {
#if WINDOWS
        if (RichTextBlock is null)
        {
            return;
        }

        if (index <= 0)
        {
            fragmentBlock.AddToRichTextControlAt(0, this);
        }
        else
        {
            fragmentBlock.AddToRichTextControlAt(index, this);
        }
#endif
    }

    private void ClearInternal()
    {
        foreach (FragmentBlock fragmentBlock in m_fragmentBlocks)
        {
            fragmentBlock.Dispose();
        }

        m_fragmentBlocks.Clear();

#if WINDOWS
        if (RichTextBlock is not null)
        {
            RichTextBlock.Blocks.Clear();
            RichTextBlock.UpdateLayout();
        }

        m_runToClickHandlerMap?.Clear();
        m_paragraphToHoverHandlerMap?.Clear();
#endif
    }

    private void RefreshLayoutInternal()
    {
#if WINDOWS
        if (RichTextBlock is null)
        {
            return;
        }

        RichTextBlock.InvalidateMeasure();
        RichTextBlock.UpdateLayout();
#endif
    }

    private void OnHandlerChangedInternal()
    {
#if WINDOWS
        try
        {
            m_runToClickHandlerMap ??= new Dictionary<Run, (Action<Run, Point>, bool)>();
            m_paragraphToHoverHandlerMap ??= new Dictionary<Paragraph, Action<Paragraph, bool>>();

            RichTextBlock? newRichTextBlock = Handler?.PlatformView as RichTextBlock;
            if (RichTextBlock is not null && RichTextBlock != newRichTextBlock)
            {
                // Clears the blocks, which disposes them, while the old RichTextBlock is still
                // set, so each TextFragment can unsubscribe its SizeChanged handler from that
                // view.
                ClearInternal(); // Must dispose data controls before remove handlers

                // Remove handlers for previous RichTextBlock
                RichTextBlock.RemoveHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerPressed));
                RichTextBlock.RemoveHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnPointerReleased));
                RichTextBlock.PointerMoved -= OnPointerMoved;
                RichTextBlock.PointerExited -= OnPointerExited;
            }

            RichTextBlock = newRichTextBlock;

            if (RichTextBlock is null)
            {
                return;
            }

            // Add handlers for new RichTextBlock
            RichTextBlock.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerPressed), true);
            RichTextBlock.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnPointerReleased), true);
            RichTextBlock.PointerMoved += OnPointerMoved;
            RichTextBlock.PointerExited += OnPointerExited;

            // Blocks added while no platform view existed were only kept in the list, so they are
            // attached to the new view here.
            foreach (FragmentBlock fragmentBlock in m_fragmentBlocks)
            {
                AddBlockInternal(fragmentBlock);
            }

            // Runs on every handler change that yields a view, so Initialized can fire more than
            // once.
            Initialize();
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on handler changed in RichTextControl");
        }
#endif
    }

#if WINDOWS
    public RichTextBlock? RichTextBlock { get; private set; }

    public RoutedEvent? OnPointerEnteredEvent { get; private set; }

    public void RegisterClick(Run run, Action<Run, Point> action, bool isLink)
    {
        // TryAdd keeps the first registration for a run. Both maps exist only after the first
        // handler change, so these calls need that to have happened.
        m_runToClickHandlerMap!.TryAdd(run, (action, isLink));
    }

    public void RegisterHover(Paragraph paragraph, Action<Paragraph, bool> action)
    {
        m_paragraphToHoverHandlerMap!.TryAdd(paragraph, action);
    }

    public bool IsLink(Run run)
    {
        // Any run with a click registration counts, whatever its isLink flag, so all of them get
        // the hand cursor.
        return m_runToClickHandlerMap!.ContainsKey(run);
    }

    public double CalculateWidth(TextElement textElement)
    {
        try
        {
            TextPointer textPointer = textElement.ElementStart;
            int elementLength = textElement.ElementEnd.Offset - textPointer.Offset;
            Windows.Foundation.Rect previousCharRect = textPointer.GetCharacterRect(LogicalDirection.Forward);
            double lineLength = 0;
            // Walks offsets 0 through elementLength inclusive, so the right edge of the last
            // character is counted. On one line, each step adds the distance between successive
            // Right edges. Example: rights of 10, 18 and 25 give 8 + 7 = 15.
            for (int i = 0; i <= elementLength; i++)
            {
                TextPointer currentPointer = textPointer.GetPositionAtOffset(i, LogicalDirection.Forward);
                Windows.Foundation.Rect currentCharRect = currentPointer.GetCharacterRect(LogicalDirection.Forward);
                if (previousCharRect.Top == currentCharRect.Top)
                {
                    lineLength += currentCharRect.Right - previousCharRect.Right;
                }
                else
                {
                    // When the next position wraps to a new line, the backward rect still sits at
                    // the end of the old line. Only the tail of the old line is added here, and
                    // measuring then continues from the new line.
                    Windows.Foundation.Rect backwardCharRect = currentPointer.GetCharacterRect(LogicalDirection.Backward);
                    lineLength += backwardCharRect.Right - previousCharRect.Right;
                }

                previousCharRect = currentCharRect;
            }

            return lineLength;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to calculate the width for TextElement");
        }

        return 0;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            PointerPoint pointerPoint = e.GetCurrentPoint(sender as UIElement);
            if (pointerPoint.Properties.IsLeftButtonPressed)
            {
                m_clickPosition = e.GetCurrentPoint(sender as UIElement)?.Position;
            }
            else if (pointerPoint.Properties.IsRightButtonPressed)
            {
                if (sender is RichTextBlock richTextBlock)
                {
                    m_clickPosition = null;
                    // A right-click selects the whole run only when it is registered with isLink
                    // true; it also drops any pending left-click, so a later release cannot fire
                    // an action.
                    if (richTextBlock.GetPositionFromPoint(pointerPoint.Position)?.Parent is Run run &&
                        m_runToClickHandlerMap!.TryGetValue(run, out (Action<Run, Point> action, bool isLink) click) &&
                        click.isLink)
                    {
                        richTextBlock.Select(run.ContentStart, run.ContentEnd);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on pointer pressed in RichTextControl");
        }
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            var endPosition = e.GetCurrentPoint(sender as UIElement)?.Position;
            // A click fires only if the release happens at exactly the press position. Any pointer
            // movement, or a right press that cleared m_clickPosition, skips the action.
            if (endPosition.HasValue && m_clickPosition == endPosition)
            {
                if (sender is not RichTextBlock richTextBlock)
                {
                    return;
                }

                TextPointer? textPointer = richTextBlock.GetPositionFromPoint(endPosition.Value);
                if (textPointer is not null)
                {
                    // Actions are looked up for any registered run, not only links. A run that
                    // lacks an entry does nothing.
                    if (textPointer.Parent is Run run && m_runToClickHandlerMap!.TryGetValue(run, out (Action<Run, Point> action, bool isLink) click))
                    {
                        click.action(run, new Point(endPosition.Value.X, endPosition.Value.Y));
                    }
                }
            }

            m_clickPosition = null;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on pointer released in RichTextControl");
        }
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            Windows.Foundation.Point point = e.GetCurrentPoint(RichTextBlock).Position;
            TextPointer textPointer = RichTextBlock!.GetPositionFromPoint(point);
            
            // Hand cursor for Run with a click handler
            if (textPointer.Parent is Run run && IsLink(run))
            {
                if (!RichTextBlock!.GetCursor().IsHandCursor())
                {
                    m_cursorChanged = true;
                    RichTextBlock.SetHandCursor();
                }
            }
            else if (m_cursorChanged)
            {
                RichTextBlock!.SetCursor(null);
                m_cursorChanged = false;
            }

            // Hover event for Paragraph
            for (TextElement? textElement = textPointer.Parent as TextElement; textElement is not null; textElement = textElement.ElementStart.Parent as TextElement)
            {
                if (textElement is Paragraph paragraph)
                {
                    // Same paragraph as the last move, so no enter or leave notification is raised
                    // again.
                    if (paragraph == m_hoverParagraph)
                    {
                        break;
                    }

                    // Reports leaving the previous paragraph before reporting entry into the new
                    // one.
                    if (m_hoverParagraph is not null && m_paragraphToHoverHandlerMap!.TryGetValue(m_hoverParagraph, out Action<Paragraph, bool>? action))
                    {
                        action(m_hoverParagraph, false);
                    }

                    m_hoverParagraph = paragraph;
                    if (paragraph is not null)
                    {
                        m_hoverParagraph = paragraph;
                        if (m_paragraphToHoverHandlerMap!.TryGetValue(paragraph, out action))
                        {
                            action(paragraph, true);
                        }
                    }

                    break;
                }

                if (textElement == textElement.ElementStart.Parent)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on pointer moved in RichTextControl");
        }
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        // m_hoverParagraph is reset only when a handler is found, so an unregistered paragraph
        // stays as the current hover.
        if (m_hoverParagraph is not null && m_paragraphToHoverHandlerMap!.TryGetValue(m_hoverParagraph, out Action<Paragraph, bool>? action))
        {
            action(m_hoverParagraph, false);
            m_hoverParagraph = null;
        }
    }
#endif
}
