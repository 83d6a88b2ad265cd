/*
 * Turns an event item, a calls journal item or a bare title into one notification row. Each
 * constructor computes the display values once and stores them in get-only properties. Only IsNew
 * and IsClicked change afterwards, and only they raise PropertyChanged. ClickedCommand hands this
 * row to the callback supplied at construction.
 */
using System.ComponentModel;
using System.Windows.Input;

using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Events;
using GalteVan.Communicator.Controls.Events;

namespace GalteVan.Communicator.Controls.Notifications;

public class NotificationItemViewModel : INotifyPropertyChanged
{
    private readonly Action<NotificationItemViewModel> m_itemClickedAction;
    private bool m_isNew, m_isClicked;

    public NotificationItemViewModel(EventItem eventItem, Action<NotificationItemViewModel> itemClickedAction)
    {
        m_itemClickedAction = itemClickedAction;
        ClickedCommand = new Command(OnItemClicked);

        EventItem = eventItem;
        RightIcon = GetRightIcon(eventItem);
        MarkerColor = GetMarkerColor(eventItem);
        Title = eventItem.Title;
        TextDecorations = eventItem.IsClosed ? TextDecorations.Strikethrough : TextDecorations.None;
    }

    public NotificationItemViewModel(CallsJournalItem callsJournalItem, string title, Action<NotificationItemViewModel> itemClickedAction)
    {
        m_itemClickedAction = itemClickedAction;
        ClickedCommand = new Command(OnItemClicked);

        CallsJournalItem = callsJournalItem;
        Title = title;
        CallTime = GetTimeReg(callsJournalItem.TimeReg);
    }

    /// <summary>
    /// Title-only rows leave EventItem, CallsJournalItem, MarkerColor, CallTime and RightIcon at
    /// their defaults.
    /// </summary>
    public NotificationItemViewModel(string title, Action<NotificationItemViewModel> itemClickedAction)
    {
        Title = title;
        m_itemClickedAction = itemClickedAction;
        ClickedCommand = new Command(OnItemClicked);
    }

    public EventItem EventItem { get; }
    public CallsJournalItem CallsJournalItem { get; }
    public RightIconType RightIcon { get; }

    public bool IsNew
    {
        get => m_isNew;
        set
        {
            // PropertyChanged is raised only when the value actually changes, so setting the same
            // value again does nothing.
            if (m_isNew != value)
            {
                m_isNew = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNew)));
            }
        }
    }

    public Color MarkerColor { get; }

    public bool IsClicked
    {
        get => m_isClicked;
        set
        {
            if (m_isClicked != value)
            {
                m_isClicked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsClicked)));
            }
        }
    }

    public string Title { get; }
    public string CallTime { get; }
    public ICommand ClickedCommand { get; }
    public TextDecorations TextDecorations { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The checks run in order of precedence: priority or timeout first, then the user's own
    /// involvement, then the item's own color. If none applies, the marker is transparent.
    /// </summary>
    private Color GetMarkerColor(EventItem eventItem)
    {
        if (eventItem.IsPriority || eventItem.IsTimeout)
            return Color.FromArgb("#FFD83933");

        if (eventItem.IsAuthor || eventItem.IsResponsible || eventItem.IsAssignPersonal)
            return Color.FromArgb("#FF1667C0");

        // Expects the form "#RRGGBB". The first character is dropped and "FF" is added in front
        // for full opacity, so "#1A2B3C" becomes "FF1A2B3C". Any other length falls through to
        // transparent.
        if (!string.IsNullOrEmpty(eventItem.Color) && eventItem.Color.Length == 7)
            return Color.FromArgb("FF" + eventItem.Color[1..]);

        return Colors.Transparent;
    }

    /// <summary>
    /// With a null callback, a click does nothing.
    /// </summary>
    private void OnItemClicked(object obj) => m_itemClickedAction?.Invoke(this);

    /// <summary>
    /// Compares calendar dates in local time, not elapsed hours. A call at 23:50 viewed at 00:10
    /// the next day gives 1, shown as "Yesterday 23:50". Future dates give negative days and get
    /// the full date format.
    /// </summary>
    private string GetTimeReg(DateTime timeReg)
    {
        DateTime localTimeReg = timeReg.ToLocalTime();

        return (DateTime.Now.Date - localTimeReg.Date).Days switch
        {
            0 => $"{localTimeReg:HH:mm}",
            1 => $"Yesterday {localTimeReg:HH:mm}",
            _ => $"{localTimeReg:dd.MM.yyyy HH:mm}"
        };
    }

    /// <summary>
    /// When an event is both timed out and a favorite, it shows the timeout icon.
    /// </summary>
    private RightIconType GetRightIcon(EventItem eventItem)
    {
        if (eventItem.IsTimeout)
            return RightIconType.Timeout;

        if (eventItem.IsFavorite)
            return RightIconType.Favorite;

        return RightIconType.None;
    }
}
