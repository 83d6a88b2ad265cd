/*
 * Keeps a chat's messages as an observable list of sender groups for the UI, and handles link
 * opening, the participant menu and translation of groups. InitializeOnMainThread switches chats:
 * it saves which groups were translated, clears state, subscribes to MessagesChanged and queues
 * the chat's current messages. Change events from any thread add more messages to the queue and
 * post UpdateMessagesOnMainThread, which drains the queue and maps each message to an item view
 * model. Each item is either merged into the group before it or inserted as a new group in time
 * order, after which saved translations are reapplied to matching new groups. Translation acts on
 * a run made of a titled group and the untitled groups after it, and background work goes to the
 * shared Jobs collection.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Models;
using GalteVan.Communicator.Controls.RichText;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Anything that touches Groups must run on the main thread; only the message queue and the saved
/// translation map are concurrent collections. Dispose only detaches the chat event handler.
/// </summary>
public class ChatMessagesViewModel : IDisposable
{
    /// <summary>
    /// Services arrive through dependency injection, and the Jobs instance is the one registered
    /// under the UI jobs key. Each command is created once here and shared by all item and group
    /// view models, so a handler tells groups apart only by the argument it receives.
    /// </summary>
    public ChatMessagesViewModel(AttachmentService attachmentService,
                                 ChatService chatService,
                                 IFontManager fontManager,
                                 [FromKeyedServices(Constants.ServicesKeys.UIJobs)] Jobs jobs,
                                 ILogger<ChatMessagesViewModel> logger,
                                 PhotoService photoService,
                                 TranslateService translateService,
                                 StylesService stylesService,
                                 UserService userService,
                                 ChatParticipantMenuViewModel chatParticipantMenuViewModel,
                                 SendAttachmentsViewModel sendAttachmentsViewModel,
                                 TranslationLanguageChoiceViewModel translationLanguageChoiceViewModel)
    {
        m_attachmentService = attachmentService;
        m_chatService = chatService;
        m_jobs = jobs;
        FontManager = fontManager;
        m_logger = logger;
        m_photoService = photoService;
        m_translateService = translateService;
        m_userService = userService;

        // Groups and the queue start empty, and nothing is shown until InitializeOnMainThread
        // receives a chat.
        Groups = [];
        m_messageQueue = [];

        m_openLinkCommand = new Command<ClickArgs>(OnOpenLinkCommand);
        m_translatedMessagesDictionary = [];
        StylesService = stylesService;
        ChatParticipantMenuViewModel = chatParticipantMenuViewModel;
        SendAttachmentsViewModel = sendAttachmentsViewModel;
        m_groupHoverCommand = new Command<(ChatMessagesGroupViewModel, bool)>(OnGroupHoverCommand);
        m_translateCommand = new Command<(ChatMessagesGroupViewModel, bool)>(OnTranslateCommand);
        m_translateExpandCommand = new Command<(ChatMessagesGroupViewModel, Point)>(OnTranslateExpandCommand);
        TranslationLanguageChoiceViewModel = translationLanguageChoiceViewModel;
        BackgroundClickedCommand = new Command(OnBackgroundClickedCommand);
        // Item clicks in the language chooser are routed back here, because only this view model
        // tracks which group opened the chooser.
        TranslationLanguageChoiceViewModel.ItemClickedCommand = new Command<TranslationLanguageChoiceItemViewModel>(OnTranslationLanguageChoiceClickedCommand);
    }

    public ObservableCollection<ChatMessagesGroupViewModel> Groups { get; }

    public ChatParticipantMenuViewModel ChatParticipantMenuViewModel { get; }

    public SendAttachmentsViewModel SendAttachmentsViewModel { get; }

    public TranslationLanguageChoiceViewModel TranslationLanguageChoiceViewModel { get; }

    public ICommand BackgroundClickedCommand { get; }

    /// <summary>
    /// Popup placement adds ScrollPosition and subtracts ScrollY, so the view must keep both
    /// current for menus to appear under the pointer.
    /// </summary>
    public double ScrollY { get; set; }

    public Point ScrollPosition { get; set; }

    public Jobs Jobs => m_jobs;

    public ILogger Logger => m_logger;

    public IFontManager FontManager { get; }

    public StylesService StylesService { get; }

    /// <summary>
    /// Null when no chat is active.
    /// </summary>
    public long? ActiveChatId => m_activeChat?.Id;

    public void InitializeOnMainThread(ChatInfo activeChat)
    {
        try
        {
            // Groups is bound to the UI, so a call from a worker thread is refused and logged
            // rather than marshalled.
            if (!MainThread.IsMainThread)
            {
                m_logger?.LogError("Attempt to initialize 'ChatMessagesViewModel' on thread that is not Main.");
                return;
            }

            // Passing the chat already shown, or null twice in a row, leaves the groups and
            // translation state untouched.
            if (m_activeChat == activeChat)
            {
                return;
            }

            if (m_activeChat != null)
            {
                m_activeChat.MessagesChanged -= OnMessagesChanged;
                // Before the chat is left, each titled translated group is saved as the Index of
                // its first message plus its language, because the group view models are
                // discarded. A group without messages is saved under index 0.
                m_translatedMessagesDictionary[m_activeChat.Id] = Groups.Where(g => g.IsTranslated && g.IsTitleVisible)
                                                                        .Select(g => new TranslatedMessage(g.Messages.FirstOrDefault()?.Index ?? 0, g.LanguageCode))
                                                                        .ToArray();
            }

            // Queued messages from the old chat are dropped so they cannot show up in the new one.
            m_messageQueue.Clear();
            Groups.Clear();
            m_activeChat = activeChat;

            if (m_activeChat != null)
            {
                // Subscribing before the current messages are read means a change raised in
                // between is still queued rather than lost.
                m_activeChat.MessagesChanged += OnMessagesChanged;

                foreach (var chatMessage in activeChat.GetMessages())
                {
                    m_messageQueue.Enqueue(chatMessage);
                }

                UpdateMessagesOnMainThread();
            }

            // The participant menu is closed and the attachment panel is re-targeted even when
            // activeChat is null.
            ChatParticipantMenuViewModel.CloseMenu();
            SendAttachmentsViewModel.InitializeOnMainThread(m_activeChat);
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Error initializing 'ChatMessagesViewModel': {exception.Message}");
        }
    }

    /// <summary>
    /// Only detaches from the chat's event; groups and any work already handed to Jobs are left as
    /// they are.
    /// </summary>
    public void Dispose()
    {
        if (m_activeChat != null)
        {
            m_activeChat.MessagesChanged -= OnMessagesChanged;
        }
    }

    /// <summary>
    /// May run on any thread: the concurrent queue takes the messages, and the rebuild is posted to
    /// the main thread. Several posts can pile up, and a later one that finds the queue empty only
    /// marks the chat as read again.
    /// </summary>
    private void OnMessagesChanged(ChatMessage[] changedMessages)
    {
        foreach (var changedMessage in changedMessages)
        {
            m_messageQueue.Enqueue(changedMessage);
        }

        MainThread.BeginInvokeOnMainThread(UpdateMessagesOnMainThread);
    }

    /// <summary>
    /// Drains the queue in arrival order. FindIndexForNewGroup picks a slot by time, and each
    /// message either joins the group directly before that slot or becomes a new group there. New
    /// groups are then matched against saved translations, and their sender photos are loaded.
    /// </summary>
    private void UpdateMessagesOnMainThread()
    {
        if (!MainThread.IsMainThread)
        {
            m_logger?.LogError("Attempt to append messages in 'ChatMessagesViewModel' on thread that is not Main.");
            return;
        }

        if (m_activeChat == null) return;

        UILogger.LogDebug($"Chat #{m_activeChat?.Id}: update messages view, queueCount: {m_messageQueue.Count}");

        try
        {
            // This value is reset on each call, so GetTimeString treats the first new group of
            // each batch as starting a new date. Later groups in the batch compare against the
            // previous new group.
            var previousCreatedAt = DateTime.MinValue;
            var newGroups = new List<ChatMessagesGroupViewModel>();

            while (m_messageQueue.TryDequeue(out var message))
            {
                var messageItemViewModel = MapToItemViewModel(message);

                var index = FindIndexForNewGroup(message.CreatedAt);
                // previousGroup is the nearest titled group before the slot and decides the
                // sender. previousGroupLastMessage comes from the group directly before the slot,
                // which may be an untitled continuation of that titled group.
                var previousGroup = index > 0 ? FindPreviousGroupWithVisibleTitle(index) : null;
                var previousGroupLastMessage = index > 0 ? Groups[index - 1].Messages.LastOrDefault() : null;

                // A message merges when it has the same sender as the titled group and is less
                // than 20 seconds after, or not after, the last message of the group before the
                // slot. Example: with a last message at 12:00:00, a new one at 12:00:15 joins,
                // while one at 12:00:25 starts a new group.
                if (previousGroup?.UserId == messageItemViewModel.UserId &&
                    (previousGroupLastMessage?.CreatedAt >= messageItemViewModel.CreatedAt ||
                     previousGroupLastMessage?.CreatedAt.AddSeconds(20) > messageItemViewModel.CreatedAt))
                {
                    // The message goes into the group directly before the slot, which is not
                    // necessarily the titled one, and shares that group's hover command.
                    var groupBefore = Groups[index - 1];
                    messageItemViewModel.HoverCommand = groupBefore.HoverCommand;

                    // Scans from the newest message backwards. An equal CreatedAt is treated as an
                    // update of that message and replaced in place; otherwise the message is
                    // inserted after the first older one, which keeps the group sorted by time.
                    for (var i = groupBefore.Messages.Count - 1; i >= 0; i--)
                    {
                        var createdAt = groupBefore.Messages[i].CreatedAt;

                        if (createdAt == message.CreatedAt)
                        {
                            groupBefore.Messages[i] = messageItemViewModel;

                            if (messageItemViewModel.Attachments?.Any() is true)
                            {
                                m_jobs.Add("Attachments.InitializeAsync_1", Task.WhenAll(messageItemViewModel.Attachments.Select(a => a.InitializeAsync())));
                            }

                            break;
                        }

                        if (createdAt < message.CreatedAt)
                        {
                            groupBefore.Messages.Insert(i + 1, messageItemViewModel);

                            if (messageItemViewModel.Attachments?.Any() is true)
                            {
                                m_jobs.Add("Attachments.InitializeAsync_2", Task.WhenAll(messageItemViewModel.Attachments.Select(a => a.InitializeAsync())));
                            }

                            break;
                        }
                    }

                    // A group already shown translated has the new message translated too. The
                    // completed empty detection task makes TranslateMessagesItemAsync skip its
                    // source-language check.
                    if (groupBefore.IsTranslated)
                        m_jobs.Add("TranslateMessagesItemAsync", TranslateMessagesItemAsync(groupBefore, messageItemViewModel, Task.FromResult(string.Empty)));

                    continue;
                }

                // previousCreatedAt only advances when a new group is created, so merged messages
                // do not affect the time string of the next group.
                var newGroup = MapToGroupViewModel(m_jobs, message, messageItemViewModel, previousCreatedAt);
                messageItemViewModel.HoverCommand = newGroup.HoverCommand;
                previousCreatedAt = message.CreatedAt;

                // A new group from the same sender as the nearest titled group gets no header of
                // its own and visually continues that group. This covers messages that just missed
                // the 20-second merge window.
                if (newGroup.IsTitleVisible && index > 0 && newGroup.UserId == previousGroup?.UserId)
                {
                    newGroup.IsTitleVisible = false;
                }

                newGroups.Add(newGroup);
                Groups.Insert(index, newGroup);

                if (messageItemViewModel.Attachments?.Any() is true)
                {
                    m_jobs.Add("Attachments.InitializeAsync_3", Task.WhenAll(messageItemViewModel.Attachments.Select(a => a.InitializeAsync())));
                }
            }

            // Runs after every drain, even an empty one, so incoming messages are marked read only
            // while the window is active.
            MarkChatAsReadIfWindowActive();

            if (newGroups.Any())
            {
                // translatedMessages stays null if this chat was never left with translated
                // groups.
                m_translatedMessagesDictionary.TryGetValue(m_activeChat.Id, out var translatedMessages);
                foreach (var newGroup in newGroups)
                {
                    if (newGroup.IsTitleVisible)
                    {
                        var newGroupFirstMessageIndex = newGroup.Messages.FirstOrDefault()?.Index;
                        // On an array of structs, FirstOrDefault returns a default
                        // TranslatedMessage when nothing matches, and the default comparison
                        // filters that case out.
                        if (translatedMessages?.FirstOrDefault(t => t.MessageIndex == newGroupFirstMessageIndex) is
                            TranslatedMessage translatedMessage && translatedMessage != default)
                        {
                            newGroup.LanguageCode = translatedMessage.Language;
                            // Restoring the saved language and executing the group's translate
                            // command translates the group again, bringing back the state saved
                            // when the chat was left.
                            newGroup.TranslateCommand?.Execute(true);
                        }
                    }
                    else
                    {
                        // An untitled new group belongs to the nearest titled group above it. If
                        // that group is translated, executing its translate command again extends
                        // the translation to the newcomer.
                        var previousGroupWithVisibleTitle = Groups.TakeWhile(g => g != newGroup).Where(g => g.IsTitleVisible).LastOrDefault();
                        if (previousGroupWithVisibleTitle?.IsTranslated == true)
                        {
                            previousGroupWithVisibleTitle?.TranslateCommand?.Execute(true);
                        }
                    }
                }

                // Only titled groups show a photo, so only their photos are loaded.
                m_jobs.Add("UserPhotoViewModel.InitializeAsync", Task.WhenAll(newGroups.Where(g => g.IsTitleVisible).Select(m => m.UserPhotoViewModel.InitializeAsync())));
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Error appending messages: {exception.Message}");
        }
    }

    /// <summary>
    /// Repeated calls with the same value do nothing, and switching to active marks the current
    /// chat as read.
    /// </summary>
    public void SetWindowActive(bool isWindowActive)
    {
        if (m_isWindowActive == isWindowActive)
        {
            return;
        }

        m_isWindowActive = isWindowActive;

        MarkChatAsReadIfWindowActive();
    }

    private void MarkChatAsReadIfWindowActive()
    {
        if (m_isWindowActive && m_activeChat != null)
        {
            m_chatService.MarkChatAsRead(m_activeChat);
        }
    }

    /// <summary>
    /// Walks back from the end while the message is older than the first message of the group
    /// before the slot. The result is the slot right after the last group that starts at or before
    /// the message. Example: for groups starting at 10:00, 10:05 and 10:10, a message at 10:07
    /// gives index 2. An empty group compares as null, which ends the walk.
    /// </summary>
    private int FindIndexForNewGroup(DateTime messageCreatedAt)
    {
        if (Groups.Count == 0)
        {
            return 0;
        }

        var index = Groups.Count;
        var group = Groups[index - 1];

        while (index > 0 && messageCreatedAt < group.Messages.FirstOrDefault()?.CreatedAt)
        {
            index--;

            if (index > 0)
            {
                group = Groups[index - 1];
            }
        }

        return index;
    }

    /// <summary>
    /// Returns null when no group before index has a visible title.
    /// </summary>
    private ChatMessagesGroupViewModel FindPreviousGroupWithVisibleTitle(int index)
    {
        for (var i = index - 1; i >= 0; i--)
        {
            if (Groups[i].IsTitleVisible)
            {
                return Groups[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a group holding one message. A system message takes its user name and user id from
    /// the subject of the message, and a non-system message with user id 0 shows the current user's
    /// photo.
    /// </summary>
    private ChatMessagesGroupViewModel MapToGroupViewModel(Jobs jobs,
                                                           ChatMessage chatMessage,
                                                           ChatMessagesItemViewModel messageItemViewModel,
                                                           DateTime prevMessageCreatedAt)
    {
        var userName = chatMessage.AuthorName;
        var userId = GetMessageUserId(chatMessage);

        if (messageItemViewModel.IsSystemMessage)
        {
            userName = chatMessage.UserName;
        }

        var isCurrentUserPhoto = messageItemViewModel.UserId == 0 && !messageItemViewModel.IsSystemMessage;
        var newGroup = new ChatMessagesGroupViewModel(m_groupHoverCommand, m_translateCommand, m_translateExpandCommand)
        {
            UserId = userId,
            UserName = userName,
            TimeString = GetTimeString(chatMessage.CreatedAt, prevMessageCreatedAt)
        };

        newGroup.UserPhotoViewModel = new UserPhotoViewModel(jobs,
                                                             m_logger,
                                                             m_photoService,
                                                             isCurrentUserPhoto ? m_userService.CurrentUserId : userId);
        // Only a system message without a positive user id starts with its header hidden. Any
        // other new group starts titled, and UpdateMessagesOnMainThread may hide its header
        // afterwards.
        newGroup.IsTitleVisible = userId > 0 ||
                                  !messageItemViewModel.IsSystemMessage;
        newGroup.IsCurrentUser = userId == m_userService.CurrentUserId;
        newGroup.OnTitleClicked = OnUserTitleClicked;
        newGroup.Messages.Add(messageItemViewModel);

        return newGroup;
    }

    /// <summary>
    /// Leading and trailing CR, LF and spaces are trimmed before the text is split into plain and
    /// link fragments. Missing attachments become an empty array, while missing users leave
    /// ParticipantActions null.
    /// </summary>
    private ChatMessagesItemViewModel MapToItemViewModel(ChatMessage chatMessage)
    {
        var isSystemMessage = chatMessage.IsSystemMessage;
        var messageText = chatMessage.Message.Trim('\r', '\n', ' ');
        var userId = GetMessageUserId(chatMessage);

        return new ChatMessagesItemViewModel(ParseText(chatMessage.Index, messageText, isSystemMessage))
        {
            Attachments = chatMessage.Attachments?.Select(a => new ChatMessagesAttachmentViewModel(m_attachmentService, a, m_jobs, m_logger)).ToArray() ?? [],
            CreatedAt = chatMessage.CreatedAt,
            Index = chatMessage.Index,
            IsSystemMessage = isSystemMessage,
            OpenLinkCommand = m_openLinkCommand,
            ParticipantActions = chatMessage.Users?.Select(u => new ChatMessagesParticipantActionsViewModel
            {
                Id = u.Id,
                Name = u.Name,
                IsAdded = u.Action == ChatMessageUserAction.Added
            }).ToArray(),
            UserId = userId
        };
    }

    /// <summary>
    /// A system message is about another user, so its id is that user's; any other message uses the
    /// author id.
    /// </summary>
    private static long GetMessageUserId(ChatMessage chatMessage)
    {
        return chatMessage.IsSystemMessage ? chatMessage.UserId : chatMessage.AuthorId;
    }

    /// <summary>
    /// Acts on any clicked TextFragment whose text is not empty. The URL is passed through
    /// m_urlToOpen rather than a closure, so the main-thread callback opens whatever value the
    /// field holds when it runs.
    /// </summary>
    private void OnOpenLinkCommand(ClickArgs clickArgs)
    {
        if ((clickArgs?.InlineFragment as TextFragment) is { } textFragment &&
            !string.IsNullOrEmpty(textFragment.Text))
        {
            m_urlToOpen = textFragment.Text;
            m_jobs.Add("OnOpenLinkCommandAsync", MainThread.InvokeOnMainThreadAsync(OnOpenLinkCommandOnMainThreadAsync));
        }
    }

    private async Task OnOpenLinkCommandOnMainThreadAsync()
    {
        try
        {
            var url = m_urlToOpen;

            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // Launcher needs a scheme, so a bare www address gets https prefixed.
            if (url.StartsWith("www."))
            {
                url = "https://" + url;
            }

            // Failures are only logged; nothing here reports an error to the user.
            if (await Launcher.CanOpenAsync(url))
            {
                if (!await Launcher.OpenAsync(url).ConfigureAwait(false))
                {
                    m_logger?.LogError($"Chat #{m_activeChat?.Id}: Opening url in chat failed.");
                }
            }
            else
            {
                m_logger?.LogError($"Chat #{m_activeChat?.Id}: Can't open url in chat.");
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Chat #{m_activeChat?.Id}: Error opening link in chat: {exception.Message}");
        }
    }

    /// <summary>
    /// Splits the text at UrlRegex matches into alternating plain and link fragments, in order.
    /// Example: a 17-character text with one match at index 4 of length 9 gives plain [0,4), link
    /// [4,13) and plain [13,17). An empty text, or an exception, gives no fragments.
    /// </summary>
    private ChatMessagesTextFragmentViewModel[] ParseText(int messageIndex, string text, bool isSystemMessage)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                return [];
            }

            var fragments = new List<ChatMessagesTextFragmentViewModel>();
            var lastIndex = 0;

            foreach (Match match in UrlRegex.Matches(text))
            {
                if (match.Index > lastIndex)
                {
                    var nonLinkText = text.Substring(lastIndex, match.Index - lastIndex);

                    fragments.Add(new ChatMessagesTextFragmentViewModel
                    {
                        ClickCommand = m_openLinkCommand,
                        Text = nonLinkText,
                        IsLink = false,
                        IsSystemMessage = isSystemMessage
                    });
                }

                fragments.Add(new ChatMessagesTextFragmentViewModel
                {
                    ClickCommand = m_openLinkCommand,
                    Text = match.Value,
                    IsLink = true,
                    IsSystemMessage = isSystemMessage
                });

                lastIndex = match.Index + match.Length;
            }

            if (lastIndex < text.Length)
            {
                fragments.Add(new ChatMessagesTextFragmentViewModel
                {
                    ClickCommand = m_openLinkCommand,
                    Text = text.Substring(lastIndex),
                    IsLink = false,
                    IsSystemMessage = isSystemMessage
                });
            }

            return fragments.ToArray();
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Chat #{m_activeChat?.Id}: Error parsing message '{messageIndex}': {exception.Message}");
        }

        return [];
    }

    /// <summary>
    /// Day changes are checked on the raw dates against DateTime.UtcNow, while the printed time is
    /// local. Against a previous group on another day, a message from today shows "Today HH:mm", or
    /// just "HH:mm" when the batch had no previous group, and an older message shows the long
    /// English date plus the time. A message on the same day as the previous group shows only
    /// "HH:mm".
    /// </summary>
    private string GetTimeString(DateTime messageDateTime,
                                 DateTime prevMessageDateTime)
    {
        var messageTime = messageDateTime.ToLocalTime();

        if (messageDateTime.Date != prevMessageDateTime.Date)
        {
            if (messageDateTime.Date == DateTime.UtcNow.Date)
            {
                if (prevMessageDateTime != DateTime.MinValue)
                {
                    return $"Today {messageTime:HH:mm}";
                }

                return $"{messageTime:HH:mm}";
            }

            return $"{CalendarHelper.GetLongDateEnglishString(messageTime)} {messageTime:HH:mm}";
        }

        return $"{messageTime:HH:mm}";
    }

    /// <summary>
    /// Converts the click point into popup coordinates. Example: ScrollPosition (10, 50), a click
    /// at (30, 200) and ScrollY 120 give (40, 130).
    /// </summary>
    private void OnUserTitleClicked((long UserId, Point ClickPoint) obj)
    {
        var x = ScrollPosition.X + obj.ClickPoint.X;
        var y = ScrollPosition.Y + obj.ClickPoint.Y - ScrollY;
        ChatParticipantMenuViewModel.OpenMenu(new Point(x, y));
        ChatParticipantMenuViewModel.SetUserId(obj.UserId);
    }

    /// <summary>
    /// Hover state lives on the titled group at the head of a run, so hovering an untitled group is
    /// redirected to the nearest titled group above it. Only one group holds the hover state at a
    /// time: the previous one is cleared when another is hovered. An untranslated group is offered
    /// the currently selected language.
    /// </summary>
    private void OnGroupHoverCommand((ChatMessagesGroupViewModel GroupViewModel, bool IsHovered) tuple)
    {
        try
        {
            var hoveredGroup = tuple.GroupViewModel;

            if (!hoveredGroup.IsTitleVisible)
            {
                for (var i = Groups.IndexOf(hoveredGroup) - 1; i >= 0; i--)
                {
                    if (Groups[i].IsTitleVisible)
                    {
                        hoveredGroup = Groups[i];
                        break;
                    }
                }
            }

            if (hoveredGroup != m_translateProposalGroup && m_translateProposalGroup != null)
            {
                m_translateProposalGroup.IsHovered = false;
                m_translateProposalGroup = null;
            }

            if (hoveredGroup != null)
            {
                m_translateProposalGroup = hoveredGroup;
                m_translateProposalGroup.IsHovered = tuple.IsHovered;

                if (!m_translateProposalGroup.IsTranslated)
                {
                    m_translateProposalGroup.LanguageCode = m_translateService.GetSelectedLanguage().LanguageCode;
                }
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Error on group hover command");
        }
    }

    /// <summary>
    /// Hands the work to the jobs collection and runs it on the main thread, because it reads and
    /// changes Groups.
    /// </summary>
    private void OnTranslateCommand((ChatMessagesGroupViewModel group, bool isChecked) model)
    {
        m_jobs.Add("ChatMessagesViewModel.TranslateCommand", MainThread.InvokeOnMainThreadAsync(() => OnTranslateCommandAsync(model)));
    }

    /// <summary>
    /// Acts on the run made of the given group and the untitled groups after it. Checking joins all
    /// non-link, non-system original text in the run to detect one source language, marks each
    /// group as translated with the head group's language and translates the messages. Unchecking
    /// restores the selected language and cancels the translations.
    /// </summary>
    private async Task OnTranslateCommandAsync((ChatMessagesGroupViewModel group, bool isChecked) model)
    {
        try
        {
            var translationTasks = new List<Task>();
            var groupPosition = Groups.IndexOf(model.group);

            if (model.isChecked)
            {
                var sb = new StringBuilder();

                foreach (var group in Groups
                    .Skip(groupPosition)
                    .TakeWhile(g => g == model.group || !g.IsTitleVisible))
                {
                    foreach (var message in group.Messages)
                    {
                        if (message.TextFragments?.Count > 0)
                        {
                            foreach (var textFragment in message.GetOriginalTextFragments())
                            {
                                if (!textFragment.IsLink && !textFragment.IsSystemMessage)
                                    sb.AppendLine(textFragment.Text);
                            }
                        }
                    }
                }

                // Language detection runs once for the whole run, and every message translation
                // shares the task and awaits it later.
                var detectLanguageTask = m_translateService.DetectLanguageAsync(sb.ToString());

                foreach (var group in Groups
                    .Skip(groupPosition)
                    .TakeWhile(g => g == model.group || !g.IsTitleVisible))
                {
                    group.LanguageCode = model.group.LanguageCode;
                    group.IsTranslated = true;
                    foreach (var message in group.Messages)
                    {
                        if (message.TextFragments?.Count > 0)
                        {
                            foreach (var textFragment in message.TextFragments)
                            {
                                if (!textFragment.IsLink && !textFragment.IsSystemMessage)
                                    translationTasks.Add(TranslateMessagesItemAsync(model.group, message, detectLanguageTask));
                            }
                        }
                    }
                }

                await Task.WhenAll(translationTasks).ConfigureAwait(false);
            }
            else
            {
                foreach (var group in Groups
                    .Skip(groupPosition)
                    .TakeWhile(g => g == model.group || !g.IsTitleVisible))
                {
                    group.LanguageCode = m_translateService.GetSelectedLanguage().LanguageCode;
                    group.IsTranslated = false;
                    foreach (var message in group.Messages)
                    {
                        message.CancelTranslation();
                    }
                }
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Chat #{m_activeChat?.Id}: Error translating messages {model.group.UserId}, {model.group.TimeString}");
        }
    }

    /// <summary>
    /// Starts one translation per non-link original fragment into the group's language, then waits
    /// for language detection. If the translator reported a source other than the detected
    /// language, and the target is not that language, the fragment is translated again with the
    /// detected language as its source. Example: with the run detected as de, a fragment reported
    /// as en and a target of fr, the fragment is retranslated from de.
    /// </summary>
    private async Task TranslateMessagesItemAsync(ChatMessagesGroupViewModel group, ChatMessagesItemViewModel chatMessagesItemViewModel, Task<string> detectLanguageTask)
    {
        try
        {
            var translatedFragments = chatMessagesItemViewModel.GetOriginalTextFragments().ToArray();

            var tasks = new List<(int index, Task<(string TranslatedText, string SourceLanguage)> task)>();
            for (var i = 0; i < translatedFragments.Length; i++)
            {
                var textFragment = translatedFragments[i];
                if (!textFragment.IsLink)
                {
                    tasks.Add((i, m_translateService.TranslateAsync(textFragment.Text, group.LanguageCode)));
                }
            }

            var detectedLanguage = await detectLanguageTask.ConfigureAwait(false);
            await Task.WhenAll(tasks.Select(t => t.task)).ConfigureAwait(false);

            var messagesWithWrongLanguage = new List<(int index, Task<(string TranslatedText, string SourceLanguage)> task)>();
            // IsTranslated is checked after the awaits because translation may have been turned
            // off in the meantime. In that case the original fragments are written back unchanged.
            if (group.IsTranslated)
            {
                foreach (var (index, task) in tasks)
                {
                    if (!string.IsNullOrWhiteSpace(detectedLanguage) && task.Result.SourceLanguage != detectedLanguage && group.LanguageCode != detectedLanguage)
                        messagesWithWrongLanguage.Add((index, m_translateService.TranslateAsync(translatedFragments[index].Text, group.LanguageCode, detectedLanguage)));
                    else if (!string.IsNullOrEmpty(task.Result.TranslatedText))
                        translatedFragments[index] = new() { Text = task.Result.TranslatedText };
                }
            }

            await Task.WhenAll(messagesWithWrongLanguage.Select(m => m.task)).ConfigureAwait(false);

            if (group.IsTranslated)
            {
                foreach (var (index, task) in messagesWithWrongLanguage)
                {
                    if (!string.IsNullOrEmpty(task.Result.TranslatedText))
                        translatedFragments[index] = new() { Text = task.Result.TranslatedText };
                }
            }

            // Link fragments and empty translation results keep their original fragment in the
            // array that is set here.
            chatMessagesItemViewModel.SetTranslatedTextFragments(translatedFragments);
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Chat #{m_activeChat?.Id}: Error translating message {chatMessagesItemViewModel.Index}");
        }
    }

    /// <summary>
    /// Opens the language chooser at the click point shifted by ScrollY, and remembers the group
    /// that opened it, which stays expanded until a background click.
    /// </summary>
    private void OnTranslateExpandCommand((ChatMessagesGroupViewModel groupViewModel, Point position) model)
    {
        TranslationLanguageChoiceViewModel.Position = new NullablePoint(model.position.X, model.position.Y - ScrollY);
        TranslationLanguageChoiceViewModel.IsOpened = true;
        m_translateExpandedGroupViewModel = model.groupViewModel;
        model.groupViewModel.IsExpanded = true;
        TranslationLanguageChoiceViewModel.SetLanguage(m_translateService.GetSelectedLanguage().LanguageCode);
    }

    /// <summary>
    /// Closes the chooser and collapses the group that opened it.
    /// </summary>
    private void OnBackgroundClickedCommand(object obj)
    {
        try
        {
            TranslationLanguageChoiceViewModel.IsOpened = false;
            if (m_translateExpandedGroupViewModel is { } groupViewModel)
            {
                groupViewModel.IsExpanded = false;
                m_translateExpandedGroupViewModel = null;
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Chat #{m_activeChat?.Id}: Error on background clicked command");
        }
    }

    /// <summary>
    /// The chosen language becomes the global selection and the target of the group that opened the
    /// chooser, which is then translated into it.
    /// </summary>
    private void OnTranslationLanguageChoiceClickedCommand(TranslationLanguageChoiceItemViewModel languageViewModel)
    {
        try
        {
            m_translateService.SetSelectedLanguage(languageViewModel.LanguageCode);
            m_translateExpandedGroupViewModel.LanguageCode = languageViewModel.LanguageCode;
            m_translateExpandedGroupViewModel.TranslateCommand.Execute(true);
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Chat #{m_activeChat?.Id}: Error on translation language choice clicked command");
        }
    }

    private readonly TranslateService m_translateService;

    private readonly UserService m_userService;
    private readonly AttachmentService m_attachmentService;
    private readonly ChatService m_chatService;
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    private readonly PhotoService m_photoService;
    private readonly Command<ClickArgs> m_openLinkCommand;
    /// <summary>
    /// Holds saved translation state per chat id for the lifetime of this view model, so switching
    /// back to a chat restores its translated groups.
    /// </summary>
    private readonly ConcurrentDictionary<long, TranslatedMessage[]> m_translatedMessagesDictionary;
    /// <summary>
    /// Filled from event threads and drained only on the main thread.
    /// </summary>
    private readonly ConcurrentQueue<ChatMessage> m_messageQueue;

    /// <summary>
    /// Case-insensitive: a link starts at a word boundary with one of the listed prefixes and
    /// continues over the allowed URL characters.
    /// </summary>
    private static readonly Regex UrlRegex = new Regex(@"\b(www\.|ftp://|http://|https://|sip:|twx:|callto:|mailto:)[a-zA-Z0-9:/.\-_~+%'?=&#'*,;[\]^`{}|@()!$]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Identifies a translated group by the Index of its first message, because group view models
    /// do not survive a chat switch.
    /// </summary>
    private record struct TranslatedMessage(long MessageIndex, string Language)
    {
        public long MessageIndex { get; set; } = MessageIndex;

        public string Language { get; set; } = Language;
    }

    private ChatInfo m_activeChat;
    private string m_urlToOpen;
    private Command<(ChatMessagesGroupViewModel GroupViewModel, bool IsHovered)> m_groupHoverCommand;

    /// <summary>
    /// Starts as true, so messages are marked read until the view reports that the window is
    /// inactive.
    /// </summary>
    private bool m_isWindowActive = true;
    private Command<(ChatMessagesGroupViewModel GroupViewModel, bool IsChecked)> m_translateCommand;
    private Command<(ChatMessagesGroupViewModel GroupViewModel, Point Position)> m_translateExpandCommand;
    /// <summary>
    /// The titled group that currently holds the hover state.
    /// </summary>
    private ChatMessagesGroupViewModel m_translateProposalGroup;
    /// <summary>
    /// The group whose language chooser is open; a background click sets it back to null.
    /// </summary>
    private ChatMessagesGroupViewModel m_translateExpandedGroupViewModel;
}
