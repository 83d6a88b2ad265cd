/*
 * Immutable application settings: window sizes and positions, download folder, startup and title
 * flags, and last-seen markers for the calls journal and events, changed through with-expressions.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// The empty parameter list makes the initializers run on new(), so AutoStart and ShowTitle start
/// true; default(ApplicationSettings) leaves them false.
/// </summary>
public readonly record struct ApplicationSettings()
{
    public string? TrayId { get; init; } = null!;

    public bool AutoStart { get; init; } = true;

    public WindowSize? MainWindowSize { get; init; }

    public WindowPosition? MainWindowPosition { get; init; }

    public WindowPosition? NotificationsWindowPosition { get; init; }

    public WindowPosition? IncomingCallsWindowPosition { get; init; }

    public WindowSize? ChatWindowSize { get; init; }

    public WindowPosition? ChatWindowPosition { get; init; }

    public string? DownloadFolder { get; init; }

    public bool ShowTitle { get; init; } = true;

    public DateTime LastCallsJournalViewTime { get; init; }

    public long LastEventsTid { get; init; }

    public long Build { get; init;  }
}
