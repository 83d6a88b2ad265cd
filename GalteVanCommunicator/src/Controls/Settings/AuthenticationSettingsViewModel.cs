/*
 * Holds the authentication view's settings: a host string, two flags, and a download-folder child
 * model given at construction. Each setter raises PropertyChanged only when the value differs, so
 * bindings skip redundant updates.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace GalteVan.Communicator.Controls.Settings;

public class AuthenticationSettingsViewModel : INotifyPropertyChanged {

  /// <summary>
  /// The child model is fixed here and its property has no setter, so it never needs a change
  /// notification.
  /// </summary>
  public AuthenticationSettingsViewModel(DownloadFolderViewModel downloadFolderViewModel) {
    DownloadFolderViewModel = downloadFolderViewModel;
  }

  public string? GaltevanHost {
    get {
      return m_galtevanHost;
    }
    set {
      // String inequality compares content, so assigning an equal string raises nothing.
      if (m_galtevanHost != value) {
        m_galtevanHost = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GaltevanHost)));
      }
    }
  }

  public bool AutoStart {
    get {
      return m_autoStart;
    }
    set {
      if (m_autoStart != value) {
        m_autoStart = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoStart)));
      }
    }
  }

  public bool ShowTitle {
    get {
      return m_showTitle;
    }
    set {
      if (m_showTitle != value) {
        m_showTitle = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTitle)));
      }
    }
  }

  public DownloadFolderViewModel DownloadFolderViewModel { get; }

  public event PropertyChangedEventHandler? PropertyChanged;

  private string? m_galtevanHost;
  private bool m_autoStart;
  private bool m_showTitle;
}
