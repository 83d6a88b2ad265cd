/*
 * Holds the state of one tab button for binding: a fixed title and two icon names, plus flags that
 * raise PropertyChanged only when their value really changes. A click runs TabsClickedCommand,
 * which hands a TabsButtonViewModel to the owner's callback so the owner can tell which tab was
 * pressed. When ResetUpdatesOnSelect is true, any change to Selected also clears HasUpdates. The
 * pointer enter and exit commands switch IsHovered on and off for hover styling.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Models;

namespace GalteVan.Communicator.Controls.Tabs;

public class TabsButtonViewModel : INotifyPropertyChanged
{
    private bool m_selected;
    private bool m_hasUpdates;
    private bool m_isTitleVisible;
    private bool m_isVisible;
    private bool m_isRedMarker;
    private bool m_isHovered;

    /// <summary>
    /// Selected is assigned through its setter before ResetUpdatesOnSelect is set, so during
    /// construction the reset check sees false. HasUpdates is still false then and no handler can
    /// be subscribed yet, so nothing observable happens.
    /// </summary>
    public TabsButtonViewModel(string title,
                               string selectedIconName,
                               string iconName,
                               Action<TabsButtonViewModel> tabClicked,
                               bool selected = false,
                               bool isTitleVisible = false,
                               bool resetUpdatesOnSelect = true,
                               bool isRedMarker = false)
    {
        Title = title;
        IconName = iconName;
        SelectedIconName = selectedIconName;
        Selected = selected;
        // The callback gets the command parameter cast to TabsButtonViewModel, so the view must
        // bind this button's own view-model as that parameter.
        TabsClickedCommand = new Command<TabsButtonViewModel>(tabClicked);
        ResetUpdatesOnSelect = resetUpdatesOnSelect;
        // These fields are written directly rather than through the setters, so building the
        // object raises no PropertyChanged events.
        m_isTitleVisible = isTitleVisible;
        m_isRedMarker = isRedMarker;
        PointerEnteredCommand = new Command(OnPointerEnteredCommand);
        PointerExitedCommand = new Command(OnPointerExitedCommand);
    }

    public string Title { get; }

    public string IconName { get; }

    public string SelectedIconName { get; }

    public TabsEnum TabsEnum { get; }

    public bool ResetUpdatesOnSelect { get; }

    /// <summary>
    /// The constructor never sets this, so a new button starts hidden until its owner sets
    /// IsVisible to true.
    /// </summary>
    public bool IsVisible
    {
        get => m_isVisible;
        set
        {
            if (m_isVisible != value)
            {
                m_isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }
    }

    public bool Selected
    {
        get => m_selected;
        set
        {
            if (m_selected != value)
            {
                m_selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));

                // This runs on every change of Selected, both when a tab is selected and when it
                // is deselected. For example, selecting a tab that has HasUpdates true raises
                // Selected and then HasUpdates, which becomes false.
                if (ResetUpdatesOnSelect)
                {
                    HasUpdates = false;
                }
            }
        }
    }

    public bool IsRedMarker
    {
        get => m_isRedMarker;
        set
        {
            if (m_isRedMarker != value)
            {
                m_isRedMarker = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRedMarker)));
            }
        }
    }

    public bool IsTitleVisible
    {
        get => m_isTitleVisible;
        set
        {
            if (m_isTitleVisible != value)
            {
                m_isTitleVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTitleVisible)));
            }
        }
    }

    public bool HasUpdates
    {
        get => m_hasUpdates;
        set
        {
            if (m_hasUpdates != value)
            {
                m_hasUpdates = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasUpdates)));
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public Command<TabsButtonViewModel> TabsClickedCommand { get; }

    public bool IsHovered
    {
        get => m_isHovered;
        set
        {
            if (m_isHovered != value)
            {
                m_isHovered = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHovered)));
            }
        }
    }

    public ICommand PointerEnteredCommand { get; }

    public ICommand PointerExitedCommand { get; }

    /// <summary>
    /// Only the hover flag changes here; a repeated enter without an exit raises nothing, because
    /// the setter ignores unchanged values.
    /// </summary>
    private void OnPointerEnteredCommand()
    {
        IsHovered = true;
    }

    private void OnPointerExitedCommand()
    {
        IsHovered = false;
    }
}
