/*
 * Builds the desktop chat window as a two-column grid, with the opened-chat list on the left and
 * the active chat on the right, and an add-participants panel layered above both. The constructor
 * sets up bindings, window events and keyboard shortcuts, then points the typing-focus redirect at
 * the message editor. Property changes on the add-participants view model are posted to the main
 * thread, where the panel is shown or hidden and typing is redirected between the participant
 * filter and the message editor. Window moves and resizes are copied into the view model and
 * saved. Dropped files and clipboard pastes go into the active chat, and background tasks are
 * handed to the shared Jobs instance.
 */
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.Controls.BackgroundFrames;
using GalteVan.Communicator.Controls.Chats;
using GalteVan.Communicator.VirtualWindows;

namespace GalteVan.Communicator.Pages;

/// <summary>Окно чата</summary>
public class ChatWindowPage : WindowPage
{
    private readonly ClipboardService m_clipboardService;
    private readonly DragAndDropService m_dragAndDropService;
    private readonly Jobs m_jobs;
    private readonly ChatWindowPageViewModel m_viewModel;
    /// <summary>
    /// Column 0 is fixed at 324 units, the same width the add-participants panel takes in
    /// chat-creation mode, so that panel exactly covers the chat list.
    /// </summary>
    private GridWithClickableLayout m_mainGrid;
    private ChatView m_chatView;
    private ChatAddParticipantsWithContactsView m_addParticipantsView;
    /// <summary>
    /// Only one of its TargetEditor and TargetEntry is set after each panel transition, so
    /// keystrokes go either to the message editor or to the participant filter.
    /// </summary>
    private TypingFocusBehavior m_typingFocusBehavior;

    /// <summary>Конструктор</summary>
    public ChatWindowPage(ChatWindowPageViewModel viewModel, ClipboardService clipboardService,
        DragAndDropService dragAndDropService, Jobs jobs)
    {
        BindingContext = viewModel;
        m_clipboardService = clipboardService;
        m_viewModel = viewModel;
        m_dragAndDropService = dragAndDropService;
        m_jobs = jobs;
        // Order matters: InitializePageProperties creates m_typingFocusBehavior,
        // AddMainGridWithClickableLayout creates the grid that AddChildrenViews fills, and
        // AddChildrenViews creates m_chatView; the lines below dereference both.
        InitializePageProperties();
        AddMainGridWithClickableLayout();
        AddChildrenViews();

        // Routes typing to the message editor. The redirect instance is kept in
        // m_typingFocusBehavior and retargeted between the editor and the participant filter.
        m_typingFocusBehavior.TargetEditor = m_chatView.ChatMessageFormView.MessageEditor;

        // The handler reacts to every property name, so
        // ProcessAddChatParticipantsViewIsVisibleChanged decides from the current view model and
        // UI state whether anything needs to change.
        m_viewModel.DesktopAddChatParticipantsViewModel.PropertyChanged += OnAddChatParticipantsViewModelPropertyChanged;
    }

    private void InitializePageProperties()
    {
        Title = "Chats";

        Moved += OnMoved;
        Opening += OnOpening;
        SizeChanged += OnSizeChanged;

        WindowActivationChanged += OnWindowActivationChanged;

        WindowMinimumSize = new WindowSize(600, 400, 1, 0, 0);

        // IsOpened is bound two-way to IsVisible, so opening or closing the window updates the
        // view model and the view model can open or close the window.
        this.SetBinding(MinimizeOnOpenProperty, static (ChatWindowPageViewModel vm) => vm.MinimizeOnOpen, BindingMode.OneWay);
        this.SetBinding(IsOpenedProperty, static (ChatWindowPageViewModel vm) => vm.IsVisible, BindingMode.TwoWay);
        m_viewModel.BringToFront += OnBringToFront;
        m_viewModel.FlashWindow += OnFlashWindow;

        m_typingFocusBehavior = new TypingFocusBehavior();
        Behaviors.Add(m_typingFocusBehavior);
    }

