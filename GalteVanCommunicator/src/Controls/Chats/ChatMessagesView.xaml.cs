/*
 * Renders a chat's message groups into one shared rich text control, creating a
 * ChatMessagesGroupView for each ChatMessagesGroupViewModel in Groups, inside a scroll view that
 * the constructor builds. Rendering waits until three things hold: the view is loaded, the rich
 * text control is initialized and a ChatMessagesViewModel is the binding context. Each of the
 * three events calls RefreshView, which subscribes to Groups and rebuilds everything. After that,
 * groups appended at the end of Groups are added one by one, Reset clears, and any other change
 * triggers a full rebuild. Size changes scroll to the bottom and report the absolute position, and
 * scrolling reports ScrollY to the view model.
 */
using System.Collections.Specialized;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.Controls.BackgroundFrames;
using GalteVan.Communicator.Controls.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Models;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats;

public partial class ChatMessagesView : Grid
{
  /// <summary>
  /// Group views in Groups order; ClearState disposes each one before emptying the list.
  /// </summary>
  private readonly List<ChatMessagesGroupView> m_groupViews;
  private ChatMessagesViewModel? m_chatMessagesViewModel;
  /// <summary>
  /// Set once by InitializeLegacyScrollContainer; UpdateScroll does nothing while it is null.
  /// </summary>
  private ScrollView? m_legacyScrollView;
  /// <summary>
  /// Last seen height of messagesStack; OnSizeChanged only queues UpdateScroll when this differs.
  /// </summary>
  private double m_height;
  /// <summary>
  /// Last scroll offset requested, so the same ScrollToAsync is not queued twice; ClearState resets
  /// it to 0 so new content scrolls again.
  /// </summary>
  private double m_lastScroll;
  /// <summary>
  /// Keeps the CollectionChanged handler attached at most once, however often RefreshView runs.
  /// </summary>
  private bool m_isGroupsCollectionSubscribed;
  private bool m_isLoaded;

  public ChatMessagesView()
  {
    InitializeComponent();
    m_groupViews = new List<ChatMessagesGroupView>();
    Loaded += OnLoaded;
    Unloaded += OnUnloaded;
    // Needs messagesStack, so it must run after InitializeComponent.
    InitializeLegacyScrollContainer();

    // The menu gets the participant menu view model, or null when the binding context is not a
    // ChatMessagesViewModel.
    menuView.SetBinding(
      BindingContextProperty,
      static (ChatMessagesView view) => (view.BindingContext as ChatMessagesViewModel)?.ChatParticipantMenuViewModel,
      BindingMode.OneWay,
      source: this);

    AbsolutePositionBehavior behavior = new();
    behavior.SetBinding(
      BindingContextProperty,
      static (ChatMessagesView view) => view.BindingContext,
      BindingMode.OneWay,
      source: this);
    // The behavior's binding context mirrors this view's, so this getter starts from
    // ChatMessagesViewModel; the converter found under DefaultForNullConverter, if any, gets
    // NullablePoint(null, null) as its parameter.
    behavior.SetBinding(
      AbsolutePositionBehavior.AbsolutePositionProperty,
      static (ChatMessagesViewModel? viewModel) => viewModel?.ChatParticipantMenuViewModel.MenuPosition,
      BindingMode.OneWay,
      Application.Current.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter"),
      new NullablePoint(null, null));
    menuView.Behaviors.Add(behavior);

    // When the control is already initialized, CanRender counts it; otherwise rendering waits for
    // its Initialized event.
    if (!richTextControl.IsInitialized)
    {
      richTextControl.Initialized += OnRichTextControlInitialized;
    }
  }

  public ChatMessagesViewModel? ChatMessagesViewModel
  {
    get => m_chatMessagesViewModel;
  }

  private bool CanRender
  {
    get
    {
      // All three must hold; each is set by a different event, so whichever comes last triggers
      // the first render.
      return m_isLoaded && richTextControl.IsInitialized && m_chatMessagesViewModel != null;
    }
  }

