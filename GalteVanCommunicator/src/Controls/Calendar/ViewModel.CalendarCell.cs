/*
 * Holds the display state of one calendar day cell: the constructor fixes the date, text, flags,
 * grid row and column, and the shared selection command, and it builds pointer enter and exit
 * commands. Those commands set a private hover flag and recompute Status, whose setter raises
 * PropertyChanged only when the value really changes.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Calendar
{
  public class CalendarCellViewModel : INotifyPropertyChanged
  {
    private CalendarCellStatus m_status;
    private bool m_isHover;

    public CalendarCellViewModel(DateOnly date, string text, bool isToday, bool isSelected, bool isActive, int row, int column, Command<DateOnly> selectedCommand)
    {
      Date = date;
      Text = text;
      IsToday = isToday;
      IsActive = isActive;
      IsSelected = isSelected;
      Row = row;
      Column = column;
      SelectedCommand = selectedCommand;

      PointerEnteredCommand = new Command(OnPointerEnteredCommand);
      PointerExitedCommand = new Command(OnPointerExitedCommand);

      // No handler can be attached during construction, so this call only sets the starting
      // status, for example Today for the current day's cell.
      UpdateStatus();
    }

    public DateOnly Date { get; private init; }
    public string Text { get; private init; }
    public bool IsToday { get; private init; }
    public bool IsSelected { get; private init; }
    public bool IsActive { get; private init; }
    public int Row { get; private init; }
    public int Column { get; private init; }
    public CalendarCellStatus Status
    {
      get
      {
        return m_status;
      }
      private set
      {
        // Guarding on change means a repeated enter without an exit sends no second notification.
        if (m_status != value)
        {
          m_status = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
      }
    }

    public ICommand PointerEnteredCommand { get; private init; }
    public ICommand PointerExitedCommand { get; private init; }
    public Command<DateOnly> SelectedCommand { get; private init; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPointerEnteredCommand()
    {
      m_isHover = true;
      UpdateStatus();
    }

    private void OnPointerExitedCommand()
    {
      m_isHover = false;
      UpdateStatus();
    }

    /// <summary>
    /// Hover outranks Today: hovering today's cell shows Hover, and leaving it returns to Today.
    /// IsSelected and IsActive do not affect Status.
    /// </summary>
    private void UpdateStatus()
    {
      if (m_isHover)
      {
        Status = CalendarCellStatus.Hover;
        return;
      }

      if (IsToday)
      {
        Status = CalendarCellStatus.Today;
        return;
      }

      Status = CalendarCellStatus.Default;
    }
  }
}