    private void AddMainGridWithClickableLayout()
    {
        // The star column takes whatever width is left after the 324-unit list column.
        m_mainGrid = new GridWithClickableLayout { ColumnDefinitions = [new ColumnDefinition(324), new ColumnDefinition(GridLength.Star)] };
        m_mainGrid.Behaviors.Add(CreateKeyboardAcceleratorBehavior("v", KeyboardAcceleratorModifiers.Ctrl, OnPressedCtrlV));
        m_mainGrid.Behaviors.Add(CreateKeyboardAcceleratorBehavior("Escape", KeyboardAcceleratorModifiers.None, OnPressedEscape));
        m_mainGrid.Behaviors.Add(CreateKeyboardAcceleratorBehavior("Space", KeyboardAcceleratorModifiers.Ctrl, OnPressedCtrlSpace));
        m_mainGrid.Behaviors.Add(CreateKeyboardAcceleratorBehavior("w", KeyboardAcceleratorModifiers.Ctrl, OnPressedCtrlW));
        m_mainGrid.Behaviors.Add(CreateKeyboardAcceleratorBehavior("Tab", KeyboardAcceleratorModifiers.Ctrl, OnPressedCtrlTab));
        // Ctrl+Tab and Ctrl+Shift+Tab are separate accelerators with different modifier sets,
        // mapped to next and previous chat.
        m_mainGrid.Behaviors.Add(CreateKeyboardAcceleratorBehavior("Tab", KeyboardAcceleratorModifiers.Ctrl | KeyboardAcceleratorModifiers.Shift, OnPressedCtrlShiftTab));

        DropGestureRecognizer dropGestureRecognizer = new() { AllowDrop = true };

        dropGestureRecognizer.Drop += OnDrop;
        m_mainGrid.GestureRecognizers.Add(dropGestureRecognizer);

        // ClickableLayout is the background layer shown behind the sliding panel; a click on it
        // reaches OnBackgroundClicked through the Show call.
        m_mainGrid.ClickableLayout.BackgroundColor = Application.Current.Resources.TryGetOrDefault<Color>("MainGray");
        m_mainGrid.ClickableLayout.EnableAnimation(0.2f, 100, m_jobs);

        Content = m_mainGrid;
    }

    private void AddChildrenViews()
    {
        OpenedChatListView openedChatListView = new(m_viewModel.OpenedChatListViewModel);
        m_mainGrid.Add(openedChatListView);

        ContentView chatListSeparator = new()
        {
            Background = Application.Current.Resources.TryGetOrDefault<Color>("TablesSeparator"),
            WidthRequest = 1,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.End
        };

        // No column is given, so the 1-unit separator sits in column 0 and, being end-aligned,
        // draws the line between the list and the chat.
        m_mainGrid.Add(chatListSeparator);

        GridWithClickableLayout chatContainer = new();
        m_chatView = new ChatView(m_viewModel.ActiveChatViewModel);
        chatContainer.Add(m_chatView);
        m_mainGrid.Add(chatContainer, 1);

        // ZIndex 21 keeps the panel above the list and chat; its top border uses 22 to stay above
        // the panel.
        m_addParticipantsView = new ChatAddParticipantsWithContactsView()
        {
            HorizontalOptions = LayoutOptions.End,
            IsVisible = false,
            ZIndex = 21
        };

        ConfigureAddParticipantsViewLayout();

        // Binding through the page's own BindingContext lets the panel follow if the page's
        // context is replaced; the cast gives null when the context is not a
        // ChatWindowPageViewModel.
        m_addParticipantsView.SetBinding(BindableObject.BindingContextProperty, static (ChatWindowPage page) => (page.BindingContext as ChatWindowPageViewModel)?.DesktopAddChatParticipantsViewModel, source: this);
        m_mainGrid.Add(m_addParticipantsView, GetAddParticipantsViewColumn());

        ContentView addParticipantsViewBorder = new()
        {
            Background = Application.Current.Resources.TryGetOrDefault<Color>("TablesSeparator"),
            HeightRequest = 1,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
            ZIndex = 22
        };

        m_mainGrid.Add(addParticipantsViewBorder, 0);
        // The top border spans both columns, so it covers the panel in either of its column
        // positions.
        Grid.SetColumnSpan(addParticipantsViewBorder, 2);
    }