  protected override void OnBindingContextChanged()
  {
    try
    {
      base.OnBindingContextChanged();

      // Reassigning the same context keeps the rendered state. Unsubscribing comes before the
      // field is replaced so the handler is detached from the old Groups.
      if (m_chatMessagesViewModel != BindingContext)
      {
        UnsubscribeFromMessageGroupsCollection();
        ClearState();

        if (BindingContext is ChatMessagesViewModel chatMessagesViewModel)
        {
          m_chatMessagesViewModel = chatMessagesViewModel;
          // Set before RefreshView because the group views render through this control.
          richTextControl.FontManager = chatMessagesViewModel.FontManager;
          richTextControl.Jobs = chatMessagesViewModel.Jobs;
          RefreshView();
        }
        else
        {
          m_chatMessagesViewModel = null;
        }
      }
      // Raised even when the context did not change.
      OnPropertyChanged(nameof(ChatMessagesViewModel));
    }
    catch (Exception ex)
    {
      m_chatMessagesViewModel?.Logger?.LogError(ex, $"Error processing OnBindingContextChanged in ChatMessagesView: {ex.Message}");
    }
  }

  private void ClearState()
  {
    foreach (var group in m_groupViews)
    {
      group.Dispose();
    }
    m_groupViews.Clear();

    // Clearing is only attempted on an initialized control; the group views are still disposed
    // either way.
    if (richTextControl.IsInitialized)
    {
      richTextControl.Clear();
    }
    m_lastScroll = 0;
  }

  private void SubscribeToMessageGroupsCollection()
  {
    if (m_chatMessagesViewModel == null || m_isGroupsCollectionSubscribed)
    {
      return;
    }
    m_chatMessagesViewModel.Groups.CollectionChanged += OnMessageGroupsCollectionChanged;
    m_isGroupsCollectionSubscribed = true;
  }

  private void UnsubscribeFromMessageGroupsCollection()
  {
    if (m_chatMessagesViewModel == null || !m_isGroupsCollectionSubscribed)
    {
      return;
    }
    m_chatMessagesViewModel.Groups.CollectionChanged -= OnMessageGroupsCollectionChanged;
    m_isGroupsCollectionSubscribed = false;
  }

  private void RefreshView()
  {
    if (!CanRender)
    {
      return;
    }
    SubscribeToMessageGroupsCollection();
    FullUpdateView();
  }

  private void OnMessageGroupsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    // Changes raised off the main thread are logged and dropped, not marshalled.
    if (!MainThread.IsMainThread)
    {
      m_chatMessagesViewModel?.Logger?.LogError(
        $"Attempt to process {nameof(OnMessageGroupsCollectionChanged)} in ChatMessagesView on thread that is not Main.");
      return;
    }
    if (!CanRender)
    {
      return;
    }

