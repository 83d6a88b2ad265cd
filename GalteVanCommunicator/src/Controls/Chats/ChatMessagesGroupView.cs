using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Extensions;
using GalteVan.Communicator.Controls.RichText;
using GalteVan.Communicator.BusinessLogic.Extensions;
#if WINDOWS
using Microsoft.UI.Text;
#endif

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Отвечает за отображение группы сообщений чата.
/// </summary>
internal class ChatMessagesGroupView : IDisposable
{
    #region Поля

    /// <summary>
    /// Основной контрол рендеринга, в котором отображается View.
    /// </summary>
    private readonly RichTextControl m_richTextControl;
    /// <summary>
    /// Загрузчик стилей.
    /// </summary>
    private readonly StylesService m_stylesService;
    private readonly ILogger m_logger;
    private readonly ChatMessagesGroupViewModel m_groupViewModel;
    private readonly List<IChatMessagesBaseView> m_messagesViews;
    private bool m_isMessagesCollectionSubscribed;
    private bool m_isUserPhotoSubscribed;
    private FragmentBlock m_titleFragmentBlock;
    private InlineBlock m_translateBlockLight;
    private InlineBlock m_translateBlock;
    private InlineBlock m_translateExpandBlock;
    private bool m_isHovered;
    private TextFragment m_timeTextFragment;
    private InlineImage m_avatarImage;
    #endregion

    #region Свойства
    /// <summary>
    /// Блок с заголовком сообщения.
    /// </summary>
    /// <remarks>Может быть null, если не отображается.</remarks>
    public FragmentBlock TitleFragmentBlock => m_titleFragmentBlock;

    #endregion

    #region Конструктор

    /// <summary>
    /// Создает экземпляр класса <see cref="ChatMessagesGroupView"/>.
    /// </summary>
    /// <param name="logger">Логгер.</param>
    /// <param name="richTextControl">Основной контрол рендеринга, в котором будет отображаться View.</param>
    /// <param name="groupViewModel">Связанная ViewModel группы сообщений.</param>
    /// <param name="stylesService">Загрузчик стилей.</param>
    public ChatMessagesGroupView(
        RichTextControl richTextControl,
        ChatMessagesGroupViewModel groupViewModel,
        StylesService stylesService,
        ILogger logger)
    {
        m_richTextControl = richTextControl;
        m_groupViewModel = groupViewModel;
        m_stylesService = stylesService;
        m_logger = logger;

        m_messagesViews = new List<IChatMessagesBaseView>();

        groupViewModel.PropertyChanged += OnGroupViewModelPropertyChanged;
    }

    #endregion

    #region Публичные методы