    /// <summary>
    /// Creation mode: column 0, Fill, width 324, TranslationX 0, so the panel covers the chat list
    /// in place. Otherwise: column 1, End, width 284, TranslationX 284, which pushes it just past
    /// the right edge, ready to slide in.
    /// </summary>
    private void ConfigureAddParticipantsViewLayout()
    {
        m_addParticipantsView.HorizontalOptions = m_viewModel.IsCreatingChat
            ? LayoutOptions.Fill
            : LayoutOptions.End;

        m_addParticipantsView.WidthRequest = GetAddParticipantsViewWidth();
        m_addParticipantsView.TranslationX = m_viewModel.IsCreatingChat
            ? 0
            : GetAddParticipantsViewHiddenTranslationX();
        Grid.SetColumn(m_addParticipantsView, GetAddParticipantsViewColumn());
    }

    private int GetAddParticipantsViewColumn()
    {
        return m_viewModel.IsCreatingChat
            ? 0
            : 1;
    }

    /// <summary>
    /// The hidden offset is one full panel width away from the visible position: -324 (left) in
    /// creation mode and +284 (right) otherwise. Only the non-creation hide path animates to it.
    /// </summary>
    private double GetAddParticipantsViewHiddenTranslationX()
    {
        double viewWidth = GetAddParticipantsViewWidth();

        return m_viewModel.IsCreatingChat
            ? -viewWidth
            : viewWidth;
    }

    private double GetAddParticipantsViewWidth()
    {
        return m_viewModel.IsCreatingChat
            ? 324
            : 284;
    }

    /// <summary>
    /// Each accelerator wraps the action in a parameterless Command.
    /// </summary>
    private KeyboardAcceleratorBehavior CreateKeyboardAcceleratorBehavior(string key, KeyboardAcceleratorModifiers modifiers, Action onCommand)
    {
        return new KeyboardAcceleratorBehavior
        {
            Command = new Command(onCommand),
            KeyboardAccelerator = new KeyboardAccelerator
            {
                Key = key,
                Modifiers = modifiers
            }
        };
    }

