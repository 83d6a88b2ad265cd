/*
 * Keeps the number typed on a call keypad, fed by on-screen keys, a text box and an external
 * device's symbol, backspace and dial events. Calling normalizes the number, passes it to the
 * onCall callback and hides the keypad, which also clears the number. When the calls service
 * reports no main call, the keypad resets. Device events are posted to the main thread, and
 * Dispose detaches from both services.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Calls;

public class CallKeypadViewModel : INotifyPropertyChanged, IDisposable
{
  public CallKeypadViewModel(
    CallsService callsService,
    DeviceService deviceService,
    ILogger logger,
    Action<string> onCall,
    Action<string> onTextChanged,
    Action<char> onKeyPressed = null)
  {
    // Commands are built before Symbols because every key is given AddDigitCommand.
    AddDigitCommand = new Command<char>(OnAddDigitCommand);
    CallCommand = new Command(OnCallCommand);
    HideCommand = new Command(OnHideCommand);
    BackspaceCommand = new Command(OnBackspaceCommand);
    TextChangedCommand = new Command<string>(OnTextChangedCommand);

    m_callsService = callsService;
    m_logger = logger;
    m_callsService.MainCallChanged += OnMainCallChanged;

    m_onCall = onCall;
    m_onTextChanged = onTextChanged;
    m_onKeyPressed = onKeyPressed;

    m_number = "";
    // The property is init-only, so an object initializer can override this default after the
    // constructor runs.
    IsCallButtonVisible = true;

    Symbols =
    [
      new CallKeypadButtonViewModel(0, '0', AddDigitCommand),
      new CallKeypadButtonViewModel(2, '1', AddDigitCommand),
      new CallKeypadButtonViewModel(4, '2', AddDigitCommand),
      new CallKeypadButtonViewModel(6, '3', AddDigitCommand),
      new CallKeypadButtonViewModel(8, '4', AddDigitCommand),
      new CallKeypadButtonViewModel(10, '5', AddDigitCommand),
      new CallKeypadButtonViewModel(12, '6', AddDigitCommand),
      new CallKeypadButtonViewModel(14, '7', AddDigitCommand),
      new CallKeypadButtonViewModel(16, '8', AddDigitCommand),
      new CallKeypadButtonViewModel(18, '9', AddDigitCommand),
      new CallKeypadButtonViewModel(20, '+', AddDigitCommand),
      new CallKeypadButtonViewModel(22, '#', AddDigitCommand),
      new CallKeypadButtonViewModel(24, '*', AddDigitCommand),
    ];

    m_deviceService = deviceService;

    // These services keep a reference to this object until Dispose unsubscribes.
    deviceService.SymbolPressed += OnExternalDeviceSymbolPressed;
    deviceService.BackspacePressed += OnExternalDeviceBackspacePressed;
    deviceService.Dial += OnExternalDeviceDial;
  }

  public CallKeypadButtonViewModel[] Symbols { get; }

  public bool IsOpened
  {
    get => m_isOpened;
    set
    {
      if (m_isOpened != value)
      {
        m_isOpened = value;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpened)));
      }
    }
  }

  public Command<char> AddDigitCommand { get; }

  public ICommand CallCommand { get; }

  public Command<string> TextChangedCommand { get; }

  public ICommand HideCommand { get; }

  public ICommand BackspaceCommand { get; }

  public bool IsCallButtonVisible { get; init; }

  public string Number
  {
    get => m_number;
    set
    {
      if (m_number != value)
      {
        m_number = value;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Number)));
      }
    }
  }

  public string Placeholder
  {
    get => "Enter a phone number";
  }

  public event PropertyChangedEventHandler PropertyChanged;

  public void Dispose()
  {
    m_callsService.MainCallChanged -= OnMainCallChanged;

    m_deviceService.SymbolPressed -= OnExternalDeviceSymbolPressed;
    m_deviceService.BackspacePressed -= OnExternalDeviceBackspacePressed;
    m_deviceService.Dial -= OnExternalDeviceDial;
  }

  /// <summary>
  /// Removes the last character, e.g. "+123" becomes "+12"; a null or empty number is left as is.
  /// </summary>
  private void OnBackspaceCommand()
  {
    try
    {
      var enteredPhone = Number;

      if (enteredPhone?.Length > 0)
      {
        Number = enteredPhone[..^1];
      }
    }
    catch(Exception ex)
    {
      m_logger?.LogError(ex, "Failed on backspace command in call keypad view model");
    }
  }

  private void OnCallCommand()
  {
    try
    {
      var enteredPhone = Number;

      // An empty entry returns before normalizing and leaves the keypad open.
      if (string.IsNullOrEmpty(enteredPhone))
      {
        return;
      }

      // If normalization yields an empty string, nothing is called and the typed number stays. If
      // onCall throws, the keypad is not hidden.
      var number = PhoneNormalizer.NormalizePhone(enteredPhone);

      if (!string.IsNullOrEmpty(number))
      {
        m_onCall?.Invoke(number);
        HideCommand.Execute(null);
      }
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "Failed on call command in call keypad view model");
    }
  }

  private void OnAddDigitCommand(char key)
  {
    try
    {
      // On-screen '*' is appended as typed; only the device path turns a leading '*' into '+'.
      Number += key;

      // The key callback runs after Number has already been updated.
      m_onKeyPressed?.Invoke(key);
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "Failed on add digit command in call keypad view model");
    }
  }

  private void OnHideCommand()
  {
    IsOpened = false;
    Number = "";
  }

  /// <summary>
  /// Only forwards the text to the callback; Number is not set here.
  /// </summary>
  private void OnTextChangedCommand(string text)
  {
    try
    {
      m_onTextChanged?.Invoke(text);
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "Failed on text changed command in call keypad view model");
    }
  }

  /// <summary>
  /// Reacts only when the main call becomes null: the external text is cleared through the callback
  /// and the keypad hides. A new non-null call leaves it unchanged.
  /// </summary>
  private void OnMainCallChanged()
  {
    try
    {
      if (m_callsService.MainCall == null)
      {
        m_onTextChanged?.Invoke("");
        OnHideCommand();
      }
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "Failed on main call changed in call keypad view model");
    }
  }

  private void OnExternalDeviceBackspacePressed()
  {
    MainThread.BeginInvokeOnMainThread(() =>
    {
      var number = this.Number;
      if (!string.IsNullOrEmpty(number))
      {
        this.Number = number[..^1];
      }
    });
  }

  private void OnExternalDeviceSymbolPressed(char ch)
  {
    MainThread.BeginInvokeOnMainThread(() =>
    {
      // A '*' on an empty number becomes "+", so pressing '*' then '1' gives "+1"; otherwise the
      // symbol is appended.
      if(ch == '*' && string.IsNullOrEmpty(this.Number))
        this.Number = "+";
      else
        this.Number += ch;

      // Any device symbol opens the keypad so the typed number is visible.
      IsOpened = true;
    });
  }

  private void OnExternalDeviceDial()
  {
    // Goes through CallCommand so the same empty and normalization checks apply.
    MainThread.BeginInvokeOnMainThread(() => CallCommand.Execute(null));
  }

  private readonly Action<string?> m_onCall;
  private readonly Action<string?> m_onTextChanged;
  /// <summary>
  /// Optional: null when the constructor's onKeyPressed is omitted.
  /// </summary>
  private readonly Action<char> m_onKeyPressed;
  private readonly DeviceService m_deviceService;
  private readonly CallsService m_callsService;
  private readonly ILogger m_logger;
  private bool m_isOpened;
  private string m_number;
}