    /// <summary>
    /// Выполняет рендеринг, добавляя блоки в конец хосту <see cref="RichTextControl"/>.
    /// </summary>
    public void Render()
    {
        if (!m_richTextControl.IsInitialized)
            return;

        try
        {
            RenderInternal(null);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error adding to RichTextBlock in {nameof(ChatMessagesGroupView)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Выполняет рендеринг перед указанным блоком, используется для preload более ранних сообщений.
    /// </summary>
    /// <param name="beforeBlock">Блок, перед которым необходимо вставить group.</param>
    /// <returns><c>True</c> если рендеринг выполнен успешно.</returns>
    public bool RenderBefore(FragmentBlock beforeBlock)
    {
        if (!m_richTextControl.IsInitialized || beforeBlock == null)
            return false;

        try
        {
            RenderInternal(beforeBlock);
            return true;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error prepending {nameof(ChatMessagesGroupView)}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Выполняет рендеринг фрагментов, опционально вставляя их перед указанным блоком.
    /// </summary>
    /// <param name="beforeBlock">Блок перед которым вставлять, или <c>null</c> для конца.</param>
    private void RenderInternal(FragmentBlock beforeBlock)
    {
        if (m_groupViewModel.IsTitleVisible)
        {
            var avatarImageSource = GetAvatarImageSource();

            m_avatarImage = new InlineImage
            {
                ImageSource = avatarImageSource,
                Width = m_stylesService.ChatAvatarSize,
                Height = m_stylesService.ChatAvatarSize,
                Margin = m_stylesService.ChatAvatarMargin,
                BorderWidth = 1,
                BorderColor = m_stylesService.MainSelectedArea,
                BorderRadius = 2,
            };

            m_titleFragmentBlock = new FragmentBlock
            {
                AvatarImage = m_avatarImage,
                FontFamily = m_stylesService.TextNormalFontFamily,
                FontSize = m_stylesService.TextNormalSize,
                HoverCommand = m_groupViewModel.HoverCommand,
                LineHeight = m_stylesService.ChatLineHeight,
                Margin = m_stylesService.ChatGroupMargin,
                TextColor = m_stylesService.MainBlack,
            };

            AddTitleBlock(beforeBlock);

            var titleFragment = new TextFragment
            {
                ClickCommand = !m_groupViewModel.IsCurrentUser && m_groupViewModel.UserId > 0 ?
                    m_groupViewModel.TitleClickedCommand : null,
                FontFamily = m_stylesService.TextMediumFontFamily,
                Text = m_groupViewModel.UserName,
                FontSize = m_stylesService.ChatTitleTextSize,
            };
            m_titleFragmentBlock.AddFragment(titleFragment);

            m_translateBlockLight = new InlineBlock
            {
                Clicked = m_groupViewModel.TranslateCommand != null ? OnTranslateClicked : null,
                Height = 16,
                HorizontalAlignment = Microsoft.Maui.Primitives.LayoutAlignment.End,
                IsVisible = false,
                Margin = new(5, 0, -29, -4),
                Text = m_groupViewModel.LanguageCode,
                TextColor = m_stylesService.MainGray,
                VerticalAlignment = Microsoft.Maui.Primitives.LayoutAlignment.End,
                Width = 24,
                FontSize = m_stylesService.ChatTimeTextSize,
                FontFamily = Application.Current.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
                PointerEntered = OnTranslateBlockLightPointerEntered,
            };
            m_titleFragmentBlock.AddFragment (m_translateBlockLight);

            m_translateBlock = new InlineBlock
            {
                BackgroundColor = Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("MenuBackground"),
                BorderColor = Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("LightBlue"),
                Clicked = m_groupViewModel.TranslateCommand != null ? OnTranslateClicked : null,
                CornerRadius = new Microsoft.Maui.CornerRadius(1, 1, 1, 1),
                Height = 16,
                HorizontalAlignment = Microsoft.Maui.Primitives.LayoutAlignment.End,
                IsVisible = false,
                Margin = new(5, 0, -29, -4),
                Text = m_groupViewModel.LanguageCode,
                TextColor = m_stylesService.MainBlue,
                VerticalAlignment = Microsoft.Maui.Primitives.LayoutAlignment.End,
                Width = 22,
                FontSize = m_stylesService.ChatTimeTextSize,
                FontFamily = Application.Current.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
                PointerEntered = OnTranslateBlockLightPointerEntered,
                PointerExited = OnTranslateBlockPointerExited,
            };
            m_titleFragmentBlock.AddFragment(m_translateBlock);

            m_translateExpandBlock = new InlineBlock
            {
                BackgroundColor = Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("MenuBackground"),
                BorderColor = Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("LightBlue"),
                Clicked = OnTranslateExpandCommand,
                CornerRadius = new Microsoft.Maui.CornerRadius(0, 1, 0, 1),
                FontSize = m_stylesService.ChatTimeTextSize,
                Height = 16,
                HorizontalAlignment = Microsoft.Maui.Primitives.LayoutAlignment.End,
                IsGlyph = true,
                IsVisible = false,
                Margin = new(26, 0, -46, -4),
                Text = "\uE70D",
                TextColor = m_stylesService.MainBlack,
                VerticalAlignment = Microsoft.Maui.Primitives.LayoutAlignment.End,
                Width = 18,
                PointerEntered = OnTranslateBlockLightPointerEntered,
                PointerExited = OnTranslateBlockPointerExited,
            };
            m_titleFragmentBlock.AddFragment(m_translateExpandBlock);
        }
        else
        {
            m_titleFragmentBlock = new FragmentBlock
            {
                FontFamily = m_stylesService.TextNormalFontFamily,
                FontSize = m_stylesService.ChatTimeTextSize,
                HoverCommand = m_groupViewModel.HoverCommand,
                LineHeight = m_stylesService.ChatGroupWithoutTitleLineHeight,
                Margin = MarginWithAvatarOffset(m_stylesService.ChatGroupWithoutTitleMargin),
                TextColor = m_stylesService.MainGray
            };

            AddTitleBlock(beforeBlock);
        }

        var timeFragment = new TextFragment
        {
            FontSize = m_stylesService.ChatTimeTextSize,
            Text = m_groupViewModel.TimeString,
            TextColor = m_stylesService.MainGray,
            HorizontalAlignment = TextFragmentHorizontalAlignment.Right,
#if WINDOWS
            // В MAUI WindowsSettings.DefaultFontWeight не работает.
            // На Windows нужно оставить увеличенный вес шрифта, на остальных он меньше из-за системных различий.
            FontWeight = Microsoft.UI.Text.FontWeights.Normal
#endif
        };
        timeFragment.PreviousTextFragment = m_titleFragmentBlock?.InlineFragments
            .OfType<TextFragment>().FirstOrDefault();
        m_timeTextFragment = timeFragment;
        m_titleFragmentBlock.AddFragment(m_timeTextFragment);

        foreach (var messageItem in m_groupViewModel.Messages)
        {
            AddMessage(messageItem);
        }

        m_groupViewModel.Messages.CollectionChanged += OnMessagesCollectionChanged;
        m_isMessagesCollectionSubscribed = true;

        // Подписываемся на изменения аватара, чтобы обновлять картинку в блоке.
        if (m_groupViewModel.IsTitleVisible)
        {
            m_groupViewModel.UserPhotoViewModel.PropertyChanged += OnUserPhotoViewModelChanged;
            m_isUserPhotoSubscribed = true;
        }
    }

    /// <summary>
    /// Добавляет блок заголовка. Если задан beforeBlock — вставляет перед ним, иначе в конец.
    /// </summary>
    private void AddTitleBlock(FragmentBlock beforeBlock)
    {
        if (beforeBlock == null)
        {
            m_richTextControl.AddBlock(m_titleFragmentBlock);
        }
        else
        {
            if (!m_richTextControl.AddBlockBefore(beforeBlock, m_titleFragmentBlock))
            {
                throw new InvalidOperationException(
                    "Failed to insert a chat block before the requested block.");
            }
        }
    }

    /// <summary>
    /// Удаляет View из RichTextBlock
    /// </summary>
    public void Remove()
    {
        try
        {
            foreach (var messageView in m_messagesViews.ToArray())
            {
                messageView.Remove();
                messageView.Dispose();
            }
            m_messagesViews.Clear();
            m_titleFragmentBlock?.Remove();
            m_titleFragmentBlock?.Dispose();

            if (m_groupViewModel != null)
            {
                if (m_isMessagesCollectionSubscribed)
                {
                    m_groupViewModel.Messages.CollectionChanged -= OnMessagesCollectionChanged;
                    m_isMessagesCollectionSubscribed = false;
                }
                if (m_isUserPhotoSubscribed)
                {
                    m_groupViewModel.UserPhotoViewModel.PropertyChanged -= OnUserPhotoViewModelChanged;
                    m_isUserPhotoSubscribed = false;
                }
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Error removing ChatMessageGroupView");
        }
    }

    /// <summary>
    /// Освобождает ресурсы ViewModel.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (m_groupViewModel != null)
            {
                m_groupViewModel.PropertyChanged -= OnGroupViewModelPropertyChanged;

                if (m_isMessagesCollectionSubscribed)
                {
                    m_groupViewModel.Messages.CollectionChanged -= OnMessagesCollectionChanged;
                    m_isMessagesCollectionSubscribed = false;
                }
                if (m_isUserPhotoSubscribed)
                {
                    m_groupViewModel.UserPhotoViewModel.PropertyChanged -= OnUserPhotoViewModelChanged;
                    m_isUserPhotoSubscribed = false;
                }
            }

            foreach (var messageView in m_messagesViews)
            {
                messageView.Dispose();
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Error disposing ChatMessageGroupView");
        }
    }

    #endregion

    #region Приватные методы

    /// <summary>
    /// Добавляет View для сообщения.
    /// </summary>
    /// <param name="messageItem">Элемент с данными.</param>
    private void AddMessage(ChatMessagesItemViewModel messageItem)
    {
        if (messageItem.IsSystemMessage)
        {
            AddSystemMessage(messageItem);
        }
        else if (messageItem.Attachments?.Count > 0)
        {
            AddAttachmentMessage(messageItem);
        }
        else if (messageItem.ParticipantActions?.Count > 0)
        {
            AddParticipantChangedMessages(m_titleFragmentBlock, messageItem);
        }
        else
        {
            AddTextMessage(messageItem);
        }
    }

    /// <summary>
    /// Добавляет <see cref="ChatMessagesSystemMessageView"/> c использованием itemVieModel.
    /// </summary>
    /// <param name="itemViewModel">Элемент с данными.</param>
    private void AddSystemMessage(ChatMessagesItemViewModel itemViewModel)
    {
        var isFirstMessage = m_messagesViews.Count == 0;

        var messageView = new ChatMessagesSystemMessageView(
            itemViewModel, m_richTextControl, m_stylesService);
        var lastFragmentBlock = m_messagesViews.LastOrDefault()?.FragmentBlock ?? m_titleFragmentBlock;
        m_messagesViews.Add(messageView);
        var messageMargin = isFirstMessage ?
            MarginWithAvatarOffset() : MarginWithAvatarOffset(m_stylesService.ChatMessageMargin);
        messageView.AddAfter(lastFragmentBlock, messageMargin);
    }

    /// <summary>
    /// Добавляет <see cref="ChatMessagesTextView"/> c использованием itemVieModel.
    /// </summary>
    /// <param name="itemViewModel">Элемент с данными.</param>
    private void AddTextMessage(ChatMessagesItemViewModel itemViewModel)
    {
        var isFirstMessage = m_messagesViews.Count == 0;

        var messageView = new ChatMessagesTextView(
            itemViewModel, m_richTextControl, m_stylesService);
        var lastFragmentBlock = m_messagesViews.LastOrDefault()?.FragmentBlock ?? m_titleFragmentBlock;
        m_messagesViews.Add(messageView);
        var messageMargin = isFirstMessage ?
            MarginWithAvatarOffset() : MarginWithAvatarOffset(m_stylesService.ChatMessageMargin);
        messageView.AddAfter(lastFragmentBlock, messageMargin);
    }

    /// <summary>
    /// Добавляет <see cref="ChatMessagesAttachmentListView"/> c использованием itemVieModel.
    /// </summary>
    /// <param name="itemViewModel">Элемент с данными.</param>
    private void AddAttachmentMessage(ChatMessagesItemViewModel itemViewModel)
    {
        var isFirstMessage = m_messagesViews.Count == 0;

        var messageView = new ChatMessagesAttachmentListView(
            itemViewModel, m_richTextControl, m_stylesService);

        var lastFragmentBlock = m_messagesViews.LastOrDefault()?.FragmentBlock ?? m_titleFragmentBlock;
        m_messagesViews.Add(messageView);
        var messageMargin = isFirstMessage ?
            MarginWithAvatarOffset() : MarginWithAvatarOffset(m_stylesService.ChatMessageMargin);
        messageView.AddAfter(lastFragmentBlock, messageMargin);
    }

    /// <summary>
    /// Добавляет <see cref="ChatMessagesParticipantActionsView"/> c использованием itemVieModel.
    /// </summary>
    /// <param name="fragmentBlock">Блок, в который будет добавлено View.</param>
    /// <param name="itemViewModel">Элемент с данными.</param>
    private void AddParticipantChangedMessages(FragmentBlock fragmentBlock, ChatMessagesItemViewModel itemViewModel)
    {
        var isFirstMessage = m_messagesViews.Count == 0;

        var messageView = new ChatMessagesParticipantActionsView(
                itemViewModel, m_richTextControl, m_stylesService);

        var lastFragmentBlock = m_messagesViews.LastOrDefault()?.FragmentBlock ?? m_titleFragmentBlock;
        m_messagesViews.Add(messageView);
        var messageMargin = isFirstMessage ?
            MarginWithAvatarOffset() : MarginWithAvatarOffset(m_stylesService.ChatMessageMargin);
        messageView.AddAfter(lastFragmentBlock, messageMargin);
    }

    /// <summary>
    /// При изменении Messages в itemViewModel обрабатывает событие.
    /// </summary>
    private void OnMessagesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (!MainThread.IsMainThread)
        {
            m_logger?.LogError(
                $"Attempt to process {nameof(OnMessagesCollectionChanged)} in {nameof(ChatMessagesGroupView)}" +
                $" on thread that is not Main.");
            return;
        }

        if (!m_richTextControl.IsInitialized)
            return;

        try
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        if (e.NewStartingIndex + e.NewItems.Count == m_groupViewModel.Messages.Count)
                        {
                            for (var i = 0; i < e.NewItems.Count; i++)
                            {
                                if (e.NewItems[i] is ChatMessagesItemViewModel chatMessagesItemViewModel)
                                    AddMessage(chatMessagesItemViewModel);
                            }
                        }
                        else
                        {
                            m_logger?.LogWarning(
                                $"Messages came in incorrect order: " +
                                $"NewStartingIndex={e.NewStartingIndex}, Count={e.NewItems.Count}, " +
                                $"Messages.Count={m_groupViewModel.Messages.Count}.");

                            FullUpdateView();
                        }
                    }
                    break;

                default:
                    {
                        m_logger?.LogWarning(
                            $"Action '{e.Action}' is unexpected in ObservableCollection<ChatMessagesItemViewModel> is unexpected " +
                            $"in '{nameof(ChatMessagesGroupView)}'.");
                        
                        FullUpdateView();
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error processing messages collection changed in {nameof(ChatMessagesGroupView)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Обрабатывает изменения свойств аватара — обновляет группу при загрузке нового изображения.
    /// </summary>
    private void OnUserPhotoViewModelChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Users.UserPhotoViewModel.ImageSource) && m_avatarImage != null)
        {
            // Подгружаем аватар асинхронно, сначала добавляем группу без него, а после загрузки аватара обновляем блок.
            MainThread.BeginInvokeOnMainThread(UpdateAvatarImageSource);
        }
    }

    /// <summary>
    /// Обновляет <see cref="InlineImage.ImageSource"/>, если изображение действительно загрузилось.
    /// </summary>
    private void UpdateAvatarImageSource()
    {
        if (!MainThread.IsMainThread)
        {
            m_logger?.LogError(
                $"Attempt to update avatar image source in {nameof(ChatMessagesGroupView)}" +
                $" on thread that is not Main.");
            return;
        }
        if (!m_richTextControl.IsInitialized)
            return;

        if (m_avatarImage == null)
            return;

        var newImageSource = GetAvatarImageSource();
        if (ReferenceEquals(m_avatarImage.ImageSource, newImageSource))
            return;

        if (newImageSource is FileImageSource newFileImageSource && 
            m_avatarImage.ImageSource is FileImageSource oldFileImageSource && 
            oldFileImageSource.File == newFileImageSource.File)
        {
            return;
        }

        m_avatarImage.ImageSource = newImageSource;
    }

    /// <summary>
    /// Полностью обновляет View элементами из itemViewModel.
    /// </summary>
    private void FullUpdateView()
    {
        if (!m_richTextControl.IsInitialized)
            return;

        try
        {
            foreach (var messageView in m_messagesViews.ToArray())
            {
                messageView.Remove();
                messageView.Dispose();
            }
            m_messagesViews.Clear();

            foreach (var messageItem in m_groupViewModel.Messages)
            {
                AddMessage(messageItem);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error full updating view in {nameof(ChatMessagesGroupView)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Возвращает отступ с правой стороны, на который смещается, если есть аватарка.
    /// </summary>
    /// <param name="margin">Первоначальний отступ.</param>
    private Microsoft.Maui.Thickness MarginWithAvatarOffset(Microsoft.Maui.Thickness margin = default)
        => new(m_stylesService.ChatAvatarSize + m_stylesService.ChatAvatarMargin.HorizontalThickness + margin.Left, 
            margin.Top, margin.Right, margin.Bottom);

    private ImageSource GetAvatarImageSource() 
        => m_groupViewModel.UserPhotoViewModel.ImageSource;

    private void OnGroupViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (m_translateBlock != null)
            {
                if (e.PropertyName == nameof(ChatMessagesGroupViewModel.IsHovered) ||
                    e.PropertyName == nameof(ChatMessagesGroupViewModel.IsExpanded) ||
                    e.PropertyName == nameof(ChatMessagesGroupViewModel.IsTranslated))
                {
                    if (!m_translateBlockLight.IsVisible && m_groupViewModel.IsHovered && !m_groupViewModel.IsTranslated && !m_groupViewModel.IsExpanded)
                        m_translateBlockLight.IsVisible = true;
                    if (m_translateBlockLight.IsVisible)
                        if (!m_groupViewModel.IsHovered || m_groupViewModel.IsExpanded || m_groupViewModel.IsTranslated)
                            m_translateBlockLight.IsVisible = false;

                    if (!m_translateBlock.IsVisible)
                        if (m_groupViewModel.IsTranslated || m_groupViewModel.IsExpanded)
                            m_translateBlock.IsVisible = true;
                    if (m_translateBlock.IsVisible && !m_groupViewModel.IsTranslated && !m_groupViewModel.IsExpanded)
                        m_translateBlock.IsVisible = false;

                    if (!m_translateExpandBlock.IsVisible && !m_groupViewModel.IsTranslated && m_groupViewModel.IsExpanded)
                        m_translateExpandBlock.IsVisible = true;
                    if (m_translateExpandBlock.IsVisible && !m_groupViewModel.IsExpanded)
                        m_translateExpandBlock.IsVisible = false;
                }
                else if (e.PropertyName == nameof(ChatMessagesGroupViewModel.LanguageCode))
                {
                    m_translateBlockLight.Text = m_groupViewModel.LanguageCode;
                    m_translateBlock.Text = m_groupViewModel.LanguageCode;
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error on property changed in {nameof(ChatMessagesGroupView)}: {ex.Message}");
        }
    }

    private void OnTranslateClicked(ClickArgs clickArgs)
    {
        try
        {
            m_groupViewModel.TranslateCommand.Execute(!m_groupViewModel.IsTranslated);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error on translate command in chat messages group view");
        }
    }

    private void OnTranslateExpandCommand(ClickArgs clickArgs)
    {
        try
        {
            if (m_groupViewModel.TranslateExpandCommand is Command command)
            {
                var absolutePosition = m_richTextControl.AbsolutePosition();
                var methodParametersTuple = (m_groupViewModel, new Microsoft.Maui.Graphics.Point(clickArgs.Bounds.X + absolutePosition.X + m_translateBlock.Margin.Left, 
                    clickArgs.Bounds.Y + absolutePosition.Y + 15));
                if (command.CanExecute(methodParametersTuple))
                {
                    command.Execute(methodParametersTuple);
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error on translate expand command in chat messages group view");
        }
    }

    private void OnTranslateBlockLightPointerEntered(InlineBlock block)
    {
        if (m_groupViewModel.IsTranslated)
            return;

        m_isHovered = true;
        m_translateBlock.IsVisible = true;
        m_translateExpandBlock.IsVisible = true;
    }

    private void OnTranslateBlockPointerExited(InlineBlock block)
    {
        m_isHovered = false;
        m_richTextControl.Dispatcher.Dispatch(() =>
        {
            if (!m_isHovered)
            {
                if (!m_groupViewModel.IsTranslated && !m_groupViewModel.IsExpanded)
                    m_translateBlock.IsVisible = false;
                if (!m_groupViewModel.IsExpanded)
                    m_translateExpandBlock.IsVisible = false;
            }
        });
    }

    #endregion
}
