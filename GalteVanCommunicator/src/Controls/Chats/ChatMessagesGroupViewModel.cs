using System.Collections.ObjectModel;
using System.ComponentModel;
using GalteVan.Communicator.Controls.RichText;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// View model of a chat messages group.
/// The group is a sender header followed by the message items in <see cref="Messages"/>.
/// </summary>
public class ChatMessagesGroupViewModel : INotifyPropertyChanged
{
    private string? m_languageCode;
    private bool m_isTranslated;
    private bool m_isHovered;
    private bool m_isExpanded;

    /// <summary>
    /// Hover and translate are wrapped in local commands that add this model to the argument, so
    /// one shared outer command can serve every group. Either outer command may be null, and then
    /// the bound command does nothing.
    /// </summary>
    public ChatMessagesGroupViewModel(Command<(ChatMessagesGroupViewModel model, bool hover)>? hoverCommand,
                                      Command<(ChatMessagesGroupViewModel model, bool translate)>? translateCommand,
                                      Command<(ChatMessagesGroupViewModel model, Point point)> translateExpandCommand)
    {
        m_hoverCommand = hoverCommand;
        m_translateCommand = translateCommand;
        // Messages starts empty and the collection is never replaced, so bindings made before
        // items are added still see every later addition.
        Messages = [];
        IsTitleVisible = true;
        // Title clicks reach the owner only through OnTitleClicked; when it is unset, the click is
        // ignored.
        TitleClickedCommand = new Command<ClickArgs>(OnTitleClickedCommand);

        HoverCommand = new Command<bool>(OnHoverCommand);
        TranslateCommand = new Command<bool>(OnTranslateCommand);
        // This command is stored as given, so the owner's command receives the (model, point)
        // tuple directly, without a wrapping local command.
        TranslateExpandCommand = translateExpandCommand;
    }

    /// <summary>Sender photo view model.</summary>
    public UserPhotoViewModel UserPhotoViewModel { get; set; }

    /// <summary>Sender user id.</summary>
    public long UserId { get; init; }

    /// <summary>Sender display name.</summary>
    public required string UserName { get; init; }

    /// <summary>Formatted send time for the group header.</summary>
    public required string TimeString { get; init; }

    /// <summary>Whether the group header title is displayed.</summary>
    public bool IsTitleVisible { get; set; }

    /// <summary>True when the sender is the current user.</summary>
    public bool IsCurrentUser { get; set; }

    /// <summary>Invoked on title click with <see cref="UserId"/> and the click point.</summary>
    public Action<(long userId, Point messagePoint)>? OnTitleClicked { get; set; }

    /// <summary>Command bound to the title click.</summary>
    public Command<ClickArgs> TitleClickedCommand { get; }

    /// <summary>Translated language code (shared across the group's messages).</summary>
    public string? LanguageCode
    {
        get => m_languageCode;
        set
        {
            // The event is raised only when the value actually changes, so assigning the same code
            // again does not refresh bindings.
            if (m_languageCode != value)
            {
                m_languageCode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LanguageCode)));
            }
        }
    }

    /// <summary>True while the group's messages show translated text.</summary>
    public bool IsTranslated
        {
        get => m_isTranslated;
        set
        {
            // Setting IsTranslated only raises the event. Swapping each message's text is done
            // through ChatMessagesItemViewModel, so the owner must keep the two in step.
            if (m_isTranslated != value)
            {
                m_isTranslated = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTranslated)));
            }
        }
    }

    /// <summary>True when the group is hovered.</summary>
    public bool IsHovered
    {
        get => m_isHovered;
        set
        {
            // Repeated hover-enter or hover-leave calls with the same value raise nothing.
            if (m_isHovered != value)
            {
                m_isHovered = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHovered)));
            }
        }
    }

    /// <summary>True while the group is expanded.</summary>
    public bool IsExpanded
    {
        get => m_isExpanded;
        set
        {
            // The equality guard stops a redundant notification when the same expanded state is
            // set again.
            if (m_isExpanded != value)
            {
                m_isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }
    }

    /// <summary>Command bound to hover; forwards (model, isHovered).</summary>
    public Command<bool> HoverCommand { get; }

    /// <summary>Command bound to translate; forwards (model, translate).</summary>
    public Command<bool> TranslateCommand { get; }

    /// <summary>Command invoked with the model and a point.</summary>
    public Command<(ChatMessagesGroupViewModel model, Point point)> TranslateExpandCommand { get; }

    /// <summary>The group's message items (one per message in the group).</summary>
    public ObservableCollection<ChatMessagesItemViewModel> Messages { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnTitleClickedCommand(ClickArgs args)
    {
        OnTitleClicked?.Invoke((UserId, args.Point));
    }

    /// <summary>
    /// Nullable; OnHoverCommand forwards only when a command was supplied.
    /// </summary>
    private readonly Command<(ChatMessagesGroupViewModel model, bool hover)>? m_hoverCommand;
    private void OnHoverCommand(bool hover)
    {
        m_hoverCommand?.Execute((this, hover));
    }

    /// <summary>
    /// Nullable; OnTranslateCommand forwards only when a command was supplied.
    /// </summary>
    private readonly Command<(ChatMessagesGroupViewModel model, bool translate)>? m_translateCommand;
    private void OnTranslateCommand(bool translate)
    {
        m_translateCommand?.Execute((this, translate));
    }
}