    private void OnAddChatParticipantsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Posting to the main thread keeps the layout, animation and focus changes on the UI
        // thread whatever thread raised the notification.
        MainThread.BeginInvokeOnMainThread(ProcessAddChatParticipantsViewIsVisibleChanged);
    }

    private void ProcessAddChatParticipantsViewIsVisibleChanged()
    {
        try
        {
            // Shows the panel when the view model wants it and either the background layer is not
            // yet up (slide-in mode) or chat-creation mode is active.
            if (m_viewModel.DesktopAddChatParticipantsViewModel.IsVisible
                && (!m_mainGrid.ClickableLayout.IsVisible
                    || m_viewModel.IsCreatingChat))
            {
                ConfigureAddParticipantsViewLayout();

                // In creation mode there is no background layer and no slide; the panel appears in
                // place over the chat list.
                if (!m_viewModel.IsCreatingChat)
                    m_mainGrid.ClickableLayout.Show(null, OnBackgroundClicked);

                m_addParticipantsView.IsVisible = true;

                if (!m_viewModel.IsCreatingChat)
                {
                    // Slides from the hidden offset set by ConfigureAddParticipantsViewLayout to 0
                    // over 100 ms.
                    m_jobs.Add("ChatWindowPage.ProcessAddChatParticipantsViewIsVisibleChanged.TranslateToAsync_1", m_addParticipantsView.TranslateToAsync(0, 0, 100));
                }

                m_addParticipantsView.ChatAddParticipantsView.FilterEntry.Focus();
                // The editor target is cleared before the entry target is set, so typing goes only
                // to the filter.
                m_typingFocusBehavior.TargetEditor = null;
                m_typingFocusBehavior.TargetEntry = m_addParticipantsView.ChatAddParticipantsView.FilterEntry;
            }
            else if (!m_viewModel.DesktopAddChatParticipantsViewModel.IsVisible
                && (m_mainGrid.ClickableLayout.IsVisible || m_addParticipantsView.IsVisible))
            {
                // This branch is reached only when the view model says hidden and the background
                // layer or panel is still visible, so a repeated hide notification does nothing.
                // Creation mode hides at once; otherwise the background layer goes away and the
                // panel slides out.
                if (m_viewModel.IsCreatingChat)
                {
                    m_addParticipantsView.IsVisible = false;
                }
                else
                {
                    m_mainGrid.ClickableLayout.Hide();
                    m_jobs.Add("ChatWindowPage.ProcessAddChatParticipantsViewIsVisibleChanged.HideAddParticipantsViewAsync", HideAddParticipantsViewAsync());
                }

                m_chatView.ChatMessageFormView.MessageEditor.Focus();
                m_typingFocusBehavior.TargetEntry = null;
                // Hands typing back to the message editor, mirroring the show branch.
                m_typingFocusBehavior.TargetEditor = m_chatView.ChatMessageFormView.MessageEditor;
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed to process add participants view is visible changed in chat window page");
        }
    }

    private async Task HideAddParticipantsViewAsync()
    {
        try
        {
            await m_addParticipantsView.TranslateToAsync(
                GetAddParticipantsViewHiddenTranslationX(),
                0,
                100);

            // Visibility is dropped only after the slide completes, so the panel stays drawn
            // during the animation.
            m_addParticipantsView.IsVisible = false;
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed to hide add participants view in ChatWindowPage");
        }
    }

    private void OnBackgroundClicked()
    {
        // Closing the view model raises PropertyChanged, which drives the actual hide.
        m_viewModel.DesktopAddChatParticipantsViewModel.Close();
    }

    private void OnDrop(object sender, DropEventArgs e)
    {
        // Drop handlers cannot await, so the task is tracked by Jobs.
        m_jobs.Add("ProcessDropAsync", ProcessDropAsync(e));
    }

    private async Task ProcessDropAsync(DropEventArgs e)
    {
        try
        {
            IReadOnlyCollection<BusinessLogic.Models.ClipboardFile> droppedFiles = await m_dragAndDropService.GetDroppedFileAsync(e).ConfigureAwait(false);

            m_viewModel.ActiveChatViewModel.ChatMessagesViewModel.SendAttachmentsViewModel.AddSendingFiles(droppedFiles);
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed to process drop in ChatWindowPage");
        }
    }

    private void OnMoved(object sender, EventArgs e)
    {
        try
        {
            if (!CanSavePosition) return;

            m_viewModel.WindowPosition = GetPosition();
            m_viewModel.SavePosition();
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on move in ChatWindowPage");
        }
    }

    private void OnOpening(object sender, WindowPageOpeningEventArgs args)
    {
        try
        {
            // The saved size and position are handed to the opening window so it reappears where
            // it was left.
            args.Size = m_viewModel.WindowSize;
            args.Position = m_viewModel.WindowPosition;
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on opening in ChatWindowPage");
        }
    }

    private void OnSizeChanged(object sender, EventArgs e)
    {
        try
        {
            // Focus is reset before the save guard, so it happens on every resize; the
            // null-conditionals allow for SizeChanged firing before AddChildrenViews has assigned
            // m_chatView.
            m_chatView?.ChatMessageFormView?.MessageEditor?.Focus();

            if (!CanSavePosition) return;

            m_viewModel.WindowSize = GetSize();
            m_viewModel.SavePosition();
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on size change in ChatWindowPage");
        }
    }

    private void OnBringToFront()
    {
        MainThread.BeginInvokeOnMainThread(BringToFront);
        // This runs right away on the calling thread, before either posted call.
        DisplayHelper.Info = null;

        MainThread.BeginInvokeOnMainThread(InitializeMainWindowBounds);
    }

    private void OnWindowActivationChanged(bool isActive)
    {
        m_viewModel.ActiveChatViewModel.ChatMessagesViewModel.SetWindowActive(isActive);
    }

    /// <summary>
    /// Does nothing if the window, its handler or its virtual view is missing or not a BaseWindow.
    /// </summary>
    private void InitializeMainWindowBounds()
    {
        (Window?.Handler?.VirtualView as BaseWindow)?.InitializeBounds("main window");
    }

    private void OnFlashWindow()
    {
        MainThread.BeginInvokeOnMainThread(FlashWindow);
    }

    private void PasteFromClipboard()
    {
        try
        {
            // Text takes priority: if there is text it goes to the editor, and any other clipboard
            // content goes to the attachments paste command.
            if (m_clipboardService.HasText())
            {
                m_jobs.Add("ChatWindowPage", PasteClipboardTextAsync());
            }
            else
            {
                m_viewModel?.ActiveChatViewModel?.ChatMessagesViewModel?.SendAttachmentsViewModel?.PasteFromClipboardCommand.Execute(null);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on paste from clipboard command in chat window page");
        }
    }

    private async Task PasteClipboardTextAsync()
    {
        try
        {
            // Text is pasted only into a focused message editor; otherwise it is dropped.
            if (m_chatView?.ChatMessageFormView?.MessageEditor?.IsFocused != true)
                return;

            string text = await m_clipboardService.GetTextAsync();

            m_chatView.ChatMessageFormView.PasteText(text);
            m_chatView.Focus();
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed to paste text from clipboard in chat window page");
        }
    }

    private void OnPressedCtrlV()
    {
        // Ctrl+V, Ctrl+Tab, Ctrl+Shift+Tab and Ctrl+W are ignored while the add-participants panel
        // is open.
        if (!m_viewModel.DesktopAddChatParticipantsViewModel.IsVisible)
        {
            PasteFromClipboard();
        }
    }

    private void OnPressedCtrlSpace()
    {
        // Ctrl+Space toggles the panel: it closes it if it is open, otherwise it asks the active
        // chat header to open it.
        if (m_viewModel.DesktopAddChatParticipantsViewModel.IsVisible)
        {
            m_viewModel.DesktopAddChatParticipantsViewModel.Close();
        }
        else
        {
            m_viewModel?.ActiveChatViewModel.ChatHeaderViewModel.OpenAddParticipantsViewCommand?.Execute(null);
        }
    }

    private void OnPressedCtrlShiftTab()
    {
        if (!m_viewModel.DesktopAddChatParticipantsViewModel.IsVisible)
        {
            m_viewModel?.OpenedChatListViewModel?.GoToPreviousChatCommand?.Execute(null);
        }
    }

    private void OnPressedCtrlTab()
    {
        if (!m_viewModel.DesktopAddChatParticipantsViewModel.IsVisible)
        {
            m_viewModel?.OpenedChatListViewModel?.GoToNextChatCommand?.Execute(null);
        }
    }

    private void OnPressedCtrlW()
    {
        if (!m_viewModel.DesktopAddChatParticipantsViewModel.IsVisible)
        {
            // The active chat is passed as the command parameter, so Ctrl+W closes the chat being
            // viewed.
            m_viewModel?.OpenedChatListViewModel?.CloseChatCommand?.Execute(m_viewModel.ActiveChatViewModel.ActiveChat);
        }
    }

    private void OnPressedEscape()
    {
        // Escape closes the panel first; only when the panel is closed does it clear the chat-list
        // text.
        if (m_viewModel.DesktopAddChatParticipantsViewModel.IsVisible)
        {
            m_viewModel.DesktopAddChatParticipantsViewModel.Close();
        }
        else
        {
            m_viewModel.OpenedChatListViewModel.ClearTextCommand.Execute(null);
        }
    }
}
