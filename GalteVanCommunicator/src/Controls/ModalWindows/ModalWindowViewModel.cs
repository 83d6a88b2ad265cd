/*
 * Base view model for modal windows, exposing visibility plus close and save commands that both
 * hide the window by default. Subclasses hook into the IsVisible setter through
 * OnIsVisibleChanging and OnIsVisibleChanged, and the base changed hook raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Command = Microsoft.Maui.Controls.Command;

namespace GalteVan.Communicator.Controls.ModalWindows;

public class ModalWindowViewModel : INotifyPropertyChanged
{
    private bool m_isVisible;
    protected ILogger Logger { get; }

    public bool IsVisible
    {
        get => m_isVisible;
        set
        {
            // Assigning the current value does nothing: no hooks run and no notification is
            // raised. Exceptions from either hook are logged and swallowed, so the field is still
            // updated even if the changing hook throws.
            if (m_isVisible != value)
            {
                try
                {
                    OnIsVisibleChanging(value);
                }
                catch (Exception e)
                {
                    Logger?.LogError(e, "Error while opening modal window");
                }

                m_isVisible = value;

                try
                {
                    OnIsVisibleChanged(value);
                }
                catch (Exception e)
                {
                    Logger?.LogError(e, "Error after opening modal window");
                }
            }
        }
    }

    public ICommand CloseCommand { get; private init; }

    public ICommand SaveCommand { get; private init; }

    public event PropertyChangedEventHandler PropertyChanged;

    public ModalWindowViewModel(ILogger<ModalWindowViewModel> logger)
    {
        Logger = logger;
        CloseCommand = new Command(OnCloseCommand);
        SaveCommand = new Command(OnSaveCommand);
    }

    protected virtual void OnIsVisibleChanging(bool newValue)
    {
    }

    /// <summary>
    /// Overrides must call base, or bindings never see IsVisible change.
    /// </summary>
    protected virtual void OnIsVisibleChanged(bool isVisible)
    {
        RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IsVisible)));
    }

    protected virtual void OnCloseCommand()
    {
        IsVisible = false;
    }

    protected virtual void OnSaveCommand()
    {
        IsVisible = false;
    }

    protected void RaisePropertyChanged(PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
    }
}