    try
    {
      richTextControl.BatchEdit(() =>
      {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
          // Only a true append is rendered incrementally: with Groups at 5 after adding 2 at index
          // 3, 3 + 2 = 5, so both are added. An insert at index 1 gives 1 + 2 ≠ 5 and falls back
          // to a full rebuild.
          if (e.NewStartingIndex + e.NewItems!.Count == m_chatMessagesViewModel!.Groups.Count)
          {
            for (int index = 0; index < e.NewItems.Count; ++index)
            {
              if (e.NewItems[index] is ChatMessagesGroupViewModel groupViewModel)
              {
                AddViewForGroup(groupViewModel);
              }
            }
          }
          else
          {
            m_chatMessagesViewModel.Logger?.LogWarning(
              $"Groups came in incorrect order: " +
              $"NewStartingIndex={e.NewStartingIndex}, Count={e.NewItems.Count}, " +
              $"Groups.Count={m_chatMessagesViewModel.Groups.Count}.");
            FullUpdateView();
          }
        }
        else if (e.Action == NotifyCollectionChangedAction.Reset)
        {
          // Reset only clears; nothing is re-rendered until later adds or a refresh.
          ClearState();
        }
        else
        {
          m_chatMessagesViewModel!.Logger?.LogWarning(
            $"Action '{e.Action}' is unexpected in ObservableCollection<ChatMessagesGroupViewModel> in '{nameof(ChatMessagesView)}'.");
          FullUpdateView();
        }
      }, false);
    }
    catch (Exception ex)
    {
      m_chatMessagesViewModel!.Logger?.LogError(ex, $"Error processing groups collection changed in ChatMessagesView: {ex.Message}");
    }
  }

  private void FullUpdateView()
  {
    try
    {
      if (!CanRender)
      {
        return;
      }
      richTextControl.BatchEdit(() =>
      {
        // Clearing happens inside the same batch as re-adding, so the control is rebuilt in one
        // edit.
        ClearState();
        foreach (var groupViewModel in m_chatMessagesViewModel!.Groups)
        {
          AddViewForGroup(groupViewModel);
        }
      }, true);
      UILogger.LogDebug($"Chat #{m_chatMessagesViewModel!.ActiveChatId}: full messages view update");
    }
    catch (Exception ex)
    {
      m_chatMessagesViewModel!.Logger?.LogError(ex, $"Error full updating view in ChatMessagesView: {ex.Message}");
    }
  }

  private void AddViewForGroup(ChatMessagesGroupViewModel groupViewModel)
  {
    var groupView = new ChatMessagesGroupView(
      richTextControl, groupViewModel, m_chatMessagesViewModel!.StylesService, m_chatMessagesViewModel!.Logger);
    // Appending keeps m_groupViews in the same order as Groups.
    m_groupViews.Add(groupView);
    groupView.Render();
  }

  private void OnSizeChanged(object? sender, EventArgs e)
  {
    try
    {
      if (m_height != messagesStack.Height)
      {
        m_height = messagesStack.Height;
        // Dispatch queues the scroll to run later on the UI thread instead of inside this handler.
        Dispatcher.Dispatch(UpdateScroll);
      }

      // When the size of the control has changed, the coordinates of the control on the screen may have also changed.
      // Let's inform the ViewModel about this and let it decide what to do.
      if (BindingContext is ChatMessagesViewModel chatMessagesViewModel)
      {
        // The position is pushed on every size change, even when the height did not change.
        chatMessagesViewModel.ScrollPosition = this.AbsolutePosition();
      }
    }
    catch (Exception ex)
    {
      UILogger.LogError(ex, "Failed on size change in ChatMessagesView");
    }
  }

  private void UpdateScroll()
  {
    if (m_legacyScrollView == null || m_chatMessagesViewModel == null)
    {
      return;
    }

    // Offset that puts the bottom of the stack at the bottom of the view: height 1200, vertical
    // margin 20 and view height 600 give 620.
    var newScroll = messagesStack.Height + messagesStack.Margin.VerticalThickness - Height;
    // Skips the request if the view is already there or the same target was already requested.
    if (newScroll != m_legacyScrollView.ScrollY && newScroll != m_lastScroll)
    {
      m_lastScroll = newScroll;
      // The job key includes the target offset, so each distinct scroll is registered under its
      // own name.
      m_chatMessagesViewModel!.Jobs.Add($"ChatMessagesRichTextView.{nameof(m_legacyScrollView.ScrollToAsync)}_{newScroll}",
        m_legacyScrollView.ScrollToAsync(0d, newScroll, false));
    }
  }

  private void OnScrollViewScrolled(object? sender, ScrolledEventArgs e)
  {
    try
    {
      if (BindingContext is ChatMessagesViewModel chatMessagesViewModel)
      {
        chatMessagesViewModel.ScrollY = e.ScrollY;
      }
    }
    catch (Exception ex)
    {
      UILogger.LogError(ex, "Failed on ScrollView scrolled in ChatMessagesView");
    }
  }

  private void InitializeLegacyScrollContainer()
  {
    if (m_legacyScrollView != null)
    {
      return;
    }

    if (messagesStack.RowDefinitions.Count > 0)
    {
      // An Auto first row lets the stack grow with its content, so the ScrollView has something to
      // scroll.
      messagesStack.RowDefinitions[0].Height = GridLength.Auto;
    }

    // The stack leaves the grid before becoming the ScrollView's content, because a view can have
    // only one parent.
    Children.Remove(messagesStack);
    m_legacyScrollView = new ScrollView
    {
      Content = messagesStack
    };
    m_legacyScrollView.Scrolled += OnScrollViewScrolled;
    Children.Add(m_legacyScrollView);
  }

  private void OnRichTextControlInitialized()
  {
    RefreshView();
  }

  private void OnLoaded(object? sender, EventArgs e)
  {
    m_isLoaded = true;
    RefreshView();
  }

  private void OnUnloaded(object? sender, EventArgs e)
  {
    // Unloading detaches from Groups and disposes the group views; a later Loaded rebuilds them
    // through RefreshView.
    m_isLoaded = false;
    UnsubscribeFromMessageGroupsCollection();
    ClearState();
  }
}
