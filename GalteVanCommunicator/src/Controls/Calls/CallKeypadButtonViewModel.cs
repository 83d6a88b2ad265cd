/*
 * Holds one keypad key: its symbol, grid column, the shared command that receives digits, and a
 * selection flag switched by two parameterless commands. Command, column and symbol are fixed at
 * construction; only IsSelected changes.
 */
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Calls;

public class CallKeypadButtonViewModel : INotifyPropertyChanged
{
  public CallKeypadButtonViewModel(int column, char symbol, Command<char> command)
  {
    Column = column;
    Symbol = symbol;
    Command = command;

    SetSelectedCommand = new Command(OnSetSelectedCommand);
    UnsetSelectedCommand = new Command(OnUnsetSelectedCommand);
  }

  /// <summary>
  /// Notifies only on a real change, so repeated set or unset commands raise no extra events.
  /// </summary>
  public bool IsSelected
  {
    get => m_isSelected;
    set
    {
      if (m_isSelected != value)
      {
        m_isSelected = value;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
      }
    }
  }

  public int Column { get; private init; }

  public char Symbol { get; private init; }

  public Command<char> Command { get; private init; }

  public ICommand SetSelectedCommand { get; private init; }

  public ICommand UnsetSelectedCommand { get; private init; }

  public event PropertyChangedEventHandler? PropertyChanged;

  private void OnSetSelectedCommand()
  {
    IsSelected = true;
  }

  private void OnUnsetSelectedCommand()
  {
    IsSelected = false;
  }

  private bool m_isSelected;
}
